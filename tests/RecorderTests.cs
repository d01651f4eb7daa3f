using System;
using System.IO;
using System.Threading;
using App.Detection;
using OpenCvSharp;
using Xunit;

namespace GalbeLor.Tests
{
    [Trait("Category", "OpenCv")]
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, deleted
        /// recursively in Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "recorder-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            Directory.CreateDirectory(this.dir);
        }

        public void Dispose()
        {
            Directory.Delete(this.dir, true);
        }

        // A 30-frame recording written at 15 fps, as RecorderWindow writes it.
        private string WriteRecording()
        {
            string path = Path.Combine(this.dir, "recording.avi");
            using (VideoWriter writer = new VideoWriter(path, VideoWriter.FourCC('M', 'J', 'P', 'G'), 15, new Size(64, 48)))
            {
                for (int i = 0; i < 30; i++)
                {
                    // Mat takes rows then columns, so 48 by 64 matches the 64x48 writer size; the
                    // first channel steps by 8 (0 to 232) so frames differ.
                    using (Mat frame = new Mat(48, 64, MatType.CV_8UC3, new Scalar(i * 8, 0, 0)))
                    {
                        writer.Write(frame);
                    }
                }
            }
            return path;
        }

        [Fact]
        public void WorkerRewritesRecordingAtMeasuredRate()
        {
            string source = this.WriteRecording();
            string result = Path.Combine(this.dir, "result.avi");
            int lastPercent = -1;
            string finishedPath = null;
            RecordingWorker worker = new RecordingWorker();
            worker.AddFinished(new RecordingWorker.FinishedHandler(path => finishedPath = path));
            worker.AddProgressChanged(new EventHandler((sender, e) => lastPercent = ((ProgressEventArgs)e).GetPercent()));
            // 30 frames captured over 3 seconds: the measured rate is 10 fps.
            worker.Configure(30, 30 / 3, result, source);
            Thread thread = new Thread(worker.Run);
            thread.Start();
            // Join waits for the worker, so the captured percent and path are final when asserted.
            thread.Join();

            Assert.Equal(100, lastPercent);
            Assert.Equal(result, finishedPath);
            using (VideoCapture capture = new VideoCapture(result))
            {
                // The output carries the measured 10 fps, not the source's 15, to three decimal
                // places.
                Assert.Equal(10.0, capture.Fps, 3);
                // Every one of the 30 source frames is kept.
                Assert.Equal(30, capture.FrameCount);
            }
        }

        [Fact]
        public void StopRequestEndsWorkerEarly()
        {
            string source = this.WriteRecording();
            string result = Path.Combine(this.dir, "result.avi");
            bool finished = false;
            RecordingWorker worker = new RecordingWorker();
            worker.AddFinished(new RecordingWorker.FinishedHandler(path => finished = true));
            // The stop request arrives while the worker runs, as RecorderWindow sets it.
            worker.AddProgressChanged(new EventHandler((sender, e) =>
            {
                if (((ProgressEventArgs)e).GetPercent() >= 50)
                {
                    // Run is called directly below, so this handler sets the flag on the worker's
                    // own thread mid-run.
                    worker.StopRequested = true;
                }
            }));
            worker.Configure(30, 10.0, result, source);
            worker.Run();

            // A stopped run raises no Finished event.
            Assert.False(finished);
            using (VideoCapture capture = new VideoCapture(result))
            {
                // Some frames are written, but fewer than all 30.
                Assert.InRange(capture.FrameCount, 1, 29);
            }
        }
    }
}
