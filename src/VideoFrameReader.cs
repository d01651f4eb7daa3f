/*
 * Probes a video file through OpenCvSharp and reads frames from it. TryOpen resets the metadata
 * fields and opens a throwaway capture. ReadVideoInfo then fills FrameRate, PlaybackSeconds,
 * MaxFrameIndex, Width, Height and Fourcc from that capture, after which both captures are closed.
 * Later frame reads reopen the shared capture on the stored path. StartFrame and EndFrame define a
 * range that the span, step and seconds helpers work from, while the time, duration and item
 * properties just hold values for callers.
 */
using System;
using System.Globalization;
using OpenCvSharp;
using VideoOS.Platform;

namespace App.Detection
{
    class VideoFrameReader
    {
        private string fourcc;
        public int StartFrame;
        public int EndFrame;

        private string filePath;
        private bool isReady;
        private bool stopped;

        private DateTime startTime;
        private DateTime endTime;
        private double duration;
        private Item sourceItem;

        public string Fourcc
        {
            get { return this.fourcc; }
            set { this.fourcc = value; }
        }

        public bool IsReady
        {
            get { return this.isReady; }
            set { this.isReady = value; }
        }

        /// <summary>
        /// All of these stay -1 until ReadVideoInfo runs, and TryOpen resets them to -1 on each
        /// call.
        /// </summary>
        public double FrameRate = -1;
        public double PlaybackSeconds = -1;
        public int MaxFrameIndex = -1;
        public int Width = -1;
        public int Height = -1;
        /// <summary>
        /// Shared reader for frame access. TryOpen closes it, and the read methods reopen it on
        /// filePath when needed.
        /// </summary>
        private VideoCapture capture = new VideoCapture();

        public VideoFrameReader()
        {
            this.IsReady = false;
            this.filePath = string.Empty;
            this.Fourcc = string.Empty;
        }

        public int GetStartFrame()
        {
            return this.StartFrame;
        }

        public double GetFrameRate()
        {
            return FrameRate;
        }
        /// <summary>
        /// Picks the frame step from rate bands below 5, 10 and 15 fps, e.g. 12 fps gives 3 and 30
        /// fps gives 5. An unset rate of -1 falls in the first band and gives 1.
        /// </summary>
        public int GetFrameStep()
        {
            if (this.FrameRate < 5)
            {
                return 1;
            }
            else if (this.FrameRate < 10)
            {
                return 2;
            }
            else if (this.FrameRate < 15)
            {
                return 3;
            }
            else
            {
                return 5;
            }
        }
        public double GetSpanSeconds()
        {
            return this.GetFrameSpan() / this.GetFrameRate();
        }

        public int GetFrameCount() { return this.GetFrameSpan(); }

        /// <summary>
        /// Clamped at zero, so an EndFrame before StartFrame gives an empty span rather than a
        /// negative one.
        /// </summary>
        public int GetFrameSpan()
        {
            int span = this.EndFrame - this.StartFrame;
            if (span < 0)
            {
                span = 0;
            }
            return span;
        }

        /// <summary>
        /// Never returns 0: a zero index or a rate below 1 yields 1, and otherwise it returns the
        /// last frame index.
        /// </summary>
        public double GetSafeFrameCount()
        {
            if (this.MaxFrameIndex == 0 || this.FrameRate < 1)
            {
                return 1;
            }
            else
            {
                return this.MaxFrameIndex;
            }
        }

