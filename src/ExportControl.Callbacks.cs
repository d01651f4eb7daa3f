/*
 * Holds the UI-side callbacks of the export control. Small worker classes each capture the control
 * and a few values, then expose one method that a dispatcher, timer, task or process event calls
 * later. The workers read and write the owner's shared fields directly, most often progressDialog,
 * alm, alq, als and all. Because they touch WPF controls, they must run on the dispatcher thread.
 * An export runs from ExportWorker into BeginAnalysis and an optional modal wait dialog, and ends
 * in ExportCompletion. The private methods below handle frame stepping, resets, closing the dialog
 * and the final usage report.
 */
using System;
using System.Windows;
using System.IO;
using System.Web;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Reflection;
using System.Globalization;
using System.Linq;
using VideoOS.Platform;
using System.Windows.Interop;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading;

namespace App.Detection
{
	public partial class ExportControl
	{
		/// <summary>
		/// Chooses between an error banner and the normal home view, using resultCode plus the
		/// duration and days values read from alm.
		/// </summary>
		private sealed class RefreshStatusWork
		{
			public ExportControl owner;
			public int resultCode;

			internal void UpdateStatusView()
			{
				int daysRemaining = owner.alm.GetDaysRemaining();
				double duration = owner.alm.GetDuration();
				bool isTrial = owner.alm.IsTrial();
				// Four result codes, or a zero duration together with days equal to gf, leave only
				// the time banner visible. Any other case unlocks the export controls.
				if (resultCode == Helpers.Endpoints.gt || resultCode == Helpers.Endpoints.gq || resultCode == Helpers.Endpoints.gi || resultCode == Helpers.Endpoints.gm || 
				    (duration == 0.0 && daysRemaining == Helpers.Endpoints.gf))
				{
					owner.MainFrame.Navigate(owner.homePage);
					owner.timeHost.Visibility = Visibility.Visible;
					
					// gt and gq are tested first, so they win over the zero-duration case. For
					// example, gi with duration 0.0 and days gf shows ErrorNoExport, while gi
					// alone shows ErrorNoAccess.
					if (resultCode == Helpers.Endpoints.gt || resultCode == Helpers.Endpoints.gq)
						owner.timeText.Text = GalbeLor.Resources.Languages.Language.ErrorPackageExpired;
					else if (duration == 0.0 && daysRemaining == Helpers.Endpoints.gf)
						owner.timeText.Text = GalbeLor.Resources.Languages.Language.ErrorNoExport;
					else
						owner.timeText.Text = GalbeLor.Resources.Languages.Language.ErrorNoAccess;
				}
				else
				{
					owner.MainFrame.Navigate(owner.homePage);
					
					owner.pauseButton.Visibility = Visibility.Visible;
					owner.timeHost.Visibility = Visibility.Collapsed;
					owner.ResetViewState();
					owner.ShowHomePage();
					owner.EnableExportControls();
					
					owner.ShowExpiryNotices(daysRemaining, isTrial);

					// The key is shown at most once: anything other than an empty string or
					// GetString12 is cleared from alm before display. IsSelectionActive then
					// decides whether an existing label is updated or a new overlay is added. It
					// is set afterwards, so a later key reuses the label.
					string text = owner.alm.GetLicenseKey();
					if (text != string.Empty && text != StringTable.GetString12())
					{
						owner.alm.ClearLicenseKey();
						if (owner.IsSelectionActive)
						{
							owner.SetLabelText(text, StringTable.GetString517());
						}
						else
						{
							owner.notificationsPanel.Children.Add(owner.BuildLabelledOverlay(owner.noticeTemplate, StringTable.GetString517(), text));
						}
						owner.IsSelectionActive = true;
					}
				}
				
				// Both branches reach this call.
				owner.SendExportState();
			}
		}

		private sealed class PlaybackIndexWork
		{
			public ExportControl owner;
			public int frameIndex;

