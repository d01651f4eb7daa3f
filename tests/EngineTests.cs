using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using App.Detection;
using OpenCvSharp;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using Xunit;

namespace GalbeLor.Tests
{
    // The analysis and export engine, driven as ExportControl drives VideoProcessor and VideoFrameReader.
    [Trait("Category", "OpenCv")]
    public class EngineTests : IDisposable
    {
        private const string Data = "/usr/share/doc/opencv-doc/examples/data/";
        private readonly string dir = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

        public EngineTests()
        {
            Directory.CreateDirectory(this.dir);
        }

        public void Dispose()
        {
            Directory.Delete(this.dir, true);
        }

        // An MJPG AVI of the given frames.
        private string Clip(string name, int count, double fps, Func<int, Mat> frame)
        {
            string path = Path.Combine(this.dir, name);
            using (Mat first = frame(0))
            using (VideoWriter writer = new VideoWriter(path, VideoWriter.FourCC('M', 'J', 'P', 'G'), fps, first.Size()))
            {
                for (int i = 0; i < count; i++)
                {
                    using (Mat m = frame(i))
                    {
                        writer.Write(m);
                    }
                }
            }
            return path;
        }

        // 8-pixel black and white squares: a blur flattens them, compression keeps them.
        private static Mat Board(int width, int height)
        {
            Mat board = new Mat(height, width, MatType.CV_8UC3, Scalar.All(0));
            for (int y = 0; y < height; y += 8)
                for (int x = (y / 8 % 2) * 8; x < width; x += 16)
                    board.Rectangle(new Rect(x, y, 8, 8), Scalar.All(255), -1);
            return board;
        }

        // Spread of the grey values in a box: about 127 on the board, near 0 where blurred.
        private static double Spread(Mat frame, Rect box)
        {
            using (Mat roi = new Mat(frame, box))
            {
                Scalar mean, deviation;
                Cv2.MeanStdDev(roi, out mean, out deviation);
                return deviation.Val0;
            }
        }

        private static List<Mat> Frames(string path)
        {
            List<Mat> frames = new List<Mat>();
            using (VideoCapture capture = new VideoCapture(path))
            {
                Mat m = new Mat();
                while (capture.Read(m) && !m.Empty())
                {
                    frames.Add(m);
                    m = new Mat();
                }
            }
            return frames;
        }

        // A head keyframe in 320x240 space, as the track editor stores it.
        private static RedactionEntry Head(double x, double y, double side)
        {
            return new RedactionEntry(1, new CircleShape(new System.Windows.Point(x, y), side), new System.Windows.Rect(0, 0, 0, 0));
        }

        // A 40x40 body box keyframe (class 0) with its corner at (x, y).
        private static RedactionEntry Box(double x, double y)
        {
            return new RedactionEntry(0, new CircleShape(new System.Windows.Point(0, 0), 0), new System.Windows.Rect(x, y, 40, 40));
        }

        private static SortedDictionary<int, RedactionEntry> Keys(params KeyValuePair<int, RedactionEntry>[] keys)
        {
            return new SortedDictionary<int, RedactionEntry>(keys.ToDictionary(k => k.Key, k => k.Value));
        }

        private static KeyValuePair<int, RedactionEntry> At(int frame, RedactionEntry entry)
        {
            return new KeyValuePair<int, RedactionEntry>(frame, entry);
        }

