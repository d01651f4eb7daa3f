using System;
using OpenCvSharp;

namespace App.Detection
{
    /// <summary>
    /// Re-writes a recorded video at its measured frame rate on a worker thread, reporting
    /// progress in percent and, when done, the result path.
    /// </summary>
    public class RecordingWorker
    {
        public delegate void FinishedHandler(string resultPath);

        private event FinishedHandler finished = delegate { };

        private event EventHandler progressChanged = delegate { };

        private int frameCount;

        private double fps;

        private string resultPath;

        private string sourcePath;

        // Stop request; a running Run() ends early once it is set.
        public volatile bool StopRequested;

        public void AddFinished(FinishedHandler handler) { this.finished += handler; }
        public void RemoveFinished(FinishedHandler handler) { this.finished -= handler; }
        public void AddProgressChanged(EventHandler handler) { this.progressChanged += handler; }
        public void RemoveProgressChanged(EventHandler handler) { this.progressChanged -= handler; }

        public void Configure(int frameCount, double fps, string resultPath, string sourcePath)
        {
            this.frameCount = frameCount;
            this.fps = fps;
            this.resultPath = resultPath;
            this.sourcePath = sourcePath;
            this.StopRequested = false;
        }

        /// <summary>
        /// Reads every frame of the source and writes it to the result at the configured rate,
        /// with the source's codec. Progress goes out whenever the percent changes; the result
        /// path goes to the finished handlers unless StopRequested stopped the run.
        /// </summary>
        public void Run()
        {
            int lastPercent = -1;
            int written = 0;
            int total = Math.Max(this.frameCount, 1);
            using (VideoCapture capture = new VideoCapture(this.sourcePath))
            using (VideoWriter writer = new VideoWriter())
            using (Mat frame = new Mat())
            {
                int fourcc = (int)capture.Get(VideoCaptureProperties.FourCC);
                while (!this.StopRequested && capture.Read(frame) && !frame.Empty())
                {
                    if (!writer.IsOpened())
                    {
                        writer.Open(this.resultPath, fourcc, this.fps, frame.Size());
                    }
                    writer.Write(frame);
                    written++;
                    int percent = Math.Min(written * 100 / total, 100);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        this.progressChanged?.Invoke(this, new ProgressEventArgs(percent));
                    }
                }
                // The writer is released before anyone is told, so the result file is complete.
                writer.Release();
            }
            if (this.StopRequested)
            {
                return;
            }
            if (lastPercent != 100)
            {
                this.progressChanged?.Invoke(this, new ProgressEventArgs(100));
            }
            this.finished?.Invoke(this.resultPath);
        }
    }
}
