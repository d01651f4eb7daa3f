/*
 * Sets up a WPF view item that plays recorded video, lets the user mark regions on frames and
 * drives an export session, by building its child panels, wiring their events and connecting a
 * playback controller. The constructor points the working directory and an environment variable at
 * the assembly folder, creates the helpers and panels, calls InitializeComponent and
 * ApplyJsonSettings, and then calls InitializePlayback. InitializePlayback subscribes handlers,
 * starts a thread that runs analyzer.LoadDetector, creates the viewer once and connects the
 * session. SubscribeEvents and UnsubscribeEvents form a matched pair: each registration, including
 * the message receivers, has its removal in the second method.
 */
using App;
using GalbeLor;
using Newtonsoft.Json;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Util;
using RadioButton = System.Windows.Controls.RadioButton;
using Rect = System.Windows.Rect;
using UserControl = System.Windows.Controls.UserControl;

namespace App.Detection
{
    public partial class ExportControl : ViewItemWpfUserControl
    {
        /// <summary>
        /// Token from RegisterReceiver for playback controller messages; it is kept apart from
        /// registeredReceivers, and UnsubscribeEvents unregisters it and then sets it to null.
        /// </summary>
        private object playbackReceiver;

        /// <summary>
        /// FQID of the playback controller generated in InitializePlayback; playbackControl,
        /// imageViewer and the playback message filter are all bound to this one value.
        /// </summary>
        private FQID ViewItemFqid;

        private Item SelectedCamera;

        private BitmapVideoSource bitmapSource;

        private ImageViewerWpfControl imageViewer;

        private PlaybackWpfUserControl playbackControl;

        private PlaybackController playbackController;

        private bool isExportActive;

        /// <summary>
        /// Tokens for the settings and refresh message receivers added by SubscribeEvents;
        /// UnsubscribeEvents unregisters each one and clears the list, so the next SubscribeEvents
        /// starts from an empty list.
        /// </summary>
        private readonly List<object> registeredReceivers = new List<object>();

        private string exportFilePath = string.Empty;

        private Item cameraItem;

        private ExportView homePage;

        private TrackListControl detectionState;

        private OptionsPanel blurSettingsPage;

        private RangeSliderPanel rangeSlider;

        private FrameSeekControl frameSeekControl;

        private SessionManager exportPanel;

        private Thread exportThread;

        private ProgressDialog progressDialog;

        private ProgressOverlayControl logoHost;

        private VideoFrameReader fileChecker;

        private VideoProcessor analyzer;

        private ExportInfo exportInfo;

        private Thread snapshotThread;

        /// <summary>
        /// Thread that runs analyzer.LoadDetector, started in StartSystemInfoThread; each call to
        /// InitializePlayback replaces this reference with a new thread.
        /// </summary>
        private Thread systemInfoThread;

        private Process encoderProcess;

        private Rect selectionRect;

        private Rect zoomRect;

        private double frameRate;

        private double durationSeconds = -1.0;

        private string applicationFolder = string.Empty;

        private string outputFileName = StringTable.GetString275();

        /// <summary>
        /// The initializer's value is replaced in the constructor by a path under
        /// applicationFolder, before ApplyJsonSettings runs.
        /// </summary>
        private string jsonSettingsPath = StringTable.GetString276();

        private Mat currentFrame;

        private int lastCameraIndex = -1;

        private int lastViewIndex = -1;

        /// <summary>
        /// Set only by SetCulture to 0, 1 or 2 and read by UpdateLogoImage to choose the icon; it
        /// keeps its default 0 until SetCulture accepts a name.
        /// </summary>
        private int cultureIndex;

        private int currentMode;

        private int importMode;

        private ObjectTracker currentRegion;

        private Polygon highlightPolygon;

        private bool recordingFlag;

        private bool mutedFlag;

        private bool fullScreenFlag;

        private bool ptzActiveFlag;

        private bool overlayVisibleFlag;

        private bool exportingFlag;

        private bool playingBackFlag;

