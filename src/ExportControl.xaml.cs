/*
 * Runs the editing and export side of a video redaction view item. Mouse handlers draw rectangle,
 * circle or brush previews on overlay canvases and convert canvas pixels into a fixed 320×240
 * coordinate space. The results are stored per frame, either in detectionState.Regions or as brush
 * strokes in the analyzer, and the frame is then redrawn through DrawResults. Committed regions
 * become track JSON that the analyzer builds and detectionState reloads and selects. Export
 * configures the analyzer from the settings controls and runs it on a background thread behind a
 * progress dialog. Close and ResetViewState tear down players, exporter, timers and worker
 * threads, and InitializeComponent builds the layout in code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Drawing = OpenCvSharp;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace App.Detection
{
    /// <summary>
    /// UserControl for the Evlelor_ID_Cloak video output viewitem.
    /// </summary>
    public partial class ExportControl : ViewItemWpfUserControl
    {
        #region Private methods

        #region Coordinates

        /// <summary>
        /// Turns the drawn regions into tracks. It returns early when the analyzer finds no
        /// keyframes in the given JSON. When regions were drawn, the analyzer splits them into the
        /// track JSON at the slider frame, using the current frame's size. The resulting JSON is
        /// flagged in the analyzer, reloaded into the track list, and the newest track is selected.
        /// </summary>
        private void ApplyRedactions(string regionsJson)
        {
            // With no keyframes in the JSON, the track list and the drawn regions are left
            // untouched.
            if (analyzer.GetKeyframes(regionsJson).Count == 0)
                return;

            int index = (int)timelinePanel.FrameSlider.Value;

            var json = regionsJson;
            // Without drawn regions, the incoming JSON is reloaded unchanged.
            if (detectionState.Regions.Count > 0)
                json = analyzer.SplitAndAddTrack(regionsJson, detectionState.Regions, index, currentFrame.Width, currentFrame.Height);

            // Update coordinates in cache (using raw data, not linked to track list)
            analyzer.SetRegionFlag(json, false);

            // Rebuilds the visible track list from the JSON in a fixed order: clear first, then
            // load, then refresh the display.
            detectionState.ClearTrackList();
            detectionState.LoadTracks(json);
            detectionState.RefreshTrackList();

            // Select last track
            detectionState.SelectTrack(detectionState.GetTracks().Count - 1);
        }

        /// <summary>
        /// Clears the rectangle preview only while the left button is up, so a drag in progress
        /// keeps its outline.
        /// </summary>
        private void ClearOverlayOnMouseUp(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                timelinePanel.SelectionCanvas.Children.Clear();
            }
        }

        /// <summary>
        /// Live preview for the region tool over the video image. zoomRect holds the drag start
        /// recorded by RecordDragStart. In rectangle mode, dragging sizes selectionRect from that
        /// start, and hovering moves the existing rectangle so it stays centred on the cursor. In
        /// circle mode, an ellipse is centred on the cursor, with its diameter taken from the
        /// frameRate field and scaled to the canvas.
        /// </summary>
        private void DrawMaskShape(object sender, MouseEventArgs e)
        {
            // rootGrid is this control's content, so subtracting the image's offset inside it
            // gives the cursor position relative to the video image's top-left corner.
            Point origin = timelinePanel.VideoImage.TranslatePoint(new Point(0, 0), rootGrid);
            var mousePosition = e.GetPosition(this) - origin;
            // The distance from the drag start; it is negative when the mouse is left of or above
            // the start point.
            var deltaX = mousePosition.X - zoomRect.X;
            var deltaY = mousePosition.Y - zoomRect.Y;

            if (detectionState.HeadTrackOffButton.IsChecked == true) // Blur box is checked
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Only down-and-right drags resize the selection. Dragging up or left keeps
                    // the previous selectionRect.
                    if (deltaX > 0 && deltaY > 0)
                        selectionRect = new Rect(zoomRect.X, zoomRect.Y, deltaX, deltaY);
                }
                else
                {
                    // Without the button held, the rectangle keeps its size and its centre follows
                    // the cursor.
                    selectionRect.X = mousePosition.X - selectionRect.Width / 2;
                    selectionRect.Y = mousePosition.Y - selectionRect.Height / 2;
                }

                // With no regions yet and no drag, only the cross cursor is shown. Otherwise a
                // rectangle is drawn only if it has positive size, so the reset value (-1,-1,0,0)
                // draws nothing.
                if (detectionState.Regions.Count == 0 &&
                    e.LeftButton != MouseButtonState.Pressed)
                    timelinePanel.VideoImage.Cursor = Cursors.Cross;
                else if (selectionRect.Width > 0 && selectionRect.Height > 0)
                {
                    var shape = new Rectangle
                    {
                        Stroke = new SolidColorBrush(Colors.White),
                        Width = selectionRect.Width,
                        Height = selectionRect.Height,
                        StrokeThickness = 2.5
                    };

                    Canvas.SetLeft(shape, selectionRect.X);
                    Canvas.SetTop(shape, selectionRect.Y);
                    // Clearing before adding keeps exactly one preview shape on the canvas.
                    timelinePanel.SelectionCanvas.Children.Clear();
                    timelinePanel.SelectionCanvas.Children.Add(shape);
                }
            }
            else if (detectionState.CircleCheckBox.IsChecked == true)
            {
                // A value of -1 or less means the cursor lies left of or above the image, and
                // nothing is drawn.
                if (mousePosition.X > -1 && mousePosition.Y > -1)
                {
                    // The larger drag delta becomes the size; for example, dX 12 and dY 8 give 12.
                    // It replaces frameRate only when it exceeds 3 while the left button and Ctrl
                    // are both held, so plain movement keeps the last diameter.
                    double size = (deltaX > deltaY) ? deltaX : deltaY;
                    if (size > 3.0 && e.LeftButton == MouseButtonState.Pressed && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)  // If the user moves the mouse over the object, scan the size of it
                        frameRate = size;

                    // Scales from the 320-wide reference space to canvas pixels. A 640-pixel
                    // canvas gives a scale of 2, so a frameRate of 20 draws a 40-pixel circle.
                    var scale = (double)(timelinePanel.SelectionCanvas.ActualWidth / 320);

                    var shape = new Ellipse
                    {
                        Width = scale * frameRate,
                        Height = scale * frameRate,
                        Stroke = Brushes.White,
                        StrokeThickness = 2.5
                    };

                    // In circle mode, selectionRect X/Y hold the circle centre, truncated to whole
                    // pixels. CommitRedactionOnClick reads them as the centre.
                    selectionRect.X = (int)mousePosition.X;
                    selectionRect.Y = (int)mousePosition.Y;
                    Canvas.SetLeft(shape, selectionRect.X - shape.Width / 2);
                    Canvas.SetTop(shape, selectionRect.Y - shape.Height / 2);
                    timelinePanel.SelectionCanvas.Children.Clear();
                    timelinePanel.SelectionCanvas.Children.Add(shape);
                }
            }

            // Moves keyboard focus to the selection canvas after every move event.
            timelinePanel.SelectionCanvas.Focus();
        }

        /// <summary>
        /// On a left press, records the drag origin in zoomRect, truncated to whole pixels. Presses
        /// left of or above the image are ignored, and the previous origin stays.
        /// </summary>
        private void RecordDragStart(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point origin = timelinePanel.VideoImage.TranslatePoint(new Point(0, 0), rootGrid);
                var mousePosition = e.GetPosition(this) - origin;

                if (mousePosition.X > -1 && mousePosition.Y > -1)
                {
                    zoomRect.X = (int)mousePosition.X;
                    zoomRect.Y = (int)mousePosition.Y;
                }
            }
        }

        /// <summary>
        /// On left release, maps the selection from canvas pixels to 320×240 space and stores it
        /// under the slider frame, replacing any entry already there. It then advances the slider
        /// by the file checker's frame step and draws that frame. For example, on a 640×480 canvas
        /// a selection of (100,60,80,40) becomes (50,30,40,20).
        /// </summary>
        private void CommitRedactionOnClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Released)
            {
                int index = (int)timelinePanel.FrameSlider.Value;

                double width = timelinePanel.SelectionCanvas.ActualWidth;
                double height = timelinePanel.SelectionCanvas.ActualHeight;

                Rect region = new Rect
                {
                    X = (320 * selectionRect.X / width),
                    Y = (240 * selectionRect.Y / height),
                    Width = (320 * selectionRect.Width / width),
                    Height = (240 * selectionRect.Height / height)
                };

                // Circle entries use kind 1 with the circle and an empty rect; rectangle entries
                // use kind 0 with a zero circle. The circle's centre is the mapped cursor point,
                // while its diameter is frameRate as stored, without mapping.
                if (detectionState.CircleCheckBox.IsChecked == true)
                {
                    Point center =
                        new Point(Convert.ToDouble(region.X), Convert.ToDouble(region.Y));
                    CircleShape circle = new CircleShape(center, frameRate);

                    detectionState.Regions[index] = new RedactionEntry(1, circle, new Rect(0, 0, 0, 0));
                }
                else
                {
                    // A click with no drag and no regions returns here. This also skips the
                    // SetPlaybackControls and ResetSelection calls at the end of the method.
                    if (region.Width == 0 && region.Height == 0 && detectionState.Regions.Count == 0)
                        return;

                    // A mapped rectangle must exceed 3 units in both dimensions. A smaller one is
                    // dropped and selectionRect reverts to zoomRect. On success, zoomRect takes
                    // the committed rectangle, so its size is remembered for the next drag.
                    if (region.Width > 3 && region.Height > 3)
                    {
                        Rect area = new Rect(region.X, region.Y,
                            region.Width, region.Height);
                        detectionState.Regions[index] = new RedactionEntry(0, new CircleShape(new Point(0, 0), 0), area);
                        zoomRect = selectionRect;
                    }
                    else
                        selectionRect = zoomRect;
                }

                timelinePanel.SelectionCanvas.Children.Clear();

                // For example, index 10 with a step of 5 and a maximum of 12 gives 15, which
                // exceeds 12, so the slider clamps to 12 and frame 12 is drawn.
                int next = index + fileChecker.GetFrameStep();
                if (next > timelinePanel.FrameSlider.Maximum)
                {
                    timelinePanel.FrameSlider.Value = timelinePanel.FrameSlider.Maximum;

                    int last = (int)timelinePanel.FrameSlider.Maximum;

                    DrawResults(fileChecker.GetFrame(ComputeFrameOffset(last)), last);
                }
                else
                {
                    timelinePanel.FrameSlider.Value = next;

                    DrawResults(fileChecker.GetFrame(ComputeFrameOffset(next)), next);
                }
            }

            // These two calls run for any button event that reaches the handler, except after the
            // early return above.
            SetPlaybackControls(false);
            detectionState.ResetSelection();
        }

        #endregion

        #region eye

        /// <summary>
        /// Clears the brush preview when the mouse leaves, unless the left button is held.
        /// </summary>
        private void ClearPreviewOnLeave(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                timelinePanel.BrushCanvas.Children.Clear();
            }
        }

        /// <summary>
        /// Brush cursor over the mask image. In blur or erase mode, it draws a circle whose
        /// diameter is twice the brush size in 320-wide units, scaled to the canvas width; for
        /// example, a 640-pixel canvas with brush size 10 gives 40 pixels. With the button held, it
        /// also applies the edit. In mask mode, it shows a fixed 16-pixel marker in the accent
        /// brush.
        /// </summary>
        private void ShowBrushPreview(object sender, MouseEventArgs e)
        {
            Point origin = timelinePanel.MaskImage.TranslatePoint(new Point(0, 0), rootGrid);
            var mousePosition = e.GetPosition(this) - origin;

            if (blurSettingsPage.BlurCheckBox.IsChecked == true
                || blurSettingsPage.EraseCheckBox.IsChecked == true)
            {
                if (mousePosition.X > -1 && mousePosition.Y > -1)
                {
                    // scaleX and scaleY map canvas pixels into 320×240 space. On a 640×480 canvas,
                    // the cursor at (200,100) maps to (100,50).
                    double width = timelinePanel.BrushCanvas.ActualWidth;
                    double scaleX = 320.0 / width;
                    double height = timelinePanel.BrushCanvas.ActualHeight;
                    double scaleY = 240.0 / height;

                    var shape = new Ellipse
                    {
                        Width = width * 2 * blurSettingsPage.BrushSizeSlider.Value / 320,
                        Height = width * 2 * blurSettingsPage.BrushSizeSlider.Value / 320,
                        Stroke = Brushes.White,
                        StrokeThickness = 2
                    };
                    Canvas.SetLeft(shape, (mousePosition.X) - (shape.Width / 2));
                    // The vertical offset uses Width, which is the same value as Height for this
                    // circle.
                    Canvas.SetTop(shape, (mousePosition.Y) - (shape.Width / 2));
                    timelinePanel.BrushCanvas.Children.Clear();
                    timelinePanel.BrushCanvas.Children.Add(shape);

                    // allow for clicking, covering the eye dot
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        ApplyEditAtPoint(new Drawing.Point(scaleX * mousePosition.X, scaleY * mousePosition.Y));
                    }
                    else if (blurSettingsPage.AutoAdvanceCheckBox.IsChecked == true && IsPtzActive && IsFullScreen)
                    {
                        // IsFullScreen is cleared before the delay is scheduled, so later moves
                        // fail the condition and only one delayed task is queued until it is set
                        // again. The delay is 560 minus the speed value; a speed of 300 gives 260
                        // ms.
                        IsFullScreen = false;
                        Task.Delay((int)(280 - (blurSettingsPage.SpeedSlider.Value - 280))).ContinueWith(OnTaskCompleted);
                    }
                }
            }
            else if (blurSettingsPage.MaskCheckBox.IsChecked == true)
            {
                if (mousePosition.X > -1 && mousePosition.Y > -1)
                {
                    const int size = 16;
                    var shape = new Ellipse
                    {
                        Width = size,
                        Height = size,
                        Stroke = accentBrush,
                        StrokeThickness = 6
                    };
                    // The integer division gives an offset of 8, which centres the 16-pixel marker
                    // on the cursor.
                    Canvas.SetLeft(shape, (mousePosition.X) - (size / 2));
                    Canvas.SetTop(shape, (mousePosition.Y) - (size / 2));
                    timelinePanel.BrushCanvas.Children.Clear();
                    timelinePanel.BrushCanvas.Children.Add(shape);
                }
            }
            else
                timelinePanel.BrushCanvas.Children.Clear();
        }

        /// <summary>
        /// Clears the brush preview unless the element directly under the mouse has a Canvas as its
        /// visual parent. A non-FrameworkElement under the mouse counts as off the canvas.
        /// </summary>
        private void ClearOverlayOffCanvas(object sender, MouseEventArgs e)
        {
            DependencyObject parent = Mouse.DirectlyOver is FrameworkElement over ? VisualTreeHelper.GetParent(over) : null;

            if (parent == null || (parent as Canvas == null))
                timelinePanel.BrushCanvas.Children.Clear();
        }

        /// <summary>
        /// Runs only while the left button is held. In blur or erase mode, it applies the edit at
        /// the mapped point. In mask mode, it appends the mapped point to currentRegion's polygon
        /// and redraws a copy of the current frame.
        /// </summary>
        private void ApplyBrushStroke(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point origin = timelinePanel.MaskImage.TranslatePoint(new Point(0, 0), rootGrid);
                var mousePosition = e.GetPosition(this) - origin;
                double width = timelinePanel.BrushCanvas.ActualWidth;
                double scaleX = 320.0 / width;
                double height = timelinePanel.BrushCanvas.ActualHeight;
                double scaleY = 240.0 / height;
                if (blurSettingsPage.BlurCheckBox.IsChecked == true ||
                    blurSettingsPage.EraseCheckBox.IsChecked == true)
                {
                    ApplyEditAtPoint(new Drawing.Point(scaleX * mousePosition.X, scaleY * mousePosition.Y));
                    if (blurSettingsPage.AutoAdvanceCheckBox.IsChecked == true)
                    {
                        // With auto-advance on, IsPtzActive flips on every move event, so it
                        // alternates during a drag; with auto-advance off, it is forced to false.
                        // ShowBrushPreview schedules its delayed step only while it is true.
                        IsPtzActive = !IsPtzActive;
                    }
                    else
                    {
                        IsPtzActive = false;
                    }
                }
                else if (blurSettingsPage.MaskCheckBox.IsChecked == true)
                {
                    if (mousePosition.X > -1 && mousePosition.Y > -1)
                    {
                        currentRegion.GetPoints().Add(new Drawing.Point(scaleX * mousePosition.X, scaleY * mousePosition.Y));
                        int index = (int)timelinePanel.FrameSlider.Value;

                        // Clone gives DrawResults its own copy of the Mat, so currentFrame itself
                        // is not drawn on.
                        DrawResults(currentFrame.Clone(), index);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs HandleMouseSelection on the UI thread and blocks the caller until
        /// it finishes, so this can be called from worker threads.
        /// </summary>
        private void RefreshOnUiThread()
        {
            Dispatcher.Invoke(new Action(HandleMouseSelection));
        }

        /// <summary>
        /// Blur takes precedence when both blur and erase are checked. The matching adjustment flag
        /// in exportInfo is set before the stroke is added.
        /// </summary>
        void ApplyEditAtPoint(Drawing.Point point)
        {
            if (blurSettingsPage.BlurCheckBox.IsChecked == true)
            {
                exportInfo.FeaturesSelection.Adjustment.IsBlurred = true;
                AddBlurStroke(point);
            }
            else if (blurSettingsPage.EraseCheckBox.IsChecked == true)
            {
                exportInfo.FeaturesSelection.Adjustment.IsErased = true;
                AddEraseStroke(point);
            }
        }

        /// <summary>
        /// Stores a MaskRegion (flag true, brush size truncated to an int, point) in the analyzer's
        /// stroke dictionary, keyed by slider frame. The list is created on the first stroke for
        /// that frame. The redraw runs even when the analyzer is null.
        /// </summary>
        private void AddBlurStroke(Drawing.Point point)
        {
            int index = (int)timelinePanel.FrameSlider.Value;

            if (analyzer != null)
            {
                MaskRegion stroke = new MaskRegion(true, (int)blurSettingsPage.BrushSizeSlider.Value, point);

                if (!analyzer.GetBrushStrokes().ContainsKey(index))
                {
                    analyzer.GetBrushStrokes()[index] = new List<MaskRegion>();
                }

                analyzer.GetBrushStrokes()[index].Add(stroke);
            }

            DrawResults(currentFrame.Clone(), index);
        }

        /// <summary>
        /// Counterpart of AddBlurStroke with flag false. This method passes currentFrame itself to
        /// DrawResults, not a clone.
        /// </summary>
        private void AddEraseStroke(Drawing.Point point)
        {
            int index = (int)timelinePanel.FrameSlider.Value;

            if (analyzer != null)
            {
                MaskRegion stroke = new MaskRegion(false, (int)blurSettingsPage.BrushSizeSlider.Value, point);

                if (!analyzer.GetBrushStrokes().ContainsKey(index))
                {
                    analyzer.GetBrushStrokes()[index] = new List<MaskRegion>();
                }

                analyzer.GetBrushStrokes()[index].Add(stroke);
            }

            DrawResults(currentFrame, index);
        }

        #endregion

        #region History

        /// <summary>
        /// Sets the slider range from 0 to the frame count, with about 30 ticks across; 900 frames
        /// gives a tick every 30. The end label shows the total duration computed from the frame
        /// count and rate.
        /// </summary>
        private void InitializeTimeline()
        {
            timelinePanel.FrameSlider.Minimum = 0;

            timelinePanel.FrameSlider.Maximum = fileChecker.GetFrameCount();

            timelinePanel.FrameSlider.TickFrequency =
                Math.Ceiling((timelinePanel.FrameSlider.Maximum / 30));

            timelinePanel.EndLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(fileChecker.GetFrameCount(), fileChecker.GetFrameRate()));

            // WPF raises no change for a value that is already set, so when the slider is at 0 it
            // is moved to 1 and back to force the change notifications.
            if ((int)timelinePanel.FrameSlider.Value != 0)
                timelinePanel.FrameSlider.Value = 0;
            else
            {
                timelinePanel.FrameSlider.Value = 1;
                timelinePanel.FrameSlider.Value = 0;
            }

            int index = (int)timelinePanel.FrameSlider.Value;

            DrawResults(fileChecker.GetFrame(ComputeFrameOffset(index)), index);
        }

        #endregion

        #region Save

        /// <summary>
        /// With an analyzer present during export, ReportImportTime runs synchronously on the UI
        /// thread. Without an analyzer, any open progress dialog is closed and replaced by a new
        /// one, whose title and handler are set before ShowDialog.
        /// </summary>
        private void ShowExportProgress()
        {
            if (fileChecker != null && IsExporting && analyzer != null)
                Dispatcher.Invoke(new Action(ReportImportTime));
            else if (fileChecker != null && IsExporting)
            {
                if (progressDialog != null)
                    progressDialog.Close();
                progressDialog = new ProgressDialog();
                progressDialog.AddDismissed(HandleDispatchUpdate);
                progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoExporting);
                progressDialog.ShowFinished();
                progressDialog.ShowDialog();
            }
        }

        /// <summary>
        /// When not exporting, a running snapshot thread is cancelled and waited for. When
        /// exporting, a progress dialog is prepared, titled for previewing if ExportFolder is empty
        /// and for exporting otherwise. In both cases the analyzer is then reset, configured from
        /// the settings controls, and started on a new thread.
        /// </summary>
        void StartExport(int exportMode, bool exportFlag)
        {
            // Any earlier dialog is closed and dropped first, so only the dialog created below can
            // be shown at the end.
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }

            if (!IsExporting)
            {
                if (snapshotThread != null && snapshotThread.IsAlive)
                {
                    // The cancel flag is set before Join so that Run can finish. Join has no
                    // timeout, and any exception it raises is swallowed.
                    analyzer.SetCancelled(true);
                    try
                    {
                        snapshotThread.Join();
                    }
                    catch (ThreadAbortException)
                    {
                        /*NOP*/
                    }
                    catch
                    {
                        /*NOP*/
                    }
                }
            }
            else
            {
                progressDialog = new ProgressDialog();
                progressDialog.AddDismissed(HandleDispatchUpdate);

                if (string.IsNullOrEmpty(ExportFolder))
                {
                    progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoPreviewing);
                }
                else
                {
                    progressDialog.SetTitle(GalbeLor.Resources.Languages.Language.InfoExporting);
                }
                progressDialog.ShowFinished();
            }

            // A value of -1 means unset. The circle tool gives behavior 1 with mode -1, any other
            // tool gives mode 0 with behavior -1, and eyeMode becomes 2 only when FullToggle is
            // checked.
            int behavior = -1;
            int mode = -1;  // Default blur region
            int eyeMode = -1;

            if (detectionState.CircleCheckBox.IsChecked == true)
            {
                behavior = 1;
            }
            else
            {
                mode = 0;
            }
            if (blurSettingsPage.FullToggle.IsChecked == true)
                eyeMode = 2; // Eyes only

            analyzer.Reset();
            analyzer.Configure(ExportFileName, ExportFolder, fileChecker.StartFrame, fileChecker.GetFrameCount(), fileChecker.GetFrameRate(),
                blurSettingsPage.HalfToggle.IsChecked, blurSettingsPage.QuarterToggle.IsChecked, detectionState.GetTracks(),
                (int)blurSettingsPage.XSlider.Value, exportMode, exportFlag, mode, behavior, eyeMode, blurSettingsPage.YSlider.Value, exportController.UseFullScreen);

            // A new thread is created for each export. The snapshotThread reference is what
            // StopWorkerThreads and this method use to cancel it.
            snapshotThread = new Thread(analyzer.Run);
            snapshotThread.Start();

            // A dialog exists only on the exporting branch, so a non-export call returns right
            // after starting the thread.
            if (progressDialog != null)
                progressDialog.ShowDialog();
        }

        /// <summary>
        /// Jumps the slider to the key of the last keyframe entry for the selected track, clamping
        /// negative keys to 0, then updates the start label and draws that frame. It does nothing
        /// when the track has no keyframes.
        /// </summary>
        private void SelectLastKeyFrame(object sender, EventArgs e)
        {
            var regions = analyzer.GetKeyframes(detectionState.GetSelectedTrackId());

            if (regions.Count > 0)
            {
                int lastFrame = regions.Last().Key;
                if (lastFrame < 0)
                    lastFrame = 0;
                timelinePanel.FrameSlider.Value = lastFrame;
                timelinePanel.StartLabel.Content = Helpers.FormatTime(Helpers.FramesToTime(lastFrame, fileChecker.GetFrameRate()));

                DrawResults(fileChecker.GetFrame(ComputeFrameOffset(lastFrame)), lastFrame);
            }
        }

        /// <summary>
        /// Adds one to the deleted-track count for every event raised.
        /// </summary>
        private void CountDeletedTrack(object sender, EventArgs e)
        {
            exportInfo.FeaturesSelection.TotalDeletedTracks++;
        }

        #endregion

        #region Tracks

        /// <summary>
        /// Re-enables the slider. Unless the JSON equals either of two string-table values, the
        /// analyzer's region flag is removed. A frameIndex of 0 or more moves the slider, -1
        /// redraws the current frame without moving, and -2 or less skips the redraw. The selection
        /// is reset in every case.
        /// </summary>
        private void LoadFrameAt(string regionsJson, int frameIndex)
        {
            timelinePanel.FrameSlider.IsEnabled = true;

            if (regionsJson != StringTable.GetString12() && regionsJson != StringTable.GetString439())
            {
                analyzer.RemoveRegionFlag(regionsJson);
            }

            if (frameIndex > -1)
            {
                timelinePanel.FrameSlider.Value = frameIndex;

                // Adjust blur mask size based on the one for the last frame
                if (detectionState.CircleCheckBox.IsChecked == true && detectionState.Regions.Count > 0)
                    frameRate = detectionState.Regions[detectionState.Regions.Keys.Last()].GetCircle().Diameter;
            }

            // Update blur mask for current frame
            if (frameIndex > -2)
            {
                int index = (int)timelinePanel.FrameSlider.Value;

                DrawResults(fileChecker.GetFrame(ComputeFrameOffset(index)), index);
            }

            // Reset blur mask
            selectionRect = new Rect(-1, -1, 0, 0);
        }

        /// <summary>
        /// Re-enables the slider and, unless the JSON equals either of the two string-table values,
        /// has the analyzer split that track at the current slider frame. The current frame is
        /// redrawn in either case.
        /// </summary>
        private void SaveRedactionFile(string regionsJson)
        {
            timelinePanel.FrameSlider.IsEnabled = true;

            int index = (int)timelinePanel.FrameSlider.Value;

            if (regionsJson != StringTable.GetString12() && regionsJson != StringTable.GetString439())
            {
                analyzer.SplitTrackAt(regionsJson, index);
            }

            DrawResults(fileChecker.GetFrame(ComputeFrameOffset(index)), index);
        }

        /// <summary>
        /// Passes the flag straight through to the analyzer for this JSON.
        /// </summary>
        private void WriteRedactionFile(string regionsJson, bool flag)
        {
            analyzer.SetRegionFlag(regionsJson, flag);
        }

        /// <summary>
        /// Like ApplyRedactions, but builds a new track from all drawn regions instead of splitting
        /// them into existing JSON. It does nothing when no regions are drawn.
        /// </summary>
        private void SaveAllRedactions(object sender, EventArgs e)
        {
            if (detectionState.Regions.Count > 0)
            {
                var json = analyzer.CreateTrack(detectionState.Regions, currentFrame.Width, currentFrame.Height);

                // Update coordinates in cache (using raw data, not linked to track list)
                analyzer.SetRegionFlag(json, false);

                detectionState.ClearTrackList();
                detectionState.LoadTracks(json);
                detectionState.RefreshTrackList();

                // Select last track
                detectionState.SelectTrack(detectionState.GetTracks().Count - 1);
            }
        }

        #endregion

        #region Notification

        /// <summary>
        /// Packs the arguments into an ExportCompletion, mapping text to outputPath, level to
        /// frameCount, left to framesPerSecond, top to fetchDuration and title to errors.
        /// CompleteFetch then runs synchronously on the UI thread.
        /// </summary>
        void ShowNotification(string text, int level, double left, double top, string title)
        {
            ExportCompletion completion = new ExportCompletion();
            completion.owner = this;
            completion.fetchDuration = top;
            completion.errors = title;
            completion.frameCount = level;
            completion.framesPerSecond = left;
            completion.outputPath = text;
            Dispatcher.Invoke(new Action(completion.CompleteFetch));
        }

        #endregion

        #region Shutdown

        /// <summary>
        /// Called when the item is closed. Use to cleanup ressources.
        /// </summary>
        public override void Close()
        {
            // Teardown runs in a fixed order inside a single try: panel command and detach,
            // events, view state (which also stops the worker threads), timers, dialogs, viewer,
            // playback, WAV export, playback controller, temporary file, old exports, analyzer,
            // system info thread, and finally the panel shutdown. The outer catch swallows any
            // exception, so a failure partway skips every later step.
            try
            {
                exportPanel.PostCommand(StringTable.GetString440(), false);

                exportPanel.Detach();

                UnsubscribeEvents();
                ResetViewState();

                idleTimer.Stop();

                if (bitmapSource != null)
                    bitmapSource.Close();

                if (progressDialog != null)
                    progressDialog.Close();

                // The viewer is disconnected and disposed only when it has a camera FQID. The
                // inner catch stops a failure here from aborting the rest of the teardown.
                if (imageViewer != null && imageViewer.CameraFQID != null)
                    try
                    {
                        imageViewer.Disconnect();
                        imageViewer.Close();
                        imageViewer.Dispose();
                        imageViewer = null;
                    }
                    catch (Exception)
                    {
                    }

                if (playbackControl != null)
                    try
                    {
                        playbackControl.Close();
                        playbackControl = null;
                    }
                    catch (Exception)
                    {
                    }

                if (wavExporter != null)
                {
                    wavExporter.Cancel(); //Cancel async export
                    wavExporter.EndExport();
                    wavExporter.Close();
                }

                try
                {
                    VideoOS.Platform.ClientControl.Instance.ReleasePlaybackController(ViewItemFqid);
                    ViewItemFqid = null;
                }
                catch
                {
                }

                // The file path is a plain concatenation of applicationFolder, a string-table
                // value and outputFileName.
                if (File.Exists(applicationFolder + StringTable.GetString331() + outputFileName))
                    File.Delete(applicationFolder + StringTable.GetString331() + outputFileName);

                // Counts the running processes named after the entry assembly's file. Old exports
                // are cleaned only when this is the sole instance, so other running instances keep
                // their files.
                int processCount = Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count();

                if (processCount == 1)
                    CleanupOldExports();

                if (analyzer != null)
                {
                    analyzer.SetCancelled(true);
                    analyzer.Release();
                }

                if (systemInfoThread != null && systemInfoThread.IsAlive)
                {
                    try
                    {
                        // Interrupt does not wait for the thread. It raises
                        // ThreadInterruptedException in that thread when the thread blocks, or
                        // immediately if it is already blocked.
                        systemInfoThread.Interrupt();
                    }
                    catch (ThreadAbortException)
                    {
                        /*NOP*/
                    }
                    catch
                    {
                        /*NOP*/
                    }
                }
                // The analyzer is released again here; a second release does nothing.
                analyzer?.Release();

                if (exportPanel != null) exportPanel.Shutdown();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Save dialog for the VMS Player

        /// <summary>
        /// Every resize of the view calls StartPlaybackTimer.
        /// </summary>
        private void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            StartPlaybackTimer();
        }

        /// <summary>
        /// Sizes the image viewer to MainFrame. Only in the Playing or Paused modes, it starts a
        /// new PlaybackTicker whose DispatcherTimer ticks on the UI thread every 100 ms.
        /// </summary>
        private void StartPlaybackTimer()
        {
            PlaybackTicker ticker = new PlaybackTicker();
            ticker.owner = this;

            if (imageViewer != null)
            {
                imageViewer.Width = MainFrame.ActualWidth;
                imageViewer.Height = MainFrame.ActualHeight;
            }

            if (currentMode == Helpers.Endpoints.Playing || currentMode == Helpers.Endpoints.Paused)
            {
                ticker.previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                ticker.previewTimer.Tick += ticker.OnPreviewTimerTick;
                ticker.previewTimer.Start();
            }
        }

        /// <summary>
        /// For each worker thread still alive, sets the analyzer's cancel flag, interrupts the
        /// thread, and waits for it with no timeout, swallowing any exception. The export thread is
        /// handled before the snapshot thread.
        /// </summary>
        void StopWorkerThreads()
        {
            if (exportThread != null && exportThread.IsAlive)
            {
                try
                {
                    analyzer.SetCancelled(true);
                    exportThread.Interrupt();
                    exportThread.Join();
                }
                catch (ThreadAbortException)
                {
                    /*NOP*/
                }
                catch (Exception)
                {
                    /*NOP*/
                }
            }

            if (snapshotThread != null && snapshotThread.IsAlive)
            {
                analyzer.SetCancelled(true);
                try
                {
                    snapshotThread.Interrupt();
                    snapshotThread.Join();
                }
                catch (ThreadAbortException)
                {
                    /*NOP*/
                }
                catch
                {
                    /*NOP*/
                }
            }

            // The analyzer is stopped and cleared once both threads have ended.
            if (analyzer != null)
            {
                analyzer.Stop();
                analyzer.Reset();
                analyzer.Clear();
            }
        }

        /// <summary>
        /// Returns the view to its idle state. It clears playback positions, frames and times,
        /// hides the editing UI, resets detection and export info, releases the file checker, stops
        /// the worker threads, and clears the polygon and all three timeline canvases. It also
        /// sends the detection on/off message with the value true.
        /// </summary>
        void ResetViewState()
        {
            NextButton.IsEnabled = true;
            isExportActive = false;

            fileChecker.SetPosition(-1);
            fileChecker.StartTime = DateTime.MinValue;
            fileChecker.EndTime = DateTime.MinValue;

            overlayBorder.Visibility = Visibility.Collapsed;
            Grid.SetColumn(SelectionMarker, 0);
            IsPlayingBack = false;
            fileChecker.EndFrame = 0;
            fileChecker.StartFrame = 0;
            fileChecker.Position = -1;

            durationSeconds = -1;
            IsPtzActive = false;
            IsRecording = true;
            lastCameraIndex = -1;
            lastViewIndex = -1;
            SetPlaybackControls(false);
            PublishStateMessage(true);

            StartButton.Visibility = Visibility.Collapsed;
            NextButton.Visibility = Visibility.Collapsed;
            MainColumn.Width = new GridLength(0);

            // Builds a black 3-channel 8-bit image of 240 rows by 320 columns, matching the
            // reference space, and shows it as a placeholder.
            currentFrame = (OpenCvSharp.Mat)Mat.Zeros(240, 320, MatType.CV_8UC3);
            timelinePanel.MaskImage.Source = Helpers.ToBitmapSource(currentFrame.ToBitmap());
            timelinePanel.VideoImage.Visibility = Visibility.Hidden;
            timelinePanel.MaskImage.Visibility = Visibility.Hidden;
            ControlPanel.Visibility = Visibility.Collapsed;

            if (detectionState != null)
                detectionState.Reset();

            // All blur mask elements
            exportInfo.Reset();

            elapsedTimer.Stop();
            elapsedTimer.Reset();

            isIdleTracking = false;
            currentMode = Helpers.Endpoints.Idle;
            highlightPolygon = null;
            selectionRect = new Rect(-1, -1, 0, 0);
            try
            {
                // Release runs inside a try with an empty catch, so a failure here still lets the
                // worker threads be stopped below.
                fileChecker.SetStopped(true);
                if (fileChecker != null)
                    fileChecker.Release();
            }
            catch
            {
            }
            // Blocks until the export and snapshot threads have ended.
            StopWorkerThreads();
            currentRegion.GetPoints().Clear();
            currentRegion.SetNeedsReset(true);

            timelinePanel.OverlayCanvas.Children.Clear();
            timelinePanel.SelectionCanvas.Children.Clear();
            timelinePanel.TrackCanvas.Children.Clear();
        }

        /// <summary>
        /// Sets the content of every Label named labelName that sits directly in the Grid of a
        /// Border whose name equals a string-table value. Labels nested any deeper are not
        /// searched.
        /// </summary>
        void SetLabelText(string text, string labelName)
        {
            foreach (object child in notificationsPanel.Children)
            {
                Border border = child as Border;
                if (border != null)
                    if (border.Name == StringTable.GetString441())
                    {
                        Grid grid = border.Child as Grid;
                        if (grid != null)
                            foreach (object item in grid.Children)
                            {
                                Label label = item as Label;
                                if (label != null)
                                    if (label.Name == labelName)
                                        label.Content = text;
                            }
                    }
            }
        }

        /// <summary>
        /// Clones the template by serializing it with XamlWriter and reading it back. XamlWriter
        /// does not save event handlers, so the remove button's Click is wired again on the copy.
        /// Every Label in the Grid gets the name and the text. The copy is returned visible but is
        /// not added to any panel here; a null template returns null.
        /// </summary>
        UIElement BuildLabelledOverlay(UIElement template, string labelName, string text)
        {
            if (template == null)
                return null;

            using (StringReader stringReader = new StringReader(XamlWriter.Save(template)))
            using (XmlReader xmlReader = XmlReader.Create(stringReader))
            {
                UIElement copy = (UIElement)XamlReader.Load(xmlReader);

                Border border = copy as Border;
                if (border != null)
                {
                    Grid grid = border.Child as Grid;
                    if (grid != null)
                        foreach (object child in grid.Children)
                        {
                            Label label = child as Label;
                            if (label != null)
                            {
                                label.Name = labelName;
                                label.Content = text;
                            }
                            else
                            {
                                DockPanel dockPanel = child as DockPanel;
                                if (dockPanel != null)
                                    foreach (object item in dockPanel.Children)
                                    {
                                        Button button = item as Button;
                                        if (button != null && button.Content.ToString() == StringTable.GetString442())
                                            button.Click += RemoveOverlayBorder;
                                    }
                            }
                        }
                }
                copy.Visibility = Visibility.Visible;
                return copy;
            }
        }

        /// <summary>
        /// Refreshes the settings page, hides the pause button, marks settings as open, and shows
        /// the page in MainFrame.
        /// </summary>
        private void OpenSettingsPage(object sender, RoutedEventArgs e)
        {
            exportPanel.SettingsPage.Refresh();
            pauseButton.Visibility = Visibility.Collapsed;
            exportPanel.IsSettingsOpen = true;
            MainFrame.Navigate(exportPanel.SettingsPage);
        }

        /// <summary>
        /// Sends the detection on/off message with the boolean as its data through the platform's
        /// EnvironmentManager.
        /// </summary>
        void PublishStateMessage(bool state)
        {
            Message message = new Message(GalbeLor.GalbeLorDefinition.DetectOnOffMessageId);
            message.Data = state;
            EnvironmentManager.Instance.SendMessage(message);
        }

        /// <summary>
        /// Wired to AudioImportCheckBox.Checked: disables step-forward and posts a panel command.
        /// EnableAdvance below undoes it on Unchecked.
        /// </summary>
        private void DisableAdvance(object sender, RoutedEventArgs e)
        {
            stepForwardButton.IsEnabled = false;
            exportPanel.PostCommand(StringTable.GetString443(), false);
        }

        private void EnableAdvance(object sender, RoutedEventArgs e)
        {
            stepForwardButton.IsEnabled = true;
            exportPanel.PostCommand(StringTable.GetString444(), false);
        }

        /// <summary>
        /// Cancels back and forward journal navigation in ContentFrame; new navigations still go
        /// through.
        /// </summary>
        private void BlockNavigation(object sender, NavigatingCancelEventArgs e)
        {
            if (e.NavigationMode == NavigationMode.Forward || e.NavigationMode == NavigationMode.Back)
                e.Cancel = true;
        }

        #endregion

        #region cleanup

        /// <summary>
        /// Function to remove sub window from window
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event arguments</param>
        private void RemoveOverlayBorder(object sender, RoutedEventArgs e)
        {
            // Walks up from Button to DockPanel, Grid and Border, the nesting that
            // BuildLabelledOverlay wires, and removes that Border from notificationsPanel. Any
            // other nesting does nothing.
            var button = sender as Button;

            if (button != null)
            {
                var dockPanel = button.Parent as DockPanel;

                if (dockPanel != null)
                {
                    var grid = dockPanel.Parent as Grid;

                    if (grid != null)
                    {
                        var border = grid.Parent as Border;

                        if (border != null)
                            notificationsPanel.Children.Remove(border);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the time text to a string-table value, then opens the settings page.
        /// </summary>
        private void ResetPreviewText()
        {
            timeText.Text = StringTable.GetString12();
            OpenSettingsPage(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Closes the dialog but keeps the reference, so a later null check still sees it.
        /// </summary>
        private void CloseDialogs()
        {
            if (progressDialog != null)
                progressDialog.Close();
        }

        #endregion

        #region Export video

        /// <summary>
        /// Polls the exporter. At 100 percent it stops the poll timer, ends the export, drops the
        /// exporter and re-enables Next. On a positive error it re-enables Next, clears the
        /// export-active flag, and ends the export if the exporter is still held.
        /// </summary>
        private void CheckExportStatus()
        {
            int progress = wavExporter.Progress;

            int lastError = wavExporter.LastError;

            if (progress >= 0)
            {
                if (progress == 100)
                {
                    exportProgressTimer.Stop();
                    wavExporter.EndExport();
                    wavExporter = null;

                    NextButton.IsEnabled = true;
                }
            }

            if (lastError > 0)
            {
                NextButton.IsEnabled = true;
                isExportActive = false;

                if (wavExporter != null)
                {
                    wavExporter.EndExport();
                    wavExporter = null;
                }
            }
        }

        #endregion

        #region Translation

        /// <summary>
        /// Passes the two-letter ISO code of the current UI culture to SetCulture, for example "en"
        /// for en-US. Any exception is swallowed and the language stays unchanged.
        /// </summary>
        void ApplyUiLanguage()
        {
            try
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
                SetCulture(culture.TwoLetterISOLanguageName);
            }
            catch
            { }
        }

        #endregion

        #endregion

        #region Layout

        /// <summary>
        /// Hosts ActionPanel over the right column; ResetViewState collapses it.
        /// </summary>
        internal Border overlayBorder;

        /// <summary>
        /// Builds the whole UI in code. The grid has two columns: the left one, capped at 300 wide,
        /// holds ContentFrame, and the right one holds MainFrame with overlays stacked above it in
        /// insertion order. noticeTemplate is the collapsed notice that BuildLabelledOverlay
        /// copies. Several handlers do not match their button's name (BackButton runs
        /// HandleStartClick, NextButton runs HandleResetClick), so follow the assignments rather
        /// than the names.
        /// </summary>
        public void InitializeComponent()
        {
            ClickEvent += OnClickFired;
            DoubleClickEvent += OnDoubleClickFired;
            SizeChanged += OnViewSizeChanged;
            Focusable = true;
            PreviewKeyDown += OnKeyDown;
            MouseMove += OnMouseActivity;
            MouseLeave += OnMouseMovedWhileIdle;

            rootGrid = new Grid();
            MainColumn = new ColumnDefinition { MaxWidth = 300 };
            rootGrid.ColumnDefinitions.Add(MainColumn);
            rootGrid.ColumnDefinitions.Add(new ColumnDefinition());

            ContentFrame = new Frame();
            ContentFrame.Navigating += BlockNavigation;
            Grid.SetColumn(ContentFrame, 0);
            rootGrid.Children.Add(ContentFrame);

            MainFrame = new Frame();
            Grid.SetColumn(MainFrame, 1);
            rootGrid.Children.Add(MainFrame);

            SelectionMarker = new Rectangle();
            Grid.SetColumn(SelectionMarker, 0);
            rootGrid.Children.Add(SelectionMarker);

            exportButton = new Button { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(exportButton, 1);
            rootGrid.Children.Add(exportButton);

            titleLabel = new Label();
            var noticeGrid = new Grid();
            noticeGrid.Children.Add(titleLabel);
            noticeTemplate = new Border { Child = noticeGrid, Visibility = Visibility.Collapsed };
            notificationsPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            notificationsPanel.Children.Add(noticeTemplate);
            Grid.SetColumn(notificationsPanel, 1);
            rootGrid.Children.Add(notificationsPanel);

            progressLabel = new Label();
            progressBar = new ProgressBar();
            exportPanelHost = new StackPanel();
            exportPanelHost.Children.Add(progressLabel);
            exportPanelHost.Children.Add(progressBar);

            timeText = new TextBlock();
            timeHost = new StackPanel();
            timeHost.Children.Add(timeText);

            AudioImportCheckBox = new CheckBox();
            AudioImportCheckBox.Checked += DisableAdvance;
            AudioImportCheckBox.Unchecked += EnableAdvance;

            playButton = new Button();
            playButton.Click += OnChooseCameraClicked;

            pauseButton = new Button();
            pauseButton.Click += HandleImportFileClick;

            stepForwardButton = new Button();
            stepForwardButton.Click += HandleHelpClick;

            var importButton = new Button();
            importButton.Click += HandleImportFileClick;

            StartButton = new Button();
            StartButton.Click += HandleBackClick;

            BackButton = new Button();
            BackButton.Click += HandleStartClick;

            NextButton = new Button();
            NextButton.Click += HandleResetClick;

            ReturnPanel = new StackPanel { Orientation = Orientation.Horizontal };
            ReturnPanel.Children.Add(AudioImportCheckBox);
            ReturnPanel.Children.Add(playButton);
            ReturnPanel.Children.Add(pauseButton);
            ReturnPanel.Children.Add(stepForwardButton);
            ReturnPanel.Children.Add(importButton);

            var navigationPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            navigationPanel.Children.Add(StartButton);
            navigationPanel.Children.Add(BackButton);
            navigationPanel.Children.Add(NextButton);
            Grid.SetColumn(navigationPanel, 1);
            rootGrid.Children.Add(navigationPanel);

            var homePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            homePanel.Children.Add(exportPanelHost);
            homePanel.Children.Add(timeHost);
            homePanel.Children.Add(ReturnPanel);
            homePage.Content = homePanel;

            ActionPanel = new StackPanel();

            overlayBorder = new Border { Child = ActionPanel };
            Grid.SetColumn(overlayBorder, 1);
            rootGrid.Children.Add(overlayBorder);

            PauseButton = new Button();
            PauseButton.Click += HandlePlayClick;

            ResumeButton = new Button();
            ResumeButton.Click += HandleStopClick;

            SkipBackButton = new Button();
            SkipBackButton.Click += HandleSkipBackClick;

            SkipForwardButton = new Button();
            SkipForwardButton.Click += HandleCompleteClick;

            speedSlider = new Slider { Minimum = 1, Maximum = 100, Value = 100 };

            ControlPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
            ControlPanel.Children.Add(PauseButton);
            ControlPanel.Children.Add(ResumeButton);
            ControlPanel.Children.Add(SkipBackButton);
            ControlPanel.Children.Add(SkipForwardButton);
            ControlPanel.Children.Add(speedSlider);
            Grid.SetColumn(ControlPanel, 1);
            rootGrid.Children.Add(ControlPanel);

            Content = rootGrid;
        }

        #endregion
    }
}
