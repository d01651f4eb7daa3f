// The tests drive VideoProcessor, VideoFrameReader and LicenseBridge, which are internal.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GalbeLor.Tests")]
