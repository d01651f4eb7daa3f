/*
 * Wraps a native detection library through P/Invoke. The constructor creates a native instance
 * whose handle every other call passes, and Dispose or the finalizer frees it. Most results come
 * back as ANSI strings that are split into boxes on ';' and into values on ','. ProcessQueue is a
 * consumer loop: it takes FrameBlobs from an inbox, runs DetectSingleBlob on each, puts the result
 * in an outbox and releases the frame's slot. ParseDetections decodes a raw network output matrix
 * independently of the native instance.
 */
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace App.Detection
{
	public class NativeDetector : IDisposable
	{
		#region EvlelorVideoExtern.dll

		/// <summary>
		/// Every import after Init takes the handle that Init returned as its first argument.
		/// </summary>
		[DllImport("EvlelorVideoExtern.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public static extern IntPtr CSEvlelorVideoExternInit(string modelPath, out IntPtr errorMessage);

		[DllImport("EvlelorVideoExtern.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr CSEvlelorVideoExtern_LoadDnnModel(IntPtr pInstancePtr);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern void CSEvlelorVideoExternDispose(IntPtr pInstancePtr);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorVideoExtern_Detect(IntPtr pInstancePtr, IntPtr ImgData, int rows, int cols);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorVideoExtern_DetectSingleBlobDetection(IntPtr pInstancePtr, IntPtr ImgData, out IntPtr outputImg);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorVideoExtern_DetectSingleBlobTracking(IntPtr pInstancePtr, IntPtr ImgData, int rows, int cols);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorObjectGetAllTracks(IntPtr pInstancePtr);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorObjectGetIdByTrack(IntPtr pInstancePtr, int track_id_wanted, int overlap_method, int iou_threshold, int disolve_over_frames, int prune_over_x_frames);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern void CSEvlelorVideoExternSetFPS(IntPtr pInstancePtr, int fps);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern void CSEvlelorVideoExternResetTracks(IntPtr pInstancePtr);

		[DllImport("EvlelorVideoExtern.dll")]
		public static extern IntPtr CSEvlelorObjectGetExceptionErrors(IntPtr pInstancePtr);

		#endregion

		/// <summary>
		/// Limits the message box in DetectSingleBlob to the first failure of each instance.
		/// </summary>
		private bool firstRun = true;
		/// <summary>
		/// Native instance handle, set to zero once it has been disposed.
		/// </summary>
		private IntPtr _filterObject;

		public NativeDetector(string modelPath)
		{
			IntPtr errorPointer = IntPtr.Zero;
			firstRun = true;

			try
			{
				// The native init reports failure through errorPointer, which is thrown as its
				// text; a managed exception here is rethrown with that native text when it was
				// set, else with the original message only.
				_filterObject = CSEvlelorVideoExternInit(modelPath, out errorPointer);
				if (errorPointer != IntPtr.Zero)
					throw new Exception(Marshal.PtrToStringAnsi(errorPointer));
				return;
			}
			catch (Exception ex)
			{
				if (errorPointer != IntPtr.Zero)
				{
					// Convert pointer to string
					throw new Exception(Marshal.PtrToStringAnsi(errorPointer));
				}
				else
				{
					// Throw the original exception
					throw new Exception(ex.Message);
				}
			}
		}

		public string GetExceptionErrors() { return Marshal.PtrToStringAnsi(CSEvlelorObjectGetExceptionErrors(_filterObject)); }

		public string GetModelMessage() { return Marshal.PtrToStringAnsi(CSEvlelorVideoExtern_LoadDnnModel(_filterObject)); }

		public void SetFps(int fps) { CSEvlelorVideoExternSetFPS(_filterObject, fps); }

		public void ResetTracks() { CSEvlelorVideoExternResetTracks(_filterObject); }

		/// <summary>
		/// The flags are passed by ref, so each loop pass reads the caller's current values, and
		/// partial_batch_processed is written to the caller's variable. The stop flag is checked
		/// only between passes.
		/// </summary>
		public void ProcessQueue(ConcurrentQueue<FrameBlob> inbox, ConcurrentQueue<FrameBlob> outbox, ref bool shouldStopInferenceThread, ref bool inputComplete, ref bool partial_batch_processed)
		{
			while (!shouldStopInferenceThread)
			{
				try
				{
					FrameBlob img;

					//If there are images waiting, process them right away. No need to wait.
					if (inbox.TryDequeue(out img))
					{
						try
						{
							// Release runs after the enqueue, so a slot is freed only once its
							// result is in the outbox.
							outbox.Enqueue(DetectSingleBlob(img));
							//Release slot to allow main thread to place another request in queue
							img.completion_source.Release();
						}
						catch (Exception x)
						{
							Console.WriteLine(x.ToString());
						}
						// Skips the sleep, so a backlog drains with no pause between frames.
						continue;
					}
					else
					{
						// Ends only when the inbox is empty and no more input is expected, so
						// frames still queued are processed first.
						if (inputComplete) //No more frames are coming
						{
							//We're done, exit the loop
							partial_batch_processed = true;
							break;
						}
						else
						{
							//Wait for frames to appear
							System.Threading.Thread.Sleep(10);
						}
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.ToString());
				}
			}
		}

		//Parse raw network output: 25200 rows of xywh, objectness and class scores
		public void ParseDetections(Mat output_data)
		{
			// Each row holds 4 box values, an objectness score and 5 class scores, so dimensions
			// is 10. For example, row 2 starts at data 20, its objectness is at 24 and its class
			// scores are at 25 to 29.
			int number_of_classes = 5; //Index are Zero-Based
			int array_size = 25200;
			float conf_threshold = 0.2f;

			int dimensions = number_of_classes + 5;

			// One spare element past the copied data; the copy fills only dimensions * array_size
			// values.
			float[] out_preds = new float[dimensions * array_size + 1];
			// Copies 10 × 25200 = 252000 floats, so output_data must hold at least that many
			// contiguous floats.
			Marshal.Copy(output_data.Data, out_preds, 0, dimensions * array_size);
			List<Rect> rects = new List<Rect>();
			List<float> confidences = new List<float>();
			List<int> classes = new List<int>();

			float scalex = 1.0f;
			float scaley = 1.0f;
			int data = 0;

			for (int row = 0; row < array_size; ++row)
			{
				// A row is kept only when both its objectness and its best class score exceed 0.2.
				if (out_preds[data + 4] > conf_threshold)
				{
					float[] scores = out_preds.Skip(data + 5).Take(number_of_classes).ToArray();
					// IndexOf returns the first maximum, so a tie goes to the lower class index.
					int max_class = Array.IndexOf(scores, scores.Max());
					float score = scores[max_class];
					if (score > conf_threshold)
					{
						double xcenter = out_preds[data + 0] * scalex;
						double ycenter = out_preds[data + 1] * scaley;
						double w = out_preds[data + 2] * scalex;
						double h = out_preds[data + 3] * scaley;

						// Converts the center to the top-left corner. For xcenter 100 and w 40, x0
						// is 80. The int casts then truncate toward zero.
						double x0 = xcenter - 0.5 * w;
						double y0 = ycenter - 0.5 * h;

						classes.Add(max_class);
						confidences.Add(score);
						rects.Add(new Rect((int)x0, (int)y0, (int)w, (int)h));
					}
				}
				data += dimensions;
			}
		}

		public List<List<double>> Detect(Mat input)
		{
			List<List<double>> blobDetections = new List<List<double>>();
			try
			{
				// Each box string must be longer than 7 characters to be parsed. This drops empty
				// pieces, such as the one after a trailing ';'.
				string outputstring = Marshal.PtrToStringAnsi(CSEvlelorVideoExtern_Detect(_filterObject, input.Data, input.Cols, input.Rows));

				string[] boundingboxesStr = outputstring.Split(';');

				foreach (var boundingBoxStr in boundingboxesStr)
				{
					if (boundingBoxStr.Length > 7)
					{
						// The numbers are read in the invariant culture, whatever the user's.
						blobDetections.Add(boundingBoxStr.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToList());
					}
				}
			}
			catch (Exception)
			{
				// If parsing fails part-way, the boxes parsed before the failure are still
				// returned.
				GetExceptionErrors();
			}

			return blobDetections;
		}

		public List<List<double>> TrackSingleBlob(Mat input, int overlap_method, int iou_threshold)
		{
			List<List<double>> blobDetections = new List<List<double>>();
			try
			{
				string outputstring = Marshal.PtrToStringAnsi(CSEvlelorVideoExtern_DetectSingleBlobTracking(_filterObject, input.Data, overlap_method, iou_threshold));

				string[] boundingboxesStr = outputstring.Split(';');

				foreach (var boundingBoxStr in boundingboxesStr)
				{
					if (boundingBoxStr.Length > 7)
					{
						blobDetections.Add(boundingBoxStr.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToList());
					}

				}
			}
			catch (Exception e)
			{
				GetExceptionErrors();
				Console.WriteLine(e.Message);
			}

			return blobDetections;
		}

		public FrameBlob DetectSingleBlob(FrameBlob img)
		{
			// Detection works on this copy built from img, and the copy is returned even if the
			// native call throws.
			FrameBlob output = new FrameBlob(img);

			try
			{
				// Runs on the copy, so the caller's frame matrix is not replaced; output.Blob is
				// replaced only when the native side returns an image.
				CSEvlelorVideoExtern_DetectSingleBlobDetection(_filterObject, output.Blob.Data, out IntPtr image_output_ptr);
				if (image_output_ptr != IntPtr.Zero)
				{
					output.Blob = Mat.FromNativePointer(image_output_ptr);
				}
			}
			catch (Exception e)
			{
				// Later failures are only written to the console.
				if (firstRun)
				{
					System.Windows.MessageBox.Show(StringTable.GetString270());
					firstRun = false;
				}

				GetExceptionErrors();
				Console.WriteLine(e.Message);
			}

			return output;
		}

		public List<List<double>> GetAllTracks()
		{
			List<List<double>> blobDetections = new List<List<double>>();
			try
			{
				string outputstring = Marshal.PtrToStringAnsi(CSEvlelorObjectGetAllTracks(_filterObject));

				string[] boundingboxesStr = outputstring.Split(';');

				foreach (var boundingBoxStr in boundingboxesStr)
				{
					// This parser requires more than 8 characters per box, one more than Detect
					// and TrackSingleBlob.
					if (boundingBoxStr.Length > 8)
					{
						blobDetections.Add(boundingBoxStr.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToList());
					}

				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}

			return blobDetections;
		}

		/// <summary>
		/// Returns (-1, -1) unless the native string has at least two comma-separated fields that
		/// are all digits. For example, "3,7" gives (3, 7) and "-1,5" gives (-1, -1) because '-' is
		/// not a digit. An empty second field passes the digit check but fails int.Parse, which
		/// leaves only the first value set.
		/// </summary>
		public Tuple<int, int> GetObjectId(int track_id_wanted, int overlap_method, int iou_threshold, int disolve_over_frames, int prune_over_x_frames)
		{
			// Variables to hold the parsed values
			int trackIdWanted = -1;
			int maxTrackId = -1;

			try
			{
				string result = Marshal.PtrToStringAnsi(CSEvlelorObjectGetIdByTrack(_filterObject, track_id_wanted, overlap_method, iou_threshold, disolve_over_frames, prune_over_x_frames));
				if (!string.IsNullOrEmpty(result))
				{
					string[] parts = result.Split(',');
					if (parts.Length > 1
						&& parts[0].All(char.IsDigit)
						&& parts[1].All(char.IsDigit))
					{
						trackIdWanted = int.Parse(parts[0], CultureInfo.InvariantCulture);
						maxTrackId = int.Parse(parts[1], CultureInfo.InvariantCulture);
					}
				}
			}
			catch (Exception)
			{
				//Not much to do here
			}

			return Tuple.Create(trackIdWanted, maxTrackId);
		}

		public void Dispose() => Dispose(true);

		protected virtual void Dispose(bool disposing)
		{
			// Zeroing the handle means a second Dispose, or the finalizer running after Dispose,
			// does not free the native instance twice.
			if (_filterObject != IntPtr.Zero)
			{
				CSEvlelorVideoExternDispose(_filterObject);
				_filterObject = IntPtr.Zero;
			}

			if (disposing)
			{
				// Only the explicit Dispose path suppresses the finalizer.
				GC.SuppressFinalize(this);
				GC.Collect();
			}
		}

		/// <summary>
		/// Frees the native instance if Dispose was never called.
		/// </summary>
		~NativeDetector() => Dispose(false);
	}
}
