using System;
using System.Collections.Generic;
using GalbeLor.Resources.Languages;

namespace App.Detection
{
    /// <summary>
    /// The plug-in's account and licence session: the log, the licence state the view item reads,
    /// the proxy settings, and every licence request, which goes through LicenseBridge to the
    /// native library. Only a licence the native check verifies makes the session licensed;
    /// otherwise it reports the trial licence type, so the view item's and the analyzer's trial
    /// rules apply. The pages (Connection, SettingsPage) are built on first use; the rest of the
    /// class names no WPF type.
    /// </summary>
    public class SessionManager
    {
        public delegate void StateChangedHandler();
        public delegate void ResultHandler(int result);
        public delegate void ActionHandler(string text, string label);
        public delegate void ConnectionHandler(int licenseType, bool byMinutes);
        public delegate void ExportAllowedHandler(int licenseMode, int result);
        public delegate void SyncCompletedHandler(int result, int licenseType, bool byMinutes);

        /// <summary>
        /// The result reported for an answered request. It is none of the blocking codes (gt, gq,
        /// gi, gm), so an unlicensed session goes on under the trial rules.
        /// </summary>
        private const int AnsweredResult = 0;

        /// <summary>
        /// The analyzer's licence mode for an unlicensed session: its own reset value, anything but
        /// LicensedMode, so the notice, the watermark and the time limit are drawn.
        /// </summary>
        private const int UnlicensedMode = 0;

        public event StateChangedHandler StateChanged = () => { };
        public event ResultHandler ResultReceived = result => { };
        public event ActionHandler ActionRequested = (text, label) => { };
        public event ConnectionHandler ConnectionChanged = (licenseType, byMinutes) => { };
        public event ExportAllowedHandler ExportAllowed = (licenseMode, result) => { };
        public event SyncCompletedHandler SyncCompleted = (result, licenseType, byMinutes) => { };

        private readonly List<string> log;
        private ServerConnection serverSettings;
        private int applicationKind;
        internal bool connected;
        private bool licensed;
        private bool accepted;
        private bool byMinutes;
        private int licenseType;
        private int licenseMode;
        private DateTime expiryDate;
        private double duration;
        private string accountName;
        private string accessToken;
        private string licenseKey;

        // Typed as object so that the class loads where WPF can't (the pages derive from Page).
        private object connectionPage;
        private object settingsPage;

        public bool IsSettingsOpen { get; set; }

        public SessionManager()
        {
            this.log = new List<string>();
            this.serverSettings = new ServerConnection(false, StringTable.GetString12(), 80, StringTable.GetString12(), StringTable.GetString12());
            this.accountName = StringTable.GetString12();
            this.accessToken = StringTable.GetString12();
            this.licenseKey = StringTable.GetString12();
            this.licenseType = Helpers.Endpoints.TrialLicense;
            this.licenseMode = UnlicensedMode;
        }

        public SessionConnectionPage Connection
        {
            get
            {
                if (this.connectionPage == null)
                {
                    this.connectionPage = new SessionConnectionPage(this);
                }
                return (SessionConnectionPage)this.connectionPage;
            }
        }

        public SessionSettingsPage SettingsPage
        {
            get
            {
                if (this.settingsPage == null)
                {
                    this.settingsPage = new SessionSettingsPage(this);
                }
                return (SessionSettingsPage)this.settingsPage;
            }
        }

        public void AddStateChanged(StateChangedHandler handler) { StateChanged += handler; }
        public void RemoveStateChanged(StateChangedHandler handler) { StateChanged -= handler; }
        public void AddResultReceived(ResultHandler handler) { ResultReceived += handler; }
        public void RemoveResultReceived(ResultHandler handler) { ResultReceived -= handler; }
        public void AddActionRequested(ActionHandler handler) { ActionRequested += handler; }
        public void RemoveActionRequested(ActionHandler handler) { ActionRequested -= handler; }
        public void AddConnectionChanged(ConnectionHandler handler) { ConnectionChanged += handler; }
        public void RemoveConnectionChanged(ConnectionHandler handler) { ConnectionChanged -= handler; }
        public void AddExportAllowed(ExportAllowedHandler handler) { ExportAllowed += handler; }
        public void RemoveExportAllowed(ExportAllowedHandler handler) { ExportAllowed -= handler; }
        public void AddSyncCompleted(SyncCompletedHandler handler) { SyncCompleted += handler; }
        public void RemoveSyncCompleted(SyncCompletedHandler handler) { SyncCompleted -= handler; }

        public void AppendLog(string text, bool flush)
        {
            lock (this.log)
            {
                this.log.Add(text);
            }
            if (flush)
            {
                this.FlushLog();
            }
        }

        public void FlushLog()
        {
            lock (this.log)
            {
                foreach (string line in this.log)
                {
                    System.Diagnostics.Trace.WriteLine(line);
                }
                this.log.Clear();
            }
        }