        private bool snapshotEnabledFlag;

        private bool mouseOverPanelFlag;

        private bool selectionActiveFlag;

        private DateTime lastUpdateUtc = DateTime.UtcNow;

        private string exportFolder;

        private string exportFileName;

        private string exportStatusText;

        private int applicationKind;

        private Stopwatch elapsedTimer;

        /// <summary>
        /// DispatcherTimer that calls OnIdleTick on the UI thread once per second; the constructor
        /// creates it and attaches the handler but does not start it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer idleTimer;

        private bool isIdleTracking;

        private int idleCountdown;

        /// <summary>
        /// Windows Forms timer whose 100 ms interval gives ten ticks per second.
        /// </summary>
        private System.Windows.Forms.Timer exportProgressTimer;

        private WAVExporter wavExporter;

        private BlurOptions exportController;

        private bool isInitialized;

        /// <summary>
        /// Opaque brush of RGB (60, 159, 230); highlightBrush and clearBrush use the same color at
        /// alpha 150 and 0.
        /// </summary>
        private readonly SolidColorBrush accentBrush = new SolidColorBrush
        {
            Color = Color.FromRgb(60, 159, 230)
        };

        /// <summary>
        /// Alpha 20 of 255 gives about 8 percent opacity, so this fill barely tints what lies
        /// beneath it.
        /// </summary>
        private readonly SolidColorBrush fillBrush = new SolidColorBrush
        {
            Color = Color.FromArgb(20, 246, 143, 42)
        };

        private readonly SolidColorBrush highlightBrush = new SolidColorBrush
        {
            Color = Color.FromArgb(150, 60, 159, 230)
        };

        /// <summary>
        /// Red at alpha 100, about 39 percent opacity; hoverBrush below uses the same red at alpha
        /// 60, about 24 percent.
        /// </summary>
        private readonly SolidColorBrush errorBrush = new SolidColorBrush
        {
            Color = Color.FromArgb(100, 255, 0, 0)
        };

        private readonly SolidColorBrush hoverBrush = new SolidColorBrush
        {
            Color = Color.FromArgb(60, 255, 0, 0)
        };

        private readonly SolidColorBrush clearBrush = new SolidColorBrush
        {
            Color = Color.FromArgb(0, 60, 159, 230)
        };

        /// <summary>
        /// With videoHeight this gives a fixed 640 by 480 size, a 4:3 aspect ratio.
        /// </summary>
        private readonly int videoWidth = 640;

        private readonly int videoHeight = 480;

        // Other names the partial files use for the fields above.
        private ref FrameSeekControl all => ref frameSeekControl;
        /// <summary>
        /// These three properties return a ref to frameSeekControl, so assigning through any of
        /// them replaces the single field that the others and the constructor use.
        /// </summary>
        private ref FrameSeekControl _proHomePage => ref frameSeekControl;
        private ref FrameSeekControl timelinePanel => ref frameSeekControl;
        /// <summary>
        /// alm, alq, als, anh and anj likewise return refs to exportPanel, fileChecker, exportInfo,
        /// elapsedTimer and isIdleTracking, so writes through them change those fields.
        /// </summary>
        private ref SessionManager alm => ref exportPanel;
        private ref VideoFrameReader alq => ref fileChecker;
        private ref ExportInfo als => ref exportInfo;
        private ref Stopwatch anh => ref elapsedTimer;
        private ref bool anj => ref isIdleTracking;

        /// <summary>
        /// ActionPanel, ContentFrame and MainFrame are first used by InitializePlayback, which the
        /// constructor calls only after InitializeComponent.
        /// </summary>
        internal Grid rootGrid;

        internal ColumnDefinition MainColumn;

        internal Button exportButton;

        internal System.Windows.Shapes.Rectangle SelectionMarker;

        internal StackPanel notificationsPanel;

        internal Border noticeTemplate;

        internal Label titleLabel;

        internal Frame MainFrame;

        internal Border contentBorder;

        internal StackPanel ActionPanel;

        internal StackPanel exportPanelHost;

