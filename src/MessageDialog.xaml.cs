/*
 * Shows a titled message with either an OK/Cancel pair or a single dismiss button, plus an
 * optional image. Only the OK handler sets DialogResult, so ShowDialog returns true only on OK and
 * false on Dismiss, Cancel or the window's close box.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace App.Detection
{
    /// <summary>
    /// MessageDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MessageDialog : Window
    {
        /// <summary>
        /// 初始化MessageDialog窗口类的新实例。
        /// </summary>
        public MessageDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 带有图标文本的提示窗
        /// </summary>
        /// <param name="title">标题文本</param>
        /// <param name="message">提示文本</param>
        /// <param name="mode">按钮方案 4=确定/取消，其他=仅一个按钮</param>
        /// <param name="showIcon">是否显示图标</param>
        public void ShowMessage(string title, string message, int mode, bool showIcon)
        {
            this.Title = title;
            this.Message.Text = message;

            // Mode 4 shows OK and Cancel; any other value, such as 0 or 1, shows only the dismiss
            // button. Hidden keeps each button's layout space.
            switch (mode)
            {
                case 4:
                    this.DismissButton.Visibility = Visibility.Hidden;
                    this.CancelButton.Visibility = Visibility.Visible;
                    this.OkButton.Visibility = Visibility.Visible;
                    break;
                default:
                    this.DismissButton.Visibility = Visibility.Visible;
                    this.CancelButton.Visibility = Visibility.Hidden;
                    this.OkButton.Visibility = Visibility.Hidden;
                    break;
            }

            if (showIcon)
            {
                // Icon here is a named element with a Source property, not the window's title-bar
                // icon, and it is only replaced when showIcon is true.
                this.Icon.Source = Helpers.FromHBitmap(ImageResources.LoadBlurIcon());
            }
        }

        private void DismissButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set when the window was opened with ShowDialog; otherwise
            // WPF throws InvalidOperationException.
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is left unset, so ShowDialog returns false, the same result as the
            // dismiss button.
            this.Close();
        }
    }
}
