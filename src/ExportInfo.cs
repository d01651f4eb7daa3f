using System;

namespace App.Detection
{
    /// <summary>
    /// Usage statistics of one import, serialized to JSON for the usage report; member names are
    /// the JSON keys. Nested records are structs held in fields, so they can be written in place.
    /// </summary>
    public struct ExportInfo
    {
        public string SystemInfo;
        public string Application;
        public string ImportType;
        public string AppVersion;
        public DateTime ImportTime;
        public double LoadingDuration;
        public double InteractionTime;
        public string NvidiaInfo;
        public string AppErrors;
        public double VideoFetchingDuration;
        public double ProcessingDuration;
        public FeaturesSelectionInfo FeaturesSelection;
        public FilePropertiesInfo FileProperties;

        /// <summary>
        /// Clears the statistics of the previous import; the machine facts (SystemInfo,
        /// NvidiaInfo), gathered once at start, are kept.
        /// </summary>
        public void Reset()
        {
            string systemInfo = SystemInfo;
            string nvidiaInfo = NvidiaInfo;
            this = default(ExportInfo);
            SystemInfo = systemInfo;
            NvidiaInfo = nvidiaInfo;
        }

        public struct FeaturesSelectionInfo
        {
            public bool IsHotKey;
            public bool? IsAudioImported;
            public string Resolution;
            public string FrameRate;
            public bool IsAutoTrackingEnabled;
            public bool IsAutoDetectionEnabled;
            public string Compression;
            public double DegreeOfBlur;
            public double SizeOfBlur;
            public bool? IsLicensePlate;
            public bool? IsFullScreen;
            public bool? IsInverse;
            public CountSummary Detections;
            public int TotalTracked;
            public bool IsCustomShape;
            public string HeadOrBody;
            public bool IsManuallyTracked;
            public bool IsPlaybackSpeedChanged;
            public bool IsProxySettingsUsed;
            public bool IsTrimmed;
            public bool IsPlayButtonUsed;
            public bool IsAutoTracked;
            public int TotalDeletedTracks;
            public AdjustmentInfo Adjustment;
        }

        public struct AdjustmentInfo
        {
            public bool IsBlurred;
            public bool IsErased;
            public bool IsReset;
            public bool IsDynamicAdjustment;
        }

        public struct FilePropertiesInfo
        {
            public string VideoCodec;
            public double OriginalFPS;
            public int OriginalFrames;
            public double OriginalVideoLength;
            public string OriginalResolution;
            public double TotalFramesLoaded;
            public string FileName;
            public double FileVideoLength;
            public double ExportedVideoLength;
            public double ExportedFPS;
            public string ExportedResolution;
            public int TotalFramesProcessed;
        }
    }
}
