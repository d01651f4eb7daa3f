/*
 * A progress window that shows a clamped percentage, an indeterminate state or a finished state,
 * and stores a cancel flag. Dismissed handlers are added and removed through lock-free
 * compare-exchange loops. Every handler is raised from OnClosing and again from OnClosed, so a
 * normal close calls each handler twice, and handlers must tolerate the repeat.
 */
using System;
using System.Threading;
using System.Windows;

namespace App.Detection
{
    /// <summary>
    /// ProgressDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// 取消标志。
        /// </summary>
        private bool canceled;

        /// <summary>
        /// Starts with an empty handler, so the list begins non-null and raising it with no
        /// subscribers does nothing.
        /// </summary>
        private EventHandler dismissed = new EventHandler(delegate (object sender, EventArgs e)
        {

        });

        /// <summary>
        /// 添加关闭通知的处理程序。
        /// </summary>
        public void AddDismissed(EventHandler value)
        {
            EventHandler current;
            EventHandler comparand;
            current = this.dismissed;
            do
            {
                comparand = current;
                EventHandler combined = (EventHandler)Delegate.Combine(comparand, value);
                // CompareExchange stores the combined list only if the field still equals
                // comparand. Otherwise it returns the newer list and the loop retries, so an add
                // or remove made concurrently on another thread is not lost.
                current = Interlocked.CompareExchange(ref this.dismissed, combined, comparand);

            } while (current != comparand);
        }

        /// <summary>
        /// 移除关闭通知的处理程序。
        /// </summary>
        public void RemoveDismissed(EventHandler value)
        {
            EventHandler current;
            EventHandler comparand;
            current = this.dismissed;
            do
            {
                comparand = current;
                // Delegate.Remove takes out the last occurrence of value; if value is absent, the
                // same list comes back and the exchange stores it unchanged.
                EventHandler remaining = (EventHandler)Delegate.Remove(comparand, value);
                current = Interlocked.CompareExchange(ref this.dismissed, remaining, comparand);

            } while (current != comparand);
        }

        /// <summary>
        /// 获取或设置取消标志。
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                return this.canceled;
            }
            set
            {
                this.canceled = value;
            }
        }
 
        /// <summary>
        /// 初始化ProgressDialog窗口类的新实例。
        /// </summary>
        public ProgressDialog()
        {
            this.InitializeComponent();
            this.IsCanceled = false;
        }

        /// <summary>
        /// 进度条百分比
        /// </summary>
        /// <param name="percent">百分比</param>
        public void SetProgress(int percent)
        {
            // Clamps the value to 0–100, so -5 shows as 0 and 150 as 100.
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }

            // Leaving indeterminate mode is needed for Value to show as a filled bar.
            this.Progress.IsIndeterminate = false;
            this.Progress.Value = percent;
            // The text is the number followed by StringTable.GetString18(); 42 becomes "42" plus
            // that suffix.
            this.StatusText.Text = percent.ToString() + StringTable.GetString18();
        }
        
        /// <summary>
        /// 通知关闭处理程序，然后引发Closed事件
        /// </summary>
        /// <param name="e">传递事件数据。</param>
        protected override void OnClosed(EventArgs e)
        {
            if (this.dismissed != null)
            {
                this.dismissed(this, EventArgs.Empty);
            }
            base.OnClosed(e);
        }
        
        /// <summary>
        /// 窗口关闭前通知关闭处理程序。
        /// </summary>
        /// <param name="e">传递事件数据。</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (this.dismissed != null)
            {
                // This runs before the close completes, even if a later handler cancels the close,
                // so handlers can fire for a window that stays open.
                this.dismissed(this, EventArgs.Empty);
            }
            base.OnClosing(e);
        }
        
        /// <summary>
        /// 设置加载窗口标题
        /// </summary>
        /// <param name="title">文本</param>
        public void SetTitle(string title)
        {
            this.Title = title;
        }
        
        /// <summary>
        /// 设置加载条为不确定状态
        /// </summary>
        public void ShowIndeterminate()
        {
            this.Progress.IsIndeterminate = true;
            // Uses the same StringTable.GetString12() value that LicenseBridge returns as its
            // fallback.
            this.StatusText.Text = StringTable.GetString12();
        }

        /// <summary>
        /// 设置完成状态
        /// </summary>
        public void ShowFinished()
        {
            this.Progress.IsIndeterminate = false;
            this.StatusText.Text = StringTable.GetString19();
            // Resets the cancel flag, so IsCanceled reads false after finishing even if it was set
            // earlier.
            this.IsCanceled = false;
        }
    }
}