        public string GetClientVersion()
        {
            return typeof(SessionManager).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Hands the native side this client's identity and takes the licence state from its
        /// check, which replaces whatever the settings file restored.
        /// </summary>
        public void InitializeSession(int applicationKind)
        {
            this.applicationKind = applicationKind;
            LicenseBridge.ApplyVersion(this.GetClientVersion());
            LicenseBridge.ApplyHostName(Environment.MachineName);
            this.CheckLicense();
        }

        /// <summary>
        /// Asks the licence server through the native side, then reports the checked state: the
        /// result (the view item's status page), the state to save, and the notices.
        /// </summary>
        public void RequestConnect(bool notify)
        {
            this.AppendLog(this.SendRequest(this.applicationKind, this.GetAccessToken(), this.accountName, 0), false);
            this.connected = true;
            this.CheckLicense();
            this.StateChanged();
            if (notify)
            {
                this.ResultReceived(AnsweredResult);
            }
            this.ConnectionChanged(this.licenseType, this.byMinutes);
        }

        /// <summary>
        /// Sends the usage of the export through the native side; its answer lets the export run
        /// with the analyzer's licence mode for the checked state.
        /// </summary>
        public void QueueSyncRequest(int minutes, int endpoint, string importTime, string statsJson)
        {
            this.AppendLog(this.SendRequest(endpoint, statsJson, importTime, minutes), false);
            this.CheckLicense();
            this.ExportAllowed(this.licenseMode, AnsweredResult);
        }

        public void PostCommand(string command, bool flush)
        {
            this.AppendLog(command, flush);
        }

        public void Detach()
        {
            this.connected = false;
            this.FlushLog();
        }

        public void Shutdown()
        {
            this.FlushLog();
        }

        /// <summary>
        /// The registration form's request (its terms are accepted, or it is not sent) goes out
        /// through the native side like every other request.
        /// </summary>
        internal void SubmitRegistration(string request, int endpoint)
        {
            this.accepted = true;
            this.AppendLog(this.SendRequest(endpoint, request, this.accountName, 0), false);
            this.CheckLicense();
            this.StateChanged();
            // The answered licence request: its notices, and an export that waited for it goes on.
            this.SyncCompleted(AnsweredResult, this.licenseType, this.byMinutes);
            if (!this.licensed)
            {
                Helpers.ShowOk(Language.Error, Language.ErrorRegistration, 0, true);
            }
        }

        public void ShowStatusMessage(int code)
        {
            string text = Language.ErrorNoAccess;
            if (code == Helpers.Endpoints.NoExportsLeft)
            {
                text = Language.ErrorNoExports;
            }
            Helpers.ShowOk(Language.Error, text, 0, true);
        }

        /// <summary>
        /// The native side builds the request from the session's fields, sends it through the
        /// proxy settings and reads the reply.
        /// </summary>
        private string SendRequest(int requestType, string data, string detail, int amount)
        {
            string request = LicenseBridge.BuildRequestData(requestType, data, detail, this.accountName, this.accessToken, this.GetClientVersion(), this.licensed, this.accepted, false, amount);
            ServerConnection proxy = this.serverSettings;
            string reply = LicenseBridge.RequestServerCommunication(requestType, request, proxy.GetAddress(), proxy.GetUserName(), proxy.GetPassword(), proxy.GetDomain(), proxy.IsEnabled(), false, false, proxy.GetPort());
            return LicenseBridge.ReadServerResponse(reply);
        }

        /// <summary>
        /// The native check alone decides: verified, its four values give the licence type, the
        /// days to expiry, the remaining exports or minutes, and whether they count minutes;
        /// refused, the session is unlicensed under the trial licence type.
        /// </summary>
        private void CheckLicense()
        {
            int type = 0;
            int days = 0;
            int remaining = 0;
            int minutes = 0;
            this.licensed = LicenseBridge.CheckOfflineLicenseKey(ref type, ref days, ref remaining, ref minutes);
            if (this.licensed)
            {
                this.licenseType = type;
                this.expiryDate = DateTime.Today.AddDays(days);
                this.duration = remaining;
                this.byMinutes = minutes != 0;
                this.licenseMode = Helpers.Endpoints.LicensedMode;
            }
            else
            {
                this.licenseType = Helpers.Endpoints.TrialLicense;
                this.expiryDate = default(DateTime);
                this.duration = 0d;
                this.byMinutes = false;
                this.licenseMode = UnlicensedMode;
            }
        }

        public DateTime GetExpiryDate() { return this.expiryDate; }
        public double GetDuration() { return this.duration; }
        public int GetDaysRemaining() { return this.licenseType; }
        public bool IsTrial() { return !this.licensed; }
        public bool IsLicensed() { return this.licensed; }
        public bool IsAccepted() { return this.accepted; }
        public string GetAccountName() { return this.accountName; }
        public string GetLicenseKey() { return this.licenseKey; }
        public void ClearLicenseKey() { this.licenseKey = StringTable.GetString12(); }

        /// <summary>
        /// With no token, the placeholder the view item drops when it saves.
        /// </summary>
        public string GetAccessToken()
        {
            return string.IsNullOrEmpty(this.accessToken) ? StringTable.GetString306() : this.accessToken;
        }

        public ServerConnection GetServerSettings() { return this.serverSettings; }
        public void SetServerSettings(ServerConnection settings) { this.serverSettings = settings; }

        // Restored from the settings file: the account name, the access token, and the last
        // licensed and accepted flags. The next licence check replaces the licensed flag.
        public void mi(string value) { this.accountName = value; }
        public void mj(string value) { this.accessToken = value; }
        public void mi(bool value) { this.licensed = value; }
        public void mj(bool value) { this.accepted = value; }
    }
}
