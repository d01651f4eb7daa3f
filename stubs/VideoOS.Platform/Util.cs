// Plain stand-in of the client's SDK (namespace VideoOS.Platform.Util). The plug-in uses nothing from this
// namespace; it holds the names of the environment variables that set the stand-in up.
namespace VideoOS.Platform.Util
{
	public static class StandInSettings
	{
		/// <summary>Name of an EnvironmentType value; unset means SmartClient.</summary>
		public const string Environment = "VIDEOOS_ENVIRONMENT";
		/// <summary>"1" or "true": the Smart Client runs offline.</summary>
		public const string Offline = "VIDEOOS_OFFLINE";
		/// <summary>Video files, separated by the path separator; each is the recording of one camera and its microphone.</summary>
		public const string Recordings = "VIDEOOS_RECORDINGS";
	}
}
