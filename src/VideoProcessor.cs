/*
 * Reads frames from a video file or from a camera item's JPEG or bitmap source, hands
 * square-padded 640 by 640 blobs to a native detector on two worker threads, and writes raw or
 * redacted video through one shared VideoWriter. Detections are kept per frame index in
 * FrameDetections, while per-track entries in TracksByLabel and ArchivedTracks use a 320 by 240
 * reference space that is scaled to frame pixels when masks are drawn. InterpolatedShapes and
 * TweenedShapes add shapes for frames between keyframes, and RedactDetections merges them into the
 * mask that BlurMasked applies. LoadDetector must succeed before any analysis run, because the
 * worker threads call the detector directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using OpenCvSharp.Dnn;

namespace App.Detection {
    internal partial class VideoProcessor {
        // 필드
        private int lastTrackId;
        /// <summary>
        /// Source frame number where reading starts; ConfigureAnalysis seeks the capture there, and
        /// after an empty read the loops seek to this value plus frameIndex.
        /// </summary>
        private int startFrame;
        /// <summary>
        /// Number of frames to process. Progress is frameIndex times 100 divided by this in integer
        /// arithmetic; Run stops once frameIndex reaches it, and RunCaptureAnalysis stops once
        /// frameIndex passes it.
        /// </summary>
        private int frameCount;
        /// <summary>
        /// Position of the current frame relative to startFrame; every run resets it to zero. The
        /// camera runs report it as the frame count in the summary, and Run passes it to
        /// ApplyRedaction as the key for stored detections, shapes and masks.
        /// </summary>
        private int frameIndex;
        /// <summary>
        /// Frames per second used for the output writer, the sampling step of the camera runs and
        /// the gap limit in MergeTracks. ConfigureAnalysis falls back to 5 when given zero or less,
        /// and Run raises any value below 1 to 5.
        /// </summary>
        private double fps;
        /// <summary>
        /// A null inverseSelection passes neither the equality test with false nor the
        /// GetValueOrDefault test in RedactDetections, so no detection is chosen for blurring; a
        /// null blurBackground likewise fails both of its tests, so only forced shapes are drawn
        /// into the mask.
        /// </summary>
        private bool? inverseSelection;
        private bool? blurBackground;
        /// <summary>
        /// Multiplier on detected object size: RedactDetections uses it for drawn circle radii, and
        /// DetectFromQueue passes it to RunDetection for the stored circle entries.
        /// </summary>
        private double circleScale;
        /// <summary>
        /// Gaussian kernel side in pixels. Run redacts only when it is above 5, BlurMasked switches
        /// to a sigma of 50 above 41, and OpenCV needs it odd and positive. Reset sets it to 7.
        /// </summary>
        private int blurSize;
        /// <summary>
        /// Size of the latest frame read by a run; it starts at 320 by 240, the reference size, and
        /// DetectFromQueue scales each detection with the value current when that blob is dequeued.
        /// </summary>
        private int frameWidth;
        private int frameHeight;
        /// <summary>
        /// Path of the video to write; an empty value makes the runs skip writing, and in the
        /// camera runs it also skips queuing frames for detection.
        /// </summary>
        private string outputPath;
        /// <summary>
        /// When false, GetDetections returns only interpolated and tweened shapes and the detector
        /// is not asked.
        /// </summary>
        private bool useDetection;
        private List<SegmentItem> segments;
        /// <summary>
        /// Compared with Helpers.Endpoints.LicensedMode in Run; any other value limits the length
        /// of the export and stamps two text lines onto each frame.
        /// </summary>
        private int licenseMode;
        /// <summary>
        /// When set, Run writes frames without redaction.
        /// </summary>
        private bool skipRedaction;
        /// <summary>
        /// Polled by every read loop between frames and written from other threads through
        /// SetCancelRequested. A run that sees it true skips the worker joins, MergeTracks and its
        /// finished or summary event.
        /// </summary>
        private bool cancelRequested;
        /// <summary>
        /// Manual circles keyed by frame index, in 320 by 240 coordinates; ApplyManualMasks scales
        /// them to the mask and paints them after the detection shapes.
        /// </summary>
        private Dictionary<int, List<MaskRegion>> circleMasks;
        /// <summary>
        /// Detector results keyed by frame index. Each inner list is read as x1, y1, x2, y2, class
        /// id, track id, then a forced flag at index 6; RedactDetections skips lists with fewer
        /// than seven values.
        /// </summary>
        public Dictionary<int, List<List<double>>> FrameDetections;
        /// <summary>
        /// Shapes written by InterpolateTrack for manual tracks, keyed by frame, in frame pixels
        /// with the same value layout as FrameDetections and the forced flag set to 1. PurgeTrack
        /// and SplitTrackInStore find a track's shapes by the id at index 5.
        /// </summary>
        public Dictionary<int, List<List<double>>> InterpolatedShapes;
        /// <summary>
        /// Boxes filled in by MergeTracks for frames between a lost track and the new box it was
        /// matched to; GetDetections appends them to each frame's detections.
        /// </summary>
        public Dictionary<int, List<List<double>>> TweenedShapes;
        /// <summary>
        /// Track id string to frame index to entry, built by RunDetection from detector output; the
        /// first sighting of an id also raises Counts.
        /// </summary>
        public Dictionary<string, SortedDictionary<int, RedactionEntry>> TracksByLabel;
        /// <summary>
        /// Entries for tracks built by InterpolateTrack, keyed like TracksByLabel; GetTrack merges
        /// both stores for one label.
        /// </summary>
        public Dictionary<string, SortedDictionary<int, RedactionEntry>> ArchivedTracks;
        /// <summary>
        /// Polygon regions by key; ApplyManualMasks fills each one into the mask, set to blur when
        /// its tracker is active and cleared otherwise.
        /// </summary>
        private Dictionary<string, ObjectTracker> regions;
        /// <summary>
        /// Per-track flags. A false flag makes the track excluded in RedactDetections, a true flag
        /// leaves it not excluded, and GetMaskRects skips any flagged track whatever the value.
        /// </summary>
        private Dictionary<string, bool> regionFlags;
        /// <summary>
        /// Per-class counts of distinct track ids seen by RunDetection; Clear resets them.
        /// </summary>
        public CountSummary Counts;
        /// <summary>
        /// Set false at the start of each analysis run and true once reading ends, before the
        /// worker threads are joined.
        /// </summary>
        private bool isDone;
        private bool isInitialized;
        /// <summary>
        /// Created lazily on the first written frame with that frame's size, and disposed and
        /// cleared at the end of Run and the camera runs and in ConfigureAnalysis.
        /// </summary>
        private VideoWriter videoWriter;
        private string modelDirectory;
        /// <summary>
        /// Class ids selected for redaction; RedactDetections draws only detections whose class
        /// equals one of the three. Reset sets all three to -1.
        /// </summary>
        private int firstClass;
        private int secondClass;
        private int thirdClass;
        /// <summary>
        /// Null until LoadDetector succeeds; the analysis runs call it from the producer thread
        /// without a null check, while most other helpers test it first.
        /// </summary>
        private NativeDetector detector;

        // 이벤트
        private EventHandler progressChanged = delegate { };
        /// <summary>
        /// Every event field starts as an empty delegate, and removing a subscribed handler leaves
        /// that empty delegate in place, so these fields do not become null through the add and
        /// remove methods; the summaryReady calls rely on this, as they invoke without a null
        /// check.
        /// </summary>
        private EventHandler playbackProgressChanged = delegate { };
        private EventHandler playbackFinished = delegate { };
        private EventHandler exportFinished = delegate { };
        private StatusHandler statusReported = delegate { };
        private SummaryHandler summaryReady = delegate { };

        /// <summary>
        /// One capture is reused by every run: ConfigureAnalysis releases and reopens it, Run and
        /// RunCaptureAnalysis release it after their loop, and Release closes it.
        /// </summary>
        private VideoCapture capture = new VideoCapture();

        /// <summary>
        /// Lock-free subscription: it reads the field, builds the combined delegate and swaps it in
        /// only if the field still holds what was read; when another thread changed it in between,
        /// CompareExchange returns the newer value and the loop retries with it, so concurrent
        /// subscriptions are not lost.
        /// </summary>
        public void AddProgressChanged(EventHandler handler) {
            EventHandler current = this.progressChanged;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = Delegate.Combine(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.progressChanged, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same compare-and-swap retry as the add method, using Delegate.Remove; removing a handler
        /// that was never added leaves the list as it was.
        /// </summary>
        public void RemoveProgressChanged(EventHandler handler) {
            EventHandler current = this.progressChanged;
            EventHandler previous;
            do {
                previous = current;
                EventHandler removed = Delegate.Remove(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.progressChanged, removed, previous);
            } while (current != previous);
        }

        public void AddPlaybackProgressChanged(EventHandler handler) {
            EventHandler current = this.playbackProgressChanged;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = Delegate.Combine(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.playbackProgressChanged, combined, previous);
            } while (current != previous);
        }

        public void RemovePlaybackProgressChanged(EventHandler handler) {
            EventHandler current = this.playbackProgressChanged;
            EventHandler previous;
            do {
                previous = current;
                EventHandler removed = Delegate.Remove(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.playbackProgressChanged, removed, previous);
            } while (current != previous);
        }

        public void AddPlaybackFinished(EventHandler handler) {
            EventHandler current = this.playbackFinished;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = Delegate.Combine(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.playbackFinished, combined, previous);
            } while (current != previous);
        }

        public void RemovePlaybackFinished(EventHandler handler) {
            EventHandler current = this.playbackFinished;
            EventHandler previous;
            do {
                previous = current;
                EventHandler removed = Delegate.Remove(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.playbackFinished, removed, previous);
            } while (current != previous);
        }

        public void AddExportFinished(EventHandler handler) {
            EventHandler current = this.exportFinished;
            EventHandler previous;
            do {
                previous = current;
                EventHandler combined = Delegate.Combine(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.exportFinished, combined, previous);
            } while (current != previous);
        }

        public void RemoveExportFinished(EventHandler handler) {
            EventHandler current = this.exportFinished;
            EventHandler previous;
            do {
                previous = current;
                EventHandler removed = Delegate.Remove(previous, handler) as EventHandler;
                current = Interlocked.CompareExchange(ref this.exportFinished, removed, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Subscribers receive the single status string LoadDetector reports after each load
        /// attempt.
        /// </summary>
        public void AddStatusReported(StatusHandler handler) {
            StatusHandler current = this.statusReported;
            StatusHandler previous;
            do {
                previous = current;
                StatusHandler combined = Delegate.Combine(previous, handler) as StatusHandler;
                current = Interlocked.CompareExchange(ref this.statusReported, combined, previous);
            } while (current != previous);
        }

        public void RemoveStatusReported(StatusHandler handler) {
            StatusHandler current = this.statusReported;
            StatusHandler previous;
            do {
                previous = current;
                StatusHandler removed = Delegate.Remove(previous, handler) as StatusHandler;
                current = Interlocked.CompareExchange(ref this.statusReported, removed, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Subscribers receive the output path, the frame index reached, a frames-per-second
        /// figure, source fetch seconds and a status string after each camera run that was not
        /// cancelled, on a thread-pool task.
        /// </summary>
        public void AddSummaryReady(SummaryHandler handler) {
            SummaryHandler current = this.summaryReady;
            SummaryHandler previous;
            do {
                previous = current;
                SummaryHandler combined = Delegate.Combine(previous, handler) as SummaryHandler;
                current = Interlocked.CompareExchange(ref this.summaryReady, combined, previous);
            } while (current != previous);
        }

        public void RemoveSummaryReady(SummaryHandler handler) {
            SummaryHandler current = this.summaryReady;
            SummaryHandler previous;
            do {
                previous = current;
                SummaryHandler removed = Delegate.Remove(previous, handler) as SummaryHandler;
                current = Interlocked.CompareExchange(ref this.summaryReady, removed, previous);
            } while (current != previous);
        }

        /// <summary>
        /// These private accessors only read or write their field; most of the class goes through
        /// them rather than the fields.
        /// </summary>
        private int GetLastTrackId() {
            return this.lastTrackId;
        }

        private void SetLastTrackId(int value) {
            this.lastTrackId = value;
        }

        private void SetStartFrame(int value) {
            this.startFrame = value;
        }

        private int GetStartFrame() {
            return this.startFrame;
        }

        private void SetFrameCount(int value) {
            this.frameCount = value;
        }

        private int GetFrameCount() {
            return this.frameCount;
        }

        private void SetFrameIndex(int value) {
            this.frameIndex = value;
        }

        private int GetFrameIndex() {
            return this.frameIndex;
        }

        private void SetFps(double value) {
            this.fps = value;
        }

        private double GetFps() {
            return this.fps;
        }

        private void SetInverseSelection(bool? value) {
            this.inverseSelection = value;
        }

        private bool? GetInverseSelection() {
            return this.inverseSelection;
        }

        private void SetBlurBackground(bool? value) {
            this.blurBackground = value;
        }

        private bool? GetBlurBackground() {
            return this.blurBackground;
        }

        private void SetCircleScale(double value) {
            this.circleScale = value;
        }

        private double GetCircleScale() {
            return this.circleScale;
        }

        private void SetBlurSize(int value) {
            this.blurSize = value;
        }

        private int GetBlurSize() {
            return this.blurSize;
        }

        private void SetFrameWidth(int value) {
            this.frameWidth = value;
        }

        private int GetFrameWidth() {
            return this.frameWidth;
        }

        private void SetFrameHeight(int value) {
            this.frameHeight = value;
        }

        private int GetFrameHeight() {
            return this.frameHeight;
        }

        private void SetOutputPath(string value) {
            this.outputPath = value;
        }

        private string GetOutputPath() {
            return this.outputPath;
        }

        private void SetUseDetection(bool value) {
            this.useDetection = value;
        }

        private bool GetUseDetection() {
            return this.useDetection;
        }

        private void SetLicenseMode(int value) {
            this.licenseMode = value;
        }

        private int GetLicenseMode() {
            return this.licenseMode;
        }

        private void SetSkipRedaction(bool value) {
            this.skipRedaction = value;
        }

        private bool GetSkipRedaction() {
            return this.skipRedaction;
        }

        /// <summary>
        /// The read loops and queue waits check this between frames, so setting it true makes a
        /// running analysis stop at its next check; each run clears it when it starts.
        /// </summary>
        public void SetCancelRequested(bool value) {
            this.cancelRequested = value;
        }

        /// <summary>
        /// Another name for SetCancelRequested.
        /// </summary>
        public void SetCancelled(bool value) { this.SetCancelRequested(value); }

        public bool IsCancelRequested() {
            return this.cancelRequested;
        }

        public void SetCircleMasks(Dictionary<int, List<MaskRegion>> value) {
            this.circleMasks = value;
        }

        public Dictionary<int, List<MaskRegion>> GetCircleMasks() {
            return this.circleMasks;
        }

        /// <summary>
        /// Returns the same dictionary as GetCircleMasks, so changes through either name affect the
        /// masks ApplyManualMasks paints.
        /// </summary>
        public Dictionary<int, List<MaskRegion>> GetBrushStrokes() { return this.GetCircleMasks(); }

        /// <summary>
        /// Replaces the whole region dictionary; ApplyManualMasks, SetRegionActive and RemoveRegion
        /// then work on the object given here.
        /// </summary>
        public void SetRegions(Dictionary<string, ObjectTracker> value) {
            this.regions = value;
        }

        public Dictionary<string, ObjectTracker> GetRegions() {
            return this.regions;
        }

        public void SetRegionFlags(Dictionary<string, bool> value) {
            this.regionFlags = value;
        }

        public Dictionary<string, bool> GetRegionFlags() {
            return this.regionFlags;
        }

        public void SetIsDone(bool value) {
            this.isDone = value;
        }

        public bool IsDone() {
            return this.isDone;
        }

        /// <summary>
        /// LoadDetector sets this when the model message matches its expected text; the constructor
        /// clears it.
        /// </summary>
        public void SetIsInitialized(bool value) {
            this.isInitialized = value;
        }

        public bool IsInitialized() {
            return this.isInitialized;
        }

        private void SetFirstClass(int value) {
            this.firstClass = value;
        }

        private int GetFirstClass() {
            return this.firstClass;
        }

        private void SetSecondClass(int value) {
            this.secondClass = value;
        }

        private int GetSecondClass() {
            return this.secondClass;
        }

        private void SetThirdClass(int value) {
            this.thirdClass = value;
        }

        private int GetThirdClass() {
            return this.thirdClass;
        }

        // 생성자
        public VideoProcessor() {
            this.detector = null;
            this.SetRegionFlags(new Dictionary<string, bool>());
            this.SetCircleMasks(new Dictionary<int, List<MaskRegion>>());
            this.FrameDetections = new Dictionary<int, List<List<double>>>();
            this.InterpolatedShapes = new Dictionary<int, List<List<double>>>();
            this.TweenedShapes = new Dictionary<int, List<List<double>>>();
            this.TracksByLabel = new Dictionary<string, SortedDictionary<int, RedactionEntry>>();
            this.ArchivedTracks = new Dictionary<string, SortedDictionary<int, RedactionEntry>>();
            this.SetRegions(new Dictionary<string, ObjectTracker>());
            this.Counts = default(CountSummary);
            this.SetCancelRequested(false);
            // Ids for manual tracks come from this counter, and CreateTrack and SplitTrack raise
            // it before use, so the first new id is 11.
            this.SetLastTrackId(10);
            // Reset fills every run setting: blur size 7, no class selected, circle scale 1,
            // detection on, and an output path from StringTable.
            this.Reset();
            this.SetIsDone(false);
            // The defaults equal the 320 by 240 reference space, so scale factors derived from
            // them are 1 until a run reads a frame.
            this.SetFrameWidth(320); // video width
            this.SetFrameHeight(240); // video height
            this.SetFrameIndex(0);
            this.videoWriter = null;

            // The native detector is built from this folder, the one holding the running assembly.
            this.modelDirectory = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

            this.SetIsInitialized(false);
        }

        public void SetSegments(List<SegmentItem> value) {
            this.segments = value;
        }

        /// <summary>
        /// Copies the run settings into fields, closes any writer and capture left from an earlier
        /// run, and opens videoPath positioned at firstFrame; Run and RunCaptureAnalysis then read
        /// from that capture. Tracks, flags and masks are not touched.
        /// </summary>
        public void ConfigureAnalysis(string videoPath, string output, int firstFrame, int totalFrames, double frameRate,
            bool? inverse, bool? background, List<SegmentItem> segmentList, int kernelSize, int mode,
            bool skip, int classA, int classB, int classC, double scale, bool detect) {
            this.segments = segmentList;
            this.SetFrameIndex(0);
            this.SetBlurSize(kernelSize);
            this.SetLicenseMode(mode);
            this.SetStartFrame(firstFrame);
            this.SetFrameCount(totalFrames);
            this.SetOutputPath(output);
            this.SetSkipRedaction(skip);
            this.SetInverseSelection(inverse);
            this.SetBlurBackground(background);
            this.SetFrameIndex(0);
            this.SetFirstClass(classA);
            this.SetSecondClass(classB);
            this.SetThirdClass(classC);
            this.SetCircleScale(scale);
            this.SetUseDetection(detect);

            // Disposing the writer here makes the next run create a new one sized to its own
            // frames.
            if (this.videoWriter != null && this.videoWriter.IsOpened()) {
                this.videoWriter.Dispose();
                this.videoWriter = null;
            }
            if (this.capture.IsOpened()) {
                this.capture.Release();
            }
            // With no path the capture stays closed, so Run skips its loop and only fires
            // playbackFinished.
            if (!string.IsNullOrEmpty(videoPath)) {
                this.capture.Open(videoPath, VideoCaptureAPIs.ANY);
                this.capture.Set(VideoCaptureProperties.PosFrames, this.GetStartFrame());
            }

            // A rate of zero or less falls back to 5 frames per second and prints a message from
            // StringTable.
            if (frameRate > 0d) {
                this.SetFps(frameRate);
                return;
            }
            this.SetFps(5d);
            Console.WriteLine(StringTable.GetString114());
        }

        /// <summary>
        /// Another name for ConfigureAnalysis with the same arguments.
        /// </summary>
        public void Configure(string videoPath, string output, int firstFrame, int totalFrames, double frameRate, bool? inverse, bool? background, List<SegmentItem> segmentList, int kernelSize, int mode, bool skip, int classA, int classB, int classC, double scale, bool detect) {
            this.ConfigureAnalysis(videoPath, output, firstFrame, totalFrames, frameRate, inverse, background, segmentList, kernelSize, mode, skip, classA, classB, classC, scale, detect);
        }

        /// <summary>
        /// On the .NET Framework this attribute lets the catch below receive corrupted-state
        /// exceptions, such as an access violation raised while the native detector loads.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void LoadDetector() {
            // The reported status starts as this StringTable value and becomes the model message
            // once the detector is built.
            string message = StringTable.GetString12();
            try {
                this.detector = new NativeDetector(this.modelDirectory);
                if (this.detector != null) {
                    message = this.detector.GetModelMessage();
                    // IsInitialized turns true only when the model message contains this
                    // StringTable value; a detector that builds but reports other text stays
                    // loaded with IsInitialized false.
                    if (message != null && message.Contains(StringTable.GetString115())) {
                        this.SetIsInitialized(true);
                    }
                }
            } catch (Exception ex) {
                // On failure the exception text is shown, then the detector's own error text if a
                // detector object exists, inside its own catch so a second failure cannot escape;
                // the detector is then dropped.
                System.Windows.MessageBox.Show(ex.Message,
                      StringTable.GetString23(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);

                try {
                    if (this.detector != null) {
                        System.Windows.MessageBox.Show(this.detector.GetExceptionErrors(), StringTable.GetString23());
                    }
                } catch {
                }
                this.detector = null;
            }
            // The status goes out on every call, after success or failure.
            this.statusReported?.Invoke(message);
        }

        /// <summary>
        /// Exports the opened file: each frame is read, resized to the first frame's size, redacted
        /// when enabled, written, and reported as playback progress until frameCount frames are
        /// done or a cancel arrives. Without an output path it only reads and reports.
        /// </summary>
        public void Run() {
            this.SetCancelRequested(false); // 종료 여부

            // -1 marks the output size as unknown until the first frame sets it.
            int targetWidth = -1; // width of input frame
            int targetHeight = -1; // height of input frame
            int progress = 0;
            this.SetFrameIndex(0);

            string watermarkText = StringTable.GetString116();
            string noticeText = StringTable.GetString117();

            HersheyFonts measureFont = HersheyFonts.HersheySimplex;
            double fontScale = 1d;
            int thickness = 3;

            int baseline;
            // The text sizes are measured once with the simplex font at thickness 3 and used only
            // to centre the two lines drawn in the trial branch.
            Size watermarkSize = Cv2.GetTextSize(watermarkText, measureFont, fontScale, thickness, out baseline);
            Size noticeSize = Cv2.GetTextSize(noticeText, measureFont, fontScale, thickness, out baseline);

            // The writer rate and the trial time limit both use this value, so it is kept at 1 or
            // above.
            if (this.GetFps() < 1d) {
                this.SetFps(5d);
            }
            try {
                if (this.capture.IsOpened()) {
                    while (!this.IsCancelRequested()) {
                        Mat frame = new Mat();
                        this.capture.Read(frame);

                        // An empty read before frameCount counts as an unreadable frame: the
                        // capture is repositioned to startFrame plus frameIndex, the index
                        // advances and progress is reported, so the loop keeps moving toward the
                        // end; an empty read at or past frameCount ends the export.
                        if (frame.Empty()) {
                            if (this.GetFrameIndex() < this.GetFrameCount()) {
                                this.capture.Set(VideoCaptureProperties.PosFrames,
                                    this.GetStartFrame() + this.GetFrameIndex());
                                this.SetFrameIndex(this.GetFrameIndex() + 1);

                                progress = (int)Math.Round((double)(this.GetFrameIndex() * 100 / this.GetFrameCount()), MidpointRounding.AwayFromZero);
                                if (progress > 100) {
                                    progress = 100;
                                }
                                this.playbackProgressChanged?.Invoke(this, new ProgressEventArgs(progress));
                                continue;
                            }
                            frame.Dispose();
                            break;
                        }

                        int width = frame.Cols;
                        int height = frame.Rows;

                        // The clone is what gets written when redaction does not run;
                        // ApplyRedaction replaces it with the blurred frame.
                        Mat output = frame.Clone();
                        if (!output.Empty() && !string.IsNullOrEmpty(this.GetOutputPath())) {
                            Mat resized = new Mat();
                            if (targetHeight == -1 || targetWidth == -1) {
                                targetHeight = frame.Rows;
                                targetWidth = frame.Cols;
                            }

                            // Lanczos4 resizing keeps every written frame at the first frame's
                            // size, which is also the size the writer is created with.
                            if (frame.Width != targetWidth || frame.Height != targetHeight) {
                                Cv2.Resize(frame, resized, new Size(targetWidth, targetHeight),
                                    0d, 0d, InterpolationFlags.Lanczos4);
                            } else {
                                resized = frame.Clone();
                            }

                            // A kernel of 5 or less turns redaction off, as does skipRedaction.
                            if (this.GetBlurSize() > 5 && !this.GetSkipRedaction()) {
                                output.Dispose();
                                // ApplyRedaction blurs the resized frame in place and returns that
                                // same Mat.
                                output = this.ApplyRedaction(resized, this.GetFrameIndex());

                                // A cancel seen during redaction ends the loop before the frame is
                                // written.
                                if (this.IsCancelRequested()) {
                                    resized.Dispose();
                                    frame.Dispose();
                                    break;
                                }
                            }

                            // The writer uses XVID at the current rate and the size of the first
                            // frame read.
                            if (this.videoWriter == null) {
                                this.videoWriter = new VideoWriter(this.GetOutputPath(), FourCC.XVID, this.GetFps(),
                                    new Size(width, height), true);
                            }
                            if (this.videoWriter.IsOpened()) {
                                // Licensed mode writes either the untouched frame or output, with
                                // no text overlay.
                                if (this.GetLicenseMode() == Helpers.Endpoints.LicensedMode) {
                                    if (this.GetSkipRedaction())
                                        this.videoWriter.Write(frame);
                                    else
                                        this.videoWriter.Write(output);
                                } else {
                                    // The limit is in seconds of output, frameIndex divided by
                                    // fps: frame 300 at 25 frames per second is 12 seconds. Past
                                    // it the loop ends and the file holds only the earlier frames.
                                    if (this.GetFrameIndex() / this.GetFps() > Helpers.Endpoints.TrialSecondsLimit) break;

                                    // When redaction is skipped, the clone is released and the raw
                                    // frame gets the overlay and is written; it is then disposed
                                    // twice below through both names.
                                    if (this.GetSkipRedaction()) {
                                        output.Dispose();
                                        output = frame;
                                    }

                                    // Both lines are centred horizontally from the measured
                                    // widths; the notice baseline is at the height plus text
                                    // height divided by 2.2, above the watermark's division by 2.
                                    // For a 720-row frame and 22-pixel text that is about 337
                                    // against 371.
                                    Cv2.PutText(output, noticeText,
                                        new Point((double)((width - noticeSize.Width) / 2), (height + noticeSize.Height) / 2.2),
                                        HersheyFonts.HersheyComplexSmall, fontScale, new Scalar(255d, 255d, 255d),
                                        1, LineTypes.Link8, false);
                                    Cv2.PutText(output, watermarkText,
                                        new Point((width - watermarkSize.Width) / 2, (height + watermarkSize.Height) / 2),
                                        HersheyFonts.HersheyComplexSmall, fontScale, new Scalar(255d, 255d, 255d),
                                        1, LineTypes.Link8, false);

                                    this.videoWriter.Write(output);
                                }
                            }

                            resized.Dispose();
                        }

                        // The percentage is computed in integers before the cast, so it is
                        // truncated: frame 1 of 3 gives 33. A frameCount of zero makes this
                        // division throw, and the outer catch ends the export without a message.
                        progress = (int)Math.Round((double)(this.GetFrameIndex() * 100 / this.GetFrameCount()), MidpointRounding.AwayFromZero);
                        if (progress > 100) {
                            progress = 100;
                        }
                        this.playbackProgressChanged?.Invoke(this, new ProgressEventArgs(progress));

                        frame.Dispose();
                        output.Dispose();

                        // The export ends when the raised index equals frameCount; for a count of
                        // 100 the frames handled are indexes 0 to 99.
                        this.SetFrameIndex(this.GetFrameIndex() + 1);
                        if (this.GetFrameIndex() >= this.GetFrameCount()) {
                            break;
                        }
                    }
                    this.capture.Release();
                }
            } catch (Exception) {
            }
            // Disposing the writer closes the file; the field is cleared either way so the next
            // run opens a new one.
            if (this.videoWriter != null && this.videoWriter.IsOpened()) {
                this.videoWriter.Dispose();
                this.videoWriter = null;
            }
            this.videoWriter = null;

            // A cancelled export ends without playbackFinished.
            if (!this.IsCancelRequested()) {
                this.playbackFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The requested time span in seconds, which the camera runs report their progress
        /// against.
        /// </summary>
        private double GetDurationSeconds(VideoOS.Platform.Item item, DateTime start, DateTime end) {
            return (end - start).TotalSeconds;
        }

        // ConcurrentQueue을 활용한 비동기 동적 영상 인식
        public void RunJpegAnalysis(VideoOS.Platform.Item item, DateTime start, DateTime end, string output, bool keepOriginalSize, bool waitForDetection) {
            // Samples the camera item between start and end at about fps frames per second, writes
            // the sampled JPEG frames to output and, when waitForDetection is set, queues a padded
            // blob of each for the detector. The calling thread reads, one worker runs
            // ProcessQueue and the other stores results through DetectFromQueue.
            this.SetCancelRequested(false);
            int progress = 0;
            this.SetFrameIndex(0);
            this.SetIsDone(false);

            // These locals are captured by the worker lambdas, so they live in one shared closure;
            // passing them by ref hands the workers that storage, and later assignments here, such
            // as inputComplete, reach both threads.
            bool stopWorkers = false;
            bool inputComplete = false;
            bool detectionDone = false;

            ConcurrentQueue<FrameBlob> frameQueue = new ConcurrentQueue<FrameBlob>();
            ConcurrentQueue<FrameBlob> resultQueue = new ConcurrentQueue<FrameBlob>();

            // ProcessQueue receives both queues, DetectFromQueue drains resultQueue, and only this
            // thread fills frameQueue.
            Thread producer = new Thread(new ThreadStart(() => {
                this.detector.ProcessQueue(frameQueue, resultQueue, ref stopWorkers, ref inputComplete, ref detectionDone);
            }));
            Thread consumer = new Thread(new ThreadStart(() => {
                this.DetectFromQueue(resultQueue, ref stopWorkers, ref detectionDone);
            }));
            producer.Start();
            consumer.Start();

            // Without detection nothing is queued, so input is marked complete at once.
            if (!waitForDetection) {
                inputComplete = true;
            }

            // Highest source rate below 50 frames per second seen while stepping sequentially; at
            // the end it is replaced by frames per second of requested span when that span is
            // positive.
            double maxFps = 1d;

            double elapsedSeconds = 0d;
            // JPEG runs sample at a fixed 5 frames per second, whatever ConfigureAnalysis set.
            this.SetFps(5d);

            this.SetOutputPath(output);

            double duration = this.GetDurationSeconds(item, start, end);

            // Measures only time spent fetching from the source: it starts at the top of each pass
            // and stops before decoding or when no frame came back.
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

            try {
                VideoOS.Platform.Data.JPEGVideoSource jpegVideoSource =
                    new VideoOS.Platform.Data.JPEGVideoSource(item);
                // Unless the original size is kept, frames are requested at 1024 by 768, with the
                // aspect ratio setting applied to that request.
                if (!keepOriginalSize) {
                    jpegVideoSource.Width = 1024;
                    jpegVideoSource.Height = 768;
                }
                jpegVideoSource.SetKeepAspectRatio(true, false);

                jpegVideoSource.Init();
                // Positions the source at start before the loop; the loop's first pass asks for
                // the frame at or before start again.
                jpegVideoSource.GetAtOrBefore(start);

                DateTime nextTime = start;
                bool readNext = false;
                while (!this.IsCancelRequested()) {
                    timer.Start();
                    VideoOS.Platform.Data.JPEGData jpegData = null;
                    // readNext chooses between stepping to the next stored frame and seeking to
                    // nextTime; GetNext returning null ends reading.
                    if (readNext) {
                        jpegData = (VideoOS.Platform.Data.JPEGData)jpegVideoSource.GetNext();
                        if (jpegData == null) {
                            break;
                        }
                    } else {
                        jpegData = (VideoOS.Platform.Data.JPEGData)jpegVideoSource.GetAtOrBefore(nextTime);
                    }
                    if (jpegData != null) {
                        readNext = false;
                        DateTime frameTime = jpegData.DateTime;
                        // The first frame stamped after end stops reading.
                        if (frameTime > end) {
                            break;
                        }
                        // The step is the sampling interval rounded up to whole milliseconds: at 5
                        // frames per second it is 200 ms, so nextTime lies 200 ms after this
                        // frame.
                        int step = (int)Math.Ceiling(1000d / this.GetFps());
                        nextTime = frameTime.AddMilliseconds(step);
                        DateTime followingTime = jpegData.NextDateTime;
                        double gap = (followingTime - frameTime).TotalMilliseconds;
                        elapsedSeconds = (frameTime - start).TotalSeconds;
                        // When the following stored frame is at or past nextTime, or its time
                        // equals this frame's, the next pass steps with GetNext; otherwise it
                        // seeks to nextTime and skips the frames between. For a source with frames
                        // 40 ms apart and a 200 ms step, about four of every five are skipped.
                        if (frameTime == followingTime || followingTime >= nextTime) {
                            readNext = true;
                            double rate = 0d;
                            if (gap > 0d) {
                                rate = 1000d / gap;
                            }
                            // A 40 ms gap gives a rate of 25; gaps of 20 ms or less give 50 or
                            // more and are ignored.
                            if (rate < 50d && maxFps < rate) {
                                maxFps = rate;
                            }
                        }
                        try {
                            timer.Stop();
                            // An undecodable JPEG gives an empty Mat, which only reports progress;
                            // the frame index does not advance for it.
                            Mat mat = Cv2.ImDecode(jpegData.Bytes, ImreadModes.Color);
                            if (mat.Empty()) {
                                progress = (int)Math.Round(elapsedSeconds / duration * 100d, MidpointRounding.AwayFromZero);
                                if (progress > 100) {
                                    progress = 100;
                                }
                                this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));
                                continue;
                            }
                            // video 생성
                            if (!string.IsNullOrEmpty(this.GetOutputPath())) {
                                // The frame size is taken from each decoded frame, and
                                // DetectFromQueue reads it when scaling results.
                                this.SetFrameWidth(mat.Cols);
                                this.SetFrameHeight(mat.Rows);

                                // The writer is sized from the first written frame and receives
                                // the unpadded frame.
                                if (this.videoWriter == null) {
                                    this.videoWriter = new VideoWriter(
                                        this.GetOutputPath(), FourCC.XVID, this.GetFps(),
                                        new Size(this.GetFrameWidth(), this.GetFrameHeight()), true);
                                }
                                if (this.videoWriter.IsOpened()) {
                                    this.videoWriter.Write(mat);
                                }

                                // Frames more than 1.2 times wider than tall, or taller than wide,
                                // are padded to a black square with the image at the top left, so
                                // the 640 by 640 blob keeps the aspect ratio. A 1024 by 576 frame
                                // becomes 1024 by 1024, while 800 by 700 is left as it is.
                                int side = Math.Max(this.GetFrameWidth(), this.GetFrameHeight());
                                if (side > 1.2 * this.GetFrameWidth() || side > 1.2 * this.GetFrameHeight()) {
                                    Mat square = Mat.Zeros(side, side, MatType.CV_8UC3);
                                    Mat roi = new Mat(square, new Rect(0, 0, this.GetFrameWidth(), this.GetFrameHeight()));
                                    mat.CopyTo(roi);
                                    roi.Dispose();
                                    mat.Dispose();
                                    mat = square;
                                }

                                // The blob is scaled to the range 0 to 1, resized to 640 by 640
                                // with red and blue swapped and no crop, and carries the padded
                                // width and height.
                                if (waitForDetection) {
                                    frameQueue.Enqueue(new FrameBlob(CvDnn.BlobFromImage(mat, 1 / 255.0,
                                        new Size(640, 640), new Scalar(0d, 0d, 0d), true, false),
                                        mat.Width, mat.Height));
                                }
                                mat.Dispose();
                                // Back-pressure: once more than 15 blobs wait, reading pauses in
                                // 100 ms steps until 10 or fewer remain or a cancel arrives.
                                if (frameQueue.Count > 15) {
                                    while (frameQueue.Count > 10 && !this.IsCancelRequested()) {
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                        } catch (Exception) {
                        }

                        // Progress is the share of the requested span covered by this frame's
                        // time: 30 seconds into a 120-second span gives 25.
                        progress = (int)Math.Round(elapsedSeconds * 100d / duration, MidpointRounding.AwayFromZero);
                        if (progress > 100) {
                            progress = 100;
                        }
                        this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));
                        // Counts every fetched frame except empty decodes, whether or not it was
                        // written; it becomes the frame count in the summary.
                        this.SetFrameIndex(this.GetFrameIndex() + 1);
                    } else {
                        readNext = true;
                        timer.Stop();
                    }
                }
                if (jpegVideoSource != null) {
                    jpegVideoSource.Close();
                }
            } catch (Exception) {
            }

            if (this.videoWriter != null && this.videoWriter.IsOpened()) {
                this.videoWriter.Dispose();
                this.videoWriter = null;
            }
            this.videoWriter = null;
            // stopWorkers stops the consumer loop at once only on cancel. Otherwise the threads
            // drain the queues and are joined before the summary runs on a worker task.
            stopWorkers = this.IsCancelRequested();
            // IsDone turns true as soon as reading stops, while the workers may still be busy.
            this.SetIsDone(true);
            if (!this.IsCancelRequested()) {
                inputComplete = true;
                producer.Join();
                consumer.Join();
                if (duration > 0d) {
                    // The reported rate becomes frames per second of requested span: 300 frames
                    // over 60 seconds gives 5.
                    maxFps = this.GetFrameIndex() / duration;
                }
                // The summary handlers therefore run on a thread-pool thread, not on the thread
                // that called this method.
                Task.Run(new Action(() => {
                    this.summaryReady.Invoke(this.GetOutputPath(), this.GetFrameIndex(), maxFps, timer.Elapsed.TotalSeconds, StringTable.GetString12());
                }));
            }
        }

        // 정적 비디오 처리
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public void RunBitmapAnalysis(VideoOS.Platform.Item item, DateTime start, DateTime end, string output,
            bool keepOriginalSize, int videoType, bool waitForDetection) {

            // Works like RunJpegAnalysis but wraps raw bitmap planes from a BitmapVideoSource,
            // picks its rate from videoType, merges detector tracks with MergeTracks after the
            // workers end, and reports an access violation message as the summary status.
            this.SetCancelRequested(false);
            int progress = 0;
            this.SetFrameIndex(0);
            this.SetIsDone(false);

            string statusText = StringTable.GetString12();
            bool stopWorkers = false;
            bool inputComplete = false;
            bool detectionDone = false;

            ConcurrentQueue<FrameBlob> frameQueue = new ConcurrentQueue<FrameBlob>();
            ConcurrentQueue<FrameBlob> resultQueue = new ConcurrentQueue<FrameBlob>();

            Thread producer = new Thread(new ThreadStart(
                () => {
                    this.detector.ProcessQueue(frameQueue, resultQueue,
                    ref stopWorkers, ref inputComplete, ref detectionDone);
                }));

            Thread consumer = new Thread(new ThreadStart(
                () => {
                    this.DetectFromQueue(resultQueue,
                        ref stopWorkers, ref detectionDone);
                }));

            producer.Start();
            consumer.Start();

            if (!waitForDetection) {
                inputComplete = true;
            }

            double maxFps = 1d;

            double elapsedSeconds = 0d;
            // videoType 1 samples at 12 frames per second, any other value at 5.
            if (videoType == 1) {
                this.SetFps(12d);
            } else {
                this.SetFps(5d);
            }

            this.SetOutputPath(output);

            double duration = this.GetDurationSeconds(item, start, end);

            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();

            try {
                VideoOS.Platform.Data.BitmapVideoSource bitmapVideoSource = new VideoOS.Platform.Data.BitmapVideoSource(item);

                if (!keepOriginalSize) {
                    bitmapVideoSource.Width = 1024;
                    bitmapVideoSource.Height = 768;
                }

                bitmapVideoSource.SetKeepAspectRatio(true, false);
                bitmapVideoSource.Init();
                bitmapVideoSource.GetAtOrBefore(start);

                DateTime nextTime = start;
                bool readNext = false;

                while (!this.IsCancelRequested()) {
                    timer.Start();
                    VideoOS.Platform.Data.BitmapData bitmapData = null;
                    // videoType 0 reads every stored frame in order with GetNext, so for it the
                    // sampling step affects only the rate bookkeeping.
                    if (readNext || videoType == 0) {
                        bitmapData = (VideoOS.Platform.Data.BitmapData)bitmapVideoSource.GetNext();
                        if (bitmapData == null) {
                            break;
                        }
                    } else {
                        bitmapData = (VideoOS.Platform.Data.BitmapData)bitmapVideoSource.GetAtOrBefore(nextTime);
                    }
                    if (bitmapData != null) {
                        readNext = false;
                        DateTime frameTime = bitmapData.DateTime;
                        if (frameTime > end) {
                            // Each BitmapData holds native memory and is disposed before the pass
                            // ends, this exit included.
                            bitmapData.Dispose();
                            break;
                        }
                        int step = (int)Math.Ceiling(1000d / this.GetFps());
                        nextTime = frameTime.AddMilliseconds(step);
                        DateTime followingTime = bitmapData.NextDateTime;
                        double gap = (followingTime - frameTime).TotalMilliseconds;
                        elapsedSeconds = (frameTime - start).TotalSeconds;
                        if (frameTime == followingTime || followingTime >= nextTime) {
                            readNext = true;
                            double rate = 0d;
                            if (gap > 0d) {
                                rate = 1000d / gap;
                            }
                            if (rate < 50d && maxFps < rate) {
                                maxFps = rate;
                            }
                        }
                        try {
                            // Plane 0 is read as 8-bit three-channel pixels with its own row
                            // stride.
                            int width = bitmapData.GetPlaneWidth(0);
                            int height = bitmapData.GetPlaneHeight(0);
                            int stride = bitmapData.GetPlaneStride(0);
                            IntPtr bytes = bitmapData.GetPlanePointer(0);

                            timer.Stop();
                            // The Mat wraps the plane memory with its stride and does not copy it,
                            // so the bitmap is disposed only after the frame has been used. An access
                            // violation from the native read is kept as the summary status.
                            Mat image = Mat.FromPixelData(height, width,
                                MatType.CV_8UC3, bytes, stride);

                            // An empty Mat reports progress and skips to the next pass without
                            // counting the frame.
                            if (image.Empty()) {
                                progress = (int)Math.Round(elapsedSeconds / duration * 100d, MidpointRounding.AwayFromZero);
                                if (progress > 100) {
                                    progress = 100;
                                }
                                this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));
                                bitmapData.Dispose();
                                continue;
                            }
                            // video 생성
                            if (!string.IsNullOrEmpty(this.GetOutputPath())) {
                                this.SetFrameWidth(image.Cols);
                                this.SetFrameHeight(image.Rows);

                                if (this.videoWriter == null) {
                                    this.videoWriter = new VideoWriter(
                                            this.GetOutputPath(), FourCC.XVID, this.GetFps(),
                                            new Size(this.GetFrameWidth(), this.GetFrameHeight()), true);
                                }

                                if (this.videoWriter.IsOpened()) {
                                    this.videoWriter.Write(image);
                                }

                                // Unlike the JPEG run, the index here counts only frames that
                                // reached the output block, so with no output path it stays 0 and
                                // the summary reports no frames.
                                this.SetFrameIndex(this.GetFrameIndex() + 1);
                                int side = Math.Max(this.GetFrameWidth(), this.GetFrameHeight());

                                if (side > 1.2 * this.GetFrameWidth() || side > 1.2 * this.GetFrameHeight()) {
                                    // The square is disposed by its using block, so a clone of it
                                    // replaces the image.
                                    using (Mat square = Mat.Zeros(side, side, MatType.CV_8UC3)) {
                                        using (Mat roi = new Mat(square, new Rect(0, 0, this.GetFrameWidth(), this.GetFrameHeight()))) {
                                            image.CopyTo(roi);
                                            image.Dispose();
                                            image = square.Clone();
                                        }
                                    }
                                }

                                if (waitForDetection) {
                                    frameQueue.Enqueue(new FrameBlob(CvDnn.BlobFromImage(image, 1 / 255.0,
                                        new Size(640, 640), new Scalar(0d, 0d, 0d), true, false),
                                        image.Width, image.Height));
                                }

                                image.Dispose();
                                if (frameQueue.Count > 15) {
                                    while (frameQueue.Count > 10 && !this.IsCancelRequested()) {
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                        } catch (AccessViolationException ex) {
                            // Only the message is kept; the pass still disposes the bitmap and
                            // reports progress.
                            statusText = ex.Message;
                        } catch (Exception) {
                        }
                        bitmapData.Dispose();
                        progress = (int)Math.Round(elapsedSeconds * 100d / duration, MidpointRounding.AwayFromZero);
                        if (progress > 100) {
                            progress = 100;
                        }
                        this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));
                    } else {
                        readNext = true;
                        timer.Stop();
                    }
                }
                if (bitmapVideoSource != null) {
                    bitmapVideoSource.Close();
                }
            } catch (Exception) {
            }

            if (this.videoWriter != null && this.videoWriter.IsOpened()) {
                this.videoWriter.Dispose();
                this.videoWriter = null;
            }

            this.videoWriter = null;
            stopWorkers = this.IsCancelRequested();
            this.SetIsDone(true);
            if (!this.IsCancelRequested()) {
                inputComplete = true;
                producer.Join();
                consumer.Join();
                // Unlike the JPEG run, this run merges tracks; FrameDetections is no longer
                // written once both joins have returned.
                this.MergeTracks();

                if (duration > 0d) {
                    maxFps = this.GetFrameIndex() / duration;
                }

                Task.Run(new Action(() => {
                    this.summaryReady.Invoke(this.GetOutputPath(), this.GetFrameIndex(), maxFps, timer.Elapsed.TotalSeconds, statusText);
                }));
            }
        }

        public void RunCaptureAnalysis() {
            // Runs detection over the file opened by ConfigureAnalysis without writing video:
            // every readable frame is padded, turned into a blob and queued, then after the
            // workers finish the tracks are merged and exportFinished fires.
            this.SetCancelRequested(false);
            int progress = 0;
            this.SetFrameIndex(0);
            this.SetIsDone(false);

            bool stopWorkers = false;
            bool inputComplete = false;
            bool detectionDone = false;

            // Every frame is queued here; there is no switch to skip detection.
            ConcurrentQueue<FrameBlob> inputQueue = new ConcurrentQueue<FrameBlob>();
            ConcurrentQueue<FrameBlob> outputQueue = new ConcurrentQueue<FrameBlob>();

            Thread producer = new Thread(new ThreadStart(() => {
                this.detector.ProcessQueue(inputQueue, outputQueue, ref stopWorkers, ref inputComplete, ref detectionDone);
            }));

            Thread consumer = new Thread(new ThreadStart(() => {
                this.DetectFromQueue(outputQueue, ref stopWorkers, ref detectionDone);
            }));
            producer.Start();
            consumer.Start();

            try {
                while (!this.IsCancelRequested()) {
                    Mat frame = new Mat();
                    this.capture.Read(frame);

                    // An empty read ends the run once frameIndex reaches frameCount; before that
                    // it repositions and advances the index as Run does.
                    if (frame.Empty()) {
                        if (this.GetFrameIndex() >= this.GetFrameCount()) {
                            break;
                        }
                        this.capture.Set(VideoCaptureProperties.PosFrames,
                            this.GetStartFrame() + this.GetFrameIndex());

                        this.SetFrameIndex(this.GetFrameIndex() + 1);
                        // Same truncated integer percentage as Run: frame 50 of 200 gives 25.
                        progress = (int)Math.Round((double)(this.GetFrameIndex() * 100 / this.GetFrameCount()), MidpointRounding.AwayFromZero);
                        if (progress > 100) {
                            progress = 100;
                        }
                        this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));
                    } else {
                        // The frame size is updated from each frame and read by DetectFromQueue
                        // when it scales results.
                        this.SetFrameWidth(frame.Cols);
                        this.SetFrameHeight(frame.Rows);

                        int side = Math.Max(this.GetFrameWidth(), this.GetFrameHeight());
                        // Same 1.2 padding rule as the camera runs: a 1920 by 1080 frame becomes a
                        // 1920 by 1920 square.
                        if (side > 1.2 * this.GetFrameWidth() || side > 1.2 * this.GetFrameHeight()) {
                            Mat square = Mat.Zeros(side, side, MatType.CV_8UC3);
                            Mat roi = new Mat(square, new Rect(0, 0, this.GetFrameWidth(), this.GetFrameHeight()));

                            frame.CopyTo(roi);

                            roi.Dispose();
                            frame.Dispose();
                            frame = square;
                        }

                        // The blob carries the padded size, while detection scaling uses the
                        // unpadded size stored above.
                        inputQueue.Enqueue(new FrameBlob(CvDnn.BlobFromImage(frame, 1 / 255.0,
                            new Size(640, 640), new Scalar(0d, 0d, 0d), true, false),
                            frame.Width, frame.Height));
                        frame.Dispose();

                        // Same back-pressure as the camera runs: above 15 queued blobs, wait until
                        // 10 or fewer remain.
                        if (inputQueue.Count > 15) {
                            while (inputQueue.Count > 10 && !this.IsCancelRequested()) {
                                Thread.Sleep(100);
                            }
                        }

                        progress = (int)Math.Round((double)(this.GetFrameIndex() * 100 / this.GetFrameCount()), MidpointRounding.AwayFromZero);
                        if (progress > 100) {
                            progress = 100;
                        }
                        this.progressChanged?.Invoke(this, new ProgressEventArgs(progress));

                        this.SetFrameIndex(this.GetFrameIndex() + 1);
                        // The count is the end frame less the start frame, and the end frame
                        // belongs to the range, so this stops only after the index passes the
                        // count; progress reaches 100 on the end frame. The playback loop stops at
                        // the count itself.
                        if (this.GetFrameIndex() > this.GetFrameCount()) {
                            break;
                        }
                    }
                }
                this.capture.Release();
            } catch (Exception) {
            }

            // A cancel stops the consumer loop; without one, input is marked complete and both
            // workers are joined before MergeTracks.
            stopWorkers = this.IsCancelRequested();
            this.SetIsDone(true);
            if (!this.IsCancelRequested()) {
                inputComplete = true;
                producer.Join();
                consumer.Join();
                this.MergeTracks();
                // exportFinished fires only after a run that was not cancelled.
                this.exportFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        // 비동기
        public void DetectFromQueue(ConcurrentQueue<FrameBlob> queue, ref bool stop, ref bool finished) {
            // index numbers blobs in the order they are dequeued, from 0 on each call, and becomes
            // the frame key in FrameDetections and TracksByLabel; it matches the reading loop's
            // frame index only while every counted frame was queued.
            int index = 0;
            // The loop ends when stop is set, or when the queue is empty and finished is true, so
            // a normal finish processes every queued item first.
            while (!stop) {
                // An exception from one item is swallowed and the loop moves on to the next.
                try {
                    FrameBlob item;

                    if (queue.TryDequeue(out item)) {
                        // Each blob is detected with tracking, scaled with the frame size current
                        // at dequeue time and circleScale, then its native memory is released.
                        this.RunDetection(item, this.GetFrameWidth(), this.GetFrameHeight(), index, this.GetCircleScale(), true);
                        item.Blob.Release();
                        index++;
                    } else {
                        if (finished) {
                            break;
                        }
                        // With nothing queued the loop polls every 10 ms.
                        Thread.Sleep(10);
                    }
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Uses the stored class ids, selection settings, kernel and scale, so ConfigureAnalysis or
        /// Reset must have set them.
        /// </summary>
        private Mat ApplyRedaction(Mat frame, int index) {
            return this.BuildMask(frame, this.GetFirstClass(), this.GetSecondClass(), this.GetThirdClass(), index,
                this.GetInverseSelection(), this.GetBlurBackground(), this.GetBlurSize(), this.GetCircleScale(), this.GetUseDetection());
        }

        /// <summary>
        /// Combines cached or fresh detections for the frame index with interpolated and tweened
        /// shapes, then blurs the frame where they are selected; the returned Mat is the input
        /// frame, changed in place.
        /// </summary>
        public Mat BuildMask(Mat frame, int classA, int classB, int classC, int index,
            bool? inverse, bool? background, int kernelSize, double scale, bool detect) {

            return this.RedactDetections(frame, index,
                this.GetDetections(frame, index, false, scale, detect),
                classA, classB, classC, inverse, background, kernelSize, scale);
        }

        // 영상 저장 시 화면에 표시될 인식 결과 생성
        private Mat RedactDetections(Mat frame, int index,
            List<List<double>> detections, int classA, int classB, int classC,
            bool? inverse, bool? background, int kernelSize, double scale) {

            // Single-channel mask of the frame's size: 255 marks pixels to blur, 0 pixels to keep.
            Mat mask = new Mat(frame.Rows, frame.Cols,
                MatType.CV_8UC1, new Scalar(0d, 0d, 0d));

            // With background blurring the mask starts fully set, so shapes drawn in 0 keep
            // objects sharp against a blurred background.
            if (background.GetValueOrDefault()) {
                mask.SetTo(new Scalar(255d, 255d, 255d));
            }

            foreach (List<double> detection in detections) {
                // Lists without a value at index 6 are skipped, so entries need all seven values
                // to be drawn.
                if (detection.Count > 6) {
                    int classId = (int)detection[4];

                    if (classId == classB
                        || classId == classA
                        || classId == classC) {

                        // forced is 1 for shapes from InterpolateTrack; here it clears the shape
                        // to 0 whenever the blur test below does not draw it.
                        int forced = (int)detection[6];
                        // Class 1 is drawn as a circle around the box centre, any other selected
                        // class as a filled box.
                        if (classId == 1) {
                            double width = Math.Abs(detection[0] - detection[2]);
                            double height = Math.Abs(detection[1] - detection[3]);

                            // The radius is half the longer side times scale: a 40 by 60 box at
                            // scale 1.5 gives 45.
                            double radius = Math.Max(width, height) * scale / 2d;

                            string trackId = detection[5].ToString(CultureInfo.InvariantCulture);

                            bool blurIt = false;
                            bool excluded = false;
                            // A flagged track is excluded when its flag is false; a true flag
                            // lifts the exclusion.
                            if (this.GetRegionFlags().ContainsKey(trackId)) {
                                excluded = true;
                                bool flag;
                                this.GetRegionFlags().TryGetValue(trackId, out flag);
                                if (flag) {
                                    excluded = false;
                                }
                            }

                            // With inverse false, tracks not excluded are chosen for blurring;
                            // with inverse true, only excluded tracks are. A null inverse chooses
                            // none.
                            if (!excluded && inverse == false) {
                                blurIt = true;
                            } else if (excluded && inverse.GetValueOrDefault()) {
                                blurIt = true;
                            }

                            // A chosen shape is set to 255 only when background is exactly false;
                            // otherwise it is set to 0 when it was not chosen and background is
                            // on, or when forced. With background on, inverse false and a plain
                            // detected track, neither test holds, so the shape stays inside the
                            // blurred background.
                            if (blurIt && background == false) {
                                mask.Circle((int)(detection[0] + detection[2]) / 2, (int)(detection[1] + detection[3]) / 2,
                                    (int)radius, new Scalar(255d, 255d, 255d), -1, LineTypes.Link8, 0);
                            } else if (!blurIt && background.GetValueOrDefault() || forced == 1) {
                                mask.Circle((int)(detection[0] + detection[2]) / 2, (int)(detection[1] + detection[3]) / 2,
                                    (int)radius, new Scalar(0d, 0d, 0d), -1, LineTypes.Link8, 0);
                            }

                            // A track whose id equals this StringTable value gets a filled black
                            // dot of radius 10 on the frame itself, before blurring, so the dot is
                            // blurred too where its area is masked.
                            if (trackId == StringTable.GetString118()) {
                                frame.Circle((int)(detection[0] + detection[2]) / 2, (int)(detection[1] + detection[3]) / 2,
                                    10, new Scalar(0d, 0d, 0d), -1, LineTypes.Link8, 0);
                            }
                        } else {
                            // Box corners are truncated to integers; width and height are the
                            // right and bottom minus these.
                            int left = (int)detection[0];
                            int top = (int)detection[1];

                            string trackId = detection[5].ToString(CultureInfo.InvariantCulture);
                            bool blurIt = false;
                            bool excluded = false;
                            if (this.GetRegionFlags().ContainsKey(trackId)) {
                                excluded = true;
                                bool flag;
                                this.GetRegionFlags().TryGetValue(trackId, out flag);
                                if (flag) {
                                    excluded = false;
                                }
                            }

                            if (!excluded && inverse == false) {
                                blurIt = true;
                            } else if (excluded && inverse.GetValueOrDefault()) {
                                blurIt = true;
                            }

                            if (blurIt && background == false) {
                                mask.Rectangle(new Rect((int)detection[0], (int)detection[1],
                                    (int)detection[2] - left, (int)detection[3] - top),
                                    new Scalar(255d, 255d, 255d), -1, LineTypes.Link8, 0);
                            } else if (!blurIt && background.GetValueOrDefault() || forced == 1) {
                                mask.Rectangle(new Rect((int)detection[0], (int)detection[1],
                                    (int)detection[2] - left, (int)detection[3] - top),
                                    new Scalar(0d, 0d, 0d), -1, LineTypes.Link8, 0);
                            }

                            // Each of two StringTable ids gets a filled box in its own colour
                            // painted on the frame, covering the object before the blur step.
                            if (trackId == StringTable.GetString118()) {
                                frame.Rectangle(new Rect((int)detection[0], (int)detection[1],
                                    (int)detection[2] - left, (int)detection[3] - top),
                                    new Scalar(255d, 0d, 0d), -1, LineTypes.Link8, 0);
                            }
                            if (trackId == StringTable.GetString119()) {
                                frame.Rectangle(new Rect((int)detection[0], (int)detection[1],
                                    (int)detection[2] - left, (int)detection[3] - top),
                                    new Scalar(255d, 233d, 0d), -1, LineTypes.Link8, 0);
                            }
                        }
                    }
                }
            }

            // The mask already holds 0 or 255, so thresholding at 0 keeps those and turns any
            // other non-zero value into 255.
            Cv2.Threshold(mask, mask, 0d, 255d, ThresholdTypes.Binary);
            return this.BlurMasked(frame, mask, index, kernelSize);
        }

        // 획득된 프레임에 이미지 블러링 처리
        private Mat BlurMasked(Mat frame, Mat mask, int index, int kernelSize) {
            // Manual circles and regions are painted after the detection shapes, so they override
            // them where they overlap.
            this.ApplyManualMasks(mask, index);

            Mat blurred = new Mat();
            // Kernels above 41 use sigma 50, smaller ones sigma 15; OpenCV requires odd positive
            // kernel sides.
            if (kernelSize > 41) {
                Cv2.GaussianBlur(frame, blurred, new Size(kernelSize, kernelSize),
                    50d, 50d, BorderTypes.Default);
            } else {
                Cv2.GaussianBlur(frame, blurred, new Size(kernelSize, kernelSize),
                    15d, 15d, BorderTypes.Default);
            }

            // The mask is built at the frame's size, so this resize applies only to a mask of
            // another size.
            if (mask.Cols != frame.Cols || mask.Rows != frame.Rows) {
                Cv2.Resize(mask, mask, new Size(frame.Cols, frame.Rows), 0d, 0d, InterpolationFlags.Lanczos4);
            }

            // A 3 by 3 opening removes specks smaller than the kernel, then a 7 by 7 closing fills
            // small gaps; the border value 255 treats the outside as set, so areas touching the
            // image edge are not eroded.
            Mat openKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3), new Point(-1, -1));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, openKernel,
                new Point(-1, -1), 1, BorderTypes.Constant, new Scalar(255d, 255d, 255d));

            Mat closeKernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(7, 7), new Point(-1, -1));
            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, closeKernel,
                new Point(-1, -1), 1, BorderTypes.Constant, new Scalar(255d, 255d, 255d));

            // Copies blurred pixels only where the mask is non-zero, so the frame keeps its own
            // pixels elsewhere and is returned changed.
            blurred.CopyTo(frame, mask);

            blurred.Dispose();
            mask.Dispose();
            return frame;
        }

        private void ApplyManualMasks(Mat mask, int index) {
            // Masks and regions are stored in 320 by 240 space: a 1280 by 720 mask gives factors 4
            // and 3, so a circle at (160, 120) with radius 10 lands at (640, 360) with radius 40,
            // the radius using the x factor.
            double scaleX = mask.Width / 320d;
            double scaleY = mask.Height / 240d;

            if (this.GetCircleMasks().ContainsKey(index)) {
                foreach (MaskRegion region in this.GetCircleMasks()[index]) {
                    int centerX = (int)Math.Round(scaleX * region.Center.X, 0);
                    int centerY = (int)Math.Round(scaleY * region.Center.Y, 0);

                    // Blur circles set the mask to 255, others clear it to 0 to keep that area
                    // sharp.
                    if (region.Blur) {
                        Cv2.Circle(mask, new Point(centerX, centerY),
                            (int)(scaleX * region.Radius), new Scalar(255d), -1, LineTypes.Link8, 0);
                    } else {
                        Cv2.Circle(mask, new Point(centerX, centerY),
                            (int)(scaleX * region.Radius), new Scalar(0d), -1, LineTypes.Link8, 0);
                    }
                }
            }

            // 선택 영역 블러 처리
            if (this.GetRegions().Count > 0) {
                // Regions are painted last, so they override manual circles and detections.
                foreach (KeyValuePair<string, ObjectTracker> region in this.GetRegions()) {
                    List<List<Point>> contours = new List<List<Point>>();
                    List<Point> contour = new List<Point>();

                    foreach (Point point in region.Value.GetPoints()) {
                        contour.Add(new Point(scaleX * point.X, scaleY * point.Y));
                    }

                    contours.Add(contour);

                    // An active region is blurred, an inactive one is kept sharp.
                    if (region.Value.IsActive) {
                        mask.FillPoly(contours, new Scalar(255d), LineTypes.Link8, 0, null);
                    } else {
                        mask.FillPoly(contours, new Scalar(0d), LineTypes.Link8, 0, null);
                    }
                }
            }
        }

        /// <summary>
        /// Only the part of the key before the first ';' names the region; String.Split returns at
        /// least one element, so parts[0] exists.
        /// </summary>
        public void SetRegionActive(string key, bool active) {
            string[] parts = key.Split(';');
            if (this.GetRegions().Count > 0 && parts.Length != 0 && this.GetRegions().ContainsKey(parts[0])) {
                ObjectTracker tracker = this.GetRegions()[parts[0]];
                tracker.IsActive = active;
                // The tracker is written back so the change holds even if ObjectTracker is a value
                // type.
                this.GetRegions()[parts[0]] = tracker;
            }
        }

        /// <summary>
        /// Uses the same key format as SetRegionActive; unknown keys are ignored.
        /// </summary>
        public void RemoveRegion(string key) {
            string[] parts = key.Split(';');
            if (this.GetRegions().Count > 0 && parts.Length != 0 && this.GetRegions().ContainsKey(parts[0])) {
                this.GetRegions().Remove(parts[0]);
            }
        }

        /// <summary>
        /// Walks FrameDetections frame by frame following each class's track ids: when a stored id
        /// goes missing and a newly added id of the same class overlaps it, boxes for the frames in
        /// between go to TweenedShapes and the old id is dropped; an id missing for more than
        /// maxGap frames is dropped without tweening.
        /// </summary>
        public void MergeTracks() {
            // The gap limit is two seconds of frames with fps truncated first: 12.5 frames per
            // second gives 24.
            int maxGap = (int)this.GetFps() * 2;

            Dictionary<int, Dictionary<string, TrackObject>> store = new Dictionary<int, Dictionary<string, TrackObject>>();

            foreach (KeyValuePair<int, List<List<double>>> frameEntry in this.FrameDetections) {
                int frameKey = frameEntry.Key; // frame no

                // current holds this frame's ids by class, added the ids new to the store, and
                // missing the stored ids absent from this frame.
                Dictionary<int, Dictionary<string, TrackObject>> current = new Dictionary<int, Dictionary<string, TrackObject>>();
                Dictionary<int, List<TrackObject>> added = new Dictionary<int, List<TrackObject>>();
                Dictionary<int, Dictionary<string, TrackObject>> missing = new Dictionary<int, Dictionary<string, TrackObject>>();

                foreach (List<double> detection in frameEntry.Value) {
                    int classId = (int)detection[4];
                    string trackId = detection[5].ToString(CultureInfo.InvariantCulture);

                    System.Windows.Rect bounds = new System.Windows.Rect(
                        detection[0], detection[1], detection[2] - detection[0], detection[3] - detection[1]);

                    if (!current.ContainsKey(classId)) {
                        current[classId] = new Dictionary<string, TrackObject>();
                    }
                    // StartFrame -1 marks a track that has not gone missing yet.
                    current[classId][trackId] = new TrackObject(trackId, detection, bounds, -1);
                }

                // The first frame seeds the store, and all its ids count as new.
                if (store.Count == 0) {
                    store = current;
                    added = current.ToDictionary(entry => entry.Key, entry => entry.Value.Values.ToList<TrackObject>());
                } else {
                    List<int> classIds = store.Keys.Union(current.Keys).ToList();

                    foreach (int classId in classIds) {
                        List<TrackObject> newTracks = new List<TrackObject>();
                        List<TrackObject> lostTracks = new List<TrackObject>();

                        // Tracks already in the store are not replaced by later sightings, so a
                        // stored track keeps the box from the frame it was first added.
                        if (current.ContainsKey(classId) && store.ContainsKey(classId)) {
                            lostTracks = store[classId].Where(entry =>
                                !current[classId].ContainsKey(entry.Key)).Select(
                                entry => entry.Value).ToList<TrackObject>();

                            newTracks = current[classId].Where(entry =>
                                !store[classId].ContainsKey(entry.Key)).Select(
                                entry => entry.Value).ToList<TrackObject>();
                        } else {
                            if (current.ContainsKey(classId)) {
                                newTracks = current[classId].Values.ToList<TrackObject>();
                            }

                            if (store.ContainsKey(classId)) {
                                lostTracks = store[classId].Values.ToList<TrackObject>();
                            }
                        }

                        if (newTracks.Count > 0) {
                            if (!store.ContainsKey(classId)) {
                                store[classId] = new Dictionary<string, TrackObject>();
                            }

                            foreach (TrackObject track in newTracks) {
                                store[classId][track.Id] = track;
                            }
                            added[classId] = newTracks;
                        }
                        if (lostTracks.Count > 0) {
                            if (!missing.ContainsKey(classId)) {
                                missing[classId] = new Dictionary<string, TrackObject>();
                            }
                            foreach (TrackObject track in lostTracks) {
                                missing[classId][track.Id] = track;
                            }
                        }
                    }
                }

                // The loop runs over a copy because each class entry of store is replaced by its
                // kept tracks inside it.
                foreach (KeyValuePair<int, Dictionary<string, TrackObject>> classEntry in new Dictionary<int, Dictionary<string, TrackObject>>(store)) {
                    int classId = classEntry.Key;
                    Dictionary<string, TrackObject> kept = new Dictionary<string, TrackObject>();

                    foreach (KeyValuePair<string, TrackObject> trackEntry in classEntry.Value) {
                        bool matched = false;
                        TrackObject match = default(TrackObject);
                        TrackObject track = trackEntry.Value;

                        if (missing.ContainsKey(classId)) {
                            TrackObject lost;
                            if (missing[classId].TryGetValue(track.Id, out lost)) {

                                // StartFrame records the first frame a track was missing and stays
                                // there on later misses.
                                if (track.StartFrame == -1) {
                                    track.StartFrame = frameKey;
                                }

                                // A lost track matches the first newly added track of its class
                                // whose box intersects its own.
                                if (added.ContainsKey(classId)) {
                                    foreach (TrackObject candidate in added[classId]) {
                                        if (track.Bounds.IntersectsWith(candidate.Bounds)) {
                                            matched = true;
                                            match = candidate;
                                            break;
                                        }
                                    }
                                }

                                if (matched) {
                                    // The tween moves from the lost box toward the matched box.
                                    for (int frame = track.StartFrame; frame < frameKey; frame++) {
                                        TrackObject tween = new TrackObject(track);

                                        if (!this.TweenedShapes.ContainsKey(frame)) {
                                            this.TweenedShapes[frame] = new List<List<double>>();
                                        }

                                        System.Windows.Rect result = new System.Windows.Rect(0d, 0d, 0d, 0d);
                                        // Values 2 and 3 hold x2 and y2, so passing them through
                                        // Width and Height still moves each of the four corner
                                        // values linearly.
                                        System.Windows.Rect from = new System.Windows.Rect(
                                            tween.Values[0], tween.Values[1], tween.Values[2], tween.Values[3]);
                                        System.Windows.Rect to = new System.Windows.Rect(
                                            match.Values[0], match.Values[1], match.Values[2], match.Values[3]);

                                        int span = frameKey - track.StartFrame;
                                        // Each frame from StartFrame up to the one before frameKey
                                        // gets a box at ratio (frame - StartFrame) / span: with
                                        // StartFrame 10, frameKey 14 and x going from 100 to 140,
                                        // frame 12 gets 120 and frame 10 the lost box itself.
                                        double ratio = (double)(frame - track.StartFrame) / (double)span;
                                        double offsetX = (to.X - from.X) * ratio;
                                        double offsetY = (to.Y - from.Y) * ratio;
                                        result.X = from.X + offsetX;
                                        result.Y = from.Y + offsetY;
                                        double width = from.Width * (1d - ratio) + to.Width * ratio;
                                        double height = from.Height * (1d - ratio) + to.Height * ratio;

                                        if (result.Width < 0d) {
                                            width = 0d;
                                        }
                                        if (result.Height < 0d) {
                                            height = 0d;
                                        }
                                        result.Width = width;
                                        result.Height = height;

                                        tween.Values[0] = result.X;
                                        tween.Values[1] = result.Y;
                                        tween.Values[2] = result.Width;
                                        tween.Values[3] = result.Height;
                                        this.TweenedShapes[frame].Add(tween.Values);
                                    }
                                } else if (frameKey - track.StartFrame <= maxGap) {
                                    kept[trackEntry.Key] = track;
                                }
                            } else {
                                kept[trackEntry.Key] = track;
                            }
                        } else {
                            kept[trackEntry.Key] = track;
                        }
                    }
                    store[classId] = kept;
                }
            }
        }

        // 이미지 인식 처리부
        private List<List<double>> RunDetection(FrameBlob blob,
           int width, int height, int index, double scale, bool tracking) {

            // Runs the detector on one blob, tracking or plain, and for an index of 0 or more
            // stores the raw list in FrameDetections and one entry per detection in TracksByLabel,
            // scaled to 320 by 240. A negative index only returns the list; an exception stops the
            // storing and the list is returned as it stands.
            List<List<double>> result = new List<List<double>>();

            try {
                if (this.detector != null) {
                    if (tracking) {
                        // Tracking passes the blob's padded size; plain detection passes only the
                        // blob.
                        result = this.detector.TrackSingleBlob(blob.Blob, blob.Width, blob.Height);
                    } else {
                        result = this.detector.Detect(blob.Blob);
                    }

                    if (index >= 0) {
                        this.FrameDetections[index] = result;

                        foreach (List<double> detection in result) {
                            int classId = (int)detection[4];
                            string trackId = detection[5].ToString(CultureInfo.InvariantCulture);

                            System.Windows.Rect rect = new System.Windows.Rect(0d, 0d, 0d, 0d);

                            CircleShape circle = new CircleShape(new System.Windows.Point(0d, 0d), 0d);

                            // Counts grow once per new track id: class 1 adds to Heads, 0 to
                            // Bodies, 2 to LicensePlates.
                            if (!this.TracksByLabel.ContainsKey(trackId)) {
                                this.TracksByLabel[trackId] = new SortedDictionary<int, RedactionEntry>();

                                if (classId == 1) {
                                    this.Counts.Heads++;
                                } else if (classId == 0) {
                                    this.Counts.Bodies++;
                                } else if (classId == 2) {
                                    this.Counts.LicensePlates++;
                                }
                            }

                            // Rect's Width and Height hold x2 and y2 here, so the real box size is
                            // their distance from X and Y.
                            System.Windows.Rect box = new System.Windows.Rect(detection[0], detection[1],
                                detection[2], detection[3]);

                            double boxWidth = Math.Abs(box.Width - box.X);
                            double boxHeight = Math.Abs(box.Height - box.Y);

                            // Scaling to reference space: a 1280 by 720 frame gives 0.25 and one
                            // third, so a box from (400, 300) to (480, 360) is stored with its
                            // centre at (110, 110).
                            double scaleX = 320d / width;
                            double scaleY = 240d / height;

                            double centerX = (box.X + box.Width) / 2d;
                            double centerY = (box.Y + box.Height) / 2d;

                            double scaledCenterX = scaleX * centerX;
                            double scaledCenterY = scaleY * centerY;

                            double scaledLeft = scaleX * box.X;
                            double scaledTop = scaleY * box.Y;

                            double scaledWidth = scaleX * boxWidth;
                            double scaledHeight = scaleY * boxHeight;

                            // For circles the stored value is the longer side times scale times
                            // the x factor, the full side rather than half; InterpolateTrack reads
                            // it back as Diameter. The box above at scale 1 gives 80 times 0.25,
                            // which is 20.
                            if (classId == 1) {
                                double radius = Math.Max(boxWidth, boxHeight);
                                radius = radius * scale * scaleX;

                                circle = new CircleShape(new System.Windows.Point(scaledCenterX, scaledCenterY), radius);
                            } else {
                                // Other classes become an integer-truncated box in reference
                                // space.
                                rect = new System.Windows.Rect((int)scaledLeft, (int)scaledTop,
                                    (int)scaledWidth, (int)scaledHeight);
                            }

                            // A later call for the same id and index overwrites this entry.
                            this.TracksByLabel[trackId][index] = new RedactionEntry(classId, circle, rect);
                        }
                    }
                }
            } catch (Exception) {
            }

            return result;
        }

        public List<List<double>> GetDetections(Mat frame, int index, bool forceDetect, double scale, bool detect) {

            List<List<double>> detections = new List<List<double>>();

            // With detect on, a cached frame's detections are reused unless forceDetect is set;
            // otherwise the whole frame is detected without tracking and RunDetection caches the
            // result.
            if (detect) {
                if (!forceDetect && this.FrameDetections.ContainsKey(index)) {
                    detections = this.FrameDetections[index];
                } else {
                    detections = this.RunDetection(new FrameBlob(frame, frame.Width, frame.Height), frame.Width, frame.Height, index, scale, false);
                }
            }

            // Shapes go into a new list, so appending leaves the cached detection lists unchanged.
            List<List<double>> combined = new List<List<double>>(detections);

            if (this.InterpolatedShapes.ContainsKey(index)) {
                combined.AddRange(this.InterpolatedShapes[index]);
            }
            if (this.TweenedShapes.ContainsKey(index)) {
                combined.AddRange(this.TweenedShapes[index]);
            }
            return combined;
        }

        /// <summary>
        /// Returns boxes of one class for a frame, keyed by track id, a StringTable separator and
        /// the class id, leaving out any flagged track. Detector boxes come first, and interpolated
        /// boxes with the same key replace them.
        /// </summary>
        public Dictionary<string, System.Windows.Rect> GetMaskRects(int index, int classId) {

            Dictionary<string, System.Windows.Rect> rects = new Dictionary<string, System.Windows.Rect>();

            try {
                if (this.detector != null) {
                    List<List<double>> detections = new List<List<double>>();

                    if (this.FrameDetections.ContainsKey(index)) {
                        detections = this.FrameDetections[index];
                    } else {
                        // Without a cached entry the list from GetAllTracks is taken and cached
                        // for this index, so later calls for the same index reuse it.
                        detections = this.detector.GetAllTracks();
                        this.FrameDetections[index] = detections;
                    }

                    foreach (List<double> detection in detections) {
                        if (detection.Count > 5) {
                            int kind = (int)detection[4];
                            string trackId = detection[5].ToString(CultureInfo.InvariantCulture);

                            if (kind == classId && !this.GetRegionFlags().ContainsKey(trackId)) {
                                int left = (int)detection[0];
                                int top = (int)detection[1];

                                // Width and height subtract the integer-truncated left and top
                                // from the right and bottom.
                                rects[trackId + StringTable.GetString120() + detection[4].ToString(CultureInfo.InvariantCulture)] = new System.Windows.Rect(
                                    detection[0], detection[1], detection[2] - left, detection[3] - top);
                            }
                        }
                    }
                }
            } catch (Exception) {
            }

            // Interpolated shapes are added even when no detector is loaded.
            if (this.InterpolatedShapes.ContainsKey(index)) {
                foreach (List<double> detection in this.InterpolatedShapes[index]) {
                    if (detection.Count > 5) {
                        int kind = (int)detection[4];
                        string trackId = detection[5].ToString(CultureInfo.InvariantCulture);

                        if (kind == classId && !this.GetRegionFlags().ContainsKey(trackId)) {
                            int left = (int)detection[0];
                            int top = (int)detection[1];

                            rects[trackId + StringTable.GetString120() + detection[4].ToString(CultureInfo.InvariantCulture)] = new System.Windows.Rect(
                                detection[0], detection[1], detection[2] - left, detection[3] - top);
                        }
                    }
                }
            }

            return rects;
        }

        /// <summary>
        /// Flags can be set only for ids present in either track store; other labels are ignored.
        /// </summary>
        public void SetRegionFlag(string label, bool value) {
            if (this.TracksByLabel.ContainsKey(label) || this.ArchivedTracks.ContainsKey(label)) {
                this.GetRegionFlags()[label] = value;
            }
        }

        /// <summary>
        /// Splits the track at frameKey, then interpolates the given keyframes under the id the
        /// split created and returns that id.
        /// </summary>
        public string SplitAndAddTrack(string label, SortedDictionary<int, RedactionEntry> track, int frameKey, int width, int height) {
            this.SplitTrack(label, frameKey);

            int trackId = this.GetLastTrackId();

            // When the split moved entries under the new id in TracksByLabel, the earliest moved
            // entry joins the keyframes if that frame is not already among them, so the
            // interpolation also passes through that detected box.
            if (this.TracksByLabel.ContainsKey(this.GetLastTrackId().ToString(CultureInfo.InvariantCulture))) {

                KeyValuePair<int, RedactionEntry> first = this.TracksByLabel[this.GetLastTrackId().ToString(CultureInfo.InvariantCulture)].First();
                if (!track.ContainsKey(first.Key)) {
                    track[first.Key] = first.Value;
                }
            }

            // Interpolated shapes and archived entries for the new id are added next to those the
            // split renamed.
            this.InterpolateTrack(trackId, track, width, height);
            return trackId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A fresh id is taken from the counter before interpolation and returned as a string.
        /// </summary>
        public string CreateTrack(SortedDictionary<int, RedactionEntry> track, int width, int height) {
            this.SetLastTrackId(this.GetLastTrackId() + 1);
            int trackId = this.GetLastTrackId();

            this.InterpolateTrack(trackId, track, width, height);

            return trackId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns keyframes in 320 by 240 space into one shape per frame from the first keyframe to
        /// the last, in pixels of a width by height frame, added to InterpolatedShapes with the
        /// forced flag; keyframes and in-between entries, mapped back to reference space, go to
        /// ArchivedTracks under the id.
        /// </summary>
        private void InterpolateTrack(int trackId, SortedDictionary<int, RedactionEntry> track, int width, int height) {
            // For a 1280 by 720 frame the factors are 4 and 3; the inverse factors map
            // interpolated values back for the archive.
            double widthScalar = width / 320d;
            double heightScalar = height / 240d;

            double inverseWidth = 320d / width;
            double inverseHeight = 240d / height;

            int forced = 1;
            int lastKey = -1;

            RedactionEntry previous = null;

            // The loop reads a copy of the keyframes in ascending frame order.
            foreach (KeyValuePair<int, RedactionEntry> entry in new SortedDictionary<int, RedactionEntry>(track)) {
                RedactionEntry current = entry.Value;

                if (!this.ArchivedTracks.ContainsKey(trackId.ToString(CultureInfo.InvariantCulture))) {
                    this.ArchivedTracks[trackId.ToString(CultureInfo.InvariantCulture)] = new SortedDictionary<int, RedactionEntry>();
                }
                // Each keyframe is archived as given; in-between frames get new entries only where
                // none exists yet.
                this.ArchivedTracks[trackId.ToString(CultureInfo.InvariantCulture)][entry.Key] = current;

                // The first keyframe starts the span with itself as previous, so its loop covers
                // only its own frame.
                if (lastKey == -1 || lastKey > entry.Key) {
                    lastKey = entry.Key;
                    previous = current;
                }

                // Each later keyframe fills frames from the previous keyframe through its own,
                // both ends included, so the previous keyframe's frame gets a shape again as the
                // start of this span.
                for (int frame = lastKey; frame <= entry.Key; frame++) {
                    if (!this.InterpolatedShapes.ContainsKey(frame)) {
                        this.InterpolatedShapes[frame] = new List<List<double>>();
                    }

                    RedactionEntry copy = new RedactionEntry(current);
                    List<List<double>> shapes = this.InterpolatedShapes[frame];
                    double slope;

                    // Class 1 interpolates a circle, class 0 a box; other classes add no shape but
                    // are still archived.
                    if (current.GetClassType() == 1) {
                        System.Windows.Point startCenter = previous.GetCircle().Center;
                        // The stored circle size is read as Diameter and scaled by the x factor
                        // only.
                        double startRadius = previous.GetCircle().Diameter * widthScalar;
                        startCenter.X = startCenter.X * widthScalar;
                        startCenter.Y = startCenter.Y * heightScalar;

                        double centerX;
                        double centerY;
                        double radius;

                        if (lastKey == frame) {
                            centerX = startCenter.X;
                            centerY = startCenter.Y;
                            radius = startRadius;
                        } else {
                            System.Windows.Point endCenter = current.GetCircle().Center;
                            endCenter.X = endCenter.X * widthScalar;
                            endCenter.Y = endCenter.Y * heightScalar;
                            double endRadius = current.GetCircle().Diameter * widthScalar;

                            if (endCenter.X - startCenter.X != 0d) {
                                slope = (endCenter.Y - startCenter.Y) / (endCenter.X - startCenter.X);
                            } else {
                                slope = 0d;
                            }

                            int loopGap = frame - lastKey;
                            int frameGap = entry.Key - lastKey;

                            // x and the radius move linearly with the frame ratio, and y is then
                            // placed on the line through both centres. For example, with centres
                            // (0,0) and (10,20), 5 frames apart, frame 2 gives x 4 and y 8. When
                            // the two x values are equal, y moves linearly with the frame ratio too.
                            centerX = startCenter.X * (1d - (double)loopGap / (double)frameGap) + endCenter.X * ((double)loopGap / (double)frameGap);
                            centerY = endCenter.X - startCenter.X != 0d
                                ? slope * (centerX - endCenter.X) + endCenter.Y
                                : startCenter.Y * (1d - (double)loopGap / (double)frameGap) + endCenter.Y * ((double)loopGap / (double)frameGap);
                            radius = startRadius * (1d - (double)loopGap / (double)frameGap) + endRadius * ((double)loopGap / (double)frameGap);
                        }

                        // The shape is a square whose side equals radius, centred on the
                        // interpolated centre; RedactDetections later draws a circle of half that
                        // side times scale.
                        double x1 = centerX - radius / 2d;
                        double y1 = centerY - radius / 2d;
                        double x2 = x1 + radius;
                        double y2 = y1 + radius;

                        // Values follow the detection layout: corners, class 1, the track id and
                        // forced set to 1.
                        List<double> circleValues = new List<double>()
                        {
                        x1,
                        y1,
                        x2,
                        y2,
                        1d,
                        trackId,
                        forced
                        };
                        shapes.Add(circleValues);

                        // The archived copy holds the interpolated circle mapped back to reference
                        // space.
                        copy.SetCircle(new CircleShape(
                            new System.Windows.Point(centerX * inverseWidth, centerY * inverseHeight), radius * inverseWidth));
                    } else if (current.GetClassType() == 0) {
                        System.Windows.Rect result = new System.Windows.Rect(0d, 0d, 0d, 0d);

                        // Boxes scale X and width by the x factor, Y and height by the y factor.
                        System.Windows.Rect startRect = previous.GetRect();
                        startRect.X = startRect.X * widthScalar;
                        startRect.Y = startRect.Y * heightScalar;
                        startRect.Width = startRect.Width * widthScalar;
                        startRect.Height = startRect.Height * heightScalar;

                        if (lastKey == frame) {
                            result = startRect;
                        } else {
                            System.Windows.Rect endRect = current.GetRect();
                            endRect.X = endRect.X * widthScalar;
                            endRect.Y = endRect.Y * heightScalar;
                            endRect.Width = endRect.Width * widthScalar;
                            endRect.Height = endRect.Height * heightScalar;

                            slope = endRect.X - startRect.X != 0d
                                ? (endRect.Y - startRect.Y) / (endRect.X - startRect.X)
                                : 0d;

                            // gapKeyLast is 0, so each ratio below is loopNumber divided by
                            // gapKeyNext. Keyframes 0 and 4 with X going from 40 to 80 pixels give
                            // X 50 at frame 1; width and height move the same way.
                            int gapKeyLast = 0;

                            int loopNumber = frame - lastKey;
                            int gapKeyNext = entry.Key - lastKey;

                            result.X = startRect.X * (1d - (double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast))
                                + endRect.X * ((double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast));

                            // As for circles, y moves linearly with the ratio when both x values
                            // are equal.
                            result.Y = endRect.X - startRect.X != 0d
                                ? slope * (result.X - endRect.X) + endRect.Y
                                : startRect.Y * (1d - (double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast))
                                    + endRect.Y * ((double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast));

                            result.Width = startRect.Width * (1d - (double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast))
                                + endRect.Width * ((double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast));

                            result.Height = startRect.Height * (1d - (double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast))
                                + endRect.Height * ((double)(loopNumber - gapKeyLast) / (double)(gapKeyNext - gapKeyLast));
                        }

                        // Stored as corners: right and bottom are X plus width and Y plus height.
                        List<double> rectValues = new List<double>()
                        {
                        result.X,
                        result.Y,
                        result.X + result.Width,
                        result.Y + result.Height,
                        0d,
                        trackId,
                        forced
                        };
                        shapes.Add(rectValues);

                        // The archived copy goes back to reference space through the inverse
                        // factors.
                        copy.SetRect(new System.Windows.Rect(
                            result.X * inverseWidth, result.Y * inverseHeight, result.Width * inverseWidth, result.Height * inverseHeight));
                    }

                    this.InterpolatedShapes[frame] = shapes;

                    // Frames that already have an archived entry, keyframes included, keep it.
                    if (!this.ArchivedTracks[trackId.ToString(CultureInfo.InvariantCulture)].ContainsKey(frame)) {
                        this.ArchivedTracks[trackId.ToString(CultureInfo.InvariantCulture)][frame] = new RedactionEntry(copy);
                    }
                }

                // This keyframe becomes the start of the next span.
                lastKey = entry.Key;
                previous = current;
            }
        }

        /// <summary>
        /// Removing a flag also removes the id's archived track and its interpolated shapes through
        /// PurgeTrack.
        /// </summary>
        public void RemoveRegionFlag(string label) {
            if (this.GetRegionFlags().ContainsKey(label)) {
                this.GetRegionFlags().Remove(label);
                this.PurgeTrack(label);
            }
        }

        /// <summary>
        /// Deletes one archived track's shapes from InterpolatedShapes at each of its archived
        /// frames, then the archive entry; TweenedShapes, FrameDetections and TracksByLabel are
        /// left as they are.
        /// </summary>
        private void PurgeTrack(string label) {
            try {
                if (this.ArchivedTracks.ContainsKey(label)) {
                    // The label must be an integer string; other text throws here and the catch
                    // leaves everything in place.
                    int trackId = Convert.ToInt32(label, CultureInfo.InvariantCulture);
                    int valueIndex = 5;

                    foreach (KeyValuePair<int, RedactionEntry> entry in this.ArchivedTracks[label]) {
                        if (this.InterpolatedShapes.ContainsKey(entry.Key)) {
                            List<List<double>> list = this.InterpolatedShapes[entry.Key];
                            List<List<double>> remaining = new List<List<double>>();
                            for (int n = 0; n < list.Count; n++) {
                                // Lists too short to hold an id are kept, as are shapes of other
                                // tracks.
                                if (valueIndex >= list[n].Count || list[n][valueIndex] != trackId) {
                                    remaining.Add(list[n]);
                                }
                            }
                            this.InterpolatedShapes[entry.Key] = remaining;
                        }
                    }
                    this.ArchivedTracks.Remove(label);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Splits a track in both TracksByLabel and ArchivedTracks, moving the later part in each
        /// to one new id, and renames that part's shapes in FrameDetections and InterpolatedShapes.
        /// It returns the later of the two last kept frames, or -1 when neither store split.
        /// </summary>
        public int SplitTrack(string label, int frameKey) {
            int detectedKey;
            int archivedKey;

            // The id is consumed even when the label is in neither store, so the counter can skip
            // values.
            this.SetLastTrackId(this.GetLastTrackId() + 1);

            detectedKey = this.SplitTrackInStore(label, frameKey,
                this.TracksByLabel, this.FrameDetections, false);
            archivedKey = this.SplitTrackInStore(label, frameKey,
                this.ArchivedTracks, this.InterpolatedShapes, true);

            if (archivedKey > detectedKey) {
                detectedKey = archivedKey;
            }

            return detectedKey;
        }

        /// <summary>
        /// Another name for SplitTrack.
        /// </summary>
        public int SplitTrackAt(string label, int frameKey) { return this.SplitTrack(label, frameKey); }

        /// <summary>
        /// Splits the track named by label at frameKey. Entries up to and including frameKey stay
        /// under label; the later entries move to a new label taken from the last track id, which
        /// SplitTrack has already increased. If frameKey is the track's last entry, that entry
        /// alone is moved, so the new track is never empty. It returns the last frame key left
        /// under label, or -1 when nothing matched or nothing is left.
        /// </summary>
        public int SplitTrackInStore(string label, int frameKey,
           Dictionary<string, SortedDictionary<int, RedactionEntry>> tracks, Dictionary<int, List<List<double>>> shapes,
            bool isArchive) {

            int lastKey = -1;
            try {
                if (tracks.ContainsKey(label) && tracks[label].Count > 0) {
                    // The cut is the position of frameKey among the sorted keys plus one: for keys
                    // 3, 5 and 8, frameKey 5 keeps 3 and 5 and moves 8, and frameKey 8 ends the
                    // same way through the rule below; a frameKey that is not a key leaves the
                    // track unchanged.
                    int index = tracks[label].ToList<KeyValuePair<int, RedactionEntry>>().FindIndex(entry => entry.Key == frameKey);

                    if (index != -1) {
                        index++;
                        int oldId = Convert.ToInt32(label, CultureInfo.InvariantCulture);
                        int valueIndex = 5;

                        // Take and Skip walk the sorted dictionary in key order, so head and tail
                        // are contiguous runs of frames.
                        SortedDictionary<int, RedactionEntry> head = new SortedDictionary<int, RedactionEntry>(tracks[label].Take<KeyValuePair<int, RedactionEntry>>(index).ToDictionary(entry => entry.Key, entry => entry.Value));
                        SortedDictionary<int, RedactionEntry> tail = new SortedDictionary<int, RedactionEntry>(tracks[label].Skip<KeyValuePair<int, RedactionEntry>>(index).ToDictionary(entry => entry.Key, entry => entry.Value));

                        if (tail.Count == 0 && head.Count > 0) {
                            KeyValuePair<int, RedactionEntry> last = head.Last<KeyValuePair<int, RedactionEntry>>();
                            tail.Add(last.Key, last.Value);
                            head.Remove(last.Key);
                        }
                        tracks[label] = head;

                        if (head.Count > 0) {
                            lastKey = head.Last<KeyValuePair<int, RedactionEntry>>().Key;
                        }
                        // The new label comes from GetLastTrackId, so SplitTrack must raise that
                        // id before this runs. Both stores it searches then write to the same new
                        // label.
                        tracks[this.GetLastTrackId().ToString(CultureInfo.InvariantCulture)] = tail;

                        // Only shapes at the moved frames are renamed, in place, by matching the
                        // old id at index 5; shapes of the old id at kept frames stay under it.
                        foreach (KeyValuePair<int, RedactionEntry> entry in tail) {
                            if (shapes.ContainsKey(entry.Key)) {
                                shapes[entry.Key] = shapes[entry.Key].Select(values => {
                                    if (valueIndex < values.Count && values[valueIndex] == oldId) {
                                        values[valueIndex] = this.GetLastTrackId();
                                    }
                                    return values;
                                }).ToList<List<double>>();
                            }
                        }
                    }
                }
            } catch (Exception) {
            }

            return lastKey;
        }

        /// <summary>
        /// Returns the track's entries with archived ones added, archived entries winning at shared
        /// frames. When the label is in TracksByLabel the result is that stored dictionary itself,
        /// so the archived entries are written into TracksByLabel too.
        /// </summary>
        public SortedDictionary<int, RedactionEntry> GetTrack(string label) {
            SortedDictionary<int, RedactionEntry> result = new SortedDictionary<int, RedactionEntry>();

            try {
                if (this.TracksByLabel.ContainsKey(label)) {
                    result = this.TracksByLabel[label];
                }
                if (this.ArchivedTracks.ContainsKey(label)) {
                    foreach (KeyValuePair<int, RedactionEntry> entry in this.ArchivedTracks[label]) {
                        result[entry.Key] = entry.Value;
                    }
                }
            } catch {
            }
            return result;
        }

        /// <summary>
        /// Another name for GetTrack.
        /// </summary>
        public SortedDictionary<int, RedactionEntry> GetKeyframes(string label) { return this.GetTrack(label); }

        /// <summary>
        /// Forwards to the detector and needs LoadDetector to have succeeded, since detector is
        /// used without a null check.
        /// </summary>
        public Tuple<int, int> GetObjectId(int trackIdWanted, int overlapMethod, int iouThreshold, int dissolveOverFrames, int pruneOverFrames) {
            return this.detector.GetObjectId(trackIdWanted, overlapMethod, iouThreshold, dissolveOverFrames, pruneOverFrames);
        }

        /// <summary>
        /// The rate is rounded up and zero or less becomes 5: 12.1 sends 13, 0 sends 5; errors from
        /// the detector are ignored.
        /// </summary>
        public void SetDetectionRate(double rate) {
            int value = (int)Math.Ceiling(rate);

            if (value <= 0) {
                value = 5;
            }
            try {
                if (this.detector != null) {
                    this.detector.SetFps(value);
                }
            } catch {
            }
        }

        /// <summary>
        /// Asks the detector to reset its tracks, ignoring a missing detector or an error;
        /// detections and tracks stored in this class are not touched.
        /// </summary>
        public void FlushDetector() {
            try {
                if (this.detector != null) {
                    this.detector.ResetTracks();
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Another name for FlushDetector.
        /// </summary>
        public void Stop() { this.FlushDetector(); }

        /// <summary>
        /// Clears all stored analysis results and counts; manual circle masks, the track id counter
        /// and run settings stay.
        /// </summary>
        public void Clear() {
            this.FrameDetections.Clear();
            this.GetRegionFlags().Clear();
            this.GetRegions().Clear();
            this.TweenedShapes.Clear();
            this.TracksByLabel.Clear();
            this.InterpolatedShapes.Clear();
            this.ArchivedTracks.Clear();
            this.Counts = default(CountSummary);
        }

        /// <summary>
        /// Puts the run settings back to the constructor's values, so none carries over into the
        /// next run. Tracks, regions, masks and the open capture are kept.
        /// </summary>
        public void Reset() {
            this.segments = new List<SegmentItem>();
            this.SetFrameIndex(0);
            this.SetBlurSize(7);
            this.SetLicenseMode(0);
            this.SetStartFrame(0);
            this.SetFrameCount(0);
            this.SetOutputPath(StringTable.GetString12());
            this.SetSkipRedaction(false);
            this.SetInverseSelection(new bool?(false));
            this.SetBlurBackground(new bool?(false));
            this.SetFirstClass(-1);
            this.SetSecondClass(-1);
            this.SetThirdClass(-1);
            this.SetCircleScale(1d);
            this.SetUseDetection(true);
        }

        /// <summary>
        /// Removes every manual circle for every frame.
        /// </summary>
        public void ClearCircleMasks() {
            this.GetCircleMasks().Clear();
        }

        /// <summary>
        /// Frees the detector and closes the capture; IsInitialized keeps its value and the writer
        /// is not touched.
        /// </summary>
        public void Release() {
            try {
                if (this.detector != null) {
                    this.detector.Dispose();
                    this.detector = null;
                }
                if (this.capture.IsOpened()) {
                    this.capture.Release();
                }
            } catch {
            }
        }

        /// <summary>
        /// Signature for status subscribers, given the message from LoadDetector.
        /// </summary>
        public delegate void StatusHandler(string message);
        /// <summary>
        /// Signature for the end-of-run summary: output path, frame count, frames per second, fetch
        /// seconds and status text.
        /// </summary>
        public delegate void SummaryHandler(string outputPath, int frames, double fps, double seconds, string status);
    }
}
