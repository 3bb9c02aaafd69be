/*
 * Logs on to the Global server over COM and keeps the server object for the connection's lifetime.
 * The constructor creates the server from its CLSID, sets the server language, and calls bcLogon
 * with values read from configuration; a nonzero result fetches the logon error details and
 * throws. Server exposes the logged-on object. Dispose closes the database only when called
 * explicitly, while the finalizer just marks the object as disposed.
 */
using RG_SRVLib.Interop;
using System;
using System.Runtime.InteropServices;
using ElbeDor.Integrations.Configurations.VismaGlobal;

namespace ElbeDor.Connector.VismaGlobal
{
    internal class VismaGlobalConnection : IDisposable
    {
        private GlobalServerComponent _Server;

        public VismaGlobalConnection(Configuration configuration)
        {
            Configuration = configuration;
            _Server =
                (GlobalServerComponent) Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("93C50421-6CB0-11D2-9455-00104B304559")));
            // Kept when the configured value is empty or not an integer; "abc" leaves 44, and "46"
            // replaces it with 46.
            int serverLanguage = 44;
            string vismaGlobalServerLanguage = Configuration.VismaGlobalServerLanguage;
            if (!String.IsNullOrEmpty(vismaGlobalServerLanguage))
            {
                int language;
                if (Int32.TryParse(vismaGlobalServerLanguage, out language))
                    serverLanguage = language;
            }
            // The language is set before bcLogon, so it is in effect for the logon itself.
            _Server.bcChangeServerLanguage(serverLanguage);
            // DataConnection throws while the arguments are evaluated if the setting is empty, so
            // bcLogon is never reached; UserName and Password are passed through even when empty.
            var result = _Server.bcLogon(DataConnection, UserName, Password, LicenceKey);
            if (result != 0)
            {
                int aoRet = 0;
                int daysLeft = 0;
                string additionalInfo = string.Empty;
                _Server.bcGetLogonError(out aoRet, out daysLeft, out additionalInfo);
                // The detail values come from bcGetLogonError straight after the failed logon,
                // before anything else is called on the server.
                throw new VismaGlobalClientException($"Could not log in to Global. ERROR: {result}, AORet: {aoRet}, DaysLeft: {daysLeft}, Info: {additionalInfo}.");
            }
        }

        private Configuration Configuration { get; set; }

        public GlobalServerComponent Server
        {
            get
            {
                return _Server;
            }
        }

        private string DataConnection
        {
            get
            {
                var dataConnection = Configuration.VismaGlobalDataConnection;
                if (String.IsNullOrEmpty(dataConnection))
                {
                    throw new Exception("Please, add value for VismaGlobalDataConnection to configuration.");
                }
                return dataConnection;
            }
        }

        private string Site
        {
            get
            {
                var site = Configuration.VismaGlobalSite;
                // Throws when the configured site is null or empty.
                if (String.IsNullOrEmpty(site))
                {
                    throw new Exception("Please, add value for VismaGlobalSite to configuration.");
                }
                return site;
            }
        }
        private string UserName
        {
            get
            {
                return Configuration.VismaGlobalUserName;
            }
        }


        private string Password
        {
            get
            {
                return Configuration.VismaGlobalPassword;
            }
        }

        /// <summary>
        /// Rebuilt on every read by walking the stored string from its last character to its first
        /// and XOR-ing each character code with 129, so the output is reversed relative to the
        /// stored text.
        /// </summary>
        private string LicenceKey
        {
            get
            {
                // licensenyckel måste vara krypterad innan den anges
                var encryptedLicenceKey = "×ÄÒµ¬¸¹°²·Ò²·";
                string licenceKey = "";
                for (int i = encryptedLicenceKey.Length - 1; i >= 0; i--)
                    licenceKey += ((char)(encryptedLicenceKey[i] ^ 129)).ToString();
                return licenceKey;
            }
        }
        /// <summary>
        /// _disposed makes a second call do nothing, and bcCloseDatabase runs only on the explicit
        /// Dispose path, never from the finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _Server.bcCloseDatabase(0);
                }
                _disposed = true;

            }
        }

        ~VismaGlobalConnection()
        {
            Dispose(false);
        }

        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // The database is already closed at this point, so the finalizer has nothing left to
            // do.
            GC.SuppressFinalize(this);
        }
    }
}