        internal Label progressLabel;

        internal ProgressBar progressBar;

        internal StackPanel timeHost;

        internal TextBlock timeText;

        internal StackPanel ReturnPanel;

        internal CheckBox AudioImportCheckBox;

        internal Button playButton;

        internal Button pauseButton;

        internal Button stepForwardButton;

        internal Button StartButton;

        internal Button BackButton;

        internal Button NextButton;

        internal WrapPanel ControlPanel;

        internal Button PauseButton;

        internal Button ResumeButton;

        internal Button SkipBackButton;

        internal Button SkipForwardButton;

        internal Slider speedSlider;

        internal Frame ContentFrame;

        /// <summary>
        /// Each of these flag and string properties reads and writes its backing field directly,
        /// with no validation or change notification, so setting one has no other effect.
        /// </summary>
        private bool IsRecording
        {
            get
            {
                return recordingFlag;
            }
            set
            {
                recordingFlag = value;
            }
        }

        private bool IsMuted
        {
            get
            {
                return mutedFlag;
            }
            set
            {
                mutedFlag = value;
            }
        }

        private bool IsFullScreen
        {
            get
            {
                return fullScreenFlag;
            }
            set
            {
                fullScreenFlag = value;
            }
        }

        private bool IsPtzActive
        {
            get
            {
                return ptzActiveFlag;
            }
            set
            {
                ptzActiveFlag = value;
            }
        }

        private bool IsOverlayVisible
        {
            get
            {
                return overlayVisibleFlag;
            }
            set
            {
                overlayVisibleFlag = value;
            }
        }

        private bool IsExporting
        {
            get
            {
                return exportingFlag;
            }
            set
            {
                exportingFlag = value;
            }
        }

        private bool IsPlayingBack
        {
            get
            {
                return playingBackFlag;
            }
            set
            {
                playingBackFlag = value;
            }
        }

        private bool IsSnapshotEnabled
        {
            get
            {
                return snapshotEnabledFlag;
            }
            set
            {
                snapshotEnabledFlag = value;
            }
        }

        private bool IsMouseOverPanel
        {
            get
            {
                return mouseOverPanelFlag;
            }
            set
            {
                mouseOverPanelFlag = value;
            }
        }

        private bool IsSelectionActive
        {
            get
            {
                return selectionActiveFlag;
            }
            set
            {
                selectionActiveFlag = value;
            }
        }

        private string ExportFolder
        {
            get
            {
                return exportFolder;
            }
            set
            {
                exportFolder = value;
            }
        }

        private string ExportFileName
        {
            get
            {
                return exportFileName;
            }
            set
            {
                exportFileName = value;
            }
        }

        private string ExportStatusText
        {
            get
            {
                return exportStatusText;
            }
            set
            {
                exportStatusText = value;
            }
        }

