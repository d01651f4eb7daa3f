/*
 * Records the chosen display, or a dragged part of it, into a video file, and shows a live preview
 * while idle. A DispatcherTimer calls CaptureFrame every tick; while recording, each capture is
 * cropped, scaled down if wide, and written through an OpenCV VideoWriter, and frames and elapsed
 * seconds are counted. On stop or exit, ProcessRecording releases the writer and hands the frame
 * count, the measured frame rate and both file paths to a RecordingWorker on its own thread. It
 * also shows a modal progress dialog. When the worker finishes, the result path goes to the
 * registered handlers and the window closes. The isStopped flag, shared by the timer, the buttons
 * and the mouse handlers, decides whether a capture is only previewed or also recorded.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Screen = System.Windows.Forms.Screen;
using Window = System.Windows.Window;
using Image = System.Windows.Controls.Image;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rect = OpenCvSharp.Rect;
using System.Windows.Forms;
using System.IO;

namespace App.Detection
{
    public partial class RecorderWindow : Window
    {
        public delegate void StringCallback(string filePath);

        /// <summary>
        /// Starts as an empty delegate, so invoking it with no subscribers does nothing.
        /// </summary>
        private StringCallback messageHandler = delegate { };

        private bool isStopped;

        /// <summary>
        /// frameHeight and frameWidth stay at -1 until the writer is opened, then take the size of
        /// the first recorded frame.
        /// </summary>
        private int frameHeight;

        private int frameWidth;

        private int videoFrameRate = 15;    //Default of saved video frame rate

        private double resultFrameRate = 15.0;    //Default of resulted frame rate

        /// <summary>
        /// Counts frames actually written since Start; ProcessRecording divides it by elapsed
        /// seconds.
        /// </summary>
        private int frameCount;

        private TimeSpan elapsed;

        /// <summary>
        /// Wall-clock second of the last tick; elapsed only grows when this changes.
        /// </summary>
        private int lastSecond;

        private DispatcherTimer captureTimer = new DispatcherTimer();

        /// <summary>
        /// resultPath and recordingPath share a folder and a timestamp but differ in their ending;
        /// the writer fills recordingPath and the worker is handed both.
        /// </summary>
        private string resultPath;

        private string recordingPath;

        private VideoWriter videoWriter;

        private ProgressDialog progressDialog;

        /// <summary>
        /// Selection in preview-image coordinates; (-1, -1, 0, 0) means no selection, so the whole
        /// screen is recorded.
        /// </summary>
        private Rect selection;

        private RecordingWorker recordingWorker;

        private Thread workerThread;

        private Screen[] screens;    // Když aplikace otevřena, auto get informace o screen do Screen[]

        /// <summary>
        /// Index into screens; a thumbnail click changes it.
        /// </summary>
        private int selectedScreenIndex;

        /// <summary>
        /// Adds the handler without a lock: it reads the current delegate, builds the combined one
        /// and swaps it in only if no other thread replaced it meanwhile, retrying otherwise.
        /// </summary>
        public void AddMessageHandler(StringCallback value)
        {
            StringCallback current = this.messageHandler;
            StringCallback previous;
            do
            {
                previous = current;
                StringCallback combined = (StringCallback)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref this.messageHandler, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same compare-and-swap loop as AddMessageHandler, removing instead of combining; the
        /// initial empty delegate stays in the list.
        /// </summary>
        public void RemoveMessageHandler(StringCallback value)
        {
            StringCallback current = this.messageHandler;
            StringCallback previous;
            do
            {
                previous = current;
                StringCallback reduced = (StringCallback)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref this.messageHandler, reduced, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Builds both output paths once, from the executable's folder and the current time. It
        /// then shows a first preview; isStopped is already true, so nothing is recorded.
        /// </summary>
        public RecorderWindow()
        {
            this.InitializeComponent();
            this.frameWidth = -1;
            this.frameHeight = -1;
            this.lastSecond = -1;
            this.isStopped = true;
            this.videoFrameRate = 15;

            this.resultFrameRate = 15.0;
            this.frameCount = 0;
            this.elapsed = new TimeSpan(0, 0, 0);
            this.selection = new Rect(-1, -1, 0, 0);
            this.recordingWorker = new RecordingWorker();
            // Worker events arrive on the worker thread; both handlers marshal to the UI thread.
            this.recordingWorker.AddFinished(new RecordingWorker.FinishedHandler(this.OnWorkerFinished));
            this.recordingWorker.AddProgressChanged(new EventHandler(this.OnWorkerProgress));
            this.workerThread = null;
            this.videoWriter = new VideoWriter();
            this.recordingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.GetString331() + DateTime.Now.ToString(StringTable.GetString375()) + StringTable.GetString469();
            this.resultPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringTable.GetString331() + DateTime.Now.ToString(StringTable.GetString375()) + StringTable.GetString470();

            this.screens = System.Windows.Forms.Screen.AllScreens;

            this.selectedScreenIndex = 0;

            this.CaptureFrame();
            this.LoadScreenThumbnails();
        }

        #region Zařízení jako Window, Preview, Stop

        /// <summary>
        /// With one screen there is nothing to choose, so the thumbnail row is collapsed to zero
        /// height. Otherwise each screen gets a clickable frame whose Tag holds its index. Any
        /// error is swallowed, so the window still opens without thumbnails.
        /// </summary>
        private void LoadScreenThumbnails()
        {
            try
            {
                if (this.screens.Length == 1)
                {
                    this.previewRow.Height = new GridLength(0.0);
                    return;
                }
                List<ImageSource> screenImages = this.CaptureScreenImages();
                for (int i = 0; i < screenImages.Count; i++)
                {
                    Image nextImageControl = new Image
                    {
                        Source = screenImages[i],
                        Width = 150.0,
                        Height = 100.0,
                        Stretch = Stretch.UniformToFill,
                        Margin = new Thickness(5.0)
                    };
                    Frame nextImageFrame = new Frame
                    {
                        Content = nextImageControl,
                        Width = 160.0,
                        Height = 110.0,
                        Margin = new Thickness(5.0),
                        Tag = i
                    };
                    nextImageFrame.MouseLeftButtonDown += this.OnThumbnailClick;
                    this.thumbnailPanel.Children.Add(nextImageFrame);
                    this.thumbnailPanel.HorizontalAlignment = HorizontalAlignment.Center;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only frames tagged with an int index are honoured; the new screen is captured at once so
        /// the preview switches without waiting for a tick.
        /// </summary>
        private void OnThumbnailClick(object obj, MouseButtonEventArgs eventArgs)
        {
            Frame selectedFrame = obj as Frame;
            if (selectedFrame != null)
            {
                if (selectedFrame.Tag is int selectedIndex)
                {
                    this.selectedScreenIndex = selectedIndex;
                    this.CaptureFrame();
                }
            }
        }

        /// <summary>
        /// Grabs one full-size screenshot per screen, in screens order, so list index i matches Tag
        /// i in LoadScreenThumbnails; each bitmap is disposed after conversion.
        /// </summary>
        private List<ImageSource> CaptureScreenImages()
        {
            List<ImageSource> list = new List<ImageSource>();
            for (int i = 0; i < this.screens.Length; i++)
            {
                System.Drawing.Rectangle bounds = ScreenBounds.GetBounds(this.screens[i]);
                int x = bounds.X;
                int y = bounds.Y;
                int width = bounds.Width;
                int height = bounds.Height;
                using (System.Drawing.Bitmap target = new System.Drawing.Bitmap(width, height))
                using (Graphics g = Graphics.FromImage(target))
                {
                    g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height));
                    list.Add(Helpers.ToBitmapSource(target));
                }
            }
            return list;
        }

        /// <summary>
        /// Called only after capture has stopped. It asks any previous worker to stop, releases the
        /// writer so the file is complete, configures and starts a fresh worker thread, then blocks
        /// in the modal progress dialog. Progress and completion reach this window through the
        /// worker events.
        /// </summary>
        private void ProcessRecording()
        {
            int seconds = (int)this.elapsed.TotalSeconds;
            if (seconds == 0)
            {
                seconds = 1;
            }
            // Real capture rate is frames over whole elapsed seconds, with zero treated as one to
            // avoid division by zero. For example, 47 frames in 3 seconds gives 15.67.
            this.resultFrameRate = (double)this.frameCount / seconds;
            if (this.workerThread != null && this.workerThread.IsAlive)
            {
                this.recordingWorker.StopRequested = true;
            }
            this.progressDialog = new ProgressDialog();
            this.progressDialog.SetTitle(StringTable.GetString471());
            this.progressDialog.ShowFinished();
            this.progressDialog.AddDismissed(new EventHandler(this.OnProgressDialogDismissed));
            if (this.videoWriter.IsOpened())
            {
                this.videoWriter.Release();
            }
            this.recordingWorker.Configure(this.frameCount, this.resultFrameRate, this.resultPath, this.recordingPath);
            this.workerThread = new Thread(this.recordingWorker.Run);
            this.workerThread.Start();
            this.progressDialog.ShowDialog();
        }

        #endregion Zařízení jako Window, Preview, Stop

        #region Funkce req

        /// <summary>
        /// Stops capture, asks a running worker to stop and unhooks all events. The new delegate
        /// instances match the ones added, because delegate equality compares target and method. It
        /// then closes any open progress dialog and releases the writer.
        /// </summary>
        private void OnWindowClosing(object obj, CancelEventArgs eventArgs)
        {
            if (this.captureTimer != null)
            {
                this.captureTimer.Stop();
            }
            if (this.workerThread != null && this.workerThread.IsAlive)
            {
                this.recordingWorker.StopRequested = true;
            }
            if (this.recordingWorker != null)
            {
                this.recordingWorker.RemoveFinished(new RecordingWorker.FinishedHandler(this.OnWorkerFinished));
                this.recordingWorker.RemoveProgressChanged(new EventHandler(this.OnWorkerProgress));
            }
            if (this.progressDialog != null)
            {
                this.progressDialog.RemoveDismissed(new EventHandler(this.OnProgressDialogDismissed));
                this.progressDialog.Close();
            }
            this.isStopped = true;
            Thread.Sleep(100);
            if (this.videoWriter.IsOpened())
            {
                this.videoWriter.Release();
            }
        }

        /// <summary>
        /// Runs on the worker thread, so the update is marshalled to the UI thread. The event args
        /// are cast to ProgressEventArgs, the type the worker is expected to raise. A dialog
        /// already detached is skipped.
        /// </summary>
        private void OnWorkerProgress(object sender, EventArgs eventArgs)
        {
            this.Dispatcher.Invoke(delegate
            {
                if (this.progressDialog != null)
                {
                    ProgressEventArgs progress = (ProgressEventArgs)eventArgs;
                    this.progressDialog.SetProgress(progress.GetPercent());
                }
            });
        }

        /// <summary>
        /// Marshals the detach to the UI thread; exceptions are swallowed.
        /// </summary>
        private void OnProgressDialogDismissed(object obj, EventArgs eventArgs)
        {
            try
            {
                this.Dispatcher.Invoke(this.DetachProgressDialog);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the UI thread: it marks recording stopped, releases the writer and passes the
        /// worker's result path to every registered handler. Closing the window then runs
        /// OnWindowClosing, which unhooks the events.
        /// </summary>
        private void OnWorkerFinished(string resultPath)
        {
            try
            {
                this.Dispatcher.Invoke(delegate
                {
                    this.isStopped = true;
                    this.recordingWorker.StopRequested = true;
                    if (this.videoWriter.IsOpened())
                    {
                        this.videoWriter.Release();
                    }
                    StringCallback handler = this.messageHandler;
                    if (handler != null)
                    {
                        handler(resultPath);
                    }
                    this.Close();
                });
            }
            catch
            {
            }
        }

        #endregion


        #region Button a Click

        /// <summary>
        /// Resets counters and the writer, so a new recording starts from zero. Removing the tick
        /// handler before adding it keeps exactly one subscription across repeated starts. The 10
        /// ms interval only asks for ticks as often as possible; each tick takes as long as one
        /// capture and encode.
        /// </summary>
        private void OnStartClick(object obj, RoutedEventArgs eventArgs)
        {
            this.frameWidth = -1;
            this.frameHeight = -1;
            this.isStopped = false;
            this.frameCount = 0;
            this.elapsed = new TimeSpan(0, 0, 0);
            if (this.videoWriter != null && this.videoWriter.IsOpened())
            {
                this.videoWriter.Release();
            }
            this.captureTimer.Tick -= this.OnTimerTick;
            this.captureTimer.Tick += this.OnTimerTick;
            this.captureTimer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            this.captureTimer.Start();
            // Seeding with the current second means the first second is counted at the next change
            // of wall-clock second, however soon that comes.
            this.lastSecond = DateTime.Now.Second;
            this.startButton.Visibility = Visibility.Hidden;
            this.stopButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Processing starts only if the writer was opened, so a stop before any frame was written
        /// just resets the buttons and leaves the window open.
        /// </summary>
        private void OnStopClick(object obj, RoutedEventArgs eventArgs)
        {
            this.isStopped = true;
            this.startButton.Visibility = Visibility.Visible;
            this.stopButton.Visibility = Visibility.Hidden;
            Thread.Sleep(100);
            this.captureTimer.Stop();
            if (this.videoWriter != null && this.videoWriter.IsOpened())
            {
                this.videoWriter.Release();
                this.ProcessRecording();
            }
        }

        private void OnRefreshClick(object obj, RoutedEventArgs eventArgs)
        {
            this.RefreshPreview();
        }

        /// <summary>
        /// ActualWidth and ActualHeight are read first because setting Width and Height to zero
        /// changes them. The window gets its old size back after a fresh capture.
        /// </summary>
        private void RefreshPreview()
        {
            double actualWidth = this.ActualWidth;
            double actualHeight = this.ActualHeight;
            this.Width = 0.0;
            this.Height = 0.0;
            this.CaptureFrame();
            this.Width = actualWidth;
            this.Height = actualHeight;
        }

        /// <summary>
        /// While recording, Yes keeps the recording and processes it, and No discards it by
        /// releasing the writer and closing. When idle, the window simply closes.
        /// </summary>
        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            if (!this.isStopped)
            {
                if (System.Windows.Forms.MessageBox.Show(StringTable.GetString472(), StringTable.GetString473(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                {
                    // Recording stops before processing, so no tick reopens the writer on the
                    // file the worker reads.
                    this.isStopped = true;
                    this.captureTimer.Stop();
                    this.ProcessRecording();
                    return;
                }
                if (this.videoWriter.IsOpened())
                {
                    this.videoWriter.Release();
                }
                this.Close();
                return;
            }
            else
            {
                if (this.videoWriter.IsOpened())
                {
                    this.videoWriter.Release();
                }
                this.Close();
            }
        }

        #endregion

        #region Update Screen Flow

        private void OnTimerTick(object obj, EventArgs eventArgs)
        {
            this.CaptureFrame();
        }

        /// <summary>
        /// Captures the selected screen as 32-bit ARGB. When idle it only refreshes the preview.
        /// While recording it crops to the selection, caps the width at 1024, and opens the writer
        /// on the first frame with that frame's size. It then writes the frame as 3-channel BGR and
        /// updates the counters. Any exception shows its message and stops recording.
        /// </summary>
        private void CaptureFrame()
        {
            try
            {
                System.Drawing.Rectangle bounds = ScreenBounds.GetBounds(this.screens[this.selectedScreenIndex]);
                int x = bounds.X;
                int y = bounds.Y;
                int width = bounds.Width;
                int height = bounds.Height;
                using System.Drawing.Bitmap target = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using Graphics g = Graphics.FromImage(target);
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(width, height));
                // The label shows elapsed as hh:mm:ss, updated even when idle.
                this.timerLabel.Content = StringTable.GetString474() + this.elapsed.ToString();
                if (this.isStopped)
                {
                    this.previewImage.Source = Helpers.ToBitmapSource(target);
                    return;
                }
                using Mat captured = BitmapConverter.ToMat(target);
                Mat img = captured;
                if (img.Empty())
                {
                    return;
                }
                // The selection is in preview pixels and the bitmap in screen pixels, so each
                // value is scaled by bitmap size over preview size. For example, X = 100 on an
                // 800-wide preview of a 1920-wide screen gives 100 × 1920 / 800 = 240.
                if (this.selection.Width > 0 && this.selection.Height > 0)
                {
                    double offsetX = 0.0;
                    double offsetY = 0.0;
                    Rect rect = this.selection;
                    if (this.previewImage.ActualWidth > 0.0 && this.previewImage.ActualHeight > 0.0)
                    {
                        rect.X = (int)Math.Round((this.selection.X - offsetX) * target.Width / this.previewImage.ActualWidth);
                        rect.Y = (int)Math.Round((this.selection.Y - offsetY) * target.Height / this.previewImage.ActualHeight);
                        rect.Width = (int)Math.Round((double)this.selection.Width * target.Width / this.previewImage.ActualWidth);
                        rect.Height = (int)Math.Round((double)this.selection.Height * target.Height / this.previewImage.ActualHeight);
                    }
                    // The crop shares pixel data with captured instead of copying it.
                    img = new Mat(img, rect);
                }
                // Keeps the aspect ratio with the width always landing on 1024; a 1920 × 1080
                // frame scales by 0.5333 to 1024 × 576.
                if (img.Width > 1024)
                {
                    int sourceWidth = img.Width;
                    int sourceHeight = img.Height;
                    double scale = 1024.0 / sourceWidth;
                    int scaledWidth = (int)Math.Round(scale * sourceWidth);
                    int scaledHeight = (int)Math.Round(scale * sourceHeight);
                    Cv2.Resize(img, img, new OpenCvSharp.Size(scaledWidth, scaledHeight), 0.0, 0.0, InterpolationFlags.Lanczos4);
                }
                // The writer is opened once per recording at the first frame's size, with the
                // fixed videoFrameRate. A frame of zero width or height leaves it closed until a
                // later tick.
                if (!this.videoWriter.IsOpened())
                {
                    this.frameWidth = img.Width;
                    this.frameHeight = img.Height;
                    if (this.frameWidth != 0 && this.frameHeight != 0)
                    {
                        if (!this.videoWriter.Open(this.recordingPath, VideoWriter.FourCC('X', 'V', 'I', 'D'), this.videoFrameRate, new OpenCvSharp.Size(this.frameWidth, this.frameHeight)))
                        {
                            System.Windows.Forms.MessageBox.Show(StringTable.GetString475(), StringTable.GetString23(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }
                    }
                }
                using Mat bgrFrame = new Mat();
                // The ARGB bitmap becomes a 4-channel BGRA Mat; dropping alpha gives the 3-channel
                // frame the writer is given.
                Cv2.CvtColor(img, bgrFrame, ColorConversionCodes.BGRA2BGR, 0);
                this.videoWriter.Write(bgrFrame);
                // With a selection, img is a Mat of its own over the captured frame.
                img.Dispose();
                Cv2.WaitKey(1);
                this.frameCount++;
                // Elapsed grows by one second each time the wall-clock second changes between
                // ticks, so it counts whole seconds, not exact time.
                if (this.lastSecond != DateTime.Now.Second)
                {
                    this.lastSecond = DateTime.Now.Second;
                    this.elapsed += new TimeSpan(0, 0, 1);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                this.isStopped = true;
                this.startButton.Visibility = Visibility.Visible;
                this.stopButton.Visibility = Visibility.Hidden;
                Thread.Sleep(100);
                this.captureTimer.Stop();
            }
        }

        /// <summary>
        /// Left click anchors a zero-size selection at the pointer's offset from the preview
        /// image's corner, when that offset is not negative. Right click clears the selection and
        /// its drawing, but only while idle.
        /// </summary>
        public void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point point = this.previewImage.TranslatePoint(new Point(0.0, 0.0), this.rootGrid);
                Vector vector = e.GetPosition(this) - point;
                if (vector.X > -1.0 && vector.Y > -1.0)
                {
                    this.selection = new Rect((int)vector.X, (int)vector.Y, 0, 0);
                    return;
                }
            }
            else if (e.RightButton == MouseButtonState.Pressed && this.isStopped)
            {
                this.selection = new Rect(-1, -1, 0, 0);
                this.selectionCanvas.Children.Clear();
                this.RefreshPreview();
            }
        }

        /// <summary>
        /// Only a drag down and to the right from a valid anchor grows the selection; other moves
        /// leave it as is. The canvas is cleared and redrawn with one semi-transparent rectangle,
        /// so only the current selection shows.
        /// </summary>
        public void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point point = this.previewImage.TranslatePoint(new Point(0.0, 0.0), this.rootGrid);
            Vector vector = e.GetPosition(this) - point;
            int width = (int)vector.X - this.selection.Left;
            int height = (int)vector.Y - this.selection.Top;
            if (e.LeftButton == MouseButtonState.Pressed && vector.X > -1.0 && vector.Y > -1.0 && width > 0 && height > 0 && this.selection.Left > -1 && this.selection.Top > -1)
            {
                this.selection = new Rect(this.selection.Left, this.selection.Top, width, height);
                Rectangle element = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromRgb(246, 143, 42)),
                    Stroke = new SolidColorBrush(Colors.White),
                    Opacity = 0.5,
                    Width = this.selection.Width,
                    Height = this.selection.Height
                };
                Canvas.SetLeft(element, this.selection.Left);
                Canvas.SetTop(element, this.selection.Top);
                this.selectionCanvas.Children.Clear();
                this.selectionCanvas.Children.Add(element);
            }
        }

        #endregion

        /// <summary>
        /// Once loaded, the window no longer stays above other windows.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
        }

        /// <summary>
        /// Unhooks and forgets the dialog, so later progress events skip it and closing the window
        /// does not close it again.
        /// </summary>
        private void DetachProgressDialog()
        {
            if (this.progressDialog != null)
            {
                this.progressDialog.RemoveDismissed(new EventHandler(this.OnProgressDialogDismissed));
                this.progressDialog = null;
            }
        }
    }
}