        private static void HandDetector(VideoProcessor processor)
        {
            // LoadDetector can't run under Mono (its catch names WPF): hand the processor the NativeDetector it would create.
            typeof(VideoProcessor).GetField("detector", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(processor, new NativeDetector(AppDomain.CurrentDomain.BaseDirectory));
        }

        // A processor with a head track over frames 0..4, centred at (160,120) of 320x240, 80 across.
        private static VideoProcessor WithHeadTrack(out string id)
        {
            VideoProcessor processor = new VideoProcessor();
            id = processor.CreateTrack(Keys(At(0, Head(160, 120, 80)), At(4, Head(160, 120, 80))), 320, 240);
            return processor;
        }

        private static readonly Rect Inside = new Rect(150, 110, 20, 20);
        private static readonly Rect Outside = new Rect(10, 10, 40, 40);

        // The preview's redaction (ExportControl.Overlays.cs BuildMask) of frame 2 of a 320x240 board.
        private static Mat Preview(VideoProcessor processor, bool? inverse, bool? background, int kernel = 31, bool detect = false)
        {
            return processor.BuildMask(Board(320, 240), -1, 1, -1, 2, inverse, background, kernel, 1d, detect);
        }

        private static bool Blurred(Mat frame, Rect box)
        {
            return Spread(frame, box) < 40;
        }

        [Fact]
        public void J4_ReaderOpensClipGivesItsFramesAndRefusesMissingFile()
        {
            string path = this.Clip("j4.avi", 12, 10, i => new Mat(48, 64, MatType.CV_8UC3, new Scalar(i * 20, 0, 0)));
            VideoFrameReader reader = new VideoFrameReader();

            Assert.True(reader.TryOpen(path));
            Assert.Equal(new[] { 64, 48, 11 }, new[] { reader.Width, reader.Height, reader.MaxFrameIndex });
            Assert.Equal(10d, reader.GetFrameRate(), 1);
            Assert.Equal("MJPG", reader.Fourcc);
            using (Mat frame = reader.GetFrame(7))
            {
                Assert.InRange(frame.Mean().Val0, 7 * 20 - 8, 7 * 20 + 8);
            }
            reader.StartFrame = 2;
            reader.EndFrame = 9;
            Assert.Equal(7, reader.GetFrameCount());
            reader.Release();

            // No path keeps the -1 defaults; a file that gives no frame is refused with no size.
            Assert.False(reader.TryOpen(string.Empty));
            Assert.Equal(new[] { -1d, -1d, -1d, -1d, -1d }, new[] { reader.FrameRate, reader.PlaybackSeconds, reader.MaxFrameIndex, reader.Width, reader.Height });
            Assert.False(reader.TryOpen(Path.Combine(this.dir, "missing.avi")));
            Assert.Equal(new[] { 0, 0 }, new[] { reader.Width, reader.Height });
        }

        [Fact]
        public void J5_CameraRangeIsReadThroughBothFrameSources()
        {
            // 10 frames at 5 fps as camera 1's recording; the range is frames 0..7.
            string clip = this.Clip("camera.avi", 10, 5, i => new Mat(48, 64, MatType.CV_8UC3, Scalar.All(i * 20)));
            // The camera comes from the stand-in's configuration, as ItemPickerForm lists it.
            Environment.SetEnvironmentVariable(VideoOS.Platform.Util.StandInSettings.Recordings, clip);
            Item camera = ((List<Item>)typeof(Configuration).GetMethod("GetItems", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Configuration.Instance, null)).First(i => i.FQID.Kind == Kind.Camera);
            Environment.SetEnvironmentVariable(VideoOS.Platform.Util.StandInSettings.Recordings, null);
            BitmapVideoSource source = new BitmapVideoSource(camera);
            source.Init();
            DateTime start = source.GetBegin().DateTime;
            DateTime end = start.AddMilliseconds(7 * 200);
            source.Close();

            // A range that ends after the recording stops at its last frame.
            foreach (var run in new[] { Tuple.Create(false, end, 7), Tuple.Create(true, end, 8), Tuple.Create(true, end.AddMinutes(1), 10) })
            {
                bool jpeg = run.Item1;
                VideoProcessor processor = new VideoProcessor();
                HandDetector(processor);
                int percent = -1, frames = -1;
                ManualResetEvent summary = new ManualResetEvent(false);
                processor.AddProgressChanged((s, e) => percent = ((ProgressEventArgs)e).GetPercent());
                processor.AddSummaryReady((path, count, fps, seconds, status) => { frames = count; summary.Set(); });
                string output = Path.Combine(this.dir, run.Item3 + ".avi");

                if (jpeg)
                    System.Threading.Tasks.Task.Run(() => processor.RunJpegAnalysis(camera, start, run.Item2, output, true, false));
                else
                    processor.RunBitmapAnalysis(camera, start, end, output, true, 0, false);

                Assert.True(summary.WaitOne(10000));
                Assert.Equal(run.Item2 == end ? 100 : 3, percent);
                // The bitmap loop steps on from the seek with GetNext, so it starts at frame 1.
                Assert.Equal(run.Item3, frames);
                List<Mat> written = Frames(output);
                Assert.Equal(frames, written.Count);
                int last = jpeg ? frames - 1 : frames;
                Assert.InRange(written.Last().Mean().Val0, last * 20 - 8, last * 20 + 8);
            }
        }

        [Fact]
        public void J6_AnalysisRunsThroughClipAndPreviewRecordsOneHeadTrack()
        {
            // Frames 3..6 show a face (frame 40 of Megamind.avi); the rest are grey.
            Mat face = new Mat();
            using (VideoCapture megamind = new VideoCapture(Data + "Megamind.avi"))
            {
                megamind.Set(VideoCaptureProperties.PosFrames, 40);
                megamind.Read(face);
            }
            string clip = this.Clip("face.avi", 9, 5, i => i >= 3 && i <= 6 ? face.Clone() : new Mat(face.Size(), MatType.CV_8UC3, Scalar.All(90)));
            VideoProcessor processor = new VideoProcessor();
            HandDetector(processor);
            List<int> percents = new List<int>();
            bool finished = false;
            processor.AddProgressChanged((s, e) => percents.Add(((ProgressEventArgs)e).GetPercent()));
            processor.AddExportFinished((s, e) => finished = true);

            // As ExportControl.StartDetection: the trim range, heads as class 1, detection on.
            VideoFrameReader reader = new VideoFrameReader();
            reader.TryOpen(clip);
            reader.EndFrame = reader.MaxFrameIndex;
            processor.ConfigureAnalysis(clip, string.Empty, reader.StartFrame, reader.GetFrameSpan(), reader.GetFrameRate(), false, false, new List<SegmentItem>(), 31, -1, false, -1, 1, -1, 1d, true);
            processor.RunCaptureAnalysis();

            Assert.True(finished);
            Assert.Equal(100, percents.Last());
            // Under Mono the detector thread's DetectSingleBlob can't load (WPF in its catch), so the
            // tracks are checked through the preview's detection (ExportControl.Wizard.cs GetDetections).
            for (int i = 0; i < 9; i++)
                processor.GetDetections(reader.GetFrame(i), i, false, 1d, true);
            reader.Release();

            Assert.Equal(1, processor.Counts.Heads);
            SortedDictionary<int, RedactionEntry> track = processor.TracksByLabel.Values.Single(t => t.Values.First().GetClassType() == 1);
            Assert.Equal(new[] { 3, 4, 5, 6 }, track.Keys);
        }

        [Fact]
        public void J7_TracksAreInterpolatedSplitAndForgotten()
        {
            VideoProcessor processor = new VideoProcessor();
            string id = processor.CreateTrack(Keys(At(0, Head(100, 100, 40)), At(4, Head(140, 100, 40))), 320, 240);

            // Frame 2 lies halfway: its square starts at x 120 - 40 / 2.
            Assert.Equal(100d, processor.InterpolatedShapes[2].Single()[0], 6);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, processor.GetKeyframes(id).Keys);
            // Straight down: frame 2 lies halfway too, for a head at y 120 - 40 / 2 and for a box at 120.
            VideoProcessor down = new VideoProcessor();
            down.CreateTrack(Keys(At(0, Head(100, 100, 40)), At(4, Head(100, 140, 40))), 320, 240);
            down.CreateTrack(Keys(At(0, Box(100, 100)), At(4, Box(100, 140))), 320, 240);
            Assert.Equal(new[] { 100d, 120d }, down.InterpolatedShapes[2].Select(row => Math.Round(row[1], 6)));

            // Split at frame 2: frames 3 and 4 move to a new id with their shapes.
            Assert.Equal(2, processor.SplitTrackAt(id, 2));
            string tail = (int.Parse(id) + 1).ToString();
            Assert.Equal(new[] { 0, 1, 2 }, processor.GetKeyframes(id).Keys);
            Assert.Equal(new[] { 3, 4 }, processor.GetKeyframes(tail).Keys);
            Assert.Equal(double.Parse(tail), processor.InterpolatedShapes[4].Single()[5]);

            // A keyframe merged in at frame 1 splits the track there; the new id holds the rest and the keyframe.
            string merged = processor.SplitAndAddTrack(id, Keys(At(3, Head(200, 100, 40))), 1, 320, 240);
            Assert.Equal(new[] { 0, 1 }, processor.GetKeyframes(id).Keys);
            Assert.Equal(new[] { 2, 3 }, processor.GetKeyframes(merged).Keys);

            // Only a flagged track is forgotten, with its shapes.
            processor.RemoveRegionFlag(tail);
            Assert.Equal(2, processor.GetKeyframes(tail).Count);
            processor.SetRegionFlag(tail, true);
            processor.RemoveRegionFlag(tail);
            Assert.Empty(processor.GetKeyframes(tail));
            Assert.DoesNotContain(processor.InterpolatedShapes[4], row => row[5] == double.Parse(tail));
        }