        public ExportControl()
        {
            // Location is the path of the assembly that holds this code, so the folder is that
            // assembly's own directory, which need not be the host executable's directory.
            applicationFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The current directory is process-wide, so any relative path opened anywhere in the
            // process after this resolves against applicationFolder.
            Directory.SetCurrentDirectory(applicationFolder);
            // Appends applicationFolder to an existing environment variable, joined by a separator
            // string; the change affects only this process and any child processes it starts. If
            // the variable is unset, its null value concatenates as empty and the result begins
            // with the separator.
            Environment.SetEnvironmentVariable(StringTable.GetString277(), Environment.GetEnvironmentVariable(StringTable.GetString277()) + StringTable.GetString278() + applicationFolder);
            ApplyUiLanguage();
            blurSettingsPage = new OptionsPanel();
            detectionState = new TrackListControl();
            rangeSlider = new RangeSliderPanel();
            frameSeekControl = new FrameSeekControl();
            fileChecker = new VideoFrameReader();
            homePage = new ExportView();
            analyzer = new VideoProcessor();
            logoHost = new ProgressOverlayControl();
            exportInfo = default(ExportInfo);
            snapshotThread = null;
            progressDialog = null;
            currentRegion = new ObjectTracker(true, new List<OpenCvSharp.Point>());
            highlightPolygon = null;
            frameRate = 30.0;
            selectionRect = new Rect(-1.0, -1.0, 0.0, 0.0);
            zoomRect = new Rect(-1.0, -1.0, 150.0, 300.0);
            currentFrame = new Mat();
            IsMuted = true;
            IsPtzActive = false;
            IsOverlayVisible = false;
            IsSnapshotEnabled = false;
            IsFullScreen = false;
            IsMouseOverPanel = false;
            IsSelectionActive = false;
            jsonSettingsPath = applicationFolder + StringTable.GetString279();
            ExportFolder = string.Empty;
            ExportFileName = string.Empty;
            ExportStatusText = string.Empty;
            // The fields before this call do not touch XAML elements; InitializePlayback, which
            // does, is called only after this point.
            InitializeComponent();
            elapsedTimer = new Stopwatch();
            idleTimer = new System.Windows.Threading.DispatcherTimer();
            idleTimer.Interval = TimeSpan.FromSeconds(1.0);
            idleTimer.Tick += OnIdleTick;
            idleCountdown = 0;
            isIdleTracking = false;
            exportPanel = new SessionManager();
            // Logs a fixed line and the client version when the object is built;
            // InitializePlayback logs the version again together with the hardware information.
            exportPanel.AppendLog(StringTable.GetString280(), false);
            exportPanel.AppendLog(exportPanel.GetClientVersion(), false);
            exportProgressTimer = new System.Windows.Forms.Timer
            {
                Interval = 100
            };
            exportController = new BlurOptions(StringTable.GetString12(), StringTable.GetString12(), StringTable.GetString12(), false, 2, true, true, true, new ServerConnection(false, StringTable.GetString12(), 80, StringTable.GetString12(), StringTable.GetString12()), false);
            exportThread = null;
            // Runs after jsonSettingsPath is set and after the panels and exportPanel exist, and
            // before InitializePlayback subscribes handlers and connects.
            ApplyJsonSettings();
            InitializePlayback();
            // Runs after InitializePlayback, so it uses whatever cultureIndex holds at that
            // moment; logoHost was already created, so the icon is set.
            UpdateLogoImage();
            // These two assignments come last, so the values from Helpers.Endpoints replace any
            // values that earlier constructor steps gave importMode and currentMode.
            importMode = Helpers.Endpoints.DefaultImportMode;
            currentMode = Helpers.Endpoints.DefaultMode;
        }

        /// <summary>
        /// Acts on only three names from the string table and silently ignores any other, leaving
        /// the culture and cultureIndex unchanged. Only accepted names reach the CultureInfo
        /// constructor. It sets both the UI culture and the formatting culture of the calling
        /// thread only, so other threads keep their own.
        /// </summary>
        private void SetCulture(string cultureName)
        {
            if (cultureName == StringTable.GetString281() || cultureName == StringTable.GetString282() || cultureName == StringTable.GetString283())
            {
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(cultureName);
                Thread.CurrentThread.CurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = culture;
                // The second accepted name maps to 1 and the third to 2; the first falls through
                // to 0. For example, passing the second name gives cultureIndex 1, and
                // UpdateLogoImage then chooses the video icon.
                if (cultureName == StringTable.GetString282())
                {
                    cultureIndex = 1;
                }
                else if (cultureName == StringTable.GetString283())
                {
                    cultureIndex = 2;
                }
                else
                    cultureIndex = 0;
            }
        }

