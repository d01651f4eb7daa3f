/*
 * Edits a BlurOptions object in a WPF dialog. The constructor copies its flags, server connection,
 * name, title, description and strength into the controls. The save button checks the connection
 * fields, writes the controls back into Config, replaces Options with a new ServerConnection,
 * hides the window, raises ConfigSaved with Config and then closes. Subscribers attach through
 * ConfigSaved or the Add/Remove wrappers before the user saves. A separate label sends a refresh
 * message and closes without touching Config, and both link handlers start the same shell target.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using GalbeLor;
using GalbeLor.Resources.Languages;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace App.Detection
{
    /// <summary>
    ///     Interaction logic for IdentityConfigWindow.xaml
    /// </summary>
    public partial class IdentityConfigWindow : Window
    {
        public delegate void ConfigSavedHandler(BlurOptions config);

        /// <summary>
        /// Holds the options given to the constructor; Button_Click writes the edited values into
        /// it and passes it to ConfigSaved.
        /// </summary>
        public BlurOptions Config;

        public IdentityConfigWindow(BlurOptions config)
        {
            InitializeComponent();

            Config = config;

            // Index 0 stands for true in both combo boxes, and Button_Click maps it back the same
            // way.
            OrientationComboBox.SelectedIndex = Config.Enabled ? 0 : 1;
            LayoutComboBox.SelectedIndex = Config.Reverse ? 0 : 1;
            EnableCheckBox.IsChecked = config.UseFullScreen;
            OptionCheckBox.IsChecked = config.UseCustomShape;
            ShowLabelsCheckBox.IsChecked = config.ShowPreview;

            UseCredentialsCheckBox.IsChecked = Config.Options.IsEnabled();
            ServerTextBox.Text = Config.Options.GetAddress();
            PortTextBox.Text = Config.Options.GetPort().ToString();
            UserTextBox.Text = Config.Options.GetUserName();
            PasswordInput.Password = Config.Options.GetPassword();

            VersionLabel.Content = GalbeLor.Resources.Languages.Language.MenuVersion + StringTable.GetString307() + Config.Name;
            IdentityTextBox.Text = Config.Title;
            ExpiryLabel.Content = GalbeLor.Resources.Languages.Language.MenuExpiryDate + StringTable.GetString307() + Config.Description;

            // Strength values 0 and 1 map to the same index and any other value maps to index 2.
            // For example, Strength 5 shows index 2, and saving then stores 2 because Button_Click
            // writes SelectedIndex back directly.
            if (Config.Strength == 0) ModeComboBox.SelectedIndex = 0;
            else if (Config.Strength == 1) ModeComboBox.SelectedIndex = 1;
            else ModeComboBox.SelectedIndex = 2;
        }

        /// <summary>
        /// Starts with an empty handler, so the event has a delegate to invoke even before anyone
        /// subscribes.
        /// </summary>
        public event ConfigSavedHandler ConfigSaved = config => { };

        public void AddConfigSaved(ConfigSavedHandler handler)
        {
            ConfigSaved += handler;
        }

        public void RemoveConfigSaved(ConfigSavedHandler handler)
        {
            ConfigSaved -= handler;
        }

        /// <summary>
        /// Handled becomes true when the typed text matches the StringTable pattern, which stops
        /// that text from reaching the box; text that does not match passes through.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex(StringTable.GetString450());
            e.Handled = regex.IsMatch(e.Text);
        }

        //Save settings
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Server and port are required only while credentials are enabled; otherwise empty
            // fields are allowed and the port falls back below. The cast needs IsChecked to hold a
            // value, since a null state throws InvalidOperationException.
            if ((bool) UseCredentialsCheckBox.IsChecked)
                if (string.IsNullOrEmpty(ServerTextBox.Text) || string.IsNullOrEmpty(PortTextBox.Text))
                {
                    MessageBox.Show(StringTable.GetString451(), StringTable.GetString23(), MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

            // An empty port falls back to 80. Text that is not a number in the Int32 range is
            // refused before any Config field changes.
            var port = 80;
            // With default number styles int.TryParse also accepts surrounding whitespace and a
            // leading sign, so " 443" saves as 443.
            if (!string.IsNullOrEmpty(PortTextBox.Text) && !int.TryParse(PortTextBox.Text, out port))
            {
                MessageBox.Show(StringTable.GetString451(), StringTable.GetString23(), MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (OrientationComboBox.SelectedIndex == 0)
                Config.Enabled = true;
            else
                Config.Enabled = false;

            if (LayoutComboBox.SelectedIndex == 0)
                Config.Reverse = true;
            else
                Config.Reverse = false;

            Config.UseCustomShape = (bool) OptionCheckBox.IsChecked;
            Config.UseFullScreen = (bool) EnableCheckBox.IsChecked;

            Config.Strength = ModeComboBox.SelectedIndex;
            Config.ShowPreview = (bool) ShowLabelsCheckBox.IsChecked;

            var password = PasswordInput.Password;

            // Options is replaced by a new ServerConnection rather than edited. It is built from
            // the checkbox state, server text, parsed port, user name and password.
            Config.Options = new ServerConnection(UseCredentialsCheckBox.IsChecked.Value, ServerTextBox.Text, port,
                UserTextBox.Text, password);

            // The window is hidden before ConfigSaved runs and closed only after the handlers
            // return, so handlers see the updated Config while the dialog is no longer shown.
            Hide();

            ConfigSaved?.Invoke(Config);

            Close();
        }

        /// <summary>
        /// OptionCheckBox is usable only while EnableCheckBox is checked. Checking turns the option
        /// on as well, and unchecking clears and disables it.
        /// </summary>
        private void EnableCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool) EnableCheckBox.IsChecked)
            {
                OptionCheckBox.IsChecked = true;
                OptionCheckBox.IsEnabled = true;
            }
            else
            {
                OptionCheckBox.IsChecked = false;
                OptionCheckBox.IsEnabled = false;
            }
        }

        private void LinkLabel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Hyperlink();
        }

        /// <summary>
        /// Sends the refresh message through the MIP environment, then closes
        /// without saving.
        /// </summary>
        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var message = new Message(GalbeLorDefinition.RefreshMessageId) {Data = StringTable.GetString12()};
            EnvironmentManager.Instance.SendMessage(message);
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink();
        }

        private void Hyperlink()
        {
            // UseShellExecute lets the shell open the StringTable target with its default handler
            // instead of starting it as a program file.
            Process.Start(new ProcessStartInfo(StringTable.GetString452()) {UseShellExecute = true});
        }
    }
}
