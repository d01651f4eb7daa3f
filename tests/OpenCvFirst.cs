using System;
using OpenCvSharp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("GalbeLor.Tests.OpenCvFirst", "GalbeLor.Tests")]

namespace GalbeLor.Tests
{
    // Under Mono, OpenCvSharp's native library and libgdiplus (System.Drawing) each bring their own libjpeg, and the
    // one loaded first serves the JPEG calls of both. OpenCvSharp's is loaded before any test, so its JPEG codec
    // (the camera's JPEG frames) works after System.Drawing is loaded; libgdiplus's JPEG codec is used by no test.
    public class OpenCvFirst : XunitTestFramework
    {
        public OpenCvFirst(IMessageSink messageSink) : base(messageSink)
        {
            try
            {
                new Mat().Dispose();
            }
            catch (Exception)
            {
                // No native OpenCvSharp here (arm64): the tests that need it are left out.
            }
        }
    }
}
