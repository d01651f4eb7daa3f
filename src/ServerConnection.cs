namespace App.Detection
{
    /// <summary>
    /// Proxy/server connection settings carried in BlurOptions. Value type, so a BlurOptions copy
    /// gets its own connection.
    /// </summary>
    public struct ServerConnection
    {
        private bool enabled;
        private string address;
        private int port;
        private string userName;
        private string password;

        public ServerConnection(bool enabled, string address, int port, string user, string password)
        {
            this.enabled = enabled;
            this.address = address;
            this.port = port;
            this.userName = user;
            this.password = password;
        }

        public bool IsEnabled() { return enabled; }

        public string GetAddress() { return address; }

        public int GetPort() { return port; }

        public string GetUserName() { return userName; }

        public string GetDomain() { return string.Empty; }

        public string GetPassword() { return password; }

        public void SetEnabled(bool value) { enabled = value; }

        public void SetAddress(string value) { address = value; }

        public void SetUserName(string value) { userName = value; }

        public void SetPassword(string value) { password = value; }

        public void SetPort(int value) { port = value; }
    }
}