        /// <summary>
        /// Probes with a separate VideoCapture so the shared one is left closed. Returns true only
        /// when ReadVideoInfo found a non-empty frame; any exception is swallowed and the result
        /// reached so far is returned.
        /// </summary>
        public bool TryOpen(string path)
        {
            bool result = false;
            try
            {
                this.filePath = path;
                this.FrameRate = -1;
                this.Fourcc = StringTable.GetString12();
                this.PlaybackSeconds = -1;
                this.MaxFrameIndex = -1;
                this.Width = -1;
                this.Height = -1;
                // A null or empty path returns false after the metadata has already been reset.
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }
                VideoCapture probe = new VideoCapture();
                probe.Open(path, VideoCaptureAPIs.ANY);
                bool infoRead = this.ReadVideoInfo(probe);
                if (infoRead)
                {
                    result = true;
                }
                else
                {
                    result = false;
                }
                if (probe.IsOpened())
                {
                    probe.Release();
                }
                if (this.capture.IsOpened())
                {
                    this.capture.Release();
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        public Mat GetFrame(int frameIndex) { return this.ReadFrameAt(frameIndex); }

        public Mat ReadFrameAt(int frameIndex)
        {
            // Starts as a black 320x240 three-channel image, and that image is what comes back if
            // opening or seeking throws.
            Mat frame = Mat.Zeros(240, 320, MatType.CV_8UC3);
            try
            {
                if (!this.capture.IsOpened())
                {
                    this.capture.Open(this.filePath, VideoCaptureAPIs.ANY);
                }
                // Seeks by frame index before each read, so calls may come in any order.
                this.capture.Set(VideoCaptureProperties.PosFrames, frameIndex);
                this.capture.Read(frame);
            }
            catch (Exception)
            {
            }
            return frame;
        }
        public Mat ReadNextFrame()
        {
            Mat frame = Mat.Zeros(240, 320, MatType.CV_8UC3);
            try
            {
                if (!this.capture.IsOpened())
                {
                    this.capture.Open(this.filePath, VideoCaptureAPIs.ANY);
                }
                // Reads sequentially from wherever the shared capture currently stands.
                this.capture.Read(frame);
            }
            catch (Exception)
            {
            }
            return frame;
        }

        private bool ReadVideoInfo(VideoCapture video)
        {
            double frameCount, frameRate, seconds;
            Mat frame = new Mat();
            // The first frame is read before any seeking so that its size can give Width and
            // Height.
            video.Read(frame);
            frameCount = video.Get(VideoCaptureProperties.FrameCount);
            // The position in milliseconds after seeking to frameCount is taken as the stream
            // length, e.g. 300 frames ending at 12000 ms gives 12 s.
            video.Set(VideoCaptureProperties.PosFrames, frameCount);
            seconds = (video.Get(VideoCaptureProperties.PosMsec) / 1000.0);
            double fps = video.Get(VideoCaptureProperties.Fps);
            if (fps <= 0)
            {
                fps = 1;
            }
            double fpsSeconds = frameCount / fps;
            if (seconds <= 0)
            {
                seconds = 1;
            }
            // The rate is frames over measured seconds, capped by the container fps: 300 frames
            // over 12 s gives 25, and a reported fps of 20 lowers it to 20.
            frameRate = frameCount / seconds;
            if (fps > 0 && fps < frameRate)
            {
                frameRate = fps;
            }
            if (frameRate <= 0)
            {
                frameRate = 1;
            }
            MaxFrameIndex = ((int)frameCount - 1);
            if (MaxFrameIndex <= 0)
            {
                MaxFrameIndex = 1;
            }
            PlaybackSeconds = seconds;
            // Playback length takes the longer of the measured seconds and frames over fps, e.g.
            // 12 s versus 300/20 = 15 s gives 15.
            if (fpsSeconds > PlaybackSeconds)
            {
                PlaybackSeconds = fpsSeconds;
            }
            if (PlaybackSeconds <= 0)
            {
                PlaybackSeconds = 1;
            }
            FrameRate = frameRate;
            // Rewinds the probe. If the first read returned an empty frame, the last frame is read
            // instead to get the size.
            video.Set(VideoCaptureProperties.PosFrames, 1);
            if (frame.Rows == 0 || frame.Cols == 0)
            {
                if (frameCount > 1)
                {
                    video.Set(VideoCaptureProperties.PosFrames, frameCount - 1);
                }
                video.Read(frame);
            }
            Width = frame.Cols;
            Height = frame.Rows;
            Console.WriteLine(StringTable.GetString484() + Width.ToString() + StringTable.GetString307() + Height.ToString());
            if (Width == 0 || Height == 0)
            {
                Console.WriteLine(StringTable.GetString485());
                return false;
            }
            try
            {
                // The integer FourCC property is split into its four bytes in BitConverter order,
                // and each byte becomes one character. A conversion failure leaves Fourcc at the
                // value TryOpen reset it to.
                byte[] codeBytes = BitConverter.GetBytes((int)video.Get(VideoCaptureProperties.FourCC));
                char[] codeChars = new char[] { Convert.ToChar(codeBytes[0], CultureInfo.InvariantCulture), Convert.ToChar(codeBytes[1], CultureInfo.InvariantCulture), Convert.ToChar(codeBytes[2], CultureInfo.InvariantCulture), Convert.ToChar(codeBytes[3], CultureInfo.InvariantCulture) };
                this.Fourcc = new string(codeChars);
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Divides the frame count by the rate and turns it into whole
        /// seconds, e.g. 250 at 25 fps gives 10.
        /// </summary>
        public int FramesToSeconds(int frames)
        {
            double rate = FrameRate;
            if (rate <= 0)
            {
                rate = 1;
            }
            // A rate of zero or less is treated as 1, so an unopened reader returns the frame
            // count itself.
            return (int)Math.Floor(frames / rate);
        }

        public int Position { get; set; }

        public void SetPosition(int value) { this.Position = value; }

        public void SetStopped(bool value) { this.stopped = value; }

        /// <summary>
        /// Closes only the shared capture; TryOpen already closes its own probe.
        /// </summary>
        public void Release()
        {
            if (capture.IsOpened())
            {
                capture.Release();
            }
        }

        public DateTime StartTime
        {
            get { return this.startTime; }
            set { this.startTime = value; }
        }

        public DateTime EndTime
        {
            get { return this.endTime; }
            set { this.endTime = value; }
        }

        public double Duration
        {
            get { return this.duration; }
            set { this.duration = value; }
        }

        public Item SourceItem
        {
            get { return this.sourceItem; }
            set { this.sourceItem = value; }
        }

        public int GetBaseOffset()
        {
            return 0;
        }

        /// <summary>
        /// Uses only the StartTime and EndTime set by callers, not the frame data, and is negative
        /// when EndTime is earlier.
        /// </summary>
        public double GetElapsedSeconds()
        {
            return this.EndTime.Subtract(this.StartTime).TotalSeconds;
        }
    }
}