        /// <summary>
        /// Chooses the status icon by cultureIndex, with any value other than 1 or 2 falling back
        /// to the camera icon. The string list built here is not read afterwards.
        /// </summary>
        private void UpdateLogoImage()
        {
            List<string> list = new List<string>();
            list.Add(StringTable.GetString284());
            list.Add(StringTable.GetString285());
            list.Add(StringTable.GetString286());
            // This check guards a call made before logoHost is assigned; the constructor's own
            // call comes after logoHost is created.
            if (logoHost != null)
            {
                if (cultureIndex == 1)
                    logoHost.StatusIcon.Source = Helpers.FromHBitmap(ImageResources.LoadVideoIcon());
                else if (cultureIndex == 2)
                    logoHost.StatusIcon.Source = Helpers.FromHBitmap(ImageResources.LoadExportIcon());
                else
                    logoHost.StatusIcon.Source = Helpers.FromHBitmap(ImageResources.LoadCameraIcon());
            }
        }

        /// <summary>
        /// Does nothing unless IsOverlayVisible is true. In that case it collapses exportPanelHost
        /// and enables ReturnPanel, and enables exportButton only if the session connection reports
        /// that it is connected. It never disables exportButton, so when not connected the button
        /// keeps its previous state.
        /// </summary>
        private void EnableExportControls()
        {
            if (IsOverlayVisible)
            {
                exportPanelHost.Visibility = Visibility.Collapsed;
                ReturnPanel.IsEnabled = true;
                if (exportPanel.Connection.IsConnected())
                {
                    exportButton.IsEnabled = true;
                }
            }
        }

        private void StartSystemInfoThread()
        {
            // new Thread creates a foreground thread by default, so LoadDetector can keep the
            // process alive until it returns; it runs at the same time as the fingerprint work
            // below.
            systemInfoThread = new Thread(analyzer.LoadDetector);
            systemInfoThread.Start();
            // Runs on the calling thread while the detector thread works; InitializePlayback logs
            // this value right after this method returns.
            exportInfo.SystemInfo = GetHardwareFingerprint();
        }

        public void InitializePlayback()
        {
            // SubscribeEvents runs on every call, outside the imageViewer guard, so a second call
            // without UnsubscribeEvents between them adds each += mouse handler again, and that
            // handler then runs once for each time it was added.
            SubscribeEvents();
            StartSystemInfoThread();
            // The viewer, playback control, controller and playback receiver are created only on
            // the first call; later calls reuse them and only reset state and reconnect.
            if (imageViewer == null)
            {
                imageViewer = new ImageViewerWpfControl(base.WindowInformation);
                playbackControl = new PlaybackWpfUserControl();
                // Generates a new controller ID and then fetches that controller; the viewer, the
                // timeline control and the message filter below share this ID.
                ViewItemFqid = ClientControl.Instance.GeneratePlaybackController();
                playbackController = ClientControl.Instance.GetPlaybackController(ViewItemFqid);
                playbackController.SkipGaps = false;
                // playbackControl is placed in ActionPanel before Init binds it to the controller
                // ID.
                ActionPanel.Children.Add(playbackControl);
                playbackControl.Init(ViewItemFqid);
                playbackControl.ShowTallUserControl = true;
                playbackControl.ShowTimeSpanControl = true;
                // The constructor arguments are days, hours, minutes and seconds, so the visible
                // time span is 10 minutes.
                playbackControl.TimeSpan = new TimeSpan(0, 0, 10, 0);
                imageViewer.Initialize();
                imageViewer.PlaybackControllerFQID = ViewItemFqid;
                imageViewer.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                imageViewer.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                imageViewer.EnableDigitalZoom = false;
                imageViewer.EnableDigitalZoom = false;
                imageViewer.EnableMouseControlledPtz = false;
                imageViewer.EnableVisibleHeader = false;
                imageViewer.EnableVisibleCameraName = false;
                // Filters on a message ID string together with ViewItemFqid, so only messages for
                // this controller reach HandlePlaybackCommand; the token is kept so it can be
                // unregistered.
                playbackReceiver = EnvironmentManager.Instance.RegisterReceiver(HandlePlaybackCommand, new PlaybackControllerFilter(StringTable.GetString287(), ViewItemFqid));
                ContentFrame.Content = detectionState;
                // A Frame shows only its last assigned content, so blurSettingsPage is the page
                // shown after these two assignments.
                ContentFrame.Content = blurSettingsPage;
            }
            ResetViewState();
            // MainFrame shows the session's Connection object, which EnableExportControls later
            // queries through IsConnected.
            MainFrame.Content = exportPanel.Connection;
            applicationKind = Helpers.Endpoints.ApplicationKind;
            // The session needs the application kind read from Helpers.Endpoints, so that value must be
            // set before InitializeSession and the log lines that follow it.
            exportPanel.InitializeSession(applicationKind);
            // The session log gets a fixed line, the client version and the hardware fingerprint
            // that StartSystemInfoThread stored, in that order.
            exportPanel.AppendLog(StringTable.GetString288(), false);
            exportPanel.AppendLog(exportPanel.GetClientVersion(), false);
            exportPanel.AppendLog(exportInfo.SystemInfo, false);
            // The connect request is issued last, after the session is initialized and the log
            // lines are written.
            exportPanel.RequestConnect(true);
        }

