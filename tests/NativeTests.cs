using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App;
using App.Detection;
using OpenCvSharp;
using OpenCvSharp.Dnn;
using Xunit;

namespace GalbeLor.Tests
{
    public class NativeTests : IDisposable
    {
        // Debian's opencv-doc sample; the face lies about (226,93)-(265,132).
        private const string FacePath = "/usr/share/doc/opencv-doc/examples/data/messi5.jpg";

        // VideoProcessor passes the plug-in's own folder.
        private readonly NativeDetector detector = new NativeDetector(AppDomain.CurrentDomain.BaseDirectory);

        public void Dispose()
        {
            this.detector.Dispose();
        }

        // Decoded by FFmpeg: libgdiplus and OpenCV each bring a libjpeg, and whichever loads second decodes nothing.
        private static Mat Face()
        {
            using (VideoCapture capture = new VideoCapture(FacePath, VideoCaptureAPIs.FFMPEG))
            {
                Mat frame = new Mat();
                capture.Read(frame);
                return frame;
            }
        }

        // The network input as the analysis loops build it.
        private static Mat Blob(Mat frame)
        {
            return CvDnn.BlobFromImage(frame, 1 / 255.0, new Size(640, 640), new Scalar(0d, 0d, 0d), true, false);
        }

        private static List<double> Face(List<List<double>> boxes)
        {
            return Assert.Single(boxes, box => box[4] == 1);
        }

        private static void AssertAroundFace(List<double> face, int shift)
        {
            Assert.InRange(245 + shift, face[0], face[2]);
            Assert.InRange(112, face[1], face[3]);
            Assert.InRange(face[2] - face[0], 25, 60);
        }

        [Fact, Trait("Category", "OpenCv")]
        public void LoadedCascadesCountAsLoaded()
        {
            // VideoProcessor.LoadDetector's test.
            Assert.Contains(StringTable.GetString115(), this.detector.GetModelMessage());
            Assert.Equal("", this.detector.GetExceptionErrors());
        }

        [Fact, Trait("Category", "OpenCv")]
        public void MissingCascadesDoNotCountAsLoaded()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cascades-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("EVLELOR_CASCADE_DIR", dir);
            NativeDetector failed;
            try
            {
                failed = new NativeDetector(AppDomain.CurrentDomain.BaseDirectory);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVLELOR_CASCADE_DIR", null);
                Directory.Delete(dir);
            }
            using (failed)
            using (Mat frame = Face())
            {
                Assert.DoesNotContain(StringTable.GetString115(), failed.GetModelMessage());
                Assert.Contains(dir, failed.GetExceptionErrors());
                Assert.Empty(failed.Detect(frame));
            }
        }

        [Fact, Trait("Category", "OpenCv")]
        public void FrameGivesFaceBoxAndBlankFrameNone()
        {
            using (Mat frame = Face())
            using (Mat blank = new Mat(frame.Rows, frame.Cols, MatType.CV_8UC3, Scalar.All(0)))
            {
                List<double> face = Face(this.detector.Detect(frame));
                AssertAroundFace(face, 0);
                Assert.Equal(7, face.Count);
                Assert.Empty(this.detector.Detect(blank));
            }
        }

        [Fact, Trait("Category", "OpenCv")]
        public void NetworkInputGivesFaceBoxInFramePixelsAndBlankNone()
        {
            using (Mat frame = Face())
            using (Mat blank = new Mat(frame.Rows, frame.Cols, MatType.CV_8UC3, Scalar.All(0)))
            using (Mat blob = Blob(frame))
            using (Mat blankBlob = Blob(blank))
            {
                AssertAroundFace(Face(this.detector.TrackSingleBlob(blob, frame.Width, frame.Height)), 0);
                Assert.Empty(this.detector.TrackSingleBlob(blankBlob, blank.Width, blank.Height));
            }
        }

        [Fact, Trait("Category", "OpenCv")]
        public void ShiftedFaceKeepsItsTrackUntilReset()
        {
            List<double> ids = new List<double>();
            using (Mat frame = Face())
            {
                for (int shift = 0; shift <= 40; shift += 10)
                {
                    using (Mat moved = new Mat(frame.Rows, frame.Cols + 40, MatType.CV_8UC3, Scalar.All(0)))
                    {
                        using (Mat part = new Mat(moved, new Rect(shift, 0, frame.Cols, frame.Rows)))
                        {
                            frame.CopyTo(part);
                        }
                        using (Mat blob = Blob(moved))
                        {
                            List<double> face = Face(this.detector.TrackSingleBlob(blob, moved.Width, moved.Height));
                            AssertAroundFace(face, shift);
                            ids.Add(face[5]);
                        }
                    }
                }
                int id = (int)ids[0];
                Assert.All(ids, value => Assert.Equal(id, value));
                Assert.Equal(id, (int)Face(this.detector.GetAllTracks())[5]);
                Assert.Equal(Tuple.Create(id, id), this.detector.GetObjectId(id, 0, 0, 0, 0));
                Assert.Equal(Tuple.Create(-1, -1), this.detector.GetObjectId(id + 1, 0, 0, 0, 0));

                this.detector.ResetTracks();
                Assert.Empty(this.detector.GetAllTracks());
                Assert.Equal(id + 1, (int)Face(this.detector.Detect(frame))[5]);
            }
        }

        [Fact]
        public void OfflineLicenceKeyNeverVerifies()
        {
            int type = 1, days = 2, remaining = 3, minutes = 4;
            Assert.False(LicenseBridge.CheckOfflineLicenseKey(ref type, ref days, ref remaining, ref minutes));
        }
    }
}
