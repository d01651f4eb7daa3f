/*
 * Connects a VideoOS view item to a frame-by-frame export and blur workflow. Background callbacks
 * from playback, export and analysis work reach the UI through Dispatcher.Invoke, either directly
 * or through small work objects that hold an owner reference and the callback's arguments.
 * Settings arrive as BlurOptions messages, are written to a JSON file, and are then broadcast
 * again as export state. Picking a camera rebuilds the image viewer and the bitmap source that
 * playback commands step through. StartAudioExport and the export timer drive an audio export, and
 * idle timers track how long the user is active.
 */
using GalbeLor;
using GalbeLor.Resources.Languages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
    public partial class ExportControl : VideoOS.Platform.Client.ViewItemWpfUserControl
    {
        private void SendExportState()
        {
            // The exporter's Name, Description and Title fields carry the panel's client version,
            // formatted expiry date and access token, so listeners of the state message can read
            // them from the BlurOptions payload.
            exportController.Name = exportPanel.GetClientVersion();
            exportController.Description = exportPanel.GetExpiryDate().ToString(StringTable.GetString305());
            exportController.Title = exportPanel.GetAccessToken();
            Message message = new Message(GalbeLorDefinition.ExportStateMessageId) { Data = new BlurOptions(exportController) };
            EnvironmentManager.Instance.SendMessage(message);
        }

        private void SaveSettings()
        {
            string token = exportPanel.GetAccessToken();
            // A token equal to this table entry is stored as a different entry, so the placeholder
            // shown in the panel is not written out as a real token.
            if (token == StringTable.GetString306())
            {
                token = StringTable.GetString12();
            }
            // The stored flag is the inverse of Reverse: Reverse true is written as 0 and Reverse
            // false as 1.
            int reverseFlag = 0;
            if (!exportController.Reverse)
            {
                reverseFlag = 1;
            }
            // Three blocks are written: account and server connection settings, blur slider and
            // toggle values with exporter flags, and two top-level licence flags. The password
            // goes through JsonHelper.Encode before it is stored.
            JObject settings = new JObject
            {
                {
                    StringTable.GetString250(), new JObject
                    {
                        { StringTable.GetString289(), token },
                        { StringTable.GetString212(), exportPanel.GetAccountName() },
                        {
                            StringTable.GetString243(), new JObject
                            {
                                { StringTable.GetString167(), exportController.Options.IsEnabled() },
                                { StringTable.GetString142(), exportController.Options.GetAddress() },
                                { StringTable.GetString293(), exportController.Options.GetPort() },
                                { StringTable.GetString291(), exportController.Options.GetUserName() },
                                { StringTable.GetString232(), JsonHelper.Encode(exportController.Options.GetPassword()) }
                            }
                        }
                    }
                },
                {
                    StringTable.GetString294(), new JObject
                    {
                        { StringTable.GetString164(), blurSettingsPage.XSlider.Value },
                        { StringTable.GetString251(), blurSettingsPage.YSlider.Value },
                        { StringTable.GetString302(), blurSettingsPage.AdvancedCheckBox.IsChecked },
                        { StringTable.GetString301(), blurSettingsPage.FullToggle.IsChecked },
                        { StringTable.GetString186(), blurSettingsPage.QuarterToggle.IsChecked },
                        { StringTable.GetString300(), blurSettingsPage.HalfToggle.IsChecked },
                        { StringTable.GetString298(), exportController.Strength },
                        { StringTable.GetString297(), reverseFlag },
                        { StringTable.GetString299(), exportController.ShowPreview },
                        { StringTable.GetString296(), exportController.Enabled }
                    }
                },
                { StringTable.GetString303(), exportPanel.IsLicensed() },
                { StringTable.GetString304(), exportPanel.IsAccepted() }
            };
            // A failed write shows two messages, the second holding the exception text and target
            // path. Execution then falls through, so the export state is broadcast even when the
            // file was not saved.
            try
            {
                File.WriteAllText(jsonSettingsPath, JsonConvert.SerializeObject(settings));
            }
            catch (Exception ex)
            {
                Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString179(), 0, true);
                System.Windows.Forms.MessageBox.Show(ex.Message + jsonSettingsPath);
            }
            SendExportState();
        }

        /// <summary>
        /// The status code travels in a RefreshStatusWork object. Invoke blocks the calling thread
        /// until UpdateStatusView has run on the UI thread.
        /// </summary>
        private void OnResultReceived(int status)
        {
            RefreshStatusWork work = new RefreshStatusWork();
            work.owner = this;
            work.resultCode = status;
            Dispatcher.Invoke(new Action(work.UpdateStatusView));
        }

        /// <summary>
        /// Shows an expiry-date notice and a remaining-quota notice when either limit is near. Any
        /// exception is swallowed, so a failing panel query only suppresses the notices.
        /// </summary>
        private void ShowExpiryNotices(int licenseType, bool byMinutes)
        {
            try
            {
                // TimeSpan.Days truncates. An expiry 90 days and 20 hours away gives 90 and shows
                // the notice, while 91 days and 1 hour gives 91 and does not.
                int daysLeft = (exportPanel.GetExpiryDate() - DateTime.Now).Days;
                double remaining = exportPanel.GetDuration();
                if (daysLeft <= 90 || remaining <= 5d)
                {
                    // Notices are produced only while timeHost is hidden. HandleExportCompleted
                    // checks the same visibility right after this call.
                    if (!timeHost.IsVisible)
                    {
                        // A licence type of -1 skips both notices but still reaches the flag
                        // assignment below, so later calls take the label-update path.
                        if (licenseType != -1)
                        {
                            if (daysLeft <= 90)
                            {
                                string expiryText = GalbeLor.Resources.Languages.Language.InfoPackageExpireDate + StringTable.GetString307() + exportPanel.GetExpiryDate().ToString(StringTable.GetString305());
                                if (licenseType == Helpers.Endpoints.Trial)
                                {
                                    expiryText = GalbeLor.Resources.Languages.Language.InfoTrialExpireDate + StringTable.GetString307() + exportPanel.GetExpiryDate().ToString(StringTable.GetString305());
                                }
                                // Once IsMouseOverPanel is true, the existing labels are rewritten
                                // instead of new overlays being added. This keeps repeated calls
                                // from stacking duplicate notices in notificationsPanel.
                                if (IsMouseOverPanel)
                                {
                                    SetLabelText(expiryText, StringTable.GetString308());
                                }
                                else
                                {
                                    notificationsPanel.Children.Add(BuildLabelledOverlay(noticeTemplate, StringTable.GetString308(), expiryText));
                                }
                            }
                            // Trial licences never get this notice, and a negative remaining value
                            // is excluded. For example, remaining 3 on a non-trial licence shows
                            // it, while remaining -1 or 6 does not.
                            if (remaining >= 0d && remaining <= 5d && licenseType != Helpers.Endpoints.Trial)
                            {
                                string remainingText = GalbeLor.Resources.Languages.Language.InfoRemainingExports + StringTable.GetString309() + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                // The same number is labelled as minutes rather than exports when
                                // byMinutes is set. It is formatted with the invariant culture, so
                                // 2.5 always prints with a dot.
                                if (byMinutes)
                                {
                                    remainingText = GalbeLor.Resources.Languages.Language.InfoRemainingMinutes + StringTable.GetString309() + remaining.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                }
                                if (IsMouseOverPanel)
                                {
                                    SetLabelText(remainingText, StringTable.GetString310());
                                }
                                else
                                {
                                    notificationsPanel.Children.Add(BuildLabelledOverlay(noticeTemplate, StringTable.GetString310(), remainingText));
                                }
                            }
                        }
                        // Set after both notices, so a first call that shows both adds two
                        // overlays before switching to label updates.
                        IsMouseOverPanel = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The second parameter is ignored. The index is passed through PlaybackIndexWork and
        /// InvokeSeek runs synchronously on the UI thread.
        /// </summary>
        private void SetPlaybackIndex(int index, int unused)
        {
            PlaybackIndexWork work = new PlaybackIndexWork();
            work.owner = this;
            work.frameIndex = index;
            Dispatcher.Invoke(new Action(work.InvokeSeek));
        }

        /// <summary>
        /// Expiry notices are always refreshed first. The control then either reconnects when
        /// timeHost is visible or finishes a pending playback run.
        /// </summary>
        private void HandleExportCompleted(int unused, int licenseType, bool byMinutes)
        {
            ShowExpiryNotices(licenseType, byMinutes);
            if (timeHost.IsVisible)
            {
                exportPanel.RequestConnect(true);
                return;
            }
            // IsPlayingBack is cleared before any check, so a run that is refused for having no
            // exports left is not retried on the next completion.
            if (IsPlayingBack)
            {
                IsPlayingBack = false;
                // Only the export-licence type is blocked at zero duration. Other licence types
                // with zero remaining still save the report.
                if (exportPanel.GetDuration() == 0d && licenseType == Helpers.Endpoints.ExportLicense)
                {
                    exportPanel.ShowStatusMessage(Helpers.Endpoints.NoExportsLeft);
                    return;
                }
                SaveReport();
            }
        }

        /// <summary>
        /// Removes leftover export folders and temporary files under applicationFolder. All
        /// failures are swallowed.
        /// </summary>
        private void CleanupOldExports()
        {
            try
            {
                try
                {
                    // This try wraps the whole folder loop, so one failed delete stops the
                    // remaining folders, but the file passes below still run.
                    foreach (string folder in Directory.GetDirectories(applicationFolder + StringTable.GetString311()))
                    {
                        string subFolder = folder + StringTable.GetString312();
                        string audioFile = subFolder + StringTable.GetString313();
                        // Directory.Delete without the recursive flag throws on a non-empty
                        // directory. Folders are removed only after their audio file is deleted,
                        // and only if nothing else is left inside them.
                        if (File.Exists(audioFile))
                        {
                            File.Delete(audioFile);
                            Directory.Delete(subFolder);
                            Directory.Delete(folder);
                        }
                    }
                }
                catch
                {
                }
                // Each search pattern is run separately and the results concatenated. The EndsWith
                // check then keeps only files whose names end with the expected suffixes.
                foreach (string file in Directory.GetFiles(applicationFolder, StringTable.GetString314()).Concat(Directory.GetFiles(applicationFolder, StringTable.GetString315())).ToArray())
                {
                    // A separate try per file lets one locked file be skipped without stopping the
                    // deletion of the others.
                    try
                    {
                        if (file.EndsWith(StringTable.GetString275()) || file.EndsWith(StringTable.GetString316()))
                        {
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                foreach (string file in Directory.GetFiles(applicationFolder, StringTable.GetString317()).Concat(Directory.GetFiles(applicationFolder, StringTable.GetString318())).ToArray())
                {
                    try
                    {
                        if (file.EndsWith(StringTable.GetString319()) || file.EndsWith(StringTable.GetString320()))
                        {
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles playback navigation messages; the signature matches the platform's message
        /// receiver callback. Nothing happens when there is no payload or no bitmap source yet, for
        /// example before a camera has been picked or when LoadCameraSource found no item.
        /// </summary>
        private object HandlePlaybackCommand(Message message, FQID destination, FQID sender)
        {
            PlaybackCommandData commandData = message.Data as PlaybackCommandData;
            if (commandData != null && bitmapSource != null)
            {
                try
                {
                    BitmapData frame = null;
                    string command = commandData.Command;
                    // Each recognised command moves the bitmap source to a matching frame. An
                    // unknown command leaves frame null and nothing is posted.
                    if (command == StringTable.GetString321())
                    {
                        frame = bitmapSource.GetBegin();
                    }
                    else if (command == StringTable.GetString322())
                    {
                        frame = bitmapSource.GetEnd();
                    }
                    else if (command == StringTable.GetString323())
                    {
                        frame = bitmapSource.GetPreviousSequence();
                    }
                    else if (command == StringTable.GetString324())
                    {
                        frame = bitmapSource.GetNextSequence();
                    }
                    else if (command == StringTable.GetString325())
                    {
                        frame = bitmapSource.GetPrevious();
                    }
                    else if (command == StringTable.GetString326())
                    {
                        frame = bitmapSource.GetNext() as BitmapData;
                    }
                    if (frame != null)
                    {
                        // Only the found frame's timestamp is forwarded to this view item as a new
                        // playback command. The frame is disposed right after, so its image data
                        // is not kept.
                        EnvironmentManager.Instance.PostMessage(new Message(StringTable.GetString327(), new PlaybackCommandData { Command = StringTable.GetString328(), DateTime = frame.DateTime }), ViewItemFqid);
                        frame.Dispose();
                    }
                }
                catch (Exception)
                {
                    // Any navigation failure rebuilds the bitmap source from the selected camera.
                    // A failure there is swallowed as well, leaving bitmapSource null if it was
                    // closed.
                    try
                    {
                        LoadCameraSource();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return null;
        }

        private void PostPlaybackCommand(PlaybackCommandData commandData)
        {
            EnvironmentManager.Instance.PostMessage(new Message(StringTable.GetString327(), commandData), ViewItemFqid);
        }

        public override bool ShowToolbar
        {
            // Hides the view item's platform toolbar.
            get { return false; }
        }

        /// <summary>
        /// Replaces the whole exporter configuration with the received BlurOptions, pushes its
        /// server settings to the panel, then saves. SaveSettings ends by broadcasting the export
        /// state.
        /// </summary>
        private object HandleSettingsMessage(Message message, FQID destination, FQID sender)
        {
            object data = message.Data;
            if (data is BlurOptions)
            {
                exportController = (BlurOptions)data;
                exportPanel.SetServerSettings(exportController.Options);
                SaveSettings();
            }
            return null;
        }

        private object HandleRefreshMessage(Message message, FQID destination, FQID sender)
        {
            // Invoke marshals ResetPreviewText to the UI thread, since message handlers may run on
            // other threads.
            Dispatcher.Invoke(new Action(ResetPreviewText));
            return null;
        }

        private void OnClickFired(object sender, EventArgs e)
        {
            FireClickEvent();
        }

        private void OnDoubleClickFired(object sender, EventArgs e)
        {
            FireDoubleClickEvent();
        }

        private void OnChooseCameraClicked(object sender, EventArgs e)
        {
            ShowCameraPicker();
        }

        /// <summary>
        /// AutoAccept is set on the picker. Everything after OK runs only for a confirmed choice,
        /// and the picker is disposed after the block.
        /// </summary>
        private void ShowCameraPicker()
        {
            VideoOS.Platform.UI.ItemPickerForm picker = new VideoOS.Platform.UI.ItemPickerForm { KindFilter = Kind.Camera, SelectedItem = SelectedCamera, AutoAccept = true };
            picker.Init();
            if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    ResetViewState();
                    importMode = Helpers.Endpoints.DefaultImportMode;
                    // The viewer is disconnected before its camera FQID changes, then Initialize
                    // and Connect run after size and browse options are set, so it attaches to the
                    // new camera with the new layout.
                    imageViewer.Disconnect();
                    SelectedCamera = picker.SelectedItem;
                    imageViewer.CameraFQID = SelectedCamera.FQID;
                    imageViewer.MaintainImageAspectRatio = true;
                    imageViewer.EnableBrowseMode = true;
                    imageViewer.Width = MainFrame.ActualWidth;
                    imageViewer.Height = MainFrame.ActualHeight;
                    ActionPanel.Visibility = Visibility.Visible;
                    playbackControl.ShowTallUserControl = true;
                    playbackControl.ShowTimeSpanControl = true;
                    imageViewer.Initialize();
                    imageViewer.Connect();
                    overlayBorder.Visibility = Visibility.Visible;
                    StartButton.Visibility = Visibility.Visible;
                    BackButton.Visibility = Visibility.Visible;
                    LoadCameraSource();
                    ReturnPanel.Visibility = Visibility.Collapsed;
                    PublishStateMessage(false);
                    MainFrame.Content = imageViewer;
                    exportInfo.ImportTime = DateTime.UtcNow;
                    // An earlier progress dialog is closed before a new one replaces the field, so
                    // only one is referenced at a time.
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    progressDialog = new ProgressDialog();
                    progressDialog.AddDismissed(new EventHandler(HandleDispatchUpdate));
                    progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoWait);
                    progressDialog.ShowIndeterminate();
                    // BeginInvoke queues CloseDialogs at Background priority before the modal
                    // ShowDialog blocks. The queued action therefore runs inside the dialog's
                    // message loop once pending UI work is done.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(CloseDialogs));
                    progressDialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    // On failure the error is logged, shown in two dialogs, the view is reset, the
                    // progress handler is run once with a synthetic event and the log is flushed.
                    exportPanel.AppendLog(ex.Message, false);
                    System.Windows.Forms.MessageBox.Show(StringTable.GetString329(), StringTable.GetString23(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    EnvironmentManager.Instance.ExceptionDialog(StringTable.GetString330(), ex);
                    ResetViewState();
                    HandleProgressChanged(this, new RoutedEventArgs());
                    exportPanel.FlushLog();
                }
            }
            picker.Dispose();
        }

        /// <summary>
        /// Requires SelectedCamera to be set. Any previous source is closed and cleared first, so a
        /// null item from Configuration leaves bitmapSource null and playback commands are ignored.
        /// </summary>
        private void LoadCameraSource()
        {
            if (bitmapSource != null)
            {
                bitmapSource.Close();
                bitmapSource = null;
            }
            cameraItem = Configuration.Instance.GetItem(SelectedCamera.FQID);
            if (cameraItem != null)
            {
                exportInfo.ImportTime = DateTime.UtcNow;
                // The source is sized to videoWidth by videoHeight and keeps the aspect ratio. It
                // is positioned at or before the playback selection start, so the first navigation
                // steps from there.
                bitmapSource = new BitmapVideoSource(cameraItem) { Width = videoWidth, Height = videoHeight };
                bitmapSource.SetKeepAspectRatio(true, false);
                bitmapSource.Init();
                bitmapSource.GetAtOrBefore(playbackControl.SelectionFromTime);
                playbackControl.SetCameras(new List<FQID> { SelectedCamera.FQID });
            }
        }

        /// <summary>
        /// fileChecker's range and source item are set before the thread starts, so LaunchAnalysis
        /// sees them. The new thread is a foreground thread by default and keeps the process alive
        /// until it ends.
        /// </summary>
        private void StartExportThread(DateTime start, DateTime end, bool option)
        {
            AnalysisLauncher launcher = new AnalysisLauncher();
            launcher.owner = this;
            launcher.option = option;
            fileChecker.EndTime = end;
            fileChecker.StartTime = start;
            fileChecker.SourceItem = cameraItem;
            // The report name embeds the current local time through a format string, so runs
            // started at different times get distinct paths.
            launcher.reportPath = applicationFolder + StringTable.GetString331() + DateTime.Now.ToString(StringTable.GetString332()) + StringTable.GetString333();
            exportThread = new Thread(new ThreadStart(launcher.LaunchAnalysis));
            exportThread.Start();
        }

        private void OnExportTick(object sender, EventArgs e)
        {
            if (wavExporter != null)
            {
                Dispatcher.Invoke(new Action(CheckExportStatus));
            }
        }

        /// <summary>
        /// Exports audio from the microphones related to the camera over fileChecker's time range.
        /// With no related microphone, nothing changes, including NextButton and isExportActive.
        /// </summary>
        private void StartAudioExport()
        {
            List<Item> microphones = new List<Item>();
            microphones.AddRange(cameraItem.GetRelated().Where(item => item.FQID.Kind == Kind.Microphone));
            if (microphones.Count > 0)
            {
                // A running exporter is cancelled, ended and closed before the field is replaced.
                if (wavExporter != null)
                {
                    wavExporter.Cancel();
                    wavExporter.EndExport();
                    wavExporter.Close();
                }
                // A temporary exporter is opened only to read the codec list. The first listed
                // codec is used, and the table default is used when the list is empty.
                string codec = StringTable.GetString334();
                WAVExporter probe = new WAVExporter();
                probe.Init();
                string[] codecs = probe.CodecList;
                if (codecs.Length != 0)
                {
                    codec = codecs[0];
                }
                probe.Close();
                wavExporter = new WAVExporter
                {
                    FileName = StringTable.GetString313(),
                    Codec = codec,
                    AudioSampleRate = 8000,
                    Path = applicationFolder + StringTable.GetString311(),
                    AudioList = microphones
                };
                wavExporter.Init();
                bool started = wavExporter.StartExport(fileChecker.StartTime, fileChecker.EndTime);
                // The expected output path is stored whether or not the export started.
                exportFilePath = applicationFolder + StringTable.GetString311() + wavExporter.ExportName + StringTable.GetString335();
                // On a successful start the progress timer begins calling OnExportTick, and
                // NextButton stays disabled while isExportActive is true.
                if (started)
                {
                    exportProgressTimer.Tick += new EventHandler(OnExportTick);
                    exportProgressTimer.Start();
                    NextButton.IsEnabled = false;
                    isExportActive = true;
                    return;
                }
                wavExporter.EndExport();
                NextButton.IsEnabled = true;
                isExportActive = false;
            }
        }

        private void ScheduleAudioMerge(string sourcePath, string baseName)
        {
            MergeRunner runner = new MergeRunner();
            runner.owner = this;
            runner.baseName = baseName;
            runner.sourcePath = sourcePath;
            Dispatcher.Invoke(new Action(runner.ScheduleMerge));
        }

        /// <summary>
        /// Any mouse activity starts the elapsed timer if tracking was off and restarts the
        /// ten-tick idle countdown.
        /// </summary>
        private void OnMouseActivity(object sender, MouseEventArgs e)
        {
            if (!isIdleTracking)
            {
                elapsedTimer.Start();
                isIdleTracking = true;
            }
            idleTimer.Stop();
            idleCountdown = 10;
            idleTimer.Start();
        }

        /// <summary>
        /// Only resets the countdown. Movement alone does not restart tracking once it has stopped.
        /// </summary>
        private void OnMouseMovedWhileIdle(object sender, MouseEventArgs e)
        {
            if (isIdleTracking)
            {
                idleTimer.Stop();
                idleCountdown = 10;
                idleTimer.Start();
            }
        }

        /// <summary>
        /// After ten ticks without activity both timers stop. For example, with a one-second
        /// interval, ten quiet seconds end tracking until the next OnMouseActivity.
        /// </summary>
        private void OnIdleTick(object sender, EventArgs e)
        {
            idleCountdown--;
            if (idleCountdown <= 0)
            {
                idleTimer.Stop();
                elapsedTimer.Stop();
                isIdleTracking = false;
            }
        }

        /// <summary>
        /// Keys are handled only in review or edit mode and only when the sender's string form
        /// matches the table entry. Any key there is marked handled, even one with no action.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (currentMode == Helpers.Endpoints.ReviewMode || currentMode == Helpers.Endpoints.EditMode)
            {
                if (sender.ToString() == StringTable.GetString336())
                {
                    bool hotKeyUsed = false;
                    if (e.Key == Key.N)
                    {
                        HandleCompleteClick(this, new RoutedEventArgs());
                        // While the left button is held in edit mode, the brush preview is
                        // redrawn, because the frame changed under the cursor.
                        if (Mouse.LeftButton == MouseButtonState.Pressed && currentMode == Helpers.Endpoints.EditMode)
                        {
                            ShowBrushPreview(sender, new MouseEventArgs(Mouse.PrimaryDevice, 0));
                        }
                        hotKeyUsed = true;
                    }
                    else if (e.Key == Key.B)
                    {
                        HandleSkipBackClick(this, new RoutedEventArgs());
                        if (Mouse.LeftButton == MouseButtonState.Pressed && currentMode == Helpers.Endpoints.EditMode)
                        {
                            ShowBrushPreview(sender, new MouseEventArgs(Mouse.PrimaryDevice, 0));
                        }
                        hotKeyUsed = true;
                    }
                    else if (e.Key == Key.Space)
                    {
                        // Space toggles playback. When IsMuted is false it stops, otherwise it
                        // plays. It returns early, so it is not recorded as a hot key.
                        if (!IsMuted)
                        {
                            HandleStopClick(this, new RoutedEventArgs());
                        }
                        else
                        {
                            HandlePlayClick(this, new RoutedEventArgs());
                        }
                        e.Handled = true;
                        return;
                    }
                    // Delete removes the highlighted region by its Tag and redraws a clone of the
                    // current frame at the slider position, leaving currentFrame itself
                    // unmodified.
                    if (currentMode == Helpers.Endpoints.EditMode && e.Key == Key.Delete && highlightPolygon != null)
                    {
                        analyzer.RemoveRegion(highlightPolygon.Tag.ToString());
                        int position = (int)all.PositionSlider.Value;
                        DrawResults(currentFrame.Clone(), position);
                        hotKeyUsed = true;
                    }
                    // Records in the export info that the features were used through keyboard
                    // shortcuts.
                    if (hotKeyUsed)
                    {
                        exportInfo.FeaturesSelection.IsHotKey = true;
                    }
                    e.Handled = true;
                    return;
                }
            }
            e.Handled = false;
        }

        private void OnPlaybackProgressChanged(object sender, EventArgs e)
        {
            DialogMessageUpdater updater = new DialogMessageUpdater();
            updater.owner = this;
            updater.args = e;
            Dispatcher.Invoke(new Action(updater.UpdateDialogMessage));
        }

        private void OnNextFrameRequested(object sender, EventArgs e)
        {
            NextFrameWork work = new NextFrameWork();
            work.owner = this;
            work.args = e;
            Dispatcher.Invoke(new Action(work.UpdatePercent));
        }

        /// <summary>
        /// Exceptions from Invoke, including those thrown by FinishProcessing, are swallowed here,
        /// so the caller's thread is not stopped by them.
        /// </summary>
        private void OnExportFinished(object sender, EventArgs e)
        {
            try
            {
                Dispatcher.Invoke(new Action(FinishProcessing));
            }
            catch
            {
            }
        }

        private void OnPlaybackFinished(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(StartOrResumeExport));
        }

        /// <summary>
        /// The log entry is written on the calling thread before the folder-opening work runs on
        /// the UI thread.
        /// </summary>
        private void OpenExportFolder(string filePath)
        {
            ErrorWork work = new ErrorWork();
            work.filePath = filePath;
            work.owner = this;
            exportPanel.AppendLog(StringTable.GetString337(), false);
            Dispatcher.Invoke(new Action(work.OpenContainingFolder));
        }

        private void OnStatusReported(string info)
        {
            NvidiaInfoApplier applier = new NvidiaInfoApplier();
            applier.owner = this;
            applier.info = info;
            // As in OnExportFinished, a failure while applying the reported status is swallowed.
            try
            {
                Dispatcher.Invoke(new Action(applier.ApplyNvidiaInfo));
            }
            catch
            {
            }
        }

        private void OnPositionChanged(int index)
        {
            FrameLoader loader = new FrameLoader();
            loader.owner = this;
            loader.index = index;
            Dispatcher.Invoke(new Action(loader.UpdateFrameView));
        }

        /// <summary>
        /// Converts a frame index relative to the analysed range into an absolute one. For example,
        /// frame 25 with StartFrame 100 gives 125.
        /// </summary>
        private int ComputeFrameOffset(int frame)
        {
            return frame + fileChecker.StartFrame;
        }

        private void OnRedrawRequested(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(ShowFrameAtSlider));
        }

        /// <summary>
        /// The index is handed to StatusWork, and LoadThumbnails runs synchronously on the UI
        /// thread.
        /// </summary>
        private void OnRangeChanged(int index)
        {
            StatusWork work = new StatusWork();
            work.owner = this;
            work.index = index;
            Dispatcher.Invoke(new Action(work.LoadThumbnails));
        }
    }
}