        /// <summary>
        /// Every registration here has a matching removal in UnsubscribeEvents, in the same order;
        /// a handler added here without its removal there stays attached after teardown.
        /// </summary>
        private void SubscribeEvents()
        {
            rangeSlider.AddRangeChanged(OnRangeChanged);
            detectionState.AddSelectionChanged(SelectLastKeyFrame);
            detectionState.AddTrackValueChanged(LoadFrameAt);
            detectionState.AddTrackRemoveRequested(SaveRedactionFile);
            detectionState.AddPlayRequested(SaveAllRedactions);
            detectionState.AddTrackFlagChanged(WriteRedactionFile);
            detectionState.AddApplyRequested(OnRedrawRequested);
            detectionState.AddItemsChanged(CountDeletedTrack);
            analyzer.AddPlaybackProgressChanged(OnPlaybackProgressChanged);
            analyzer.AddPlaybackFinished(OnPlaybackFinished);
            analyzer.AddProgressChanged(OnNextFrameRequested);
            analyzer.AddExportFinished(OnExportFinished);
            analyzer.AddStatusReported(OnStatusReported);
            analyzer.AddSummaryReady(ShowNotification);
            frameSeekControl.AddPositionChangedHandler(OnPositionChanged);
            frameSeekControl.FrameImage.MouseLeave += ClearOverlayOnMouseUp;
            frameSeekControl.FrameImage.MouseMove += DrawMaskShape;
            frameSeekControl.FrameImage.MouseLeftButtonDown += RecordDragStart;
            // CommitRedactionOnClick is attached to both FrameImage and TrackCanvas; if one
            // element sits inside the other, the bubbling MouseLeftButtonUp reaches the handler
            // from each unless one call marks the event handled.
            frameSeekControl.FrameImage.MouseLeftButtonUp += CommitRedactionOnClick;
            frameSeekControl.TrackCanvas.MouseLeftButtonUp += CommitRedactionOnClick;
            frameSeekControl.ThumbnailImage.MouseMove += ShowBrushPreview;
            frameSeekControl.ThumbnailImage.MouseLeave += ClearPreviewOnLeave;
            // ThumbnailImage has two MouseLeave handlers, and both run when the pointer leaves it.
            frameSeekControl.ThumbnailImage.MouseLeave += ClearOverlayOffCanvas;
            frameSeekControl.ThumbnailImage.MouseDown += ApplyBrushStroke;
            frameSeekControl.ThumbnailCanvas.MouseLeftButtonUp += SelectPolygon;
            frameSeekControl.ThumbnailCanvas.MouseRightButtonUp += ShowRegionMenu;
            blurSettingsPage.AddModeChanged(HandleStatusUpdate);
            blurSettingsPage.AddValueChanged(OnRedrawRequested);
            blurSettingsPage.AddStateChanged(FinishRegion);
            exportPanel.AddStateChanged(SaveSettings);
            exportPanel.AddResultReceived(OnResultReceived);
            exportPanel.AddActionRequested(ScheduleAudioMerge);
            exportPanel.AddConnectionChanged(ShowExpiryNotices);
            exportPanel.AddExportAllowed(SetPlaybackIndex);
            exportPanel.AddSyncCompleted(HandleExportCompleted);
            // The settings and refresh receiver tokens go into registeredReceivers, so
            // UnsubscribeEvents can remove them without tracking each one separately.
            registeredReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(HandleSettingsMessage, new MessageIdFilter(GalbeLorDefinition.SettingsMessageId)));
            registeredReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(HandleRefreshMessage, new MessageIdFilter(GalbeLorDefinition.RefreshMessageId)));
        }

        private void UnsubscribeEvents()
        {
            rangeSlider.RemoveRangeChanged(OnRangeChanged);
            detectionState.RemoveSelectionChanged(SelectLastKeyFrame);
            detectionState.RemoveTrackValueChanged(LoadFrameAt);
            detectionState.RemoveTrackRemoveRequested(SaveRedactionFile);
            detectionState.RemovePlayRequested(SaveAllRedactions);
            detectionState.RemoveTrackFlagChanged(WriteRedactionFile);
            detectionState.RemoveApplyRequested(OnRedrawRequested);
            detectionState.RemoveItemsChanged(CountDeletedTrack);
            analyzer.RemovePlaybackProgressChanged(OnPlaybackProgressChanged);
            analyzer.RemovePlaybackFinished(OnPlaybackFinished);
            analyzer.RemoveProgressChanged(OnNextFrameRequested);
            analyzer.RemoveExportFinished(OnExportFinished);
            analyzer.RemoveStatusReported(OnStatusReported);
            analyzer.RemoveSummaryReady(ShowNotification);
            frameSeekControl.RemovePositionChangedHandler(OnPositionChanged);
            frameSeekControl.FrameImage.MouseLeave -= ClearOverlayOnMouseUp;
            frameSeekControl.FrameImage.MouseMove -= DrawMaskShape;
            frameSeekControl.FrameImage.MouseLeftButtonDown -= RecordDragStart;
            frameSeekControl.FrameImage.MouseLeftButtonUp -= CommitRedactionOnClick;
            frameSeekControl.TrackCanvas.MouseLeftButtonUp -= CommitRedactionOnClick;
            frameSeekControl.ThumbnailImage.MouseMove -= ShowBrushPreview;
            frameSeekControl.ThumbnailImage.MouseLeave -= ClearPreviewOnLeave;
            frameSeekControl.ThumbnailImage.MouseLeave -= ClearOverlayOffCanvas;
            frameSeekControl.ThumbnailImage.MouseDown -= ApplyBrushStroke;
            frameSeekControl.ThumbnailCanvas.MouseLeftButtonUp -= SelectPolygon;
            frameSeekControl.ThumbnailCanvas.MouseRightButtonUp -= ShowRegionMenu;
            blurSettingsPage.RemoveModeChanged(HandleStatusUpdate);
            blurSettingsPage.RemoveValueChanged(OnRedrawRequested);
            blurSettingsPage.RemoveStateChanged(FinishRegion);
            exportPanel.RemoveStateChanged(SaveSettings);
            exportPanel.RemoveResultReceived(OnResultReceived);
            exportPanel.RemoveActionRequested(ScheduleAudioMerge);
            exportPanel.RemoveConnectionChanged(ShowExpiryNotices);
            exportPanel.RemoveExportAllowed(SetPlaybackIndex);
            exportPanel.RemoveSyncCompleted(HandleExportCompleted);
            // playbackReceiver is registered only inside the imageViewer guard of
            // InitializePlayback, so after this point it is null until a new viewer is created
            // there.
            EnvironmentManager.Instance.UnRegisterReceiver(playbackReceiver);
            playbackReceiver = null;
            foreach (object item in registeredReceivers)
            {
                EnvironmentManager.Instance.UnRegisterReceiver(item);
            }
            // Clearing the list removes the tokens that were just unregistered, so a later
            // SubscribeEvents adds only fresh ones.
            registeredReceivers.Clear();
        }
    }
}
