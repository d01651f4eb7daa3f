using System;
using System.Threading;
using OpenCvSharp;

namespace App.Detection {
    /// <summary>
    /// A 640x640 DNN input blob of one frame with the frame's size, queued from the reader to the
    /// detector thread and on to the tracker thread. Copies share the blob and the slot.
    /// </summary>
    public class FrameBlob {
        public SemaphoreSlim completion_source = new SemaphoreSlim(0);

        public FrameBlob(Mat blob, int width, int height) {
            this.Blob = blob;
            this.Width = width;
            this.Height = height;
        }

        public FrameBlob(FrameBlob other)
            : this(other.Blob, other.Width, other.Height) {
            this.completion_source = other.completion_source;
        }

        public Mat Blob { get; set; }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>
    /// Distinct new track ids per class, as the analysis counts them.
    /// </summary>
    public struct CountSummary {
        public int Heads;
        public int Bodies;
        public int LicensePlates;
    }

    public class ProgressEventArgs : EventArgs {
        private int percent;

        public ProgressEventArgs(int percent) {
            this.percent = percent;
        }

        public int GetPercent() {
            return this.percent;
        }
    }
}