        [Fact]
        public void J7_RegionsAndBrushMasksBlurOrCutOut()
        {
            VideoProcessor processor = new VideoProcessor();
            List<Point> square = new List<Point> { new Point(140, 100), new Point(180, 100), new Point(180, 140), new Point(140, 140) };
            processor.GetRegions().Add("r1", new ObjectTracker(true, square));
            Assert.True(Blurred(Preview(processor, false, false), Inside));

            processor.SetRegionActive("r1;True", false);
            Assert.False(Blurred(Preview(processor, false, false), Inside));
            processor.RemoveRegion("r1;True");
            Assert.Empty(processor.GetRegions());

            // A blur dab blurs; an erase dab on the same frame cuts it out again.
            processor.GetBrushStrokes()[2] = new List<MaskRegion> { new MaskRegion(true, 30, new Point(160, 120)) };
            Assert.True(Blurred(Preview(processor, false, false), Inside));
            processor.GetBrushStrokes()[2].Add(new MaskRegion(false, 30, new Point(160, 120)));
            Assert.False(Blurred(Preview(processor, false, false), Inside));
        }

        [Fact]
        public void J8_ExportBlursTheTrackAndSkipsUnreadableFrames()
        {
            string clip = this.Clip("j8.avi", 6, 5, i => Board(320, 240));
            string output = Path.Combine(this.dir, "export.avi");
            string id;
            VideoProcessor processor = WithHeadTrack(out id);
            int percent = -1;
            bool finished = false;
            processor.AddPlaybackProgressChanged((s, e) => percent = ((ProgressEventArgs)e).GetPercent());
            processor.AddPlaybackFinished((s, e) => finished = true);

            // 8 frames asked of a 6-frame clip: the two unreadable ones are skipped and counted.
            processor.Reset();
            processor.Configure(clip, output, 0, 8, 5, false, false, new List<SegmentItem>(), 31, Helpers.Endpoints.LicensedMode, false, -1, 1, -1, 1d, false);
            processor.Run();

            Assert.True(finished);
            Assert.Equal(100, percent);
            List<Mat> frames = Frames(output);
            Assert.Equal(6, frames.Count);
            Assert.All(frames.Take(5), f => Assert.True(Blurred(f, Inside)));
            Assert.All(frames, f => Assert.False(Blurred(f, Outside)));
            Assert.False(Blurred(frames[5], Inside));
        }

