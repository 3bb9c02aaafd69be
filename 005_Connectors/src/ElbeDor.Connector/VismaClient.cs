/*
 * Abstract base that gives derived clients access to application settings. The settings come
 * either from the running executable's configuration file or from an AppSettingsFile passed in,
 * which must not be null.
 */
using System;
using System.Configuration;
using ElbeDor.Integration;

namespace ElbeDor.Connector
{
    public abstract class VismaClient
    {
        private readonly AppSettingsFile _appSettings;

        public VismaClient()
        {
            var appPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            _appSettings = new AppSettingsFile(appPath);
        }

        public VismaClient(AppSettingsFile appSettings)
        {
            if (appSettings == null)
                throw new ArgumentNullException(nameof(appSettings));
            this._appSettings = appSettings;
        }

        protected AppSettingsFile AppSettings => _appSettings;
    }
}
