using System.Windows;
using System.Windows.Controls;

namespace App.Detection
{
    /// <summary>
    /// SessionManager's connection page: shown in MainFrame while the session connects; the view
    /// item's status refresh then navigates away from it.
    /// </summary>
    public class SessionConnectionPage : Page
    {
        private readonly SessionManager session;

        public SessionConnectionPage(SessionManager session)
        {
            this.session = session;
            this.Content = new TextBlock { Text = GalbeLor.Resources.Languages.Language.InfoConnectingServer, Margin = new Thickness(10) };
        }

        public bool IsConnected()
        {
            return this.session.connected;
        }
    }

    /// <summary>
    /// SessionManager's settings page: the version, expiry and account of the session, and the
    /// registration form that asks for a licence or trial. Back reconnects, and the view item's
    /// status refresh takes MainFrame back to its home page.
    /// </summary>
    public class SessionSettingsPage : Page
    {
        private readonly SessionManager session;
        private readonly TextBlock versionText;
        private readonly TextBlock expiryText;
        private readonly TextBlock accountText;
        private readonly TextBlock stateText;

        public SessionSettingsPage(SessionManager session)
        {
            this.session = session;
            this.versionText = new TextBlock();
            this.expiryText = new TextBlock();
            this.accountText = new TextBlock();
            this.stateText = new TextBlock();
            RegistrationForm form = new RegistrationForm();
            form.AddSubmitted(session.SubmitRegistration);
            Button backButton = new Button { Content = GalbeLor.Resources.Languages.Language.Back };
            backButton.Click += this.OnBackClick;
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(this.versionText);
            panel.Children.Add(this.expiryText);
            panel.Children.Add(this.accountText);
            panel.Children.Add(this.stateText);
            panel.Children.Add(form);
            panel.Children.Add(backButton);
            this.Content = new ScrollViewer { Content = panel };
        }

        public void Refresh()
        {
            this.versionText.Text = GalbeLor.Resources.Languages.Language.MenuVersion + StringTable.GetString307() + this.session.GetClientVersion();
            this.expiryText.Text = GalbeLor.Resources.Languages.Language.MenuExpiryDate + StringTable.GetString307() + this.session.GetExpiryDate().ToString(StringTable.GetString305());
            this.accountText.Text = GalbeLor.Resources.Languages.Language.License + StringTable.GetString307() + this.session.GetAccountName();
            this.stateText.Text = this.session.IsLicensed() ? GalbeLor.Resources.Languages.Language.AlreadyLicense : GalbeLor.Resources.Languages.Language.ActivateFreeTrial;
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            this.session.IsSettingsOpen = false;
            this.session.RequestConnect(true);
        }
    }
}