        [Fact]
        public void J8_TrialExportCarriesNoticeAndStopsAtTheLimit()
        {
            int limit = Helpers.Endpoints.TrialSecondsLimit;
            string clip = this.Clip("trial.avi", limit + 4, 1, i => new Mat(120, 320, MatType.CV_8UC3, Scalar.All(40)));
            foreach (int mode in new[] { Helpers.Endpoints.LicensedMode, Helpers.Endpoints.TrialLicense })
            {
                string output = Path.Combine(this.dir, mode + ".avi");
                VideoProcessor processor = new VideoProcessor();
                processor.Configure(clip, output, 0, limit + 4, 1, false, false, new List<SegmentItem>(), 31, mode, false, -1, 1, -1, 1d, false);
                processor.Run();

                List<Mat> frames = Frames(output);
                double brightest;
                Cv2.MinMaxLoc(frames[0].CvtColor(ColorConversionCodes.BGR2GRAY), out double darkest, out brightest);
                Assert.Equal(mode == Helpers.Endpoints.LicensedMode ? limit + 4 : limit + 1, frames.Count);
                Assert.Equal(mode != Helpers.Endpoints.LicensedMode, brightest > 200);
            }
        }

        // inverse true, false and null; background; region flags (SetRegionFlag), on the track's own
        // shape (its rows are forced) and on a detector row of the same frame (not forced).
        [Theory]
        [InlineData(false, false, null, true, false)]
        [InlineData(true, false, null, false, false)]
        [InlineData(null, false, null, false, false)]
        [InlineData(false, true, null, false, true)]
        [InlineData(false, false, false, false, false)]
        [InlineData(true, false, false, true, false)]
        [InlineData(false, false, true, true, false)]
        public void RedactionFollowsInverseBackgroundAndFlags(bool? inverse, bool background, bool? flag, bool inside, bool outside)
        {
            string id;
            VideoProcessor processor = WithHeadTrack(out id);
            if (flag.HasValue)
                processor.SetRegionFlag(id, flag.Value);
            Mat frame = Preview(processor, inverse, background);
            Assert.Equal(inside, Blurred(frame, Inside));
            Assert.Equal(outside, Blurred(frame, Outside));
        }

