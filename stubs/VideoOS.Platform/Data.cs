// Plain stand-in of the client's SDK (namespace VideoOS.Platform.Data): only the members the plug-in calls.
// A camera's or microphone's recording is a local video file (see VideoOS.Platform.Util.StandInSettings); it
// ends at the file's last write time, and its frames are timed by the file's frame rate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace VideoOS.Platform.Data
{
	internal class Recording
	{
		public string Path;
		public DateTime Start;
		public double Fps;
		public int FrameCount;

		public DateTime End { get { return TimeOf(FrameCount - 1); } }

		public DateTime TimeOf(int index)
		{
			return Start.AddTicks((long)(index * TimeSpan.TicksPerSecond / Fps));
		}

		public static Recording Open(string path)
		{
			if (string.IsNullOrEmpty(path) || !File.Exists(path))
				return null;
			using (var capture = new VideoCapture(path))
			{
				if (!capture.IsOpened() || capture.FrameCount <= 0)
					return null;
				double fps = capture.Fps > 0 ? capture.Fps : 25d;
				var recording = new Recording { Path = path, Fps = fps, FrameCount = capture.FrameCount };
				recording.Start = File.GetLastWriteTimeUtc(path).AddTicks(-(long)(capture.FrameCount * TimeSpan.TicksPerSecond / fps));
				return recording;
			}
		}
	}

	/// <summary>Reads an item's recording frame by frame, as BGR24, scaled as its source asks.</summary>
	internal class FrameReader
	{
		private readonly Item item;
		private Recording recording;
		private VideoCapture capture;
		private int position = -1;
		private int capturePosition;

		public int Width;
		public int Height;
		public bool KeepAspectRatio = true;
		public bool AllowUpScale;

		public FrameReader(Item item)
		{
			this.item = item;
		}

		public void Init()
		{
			lock (this)
			{
				recording = Recording.Open(item.RecordingPath);
				if (recording != null)
					capture = new VideoCapture(recording.Path);
				position = -1;
				capturePosition = 0;
			}
		}

		public Mat At(int index, out DateTime time, out DateTime next)
		{
			lock (this)
			{
				time = next = default(DateTime);
				if (capture == null || index < 0 || index >= recording.FrameCount)
					return null;
				if (index != capturePosition)
					capture.Set(VideoCaptureProperties.PosFrames, index);
				var frame = new Mat();
				if (!capture.Read(frame) || frame.Empty())
				{
					frame.Dispose();
					capturePosition = -1;
					return null;
				}
				capturePosition = index + 1;
				position = index;
				time = recording.TimeOf(index);
				next = index + 1 < recording.FrameCount ? recording.TimeOf(index + 1) : time;
				return Scale(frame);
			}
		}

		public Mat AtOrBefore(DateTime time, out DateTime frameTime, out DateTime next)
		{
			frameTime = next = default(DateTime);
			if (capture == null || time < recording.Start)
				return null;
			int index = (int)Math.Floor((time - recording.Start).TotalSeconds * recording.Fps + 1e-6);
			return At(Math.Min(index, recording.FrameCount - 1), out frameTime, out next);
		}

		public Mat Next(out DateTime time, out DateTime next) { return At(position + 1, out time, out next); }
		public Mat Previous(out DateTime time, out DateTime next) { return At(position - 1, out time, out next); }
		public Mat Begin(out DateTime time, out DateTime next) { return At(0, out time, out next); }
		public Mat End(out DateTime time, out DateTime next) { return At(recording == null ? -1 : recording.FrameCount - 1, out time, out next); }

		public void Close()
		{
			lock (this)
			{
				capture?.Dispose();
				capture = null;
			}
		}

		private Mat Scale(Mat frame)
		{
			if (Width <= 0 || Height <= 0)
				return frame;
			double sx = (double)Width / frame.Cols, sy = (double)Height / frame.Rows;
			if (KeepAspectRatio)
				sx = sy = Math.Min(sx, sy);
			if (!AllowUpScale)
			{
				sx = Math.Min(sx, 1d);
				sy = Math.Min(sy, 1d);
			}
			var size = new Size(Math.Max(1, (int)Math.Round(frame.Cols * sx)), Math.Max(1, (int)Math.Round(frame.Rows * sy)));
			if (size.Width == frame.Cols && size.Height == frame.Rows)
				return frame;
			var scaled = new Mat();
			Cv2.Resize(frame, scaled, size, 0, 0, InterpolationFlags.Area);
			frame.Dispose();
			return scaled;
		}
	}

	/// <summary>One frame: plane 0 is packed BGR24, valid until Dispose.</summary>
	public class BitmapData : IDisposable
	{
		private readonly Mat mat;

		internal BitmapData(Mat mat, DateTime dateTime, DateTime nextDateTime)
		{
			this.mat = mat;
			DateTime = dateTime;
			NextDateTime = nextDateTime;
		}

		internal static BitmapData Of(Mat mat, DateTime time, DateTime next) { return mat == null ? null : new BitmapData(mat, time, next); }

		public DateTime DateTime { get; }
		public DateTime NextDateTime { get; }

		/// <summary>
		/// The plane index is ignored in this stub, and every index gives the one BGR24 image. The
		/// SDK's planar formats give each plane its own buffer.
		/// </summary>
		public int GetPlaneWidth(int plane) { return mat.Cols; }
		public int GetPlaneHeight(int plane) { return mat.Rows; }
		public int GetPlaneStride(int plane) { return (int)mat.Step(); }
		public IntPtr GetPlanePointer(int plane) { return mat.Data; }

		public void Dispose()
		{
			mat.Dispose();
		}
	}

	/// <summary>What the two frame sources share: the camera's frames, sized as asked.</summary>
	public abstract class VideoSourceBase
	{
		internal readonly FrameReader reader;

		internal VideoSourceBase(Item item)
		{
			reader = new FrameReader(item);
		}

		public int Width { get { return reader.Width; } set { reader.Width = value; } }
		public int Height { get { return reader.Height; } set { reader.Height = value; } }

		public void SetKeepAspectRatio(bool keepAspectRatio, bool allowUpScale)
		{
			reader.KeepAspectRatio = keepAspectRatio;
			reader.AllowUpScale = allowUpScale;
		}

		public void Init() { reader.Init(); }

		public void Close() { reader.Close(); }
	}

	public class BitmapVideoSource : VideoSourceBase
	{
		public BitmapVideoSource(Item item) : base(item) { }

		public object GetAtOrBefore(DateTime time) { DateTime t, n; return BitmapData.Of(reader.AtOrBefore(time, out t, out n), t, n); }
		public object GetNext() { DateTime t, n; return BitmapData.Of(reader.Next(out t, out n), t, n); }
		public BitmapData GetPrevious() { DateTime t, n; return BitmapData.Of(reader.Previous(out t, out n), t, n); }
		public BitmapData GetBegin() { DateTime t, n; return BitmapData.Of(reader.Begin(out t, out n), t, n); }
		public BitmapData GetEnd() { DateTime t, n; return BitmapData.Of(reader.End(out t, out n), t, n); }

		/// <summary>A recording is one sequence, so there is no other sequence to go to.</summary>
		public BitmapData GetPreviousSequence() { return null; }
		public BitmapData GetNextSequence() { return null; }
	}

	/// <summary>One frame as a JPEG stream of Width x Height pixels.</summary>
	public class JPEGData
	{
		internal static JPEGData Of(Mat mat, DateTime time, DateTime next)
		{
			if (mat == null)
				return null;
			using (mat)
			{
				return new JPEGData { DateTime = time, NextDateTime = next, Width = mat.Cols, Height = mat.Rows, Bytes = mat.ImEncode(".jpg") };
			}
		}

		public DateTime DateTime { get; private set; }
		public DateTime NextDateTime { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }
		public byte[] Bytes { get; private set; }
	}

	public class JPEGVideoSource : VideoSourceBase
	{
		public JPEGVideoSource(Item item) : base(item) { }

		public object GetAtOrBefore(DateTime time) { DateTime t, n; return JPEGData.Of(reader.AtOrBefore(time, out t, out n), t, n); }
		public object GetNext() { DateTime t, n; return JPEGData.Of(reader.Next(out t, out n), t, n); }
	}

	/// <summary>Writes the microphones' audio for a time span, with Debian's ffmpeg, to
	/// Path/ExportName/Audio/FileName (a WAV file, whatever FileName's extension).</summary>
	public class WAVExporter
	{
		internal const string AudioFolder = "Audio";
		private Process encoder;

		public string[] CodecList { get; } = { "pcm_s16le" };
		public string FileName { get; set; }
		public string Codec { get; set; }
		public int AudioSampleRate { get; set; } = 8000;
		public string Path { get; set; }
		public List<Item> AudioList { get; set; } = new List<Item>();
		public string ExportName { get; private set; }
		/// <summary>0 until the file is written, then 100.</summary>
		public int Progress { get; private set; }
		/// <summary>0, or 1 when there was nothing to export, 2 when the encoder could not start, 3 when it failed.</summary>
		public int LastError { get; private set; }

		public void Init()
		{
		}

		public bool StartExport(DateTime start, DateTime end)
		{
			Progress = 0;
			LastError = 0;
			ExportName = "Export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
			List<Recording> recordings = AudioList.Select(i => i.RecordingPath).Distinct().Select(Recording.Open).Where(r => r != null).ToList();
			if (recordings.Count == 0 || end <= start)
			{
				LastError = 1;
				return false;
			}
			string folder = System.IO.Path.Combine(Path, ExportName, AudioFolder);
			Directory.CreateDirectory(folder);
			string args = "-y -hide_banner -loglevel error";
			foreach (Recording r in recordings)
			{
				double offset = Math.Max(0d, (start - r.Start).TotalSeconds);
				args += string.Format(System.Globalization.CultureInfo.InvariantCulture, " -ss {0:0.###} -t {1:0.###} -i \"{2}\"", offset, (end - start).TotalSeconds, r.Path);
			}
			if (recordings.Count > 1)
				args += " -filter_complex amix=inputs=" + recordings.Count;
			args += " -vn -ac 1 -ar " + AudioSampleRate + " -c:a " + (string.IsNullOrEmpty(Codec) ? CodecList[0] : Codec) + " -f wav \"" + System.IO.Path.Combine(folder, FileName) + "\"";
			try
			{
				encoder = new Process { StartInfo = new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true }, EnableRaisingEvents = true };
				Process started = encoder;
				encoder.Exited += (s, e) =>
				{
					if (started.ExitCode == 0)
						Progress = 100;
					else
						LastError = 3;
				};
				encoder.Start();
				encoder.BeginErrorReadLine();
				return true;
			}
			catch (Exception)
			{
				encoder = null;
				LastError = 2;
				return false;
			}
		}

		public void Cancel()
		{
			try
			{
				if (encoder != null && !encoder.HasExited)
					encoder.Kill();
			}
			catch (InvalidOperationException)
			{
			}
		}

		public void EndExport()
		{
			Cancel();
			encoder?.Dispose();
			encoder = null;
		}

		public void Close()
		{
			EndExport();
		}
	}
}
