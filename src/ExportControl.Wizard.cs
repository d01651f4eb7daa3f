/*
 * Probes an input video with an external process and parses its JSON output into size, audio,
 * frame-rate and length values. It moves the wizard forward and back by stepping currentMode, with
 * separate paths for server import, file import and the blur page. It fills the exportInfo
 * statistics just before saving, and it draws clickable detection markers scaled from frame pixels
 * to canvas units. Events raised on background threads reach the UI through Dispatcher.Invoke. The
 * methods share fileChecker's frame range, analyzer, detectionState, currentFrame and
 * progressDialog, so a step that changes one of these affects what later steps read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using LanguageStrings = GalbeLor.Resources.Languages.Language;
using Rect = System.Windows.Rect;

namespace App.Detection
{
    public partial class ExportControl : ViewItemWpfUserControl
    {
        #region Video file information

        /// <summary>
        /// Width and height are always overwritten, with -1 when nothing was parsed. hasAudio is
        /// only ever set to true, never reset. fps changes only when both a frame count and a
        /// duration were found, and a caller value of exactly 0 becomes 1.
        /// </summary>
        private void ProbeVideoFile(string videoPath, ref int width, ref int height, ref bool hasAudio, ref double fps)
        {
            // -1 means "not found". The caller receives these values when the output is empty or
            // parsing fails before the size fields.
            int parsedWidth = -1;
            int parsedHeight = -1;
            double videoLength = -1d;

            // The process is stored in the encoderProcess field, replacing whatever that field
            // held before this call.
            encoderProcess = new Process();
            encoderProcess.StartInfo.FileName = string.Format(StringTable.GetString377());
            // The path is wrapped in the same string on both sides, so the whole path reaches the
            // child as one argument.
            encoderProcess.StartInfo.Arguments = StringTable.GetString378() + StringTable.GetString346() + videoPath + StringTable.GetString346();
            encoderProcess.StartInfo.WorkingDirectory = applicationFolder;
            encoderProcess.StartInfo.RedirectStandardOutput = true;
            encoderProcess.StartInfo.RedirectStandardError = true;
            encoderProcess.StartInfo.UseShellExecute = false;
            encoderProcess.StartInfo.CreateNoWindow = true;
            encoderProcess.EnableRaisingEvents = true;
            // Start sits outside the try below, so a failure to launch the executable propagates
            // to the caller rather than being swallowed.
            encoderProcess.Start();
            // Standard output is read to the end before WaitForExit, because waiting first can
            // block if the child fills the redirected pipe. Standard error is drained in the
            // background for the same reason.
            encoderProcess.BeginErrorReadLine();
            string output = encoderProcess.StandardOutput.ReadToEnd();
            encoderProcess.WaitForExit();

            string codec = StringTable.GetString12();
            int frames = 0;
            double seconds = 0d;

            // Any parse or conversion error is swallowed here. Values assigned before the error
            // are kept; for example, if codec and frames parse but the width conversion throws,
            // frames stays set and width remains -1.
            try
            {
                if (!string.IsNullOrEmpty(output))
                {
                    JObject json = JObject.Parse(output);
                    if (json != null)
                    {
                        if (json.ContainsKey(StringTable.GetString379()))
                        {
                            // Every stream is visited. When several streams pass both checks, each
                            // later one overwrites the earlier values, so the last matching stream
                            // wins.
                            foreach (JToken stream in json[StringTable.GetString379()])
                            {
                                if (stream[StringTable.GetString380()]?.ToString() == StringTable.GetString118())
                                {
                                    if (stream[StringTable.GetString381()]?.ToString() == StringTable.GetString382())
                                    {
                                        codec = stream[StringTable.GetString383()]?.ToString() ?? StringTable.GetString12();
                                        // A missing property falls back to a default string before
                                        // conversion. Invariant culture makes a decimal point
                                        // parse the same way on any user locale.
                                        frames = Convert.ToInt32(stream[StringTable.GetString384()]?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                        parsedWidth = Convert.ToInt32(stream[StringTable.GetString385()]?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                        parsedHeight = Convert.ToInt32(stream[StringTable.GetString386()]?.ToString() ?? StringTable.GetString118(), CultureInfo.InvariantCulture);
                                        seconds = Convert.ToDouble(stream[StringTable.GetString387()]?.ToString() ?? StringTable.GetString388(), CultureInfo.InvariantCulture);
                                    }
                                }

                                // This check is independent of the two above, so any stream of the
                                // matching type sets hasAudio, including the stream already used
                                // for video.
                                if (stream[StringTable.GetString381()]?.ToString() == StringTable.GetString389())
                                {
                                    hasAudio = true;
                                }
                            }
                        }

                        // The container-level duration is read after the streams and, when
                        // present, replaces the per-stream duration.
                        if (json.ContainsKey(StringTable.GetString390()))
                        {
                            // The cast throws if the value is not an object; the catch below
                            // absorbs that, leaving the stream values in place.
                            JObject format = (JObject)json[StringTable.GetString390()];
                            if (format != null && format.ContainsKey(StringTable.GetString387()))
                            {
                                seconds = Convert.ToDouble(format[StringTable.GetString387()]?.ToString() ?? StringTable.GetString388(), CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            height = parsedHeight;
            width = parsedWidth;

            // Example: 750 frames over 30 seconds gives fps 25 and videoLength 30. If either value
            // is zero, fps keeps the caller's value and videoLength stays -1.
            if (seconds > 0d && frames > 0)
            {
                fps = frames / seconds;
                videoLength = seconds;
            }

            // Only exactly 0 is replaced. A non-zero value passed in by the caller survives when
            // no frame count or duration was found.
            if (fps == 0d)
            {
                fps = 1d;
            }

            exportPanel.AppendLog(StringTable.GetString391() + codec, false);
            exportInfo.FileProperties.VideoCodec = codec;
            exportInfo.FileProperties.OriginalFPS = fps;
            exportInfo.FileProperties.OriginalFrames = frames;
            exportInfo.FileProperties.OriginalVideoLength = videoLength;
            // Unknown dimensions are recorded as -1 on both sides of the separator.
            exportInfo.FileProperties.OriginalResolution = width.ToString(CultureInfo.InvariantCulture) + StringTable.GetString372() + height.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        #region Wait call server threads

        /// <summary>
        /// With EnableRaisingEvents, Exited fires on a thread-pool thread. Invoke runs the handler
        /// on the UI thread and blocks this thread until it returns.
        /// </summary>
        private void OnMergeEncoderExited(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(CloseDialogSafely));
        }

        private void OnAnalysisProcessExited(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(RunExportWithRecovery));
        }

        /// <summary>
        /// The text and owner travel in a ProgressParser object, so ParseProgress can run on the UI
        /// thread with no arguments. Exceptions from the invoke or from ParseProgress are
        /// discarded.
        /// </summary>
        private void ShowStatusMessage(string message)
        {
            ProgressParser parser = new ProgressParser();
            parser.text = message;
            parser.owner = this;
            try
            {
                Dispatcher.Invoke(new Action(parser.ParseProgress));
            }
            catch
            {
            }
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Both thumbs are set to the ends of the range, so the whole file starts out selected and
        /// the labels show times for frame 0 and the last frame.
        /// </summary>
        private void RefreshPreview()
        {
            rangeSlider.Thumbnail.Source = Helpers.ToBitmapSource(fileChecker.ReadFrameAt(0).ToBitmap());
            rangeSlider.Minimum = 0d;
            rangeSlider.LowerValue = 0d;
            rangeSlider.Maximum = (int)fileChecker.GetSafeFrameCount();
            rangeSlider.UpperValue = (int)fileChecker.GetSafeFrameCount();
            rangeSlider.MinLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(0, fileChecker.GetFrameRate()));
            rangeSlider.MaxLabel.Content = Helpers.FormatTime(Helpers.FramesToTime((int)fileChecker.GetSafeFrameCount(), fileChecker.GetFrameRate()));
            // One more than the slider maximum is recorded; for example, a safe count of 299
            // records 300.
            exportInfo.FileProperties.TotalFramesLoaded = fileChecker.GetSafeFrameCount() + 1d;
        }

        private void ReportFeatureSelection()
        {
            try
            {
                // If reading the environment product throws, the catch leaves Application
                // unchanged and the import-type fields below are still filled.
                if (applicationKind == Helpers.Endpoints.EmbeddedApplication)
                {
                    exportInfo.Application = StringTable.GetString392() + EnvironmentManager.Instance.EnvironmentProduct;
                }
                else
                {
                    exportInfo.Application = StringTable.GetString393();
                }
            }
            catch
            {
            }

            if (importMode == Helpers.Endpoints.FromAudioFile)
            {
                exportInfo.ImportType = StringTable.GetString394();
            }
            else if (importMode == Helpers.Endpoints.FromServer)
            {
                exportInfo.ImportType = StringTable.GetString395();
            }
            else
            {
                exportInfo.ImportType = StringTable.GetString396();
            }

            exportInfo.AppVersion = exportPanel.GetClientVersion();
            // Both times are UTC, so this is the wall-clock time in seconds from import to this
            // call.
            exportInfo.LoadingDuration = (DateTime.UtcNow - exportInfo.ImportTime).TotalSeconds;
            exportInfo.FeaturesSelection.IsAudioImported = AudioImportCheckBox.IsChecked;

            if (exportController.Enabled)
            {
                exportInfo.FeaturesSelection.Resolution = StringTable.GetString397();
            }
            else
            {
                exportInfo.FeaturesSelection.Resolution = StringTable.GetString398();
            }

            // Strength 0 and 1 have their own labels; every other value, negative ones included,
            // takes the third label.
            if (exportController.Strength == 0)
            {
                exportInfo.FeaturesSelection.FrameRate = StringTable.GetString399();
            }
            else if (exportController.Strength == 1)
            {
                exportInfo.FeaturesSelection.FrameRate = StringTable.GetString400();
            }
            else
            {
                exportInfo.FeaturesSelection.FrameRate = StringTable.GetString401();
            }

            // These two flags are only ever set to true here, never cleared, so a true from an
            // earlier call survives a later call with the option off.
            if (exportController.UseCustomShape)
            {
                exportInfo.FeaturesSelection.IsAutoTrackingEnabled = true;
            }

            if (exportController.UseFullScreen)
            {
                exportInfo.FeaturesSelection.IsAutoDetectionEnabled = true;
            }

            if (exportController.Reverse)
            {
                exportInfo.FeaturesSelection.Compression = StringTable.GetString402();
            }
            else
            {
                exportInfo.FeaturesSelection.Compression = StringTable.GetString403();
            }
        }

        /// <summary>
        /// SaveReport calls this after the user confirms a target file, so the values describe the
        /// export about to start.
        /// </summary>
        private void ReportFileProperties()
        {
            exportInfo.FileProperties.FileName = System.IO.Path.GetFileName(ExportStatusText);
            exportInfo.FileProperties.FileVideoLength = fileChecker.PlaybackSeconds;
            exportInfo.FileProperties.ExportedVideoLength = fileChecker.GetSpanSeconds();
            exportInfo.FileProperties.ExportedFPS = fileChecker.GetFrameRate();
            exportInfo.FileProperties.ExportedResolution = fileChecker.Width.ToString(CultureInfo.InvariantCulture) + StringTable.GetString372() + fileChecker.Height.ToString(CultureInfo.InvariantCulture);
            exportInfo.FeaturesSelection.DegreeOfBlur = blurSettingsPage.XSlider.Value;
            exportInfo.FeaturesSelection.SizeOfBlur = blurSettingsPage.YSlider.Value;
            exportInfo.FeaturesSelection.IsLicensePlate = blurSettingsPage.FullToggle.IsChecked;
            exportInfo.FeaturesSelection.IsFullScreen = blurSettingsPage.QuarterToggle.IsChecked;
            exportInfo.FeaturesSelection.IsInverse = blurSettingsPage.HalfToggle.IsChecked;
            exportInfo.FeaturesSelection.Detections = analyzer.Counts;
            exportInfo.FeaturesSelection.TotalTracked = detectionState.TrackGrid.Items.Count;

            // IsCustomShape tracks whether the analyzer holds any regions. Unlike the flags above,
            // it is reset to false when there are none.
            if (analyzer.GetRegions().Count > 0)
            {
                exportInfo.FeaturesSelection.IsCustomShape = true;
            }
            else
            {
                exportInfo.FeaturesSelection.IsCustomShape = false;
            }

            if (detectionState.HeadTrackOnButton.IsChecked.GetValueOrDefault())
            {
                exportInfo.FeaturesSelection.HeadOrBody = StringTable.GetString187();
            }
            else
            {
                exportInfo.FeaturesSelection.HeadOrBody = StringTable.GetString150();
            }

            if (analyzer.InterpolatedShapes.Count > 0)
            {
                exportInfo.FeaturesSelection.IsManuallyTracked = true;
            }
            else
            {
                exportInfo.FeaturesSelection.IsManuallyTracked = false;
            }

            // A slider value of 100 counts as unchanged speed. Any other value sets the flag, and
            // nothing here clears it.
            if (speedSlider.Value != 100d)
            {
                exportInfo.FeaturesSelection.IsPlaybackSpeedChanged = true;
            }

            exportInfo.InteractionTime = elapsedTimer.Elapsed.TotalSeconds;
            exportInfo.FeaturesSelection.IsProxySettingsUsed = exportPanel.GetServerSettings().IsEnabled();
        }

        /// <summary>
        /// Runs two WMI queries and appends selected properties of each result, wrapped in
        /// separator strings. A missing property adds an empty value through the null-conditional.
        /// If any step throws, whatever was collected so far is returned, which may be an empty
        /// string. The using declarations dispose the searchers and collections when the try block
        /// ends.
        /// </summary>
        private string GetHardwareFingerprint()
        {
            string hardwareInfo = string.Empty;
            try
            {
                using ManagementObjectSearcher firstSearcher = new ManagementObjectSearcher(StringTable.GetString404());
                using ManagementObjectCollection firstItems = firstSearcher.Get();
                foreach (ManagementBaseObject item in firstItems)
                {
                    hardwareInfo = hardwareInfo + StringTable.GetString405() + item[StringTable.GetString406()]?.ToString() + StringTable.GetString407();
                    hardwareInfo = hardwareInfo + StringTable.GetString408() + item[StringTable.GetString409()]?.ToString() + StringTable.GetString407();
                    hardwareInfo = hardwareInfo + StringTable.GetString410() + item[StringTable.GetString411()]?.ToString() + StringTable.GetString407();
                    hardwareInfo = hardwareInfo + StringTable.GetString412() + item[StringTable.GetString413()]?.ToString() + StringTable.GetString407();
                    hardwareInfo += StringTable.GetString414();
                }

                using ManagementObjectSearcher secondSearcher = new ManagementObjectSearcher(StringTable.GetString415());
                using ManagementObjectCollection secondItems = secondSearcher.Get();
                foreach (ManagementBaseObject item in secondItems)
                {
                    hardwareInfo = hardwareInfo + StringTable.GetString405() + item[StringTable.GetString406()]?.ToString() + StringTable.GetString407();
                    hardwareInfo = hardwareInfo + StringTable.GetString416() + item[StringTable.GetString417()]?.ToString() + StringTable.GetString407();
                    hardwareInfo = hardwareInfo + StringTable.GetString418() + item[StringTable.GetString419()]?.ToString() + StringTable.GetString420();
                    hardwareInfo += StringTable.GetString414();
                }
            }
            catch (Exception)
            {
            }

            return hardwareInfo;
        }

        #endregion

        #region On button click

        /// <summary>
        /// Advances one wizard step. currentMode is incremented before branching, so each branch
        /// handles the page being entered. The server and file branches restart processing only
        /// when the selected range has changed. Otherwise they show the progress overlay while the
        /// analyzer is still running, or the results once it is done.
        /// </summary>
        private void HandleStartClick(object sender, RoutedEventArgs e)
        {
            IsExporting = false;
            IsPtzActive = false;

            currentMode++;
            StartButton.Visibility = Visibility.Visible;
            MainColumn.Width = new GridLength(MainColumn.MaxWidth);
            ExportFolder = string.Empty;
            SetPlaybackControls(false);
            // Any region drawn on the previous page is discarded, and the region is flagged for
            // reset before the next page uses it.
            currentRegion.GetDrawnPoints().Clear();
            currentRegion.SetNeedsReset(true);

            ActionPanel.Visibility = Visibility.Collapsed;

            if (currentMode == Helpers.Endpoints.TrackingPage && importMode == Helpers.Endpoints.FromServer)
            {
                playbackControl.ShowTallUserControl = false;
                playbackControl.ShowTimeSpanControl = false;

                detectionState.Reset();

                ContentFrame.Navigate(detectionState);
                MainFrame.Navigate(_proHomePage);
                exportPanel.AppendLog(StringTable.GetString421(), false);

                DateTime fromTime = playbackControl.SelectionFromTime;
                DateTime toTime = playbackControl.SelectionToTime;
                // The playback sequence is set before the future-time check below, so it reflects
                // the selection even when that check sends the user back.
                playbackController.SetSequence(fromTime, toTime);

                // A negative difference means the selection ends after the current time. An error
                // is shown, and HandleBackClick decrements currentMode, which undoes the increment
                // above.
                if ((DateTime.Now.ToLocalTime() - toTime.ToLocalTime()).TotalMilliseconds < 0)
                {
                    Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString177(), 0, true);
                    HandleBackClick(this, new RoutedEventArgs());
                    return;
                }

                _proHomePage.PositionSlider.Value = 0d;

                // Comparing against fileChecker's stored times decides whether cached results can
                // be reused or the export must restart.
                if (fromTime != fileChecker.StartTime || toTime != fileChecker.EndTime)
                {
                    lastUpdateUtc = DateTime.UtcNow;
                    fileChecker.Duration = -1d;

                    // currentFrame is replaced again a few lines below. The frame finally shown is
                    // Mat.Zeros(240, 320): 240 rows by 320 columns, all black, used as a
                    // placeholder image.
                    currentFrame = new Mat();
                    fileChecker.EndTime = toTime;
                    fileChecker.StartTime = fromTime;

                    detectionState.ClearTracks();
                    currentFrame = Mat.Zeros(240, 320, MatType.CV_8UC3);
                    _proHomePage.FrameImage.Source = Helpers.ToBitmapSource(currentFrame.ToBitmap());
                    _proHomePage.StartMarkerCanvas.Children.Clear();
                    _proHomePage.OverlayCanvas.Children.Clear();

                    detectionState.Reset();
                    detectionState.ClearTracks();
                    // Worker threads are stopped only after the tracks and canvases are cleared,
                    // and before the new export thread is started.
                    StopWorkerThreads();

                    // Auto-tracking is passed on only when a custom shape is enabled and preview
                    // is off. With preview on, the logo host shows a message with its flag set to
                    // false.
                    bool isAutoTracking = exportController.UseCustomShape;
                    if (exportController.ShowPreview)
                    {
                        isAutoTracking = false;
                        logoHost.ShowMessage(false, StringTable.GetString422());
                    }
                    else
                    {
                        logoHost.ShowMessage(true, StringTable.GetString12());
                    }

                    StartExportThread(fromTime, toTime, isAutoTracking);

                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    ShowProgressOverlay();

                    // Errors from cleanup or the audio export are swallowed. The export thread
                    // started above keeps running either way.
                    try
                    {
                        CleanupOldExports();
                        StartAudioExport();
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (!analyzer.IsDone())
                {
                    ShowProgressOverlay();
                }
                else
                {
                    ShowResultLayout();
                    DrawResults(fileChecker.ReadFrameAt(ComputeFrameOffset(0)), 0);
                }
            }
            else if (currentMode == Helpers.Endpoints.TrackingPage)
            {
                exportPanel.AppendLog(StringTable.GetString423(), false);

                // When audio import is checked and the source is not an audio file, Start is
                // hidden on this page.
                if (AudioImportCheckBox.IsChecked.GetValueOrDefault() && importMode != Helpers.Endpoints.FromAudioFile)
                {
                    StartButton.Visibility = Visibility.Hidden;
                }

                detectionState.Reset();
                _proHomePage.ThumbnailImage.Visibility = Visibility.Hidden;

                int startFrame = (int)rangeSlider.LowerValue;
                int endFrame = (int)rangeSlider.UpperValue;
                _proHomePage.PositionSlider.Value = 0d;

                // Frame indices from the range slider are compared with fileChecker's stored
                // range. Only a change triggers a new analysis.
                if (startFrame != fileChecker.StartFrame || endFrame != fileChecker.EndFrame)
                {
                    lastUpdateUtc = DateTime.UtcNow;
                    double fps = fileChecker.GetFrameRate();
                    fileChecker.EndFrame = endFrame;
                    fileChecker.StartFrame = startFrame;
                    int frameSpan = fileChecker.GetFrameSpan();

                    // On a trial licence the span is capped at fps × TrialSeconds frames. Example:
                    // at 25 fps, a span 40 frames over the cap moves EndFrame back by 40 and the
                    // slider's upper thumb follows. The cast drops any fractional frame.
                    if (exportPanel.GetDaysRemaining() == Helpers.Endpoints.TrialLicense)
                    {
                        double maxFrames = fps * Helpers.Endpoints.TrialSeconds;
                        if (maxFrames > 0d && frameSpan > maxFrames)
                        {
                            int excessFrames = (int)(frameSpan - maxFrames);
                            fileChecker.EndFrame = fileChecker.EndFrame - excessFrames;
                            rangeSlider.UpperValue = fileChecker.EndFrame;
                            frameSpan = fileChecker.GetFrameSpan();
                        }
                    }

                    // The clip counts as trimmed whenever the span differs from the file's maximum
                    // frame index. Nothing here clears the flag when the range is later widened.
                    if (fileChecker.MaxFrameIndex != fileChecker.GetFrameSpan())
                    {
                        exportInfo.FeaturesSelection.IsTrimmed = true;
                    }

                    _proHomePage.PositionSlider.Minimum = 0d;
                    _proHomePage.PositionSlider.Maximum = frameSpan;
                    // Example: a 1000-frame span gives a tick every ceil(1000 / 30) = 34 frames,
                    // which keeps the slider to about 30 ticks.
                    _proHomePage.PositionSlider.TickFrequency = Math.Ceiling(_proHomePage.PositionSlider.Maximum / 30d);
                    _proHomePage.PositionSlider.Value = 0d;
                    _proHomePage.EndLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(frameSpan, fps));
                    exportPanel.AppendLog(StringTable.GetString424() + _proHomePage.EndLabel.Content.ToString(), false);

                    currentFrame = Mat.Zeros(240, 320, MatType.CV_8UC3);
                    _proHomePage.FrameImage.Source = Helpers.ToBitmapSource(currentFrame.ToBitmap());
                    _proHomePage.StartMarkerCanvas.Children.Clear();
                    _proHomePage.OverlayCanvas.Children.Clear();

                    detectionState.Reset();
                    detectionState.ClearTracks();
                    StopWorkerThreads();

                    if (analyzer != null)
                    {
                        analyzer.SetDetectionRate(fileChecker.GetFrameRate());
                    }

                    // Detection runs only when both UseFullScreen and UseCustomShape are true.
                    // Otherwise the analyzer is marked done and the finish handler runs at once,
                    // without a worker thread.
                    if (!exportController.UseFullScreen || !exportController.UseCustomShape)
                    {
                        analyzer.SetIsDone(true);
                        OnExportFinished(this, new RoutedEventArgs());
                    }
                    else
                    {
                        StartDetection();
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        logoHost.ShowMessage(true, StringTable.GetString12());
                        ShowProgressOverlay();
                    }
                }
                else if (!analyzer.IsDone())
                {
                    ShowProgressOverlay();
                }
                else
                {
                    ShowResultLayout();
                    DrawResults(fileChecker.ReadFrameAt(ComputeFrameOffset(0)), 0);
                }
            }
            else if (currentMode == Helpers.Endpoints.BlurPage)
            {
                // The selection marker moves to grid column 4 to show the blur step. The Back
                // handler puts it back at 0 or 2.
                Grid.SetColumn(SelectionMarker, 4);
                exportPanel.AppendLog(StringTable.GetString425(), false);
                exportPanel.AppendLog(StringTable.GetString426() + detectionState.Tracks.Count.ToString(), false);
                exportPanel.AppendLog(StringTable.GetString427() + blurSettingsPage.HalfToggle.IsChecked.ToString(), false);
                exportPanel.AppendLog(StringTable.GetString428() + blurSettingsPage.QuarterToggle.IsChecked.ToString(), false);
                exportPanel.AppendLog(StringTable.GetString425(), false);

                ControlPanel.Visibility = Visibility.Visible;
                BackButton.Visibility = Visibility.Collapsed;
                NextButton.Visibility = Visibility.Visible;
                _proHomePage.FrameImage.Visibility = Visibility.Hidden;
                _proHomePage.ThumbnailImage.Visibility = Visibility.Visible;

                ContentFrame.Navigate(blurSettingsPage);
                detectionState.PlayIfAllowed();
                // Tracks are handed to the analyzer as segments, and the detector is flushed
                // before the preview loads.
                analyzer.SetSegments(detectionState.Tracks);
                analyzer.FlushDetector();

                // When the overlay is visible, a modal wait dialog runs StopProcessing. Otherwise
                // a non-modal indeterminate dialog replaces any earlier one.
                if (IsOverlayVisible)
                {
                    ShowWaitDialog();
                }
                else
                {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    progressDialog = new ProgressDialog();
                    progressDialog.SetTitle(LanguageStrings.InfoLoadingPreview);
                    progressDialog.ShowIndeterminate();
                    progressDialog.Show();
                }

                IsSnapshotEnabled = true;
            }

            Focus();
        }

        /// <summary>
        /// Steps back one page by decrementing currentMode and rebuilding that page. Each branch
        /// restores the layout that the matching Start branch changed.
        /// </summary>
        private void HandleBackClick(object sender, RoutedEventArgs e)
        {
            IsExporting = false;
            BackButton.Visibility = Visibility.Visible;
            SetPlaybackControls(false);
            blurSettingsPage.ResetToDefaults();

            currentMode--;
            if (currentMode == Helpers.Endpoints.HomePage)
            {
                exportPanel.AppendLog(StringTable.GetString429(), false);
                ResetViewState();
                ShowHomePage();
                currentMode = Helpers.Endpoints.HomePage;
            }
            else if (currentMode == Helpers.Endpoints.RangePage && importMode == Helpers.Endpoints.FromServer)
            {
                Grid.SetColumn(SelectionMarker, 0);
                ControlPanel.Visibility = Visibility.Collapsed;
                exportPanel.AppendLog(StringTable.GetString430(), false);

                MainColumn.Width = new GridLength(0d);
                ActionPanel.Visibility = Visibility.Visible;
                playbackControl.ShowTallUserControl = true;
                playbackControl.ShowTimeSpanControl = true;
                MainFrame.Content = imageViewer;
            }
            else if (currentMode == Helpers.Endpoints.RangePage)
            {
                // When audio import is checked and the source is a video file, the range page is
                // skipped. The recursive call decrements currentMode once more and builds the page
                // before it.
                if (AudioImportCheckBox.IsChecked.GetValueOrDefault() && importMode != Helpers.Endpoints.FromAudioFile && importMode != Helpers.Endpoints.FromServer)
                {
                    HandleBackClick(this, new RoutedEventArgs());
                    return;
                }

                Grid.SetColumn(SelectionMarker, 0);
                ControlPanel.Visibility = Visibility.Collapsed;
                exportPanel.AppendLog(StringTable.GetString430(), false);

                MainColumn.Width = new GridLength(0d);
                MainFrame.Navigate(rangeSlider);
                _proHomePage.FrameImage.Visibility = Visibility.Hidden;
                detectionState.PlayIfAllowed();
            }
            else if (currentMode == Helpers.Endpoints.TrackingPage)
            {
                Grid.SetColumn(SelectionMarker, 2);
                exportPanel.AppendLog(StringTable.GetString423(), false);

                detectionState.Reset();
                ContentFrame.Navigate(detectionState);
                MainFrame.Navigate(_proHomePage);
                _proHomePage.FrameImage.Visibility = Visibility.Visible;
                _proHomePage.ThumbnailImage.Visibility = Visibility.Hidden;

                _proHomePage.PositionSlider.Minimum = 0d;
                // The slider and labels are rebuilt from fileChecker's current span and rate,
                // because earlier steps may have replaced the slider's range.
                _proHomePage.PositionSlider.Maximum = fileChecker.GetFrameSpan();
                _proHomePage.PositionSlider.TickFrequency = Math.Ceiling(_proHomePage.PositionSlider.Maximum / 30d);
                _proHomePage.PositionSlider.Value = 0d;
                _proHomePage.EndLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(fileChecker.GetFrameSpan(), fileChecker.GetFrameRate()));
                _proHomePage.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(0, fileChecker.GetFrameRate()));

                DrawResults(fileChecker.ReadFrameAt(ComputeFrameOffset(0)), 0);
            }

            // IsVisible is false whenever an ancestor is hidden, so this checks actual on-screen
            // visibility, not just the button's own Visibility setting.
            if (NextButton.IsVisible)
            {
                NextButton.Visibility = Visibility.Collapsed;
                BackButton.Visibility = Visibility.Visible;
            }
        }

        private void ShowResultLayout()
        {
            Grid.SetColumn(SelectionMarker, 2);
            ContentFrame.Navigate(detectionState);
            MainFrame.Navigate(_proHomePage);
            BackButton.Visibility = Visibility.Visible;
            ControlPanel.Visibility = Visibility.Visible;
            _proHomePage.FrameImage.Visibility = Visibility.Visible;
            MainColumn.Width = new GridLength(MainColumn.MaxWidth);
            _proHomePage.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(0, fileChecker.GetFrameRate()));

            // The track panel appears only when both options are on, the same condition that
            // decides in HandleStartClick whether detection runs.
            if (!exportController.UseFullScreen || !exportController.UseCustomShape)
            {
                detectionState.TrackPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                detectionState.TrackPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Clears the drawn region and sets the playback flag before opening the save dialog.
        /// SaveReport stops playback again as its first UI step.
        /// </summary>
        private void HandleResetClick(object sender, RoutedEventArgs e)
        {
            currentRegion.GetDrawnPoints().Clear();
            currentRegion.SetNeedsReset(true);
            IsPlayingBack = true;
            SaveReport();
        }

        /// <summary>
        /// true puts the view into playing mode: sound on, seek buttons and the position slider
        /// disabled. false restores muted, seekable stepping.
        /// </summary>
        private void SetPlaybackControls(bool isPlaying)
        {
            if (isPlaying)
            {
                IsMuted = false;
                ResumeButton.Visibility = Visibility.Visible;
                PauseButton.Visibility = Visibility.Collapsed;
                SkipForwardButton.IsEnabled = false;
                SkipBackButton.IsEnabled = false;
                _proHomePage.PositionSlider.IsEnabled = false;
                return;
            }

            IsMuted = true;
            ResumeButton.Visibility = Visibility.Collapsed;
            PauseButton.Visibility = Visibility.Visible;
            SkipForwardButton.IsEnabled = true;
            SkipBackButton.IsEnabled = true;
            _proHomePage.PositionSlider.IsEnabled = true;
        }

        private void HandlePlayClick(object sender, RoutedEventArgs e)
        {
            exportInfo.FeaturesSelection.IsPlayButtonUsed = true;
            IsFullScreen = true;
            SetPlaybackControls(true);
            RefreshPlaybackView();
        }

        private void HandleStopClick(object sender, RoutedEventArgs e)
        {
            SetPlaybackControls(false);
        }

        /// <summary>
        /// The ellipse click handler also calls this directly. When already on the UI thread,
        /// Invoke runs AdvanceFrame immediately.
        /// </summary>
        private void HandleCompleteClick(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(new Action(AdvanceFrame));
        }

        /// <summary>
        /// Steps back one frame unless already at the slider minimum. Example: at value 10, frame 9
        /// is read through ComputeFrameOffset(9), drawn, and labelled. Read or draw errors are
        /// swallowed, which leaves the slider moved.
        /// </summary>
        private void HandleSkipBackClick(object sender, RoutedEventArgs e)
        {
            try
            {
                int frameIndex = (int)_proHomePage.PositionSlider.Value - 1;
                if (frameIndex >= _proHomePage.PositionSlider.Minimum)
                {
                    _proHomePage.PositionSlider.Value = frameIndex;
                    _proHomePage.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(frameIndex, fileChecker.GetFrameRate()));
                    DrawResults(fileChecker.ReadFrameAt(ComputeFrameOffset(frameIndex)), frameIndex);
                }
            }
            catch
            {
            }
        }

        private void HandleStatusUpdate(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(ResetAnalysis));
        }

        private void HandleProgressChanged(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(ClearFrameRange));
        }

        /// <summary>
        /// The logo host takes the main frame, and the detail column collapses to zero width while
        /// processing runs.
        /// </summary>
        private void ShowProgressOverlay()
        {
            MainFrame.Navigate(logoHost);
            BackButton.Visibility = Visibility.Collapsed;
            MainColumn.Width = new GridLength(0d);
            _proHomePage.FrameImage.Visibility = Visibility.Hidden;
        }

        private void ShowHomePage()
        {
            BackButton.Visibility = Visibility.Collapsed;
            overlayBorder.Visibility = Visibility.Collapsed;
            StartButton.Visibility = Visibility.Collapsed;
            ReturnPanel.Visibility = Visibility.Visible;
            MainFrame.Navigate(homePage);
        }

        /// <summary>
        /// The analyzer is configured with the current frame range, rate, blur toggles and sliders,
        /// and the tracks. RunCaptureAnalysis then runs on a new thread kept in exportThread. A new
        /// Thread is a foreground thread by default, so it keeps the process alive until it
        /// returns.
        /// </summary>
        private void StartDetection()
        {
            analyzer.ConfigureAnalysis(
                ExportFileName,
                StringTable.GetString12(),
                fileChecker.StartFrame,
                fileChecker.GetFrameSpan(),
                fileChecker.GetFrameRate(),
                blurSettingsPage.HalfToggle.IsChecked,
                blurSettingsPage.QuarterToggle.IsChecked,
                detectionState.Tracks,
                (int)blurSettingsPage.XSlider.Value,
                -1,
                false,
                -1,
                1,
                -1,
                blurSettingsPage.YSlider.Value,
                true);

            exportThread = new Thread(new ThreadStart(analyzer.RunCaptureAnalysis));
            exportThread.Start();
        }

        private void RefreshPlaybackView()
        {
            try
            {
                Dispatcher.Invoke(new Action(UpdateSeekState));
            }
            catch
            {
            }
        }

        /// <summary>
        /// StopProcessing is queued at Background priority before ShowDialog. It therefore runs
        /// inside the dialog's nested message loop, and ShowDialog blocks until the dialog closes.
        /// </summary>
        private void ShowWaitDialog()
        {
            if (progressDialog != null)
            {
                progressDialog.Close();
            }

            progressDialog = new ProgressDialog();
            progressDialog.SetTitle(LanguageStrings.InfoWait);
            progressDialog.ShowIndeterminate();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(StopProcessing));
            progressDialog.ShowDialog();
        }

        private void HandleDispatchUpdate(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(HandleDialogClosed));
        }

        /// <summary>
        /// The suggested file name is the current local time in the table's format. Only a
        /// confirmed choice stores the path, logs, fills the statistics and starts the export. Blur
        /// settings are reset even when the user cancels.
        /// </summary>
        private void SaveReport()
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            SetPlaybackControls(false);
            saveFileDialog.Filter = StringTable.GetString431();
            saveFileDialog.FileName = DateTime.Now.ToString(StringTable.GetString432());

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // ExportFolder receives the full file path the user chose, not its directory.
                ExportFolder = saveFileDialog.FileName;
                IsExporting = true;
                exportPanel.AppendLog(StringTable.GetString433(), false);
                exportPanel.FlushLog();
                ReportFileProperties();
                ShowExportProgress();
            }

            blurSettingsPage.ResetToDefaults();
        }

        private void ApplyImportMode(int importMode)
        {
            OpenVideoFile(importMode);
        }

        private void HandleHelpClick(object sender, RoutedEventArgs e)
        {
            exportPanel.AppendLog(StringTable.GetString434(), false);
            // This sleep blocks the UI thread for 200 ms before the recorder window opens.
            Thread.Sleep(200);

            RecorderWindow recorderWindow = new RecorderWindow();
            // The handler is attached before the modal window opens and detached after it closes.
            // A new delegate with the same target and method compares equal, so the removal
            // matches the one added.
            recorderWindow.AddMessageHandler(new RecorderWindow.StringCallback(ShowDetailsOnUi));
            recorderWindow.Topmost = true;
            recorderWindow.ShowDialog();
            recorderWindow.RemoveMessageHandler(new RecorderWindow.StringCallback(ShowDetailsOnUi));
        }

        private void HandleImportFileClick(object sender, RoutedEventArgs e)
        {
            exportPanel.AppendLog(StringTable.GetString435(), false);
            ApplyImportMode(Helpers.Endpoints.FromVideoFile);
        }

        /// <summary>
        /// Cancelling the dialog does nothing. If opening the chosen file throws, isExportActive is
        /// cleared and an error message is shown.
        /// </summary>
        private void OpenVideoFile(int importMode)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = StringTable.GetString436(),
                Filter = StringTable.GetString437(),
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    exportPanel.AppendLog(StringTable.GetString438(), false);
                    DispatchToUi(openFileDialog.FileName, importMode);
                }
                catch (Exception)
                {
                    isExportActive = false;
                    Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString172(), 0, true);
                }
            }
        }

        /// <summary>
        /// The recorder window can call this from outside the UI thread. The message travels in an
        /// ErrorReporter object that runs through the dispatcher, and its errors are discarded.
        /// </summary>
        private void ShowDetailsOnUi(string message)
        {
            ErrorReporter reporter = new ErrorReporter();
            reporter.owner = this;
            reporter.path = message;
            try
            {
                Dispatcher.Invoke(new Action(reporter.ReportError));
            }
            catch
            {
            }
        }

        #endregion

        #region Detection preview

        /// <summary>
        /// Markers are cleared first, so unchecking auto-detection removes them on the next redraw.
        /// IsChecked == false is not true for null, so an indeterminate box still draws.
        /// </summary>
        private void RedrawDetections()
        {
            try
            {
                _proHomePage.StartMarkerCanvas.Children.Clear();

                if (detectionState.AutoCheck.IsChecked == false)
                {
                    return;
                }

                int frameIndex = (int)_proHomePage.PositionSlider.Value;
                if (!currentFrame.Empty())
                {
                    // Detection runs only on a non-empty frame. The mask rectangles are still
                    // requested and drawn from whatever the analyzer holds for this index.
                    analyzer.GetDetections(currentFrame, frameIndex, false, blurSettingsPage.YSlider.Value, exportController.UseFullScreen);
                }

                // Ellipses (1) are used unless head tracking is explicitly unchecked; a null check
                // state still gives ellipses.
                int shapeType = 1;
                if (detectionState.HeadTrackOnButton.IsChecked == false)
                {
                    shapeType = 0;
                }

                Dictionary<string, Rect> maskRects = analyzer.GetMaskRects(frameIndex, shapeType);
                if (maskRects.Count > 0)
                {
                    double canvasWidth = _proHomePage.OverlayCanvas.ActualWidth;
                    double canvasHeight = _proHomePage.OverlayCanvas.ActualHeight;

                    // An overlay canvas that has not been laid out falls back to the thumbnail's
                    // size. In recording mode the flag is cleared and the playback timer started,
                    // and nothing is drawn on this pass.
                    if (canvasWidth == 0d || canvasHeight == 0d || IsRecording)
                    {
                        if (rangeSlider.Thumbnail.ActualWidth != 0d)
                        {
                            canvasWidth = rangeSlider.Thumbnail.ActualWidth;
                            canvasHeight = rangeSlider.Thumbnail.ActualHeight;
                        }

                        if (IsRecording)
                        {
                            IsRecording = false;
                            StartPlaybackTimer();
                            return;
                        }
                    }

                    // Frame pixels map to canvas units per axis. Example: a 1920×1080 frame on a
                    // 960×540 canvas gives 0.5 for both.
                    double scaleX = canvasWidth / currentFrame.Cols;
                    double scaleY = canvasHeight / currentFrame.Rows;

                    foreach (KeyValuePair<string, Rect> maskRect in maskRects)
                    {
                        Rect rect = maskRect.Value;
                        // Ellipses are squares built on the rectangle's longer side, grown by the
                        // Y slider factor and centred on the original box. Example: a 40×60 box at
                        // (100, 200) with factor 1.5 gives side 60, scaled side 90 and margin 30.
                        // At scale 0.5 that draws a 45×45 shape at left 42.5, top 92.5.
                        double side = rect.Width;
                        if (rect.Height > side)
                        {
                            side = rect.Height;
                        }

                        double scaledSide = side * blurSettingsPage.YSlider.Value;
                        double margin = scaledSide - side;

                        if (shapeType == 1)
                        {
                            Ellipse ellipse = new Ellipse
                            {
                                Width = scaleX * scaledSide,
                                Height = scaleY * scaledSide,
                                Fill = highlightBrush,
                                StrokeThickness = 2d,
                                Tag = maskRect.Key
                            };
                            _proHomePage.StartMarkerCanvas.Children.Add(ellipse);

                            double left = scaleX * (rect.X - margin / 2d);
                            double top = scaleY * (rect.Y - margin / 2d);
                            // Near the frame edge the offset may be negative, and the shape then
                            // sits partly off the canvas, over the object.
                            ellipse.SetValue(Canvas.LeftProperty, left);
                            ellipse.SetValue(Canvas.TopProperty, top);
                            ellipse.MouseEnter += new MouseEventHandler(HandleEllipseMouseEnter);
                            ellipse.MouseLeave += new MouseEventHandler(HandleEllipseMouseLeave);
                            ellipse.MouseLeftButtonUp += new MouseButtonEventHandler(HandleEllipseClick);
                        }
                        else
                        {
                            // Rectangles keep the detection's own size and position; the Y slider
                            // factor does not apply to them.
                            Rectangle rectangle = new Rectangle
                            {
                                Width = scaleX * rect.Width,
                                Height = scaleY * rect.Height,
                                Fill = highlightBrush,
                                StrokeThickness = 2d,
                                Tag = maskRect.Key
                            };
                            _proHomePage.StartMarkerCanvas.Children.Add(rectangle);

                            double left = scaleX * rect.X;
                            double top = scaleY * rect.Y;
                            rectangle.SetValue(Canvas.LeftProperty, left);
                            rectangle.SetValue(Canvas.TopProperty, top);
                            rectangle.MouseEnter += new MouseEventHandler(HandleRectangleMouseEnter);
                            rectangle.MouseLeave += new MouseEventHandler(HandleRectangleMouseLeave);
                            rectangle.MouseLeftButtonUp += new MouseButtonEventHandler(HandleRectangleClick);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Tag holds the dictionary key, read as "first,second" integers. int.Parse throws on
        /// other text and the catch ignores the click; a negative first index is also ignored. A
        /// valid click applies redactions for the first part, then advances a frame.
        /// </summary>
        private void HandleEllipseClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Ellipse ellipse = sender as Ellipse;
                if (ellipse != null && ellipse.Tag != null)
                {
                    string[] indexes = ellipse.Tag.ToString().Split(',');
                    if (indexes.Length > 1)
                    {
                        lastCameraIndex = int.Parse(indexes[0], CultureInfo.InvariantCulture);
                        lastViewIndex = int.Parse(indexes[1], CultureInfo.InvariantCulture);
                        if (lastCameraIndex >= 0)
                        {
                            SetPlaybackControls(false);
                            ApplyRedactions(indexes[0]);
                            HandleCompleteClick(this, new RoutedEventArgs());
                            exportInfo.FeaturesSelection.IsAutoTracked = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hover swaps in the hover brush and a hand cursor. Leaving restores the highlight brush,
        /// so each marker returns to the fill it was drawn with.
        /// </summary>
        private void HandleEllipseMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Ellipse ellipse = sender as Ellipse;
                if (ellipse != null)
                {
                    ellipse.Fill = hoverBrush;
                    ellipse.Cursor = Cursors.Hand;
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleEllipseMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Ellipse ellipse = sender as Ellipse;
                if (ellipse != null)
                {
                    ellipse.Fill = highlightBrush;
                    ellipse.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleRectangleMouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                Rectangle rectangle = sender as Rectangle;
                if (rectangle != null)
                {
                    rectangle.Fill = hoverBrush;
                    rectangle.Cursor = Cursors.Hand;
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleRectangleMouseLeave(object sender, MouseEventArgs e)
        {
            try
            {
                Rectangle rectangle = sender as Rectangle;
                if (rectangle != null)
                {
                    rectangle.Fill = highlightBrush;
                    rectangle.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
            }
        }

        /// <summary>
        /// Parses the Tag the same way as the ellipse click. After applying redactions it redraws
        /// the current frame at the same slider position instead of advancing.
        /// </summary>
        private void HandleRectangleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Rectangle rectangle = sender as Rectangle;
                if (rectangle != null && rectangle.Tag != null)
                {
                    string[] indexes = rectangle.Tag.ToString().Split(',');
                    if (indexes.Length > 1)
                    {
                        lastCameraIndex = int.Parse(indexes[0], CultureInfo.InvariantCulture);
                        lastViewIndex = int.Parse(indexes[1], CultureInfo.InvariantCulture);
                        if (lastCameraIndex >= 0)
                        {
                            SetPlaybackControls(false);
                            ApplyRedactions(indexes[0]);
                            DrawResults(currentFrame, (int)_proHomePage.PositionSlider.Value);
                            exportInfo.FeaturesSelection.IsAutoTracked = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