        [Fact]
        public void ForcedRowsAreCutOutOfBackgroundBlurAndUnknownFlagsAndSmallKernelsChangeNothing()
        {
            // A detector row (forced 0) in the background blur stays blurred; the track's row (forced 1) is cut out.
            VideoProcessor processor = new VideoProcessor();
            processor.FrameDetections[2] = new List<List<double>> { new List<double> { 120, 80, 200, 160, 1, 7, 0 } };
            Assert.True(Blurred(Preview(processor, false, true, 31, true), Inside));
            string id;
            processor = WithHeadTrack(out id);
            Assert.False(Blurred(Preview(processor, false, true), Inside));

            // A flag for a label no store knows is not recorded.
            processor.SetRegionFlag("999", false);
            Assert.Empty(processor.GetRegionFlags());

            // A kernel of 5 or less exports the frames unredacted.
            string clip = this.Clip("small.avi", 2, 5, i => Board(320, 240));
            string output = Path.Combine(this.dir, "small-out.avi");
            processor.Configure(clip, output, 0, 2, 5, false, false, new List<SegmentItem>(), 5, Helpers.Endpoints.LicensedMode, false, -1, 1, -1, 1d, false);
            processor.Run();
            Assert.All(Frames(output), f => Assert.False(Blurred(f, Inside)));
        }

        // A head lost for `gap` frames and found again under a new id overlapping it is joined with
        // tweened shapes, unless the gap outlasts two seconds of frames (10 at 5 fps).
        [Theory]
        [InlineData(2, true)]
        [InlineData(12, false)]
        public void MergeTracksJoinsAShortBreak(int gap, bool joined)
        {
            VideoProcessor processor = new VideoProcessor();
            processor.ConfigureAnalysis(null, string.Empty, 0, 0, 5, false, false, new List<SegmentItem>(), 31, -1, false, -1, 1, -1, 1d, true);
            for (int i = 0; i < 3 + gap + 1; i++)
                processor.FrameDetections[i] = new List<List<double>>();
            for (int i = 0; i < 3; i++)
                processor.FrameDetections[i].Add(new List<double> { 100, 100, 140, 140, 1, 5, 0 });
            processor.FrameDetections[3 + gap].Add(new List<double> { 120, 100, 160, 140, 1, 6, 0 });

            processor.MergeTracks();

            Assert.Equal(joined ? Enumerable.Range(3, gap) : Enumerable.Empty<int>(), processor.TweenedShapes.Keys.OrderBy(k => k));
            if (joined)
            {
                Assert.Equal(110d, processor.GetDetections(null, 4, false, 1d, false).Single()[0], 6);
                // Tweens carry the lost track's id, and the matched row keeps its own.
                Assert.All(processor.TweenedShapes.Values.SelectMany(rows => rows), row => Assert.Equal(5d, row[5]));
                Assert.Equal(6d, processor.FrameDetections[3 + gap].Single()[5]);
            }
        }
    }
}
