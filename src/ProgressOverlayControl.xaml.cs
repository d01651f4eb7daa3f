/*
 * Overlay that shows progress either as a percentage or as an indeterminate bar, then ends with a
 * success or error message. Callers move from SetProgress or SetIndeterminate to ShowMessage,
 * which turns off the indeterminate state and clears IsBusy. The completed handler list is kept
 * with the same compare-and-swap add and remove pattern used by the frame slider.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace App.Detection
{
    public partial class ProgressOverlayControl : UserControl
    {
        private EventHandler completed = delegate (object sender, EventArgs e) { };

        /// <summary>
        /// Swaps in the combined delegate only if the field has not changed since it was read, and
        /// retries with the newer value otherwise.
        /// </summary>
        public void AddCompletedHandler(EventHandler handler)
        {
            EventHandler current = completed;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler combined = ((EventHandler)Delegate.Combine(expected, handler));
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref completed, combined, expected);
            } while (current != expected);
        }

        public void RemoveCompletedHandler(EventHandler handler)
        {
            EventHandler current = completed;
            EventHandler expected;
            do
            {
                expected = current;
                EventHandler remaining = ((EventHandler)Delegate.Remove(expected, handler));
                current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref completed, remaining, expected);
            } while (current != expected);
        }

        private bool isBusy;
        /// <summary>
        /// Plain flag with no side effects; the constructor and ShowMessage are where it is reset
        /// here.
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
            set { this.isBusy = value; }
        }

        public ProgressOverlayControl()
        {
            this.InitializeComponent();
            this.IsBusy = false;
        }

        public void SetProgress(int percent)
        {
            // Clamps to 0..100, e.g. 150 shows 100 and -5 shows 0, and switches the bar back to
            // determinate.
            if (percent < 0)
            {
                percent = 0;
            }
            if (percent > 100)
            {
                percent = 100;
            }
            this.Progress.IsIndeterminate = false;
            this.Progress.Value = percent;
            this.StatusText.Text = percent.ToString() + StringTable.GetString18();
        }

        public void SetIndeterminate()
        {
            this.Progress.IsIndeterminate = true;
            this.StatusText.Text = StringTable.GetString12();
        }

        public void ShowMessage(bool success, string message)
        {
            this.Progress.IsIndeterminate = false;
            this.StatusText.Text = StringTable.GetString19();
            this.IsBusy = false;
            // The message text is used only on failure; on success it is ignored.
            if (success)
            {
                this.SuccessText.Visibility = Visibility.Visible;
                this.ErrorText.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.SuccessText.Visibility = Visibility.Collapsed;
                this.ErrorText.Visibility = Visibility.Visible;
                this.ErrorText.Text = message;
            }
        }
    }
}