			internal void InvokeSeek()
			{
				// Passes the captured frameIndex, with false as the second argument.
				owner.StartExport(frameIndex, false);
			}
		}

		private sealed class AnalysisLauncher
		{
			public ExportControl owner;
			public string reportPath;
			public bool option;

			/// <summary>
			/// Only reportPath and option are captured. The camera item, time range and
			/// exportController settings are read when the method runs.
			/// </summary>
			internal void LaunchAnalysis()
			{
				owner.analyzer.RunBitmapAnalysis(owner.cameraItem, owner.alq.StartTime, owner.alq.EndTime, reportPath, owner.exportController.Enabled, owner.exportController.Strength, option);
			}
		}

		private sealed class MergeRunner
		{
			public ExportControl owner;
			public string baseName;
			public string sourcePath;
			public Action mergeAction;

			internal void ScheduleMerge()
			{
				// The delegate is created once and cached in mergeAction. The dialog work runs
				// later at Background priority on the application dispatcher.
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, mergeAction ?? (mergeAction = new Action(RunMergeDialog)));
			}

			/// <summary>
			/// Replaces any open progressDialog and copies sourcePath to a temporary file named
			/// from baseName. It hands the copy, the original path and baseName to LaunchEncoder.
			/// </summary>
			internal void RunMergeDialog()
			{
				if (owner.progressDialog != null)
				{
					owner.progressDialog.Close();
					owner.progressDialog = null;
				}
				owner.progressDialog = new ProgressDialog();
				owner.progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoMergingAudio);
				owner.progressDialog.ShowFinished();
				string tempPath = baseName + StringTable.GetString518();
				// If the copy or the launch throws, the exception is dropped and the dialog still
				// opens.
				try
				{
					File.Copy(sourcePath, tempPath, true);
					owner.LaunchEncoder(tempPath, sourcePath, baseName);
				}
				catch (System.Exception)
				{
				}
				// ShowDialog blocks here until the dialog closes, so the cleanup below runs only
				// afterwards.
				owner.progressDialog.ShowDialog();
				// Each cleanup step has its own try, so a failure in one does not skip the rest.
				try
				{
					owner.encoderProcess.Kill();
				}
				catch
				{
				}
				try
				{
					if (File.Exists(tempPath))
					{
						File.Delete(tempPath);
					}
				}
				catch
				{
				}
				// Runs whether or not the merge succeeded.
				owner.OpenExportFolder(sourcePath);
			}
		}

		private sealed class DialogMessageUpdater
		{
			public ExportControl owner;
			public EventArgs args;

			internal void UpdateDialogMessage()
			{
				// Progress is forwarded only while both the dialog and the analyzer exist;
				// otherwise the event is ignored.
				if (owner.progressDialog != null && owner.analyzer != null)
				{
					// The cast assumes every event routed here carries ProgressEventArgs; any other
					// EventArgs type throws InvalidCastException.
					ProgressEventArgs progress = (ProgressEventArgs)args;
					owner.progressDialog.SetProgress(progress.GetPercent());
				}
			}
		}

		private sealed class NextFrameWork
		{
			public ExportControl owner;
			public EventArgs args;

			internal void UpdatePercent()
			{
				if (owner.logoHost != null)
				{
					// Same cast assumption as the dialog updater: args must be ProgressEventArgs.
					ProgressEventArgs progress = (ProgressEventArgs)args;
					owner.logoHost.SetProgress(progress.GetPercent());
				}
			}
		}

		private sealed class ErrorWork
		{
			public string filePath;
			public ExportControl owner;

			internal void OpenContainingFolder()
			{
				// Opens the directory of filePath through the shell, using a verb from the string
				// table, then refreshes the expiry notices from alm.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Path.GetDirectoryName(filePath), UseShellExecute = true, Verb = StringTable.GetString112() });
				owner.ShowExpiryNotices(owner.alm.GetDaysRemaining(), owner.alm.IsTrial());
			}
		}

		private sealed class NvidiaInfoApplier
		{
			public ExportControl owner;
			public string info;

			/// <summary>
			/// Stores the info in als and the log, marks the overlay visible and re-enables export.
			/// It closes any progress dialog, and opens the wait dialog only when IsSnapshotEnabled
			/// is set.
			/// </summary>
			internal void ApplyNvidiaInfo()
			{
				owner.als.NvidiaInfo = info;
				owner.alm.AppendLog(StringTable.GetString519() + info, false);
				owner.IsOverlayVisible = true;
				owner.EnableExportControls();
				if (owner.progressDialog != null)
				{
					owner.progressDialog.Close();
					owner.progressDialog = null;
				}
				if (owner.IsSnapshotEnabled)
				{
					owner.ShowWaitDialog();
				}
			}
		}

		private sealed class FrameLoader
		{
			public ExportControl owner;
			public int index;

			internal void UpdateFrameView()
			{
				try
				{
					// The label uses the raw index, but the frame read goes through
					// ComputeFrameOffset. Any failure leaves the view as it was.
					owner.all.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(index, owner.alq.GetFrameRate()));
					owner.DrawResults(owner.alq.ReadFrameAt(owner.ComputeFrameOffset(index)), index);
				}
				catch (System.Exception)
				{
				}
			}
		}

		private sealed class StatusWork
		{
			public ExportControl owner;
			public int index;

			internal void LoadThumbnails()
			{
				try
				{
					// Slider values are doubles cast to int, so a LowerValue of 12.9 is labelled
					// as frame 12.
					owner.rangeSlider.MinLabel.Content = Helpers.FormatTime(Helpers.FramesToTime((int)owner.rangeSlider.LowerValue, owner.alq.GetFrameRate()));
					owner.rangeSlider.MaxLabel.Content = Helpers.FormatTime(Helpers.FramesToTime((int)owner.rangeSlider.UpperValue, owner.alq.GetFrameRate()));
					// The thumbnail reads index directly, without ComputeFrameOffset.
					owner.rangeSlider.Thumbnail.Source = Helpers.ToBitmapSource(OpenCvSharp.Extensions.BitmapConverter.ToBitmap(owner.alq.ReadFrameAt(index)));
				}
				catch
				{
				}
			}
		}

		private sealed class ExportWorker
		{
			public ExportControl owner;
			public string path;
			public int state;
			public Action refreshAction;

			internal void ExecuteExport()
			{
				try
				{
					// Resets the view and starts analysis first, then stamps ImportTime in UTC.
					// ReportImportTime later formats that stamp.
					owner.ResetViewState();
					owner.BeginAnalysis(path, state);
					owner.als.ImportTime = DateTime.UtcNow;
					// Only the FromVideoFile state opens a modal wait dialog and starts RunAnalysis at
					// Background priority, so the analysis begins after the dialog is on screen.
					if (state == Helpers.Endpoints.FromVideoFile)
					{
						owner.alm.AppendLog(StringTable.GetString520(), false);
						if (owner.progressDialog != null)
						{
							owner.progressDialog.Close();
						}
						owner.progressDialog = new ProgressDialog();
						owner.progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoWait);
						owner.progressDialog.ShowFinished();
						Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RunAnalysis));
						// RunAnalysis can run before ShowDialog, so progressDialog is checked again
						// before showing it.
						if (owner.progressDialog != null)
						{
							owner.progressDialog.ShowDialog();
						}
						// Reached after the modal dialog closes; stops the encoder only if it is
						// still running.
						if (owner.encoderProcess != null && !owner.encoderProcess.HasExited)
						{
							owner.encoderProcess.Kill();
						}
					}
					else
					{
						// Other states skip the dialog and show the result page at once.
						owner.ShowResultPage();
					}
				}
				catch (System.Exception ex)
				{
					// The recovery path logs and closes the dialog, then publishes the state
					// message. It hides the back button, resets the view and raises
					// HandleProgressChanged before the OK box.
					owner.alm.AppendLog(ex.Message, false);
					if (owner.progressDialog != null)
					{
						owner.progressDialog.Close();
					}
					owner.PublishStateMessage(true);
					owner.BackButton.Visibility = Visibility.Collapsed;
					owner.ResetViewState();
					owner.HandleProgressChanged(owner, new RoutedEventArgs());
					Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString170(), 0, true);
				}
			}

			internal void RunAnalysis()
			{
				// Queued from ExecuteExport. It runs while ShowDialog's message loop is pumping
				// the dispatcher.
				owner.RunAnalysis(path);
			}
		}

		private sealed class ProcessCallbacks
		{
			public ExportControl owner;
			public string path;

			internal void OnProcessOutput(object sender, System.Diagnostics.DataReceivedEventArgs e)
			{
				// Output events arrive off the UI thread. A line equal to GetString521 therefore
				// invokes OnProcessExited synchronously on the control's dispatcher.
				if (e.Data != null)
				{
					owner.ShowStatusMessage(e.Data);
					if (e.Data == StringTable.GetString521())
					{
						owner.Dispatcher.Invoke(new Action(OnProcessExited));
					}
				}
			}

			internal void OnProcessExited()
			{
				// Skipped when path equals GetString12. Otherwise it logs, appends to AppErrors
				// and restarts StartAnalysisProcess with the same path and GetString12 as its
				// second argument.
				if (path != StringTable.GetString12())
				{
					// The exit handler is detached first so the killed run does not also trigger
					// OnAnalysisProcessExited.
					owner.encoderProcess.Exited -= new EventHandler(owner.OnAnalysisProcessExited);
					owner.alm.AppendLog(StringTable.GetString521(), false);
					owner.als.AppErrors += StringTable.GetString522();
					owner.StartAnalysisProcess(path, StringTable.GetString12());
				}
			}

			internal void OnErrorOutput(object sender, System.Diagnostics.DataReceivedEventArgs e)
			{
				if (e.Data != null)
				{
					owner.ShowStatusMessage(e.Data);
				}
			}
		}

		private sealed class ProgressParser
		{
			public string text;
			public ExportControl owner;

			internal void ParseProgress()
			{
				try
				{
					// Duration must be read before time; a percentage is only produced once
					// durationSeconds is positive, which also prevents division by zero.
					int timeIndex = text.IndexOf(StringTable.GetString523());
					int durationIndex = text.IndexOf(StringTable.GetString524());
					if (durationIndex > 0)
					{
						// Fixed offsets skip the marker text; for example, a duration of
						// 00:01:40.00 gives durationSeconds 100.
						string[] durationParts = text.Substring(durationIndex + 10, 15).Split(new char[] { ',' });
						if (durationParts.Length != 0)
						{
							TimeSpan duration = TimeSpan.Parse(durationParts[0]);
							// durationSeconds is kept on the owner, so later lines that carry only
							// a time still yield a percentage.
							owner.durationSeconds = duration.TotalSeconds;
						}
					}
					if (timeIndex > 0)
					{
						string[] timeParts = text.Substring(timeIndex + 5, 10).Split(new char[] { ' ' });
						if (timeParts.Length != 0)
						{
							double seconds = 0.0;
							// A time token containing GetString79 is parsed as a TimeSpan.
							// Otherwise it is read as an invariant-culture number of seconds.
							if (timeParts[0].Contains(StringTable.GetString79()))
							{
								seconds = TimeSpan.Parse(timeParts[0]).TotalSeconds;
							}
							else
							{
								seconds = Convert.ToDouble(timeParts[0], CultureInfo.InvariantCulture);
							}
							if (owner.durationSeconds > 0.0)
							{
								// Example: 50 seconds of 100 gives 50. 120 seconds of 100 gives
								// 120, which is clamped to 100. The cast truncates, so 33.9
								// becomes 33.
								int percent = (int)(seconds * 100.0 / owner.durationSeconds);
								if (percent > 100)
								{
									percent = 100;
								}
								if (owner.progressDialog != null)
								{
									owner.progressDialog.SetProgress(percent);
								}
							}
						}
					}
				}
				catch
				{
				}
			}
		}

		private sealed class SeekTimerHandler
		{
			public System.Threading.Timer timer;
			public ExportControl owner;

			internal void OnSeekTimer(object state)
			{
				// The callback runs on a thread-pool thread. The timer was created with an
				// infinite period, so it fires once and is then disposed here.
				owner.RefreshPlaybackView();
				if (timer != null)
				{
					timer.Dispose();
				}
			}
		}

		private sealed class ErrorReporter
		{
			public ExportControl owner;
			public string path;

			internal void ReportError()
			{
				owner.alm.AppendLog(StringTable.GetString394(), false);
				// Logs, then hands path to DispatchToUi tagged FromAudioFile.
				owner.DispatchToUi(path, Helpers.Endpoints.FromAudioFile);
			}
		}

		private sealed class ExportCompletion
		{
			public ExportControl owner;
			public double fetchDuration;
			public string errors;
			public int frameCount;
			public double framesPerSecond;
			public string outputPath;
			public Action completeAction;
			public Action runAction;
			public Action fallbackAction;

			internal void CompleteFetch()
			{
				if (owner.progressDialog != null)
				{
					owner.progressDialog.Close();
					owner.progressDialog = null;
				}
				// The fetch statistics are copied into als before branching, so both branches keep
				// them.
				owner.als.VideoFetchingDuration = fetchDuration;
				owner.als.AppErrors += errors;
				owner.als.FileProperties.OriginalFrames = frameCount;
				owner.als.FileProperties.TotalFramesProcessed = owner.analyzer.FrameDetections.Count;
				owner.als.FileProperties.OriginalFPS = framesPerSecond;
				// When ShowPreview is set, the completion runs asynchronously through RecordingWorker
				// instead of opening the exported file here.
				if (owner.exportController.ShowPreview)
				{
					Action action = runAction;
					if (action == null)
					{
						// The cached runAction runs on the thread pool, and ScheduleAsyncRun then
						// marshals back to the dispatcher.
						action = runAction = new Action(ScheduleAsyncRun);
					}
					Task.Run(action);
					return;
				}
				owner.ExportFileName = outputPath;
				// If the export cannot be opened, the app logs, flushes the log, resets to the
				// home page and clears isExportActive.
				if (owner.alq.TryOpen(owner.ExportFileName))
				{
					// The reader's frame range is set to 0 through frameCount at framesPerSecond.
					// The first frame is then drawn and labelled at time zero.
					owner.ShowResultLayout();
					owner.ReportFeatureSelection();
					owner.alq.FrameRate = framesPerSecond;
					owner.alq.StartFrame = 0;
					owner.alq.EndFrame = frameCount;
					owner.all.FrameImage.Source = Helpers.ToBitmapSource(OpenCvSharp.Extensions.BitmapConverter.ToBitmap(owner.alq.ReadFrameAt(owner.ComputeFrameOffset(0))));
					owner.all.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(0, owner.alq.GetFrameRate()));
					// Processing duration is measured from lastUpdateUtc, the start timestamp, to now, in
					// seconds.
					owner.als.ProcessingDuration = (DateTime.UtcNow - owner.lastUpdateUtc).TotalSeconds;
					owner.als.FileProperties.TotalFramesLoaded = frameCount;
					// InitializeTimeline and the end-time log line are deferred to Background
					// priority, after this method returns.
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(FinishExportUi));
					return;
				}
				owner.alm.AppendLog(StringTable.GetString525(), false);
				owner.alm.FlushLog();
				owner.ResetViewState();
				owner.ShowHomePage();
				owner.isExportActive = false;
				Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString170(), 0, true);
			}

			internal void ScheduleAsyncRun()
			{
				// Runs on the thread pool, so the UI work is queued on the dispatcher; the
				// delegate is cached in completeAction.
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, completeAction ?? (completeAction = new Action(StartExportAsync)));
			}

			internal async void StartExportAsync()
			{
				if (owner.logoHost != null)
				{
					// The message is shown, then the 10 ms await gives the dispatcher a turn
					// before the blocking Run call.
					owner.logoHost.ShowMessage(false, StringTable.GetString526());
				}
				await Task.Delay(10);
				// The recording path joins the executing assembly's folder, string-table parts and
				// the local time formatted with GetString375.
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.GetString331() + DateTime.Now.ToString(StringTable.GetString375()) + StringTable.GetString527();
				RecordingWorker worker = new RecordingWorker();
				worker.AddProgressChanged(new EventHandler(owner.OnNextFrameRequested));
				worker.Configure(frameCount, framesPerSecond, path, outputPath);
				worker.Run();
				// The recorded file at path, not outputPath, is what gets analysed.
				owner.BeginAnalysis(path, Helpers.Endpoints.FromAudioFile);
				owner.ShowResultPage();
				owner.currentMode = Helpers.Endpoints.RangePage;
				if (owner.BackButton.Visibility == Visibility.Visible)
				{
					// The start handler is raised only while BackButton is visible.
					owner.HandleStartClick(owner, new RoutedEventArgs());
				}
				// A new delegate with the same target and method compares equal, so this removes
				// the handler added above.
				worker.RemoveProgressChanged(new EventHandler(owner.OnNextFrameRequested));
				owner.als.ImportType = StringTable.GetString528();
			}

			internal void FinishExportUi()
			{
				owner.InitializeTimeline();
				owner.alm.AppendLog(StringTable.GetString424() + owner.all.EndLabel.Content.ToString(), false);
			}
		}

		private sealed class PlaybackTicker
		{
			public ExportControl owner;
			public DispatcherTimer previewTimer;

			internal void OnPreviewTimerTick(object sender, EventArgs e)
			{
				// Stopping on the first tick makes the timer one-shot; the frame at the slider's
				// position when it fires is drawn.
				previewTimer.Stop();
				int index = (int)owner.all.PositionSlider.Value;
				owner.DrawResults(owner.alq.ReadFrameAt(owner.ComputeFrameOffset(index)), index);
			}
		}

		private void FinishProcessing()
		{
			// currentMode is set to RangePage before HandleStartClick runs. Processing time is
			// then measured from lastUpdateUtc.
			currentMode = Helpers.Endpoints.RangePage;
			HandleStartClick(this, new RoutedEventArgs());
			als.ProcessingDuration = (DateTime.UtcNow - lastUpdateUtc).TotalSeconds;
			als.FileProperties.TotalFramesProcessed = analyzer.FrameDetections.Count;
		}

		private void StartOrResumeExport()
		{
			// Does nothing without an analyzer. Otherwise any dialog is closed, and ExportFolder
			// is overwritten with GetString12 after either branch.
			if (analyzer != null)
			{
				if (progressDialog != null)
				{
					progressDialog.Close();
					progressDialog = null;
				}
				if (!string.IsNullOrEmpty(ExportFolder))
				{
					// The success notice is shown only if isExportActive is set and the file exportFilePath exists;
					// otherwise the error message is shown for the same folder.
					if (isExportActive && File.Exists(exportFilePath))
					{
						ScheduleAudioMerge(ExportFolder, applicationFolder);
					}
					else
					{
						OpenExportFolder(ExportFolder);
					}
				}
				else
				{
					ShowExportProgress();
				}
				ExportFolder = StringTable.GetString12();
			}
		}

		private void ShowFrameAtSlider()
		{
			try
			{
				// Redraws the frame under the slider; any read or draw error is ignored.
				int index = (int)all.PositionSlider.Value;
				DrawResults(alq.ReadFrameAt(ComputeFrameOffset(index)), index);
			}
			catch
			{
			}
		}

		private void RaiseLoaded()
		{
			HandleStartClick(this, new RoutedEventArgs());
		}

		private void OnOutputReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				ShowStatusMessage(e.Data);
			}
		}

		private void OnErrorReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			if (e.Data != null)
			{
				ShowStatusMessage(e.Data);
			}
		}

		private void CloseDialogSafely()
		{
			try
			{
				if (progressDialog != null)
				{
					progressDialog.Close();
				}
			}
			catch (System.Exception)
			{
				if (progressDialog != null)
				{
					progressDialog.Close();
				}
			}
		}

		private void RunExportWithRecovery()
		{
			try
			{
				// ExportFileName is built from applicationFolder, a separator string and
				// outputFileName before the result page opens. Any error is logged and shown as an
				// OK box.
				ExportFileName = applicationFolder + StringTable.GetString446() + outputFileName;
				ShowResultPage();
				if (progressDialog != null)
				{
					progressDialog.Close();
				}
			}
			catch (System.Exception ex)
			{
				alm.AppendLog(ex.Message, false);
				if (progressDialog != null)
				{
					progressDialog.Close();
				}
				Helpers.ShowOk(StringTable.GetString23(), StringTable.GetString170(), 0, true);
			}
		}

		private void AdvanceFrame()
		{
			try
			{
				IsFullScreen = false;
				// Inside the range the next frame is read sequentially with ReadNextFrame. Past
				// Maximum the index is clamped and read by seek. Example: Value 99 with Maximum
				// 100 reads frame 100 sequentially; Value 100 clamps back to 100.
				int index = (int)all.PositionSlider.Value + 1;
				if (index <= all.PositionSlider.Maximum)
				{
					all.PositionSlider.Value = index;
					all.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(index, alq.GetFrameRate()));
					DrawResults(alq.ReadNextFrame(), index);
				}
				else
				{
					all.PositionSlider.Value = all.PositionSlider.Maximum;
					index = (int)all.PositionSlider.Maximum;
					DrawResults(alq.ReadFrameAt(ComputeFrameOffset(index)), index);
				}
			}
			catch (System.Exception)
			{
			}
		}

		private void ResetAnalysis()
		{
			// Playback is disabled, IsExporting is set and ExportFolder is cleared even when there
			// are no circle masks.
			SetPlaybackControls(false);
			IsExporting = true;
			if (analyzer != null)
			{
				ExportFolder = string.Empty;
				if (analyzer.GetCircleMasks().Count > 0)
				{
					// IsReset is set before the prompt, so it stays set even if the user declines.
					// Masks are cleared and the frame redrawn only on confirmation.
					als.FeaturesSelection.Adjustment.IsReset = true;
					if (Helpers.ShowOk(StringTable.GetString55(), StringTable.GetString193(), 4, false))
					{
						analyzer.ClearCircleMasks();
						int index = (int)all.PositionSlider.Value;
						DrawResults(alq.ReadFrameAt(ComputeFrameOffset(index)), index);
					}
				}
			}
		}

		private void ClearFrameRange()
		{
			// Times go to DateTime.MinValue and frames to 0 before the back handler runs.
			alq.StartTime = DateTime.MinValue;
			alq.EndTime = DateTime.MinValue;
			alq.StartFrame = 0;
			alq.EndFrame = 0;
			HandleBackClick(this, new RoutedEventArgs());
		}

		private void UpdateSeekState()
		{
			if (IsFullScreen && !IsMuted)
			{
				all.PositionSlider.IsEnabled = false;
				HandleCompleteClick(this, new RoutedEventArgs());
			}
			// On the tracking or blur page, while the slider is short of Maximum and not muted,
			// one timer tick is scheduled and the method returns with playback still enabled.
			// Example: speed 25 gives a 1000/25 = 40 ms delay.
			if (currentMode == Helpers.Endpoints.TrackingPage || currentMode == Helpers.Endpoints.BlurPage)
			{
				if (all.PositionSlider.Value < all.PositionSlider.Maximum && !IsMuted)
				{
					SeekTimerHandler handler = new SeekTimerHandler();
					handler.owner = this;
					handler.timer = null;
					handler.timer = new System.Threading.Timer(handler.OnSeekTimer, null, (int)(1000.0 / speedSlider.Value), Timeout.Infinite);
					return;
				}
			}
			SetPlaybackControls(false);
		}

		private void StopProcessing()
		{
			InitializeTimeline();
			if (analyzer != null)
			{
				// The detector is flushed only when an analyzer exists, and the dialog is closed
				// after the timeline is reinitialised.
				analyzer.FlushDetector();
			}
			if (progressDialog != null)
			{
				progressDialog.Close();
			}
		}

		private void HandleDialogClosed()
		{
			// Cancellation is requested only while an export folder is set and the snapshot thread
			// is still alive. The dismissed handler is then detached and the reference cleared.
			if (!string.IsNullOrEmpty(ExportFolder) && snapshotThread != null && snapshotThread.IsAlive && analyzer != null)
			{
				alm.AppendLog(StringTable.GetString74(), false);
				analyzer.SetCancelRequested(true);
			}
			if (progressDialog != null)
			{
				progressDialog.RemoveDismissed(new System.EventHandler(HandleDispatchUpdate));
			}
			progressDialog = null;
		}

		private void OnTaskCompleted(Task task)
		{
			RefreshOnUiThread();
		}

		private void HandleMouseSelection()
		{
			// The offset is the mouse position minus the thumbnail's top-left corner, both in
			// rootGrid coordinates.
			Point relativePoint = all.ThumbnailImage.TranslatePoint(new Point(0, 0), rootGrid);
			Vector vector = System.Windows.Input.Mouse.GetPosition(rootGrid) - relativePoint;
			
			if (vector.X > -1 && vector.Y > -1)
			{
				als.FeaturesSelection.Adjustment.IsDynamicAdjustment = true;
				double actualWidth = all.SelectionCanvas.ActualWidth;
				// Canvas coordinates are scaled into a 320 by 240 space. Example: a 640 by 480
				// canvas with the mouse at (100, 50) gives (50, 25).
				double scaleX = 320.0 / actualWidth;
				double actualHeight = all.SelectionCanvas.ActualHeight;
				double scaleY = 240.0 / actualHeight;
				HandleCompleteClick(this, new RoutedEventArgs());
				ApplyEditAtPoint(new OpenCvSharp.Point(scaleX * vector.X, scaleY * vector.Y));
			}
			else
			{
				// A click left of or above the thumbnail sets IsFullScreen instead of editing.
				IsFullScreen = true;
			}
		}

		private void ReportImportTime()
		{
			// Without an export folder only the timeline is reset, and nothing is reported.
			if (string.IsNullOrEmpty(ExportFolder))
			{
				InitializeTimeline();
				return;
			}
			if (progressDialog != null)
			{
				progressDialog.Close();
			}
			SaveSettings();
			// Negative spans clamp to zero, and any leftover seconds round the minute count up.
			// Example: 90 s has Minutes 1 and Seconds 30, giving 2.
			double num = alq.GetSpanSeconds();
			if (num < 0.0)
			{
				num = 0.0;
			}
			TimeSpan timeSpan = TimeSpan.FromSeconds(num);
			int num2 = timeSpan.Minutes;
			if (timeSpan.Seconds > 0)
			{
				num2++;
			}
			// anh and anj are reset before als is serialized. InteractionTime is zeroed only after
			// the request is queued, so the sent JSON still holds the old value.
			anh.Stop();
			anh.Reset();
			anj = false;
			string text = JsonConvert.SerializeObject(als);
			alm.QueueSyncRequest(num2, Helpers.Endpoints.ex, als.ImportTime.ToString(StringTable.GetString447(), CultureInfo.InvariantCulture), text);
			als.InteractionTime = 0.0;
		}
	}
}
