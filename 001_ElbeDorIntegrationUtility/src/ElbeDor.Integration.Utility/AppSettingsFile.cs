/*
 * Loads a standalone .config file from any path and exposes its appSettings entries by key, along
 * with the underlying Configuration object and its file path. The constructor throws when no file
 * is found, so every instance wraps a file that was actually loaded.
 */
using System.Configuration;

namespace ElbeDor.Integration
{
    public class AppSettingsFile
    {
        private readonly System.Configuration.Configuration _config;

        public AppSettingsFile(string path)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
			fileMap.ExeConfigFilename = path;
			fileMap.LocalUserConfigFilename = path;
			_config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
			// HasFile is false when nothing exists at the mapped path; without this check callers
			// would silently read an empty settings set.
			if (!_config.HasFile) {
				throw new ElbeDorIntegrationUtilityException(string.Format("Configuration file {0} could not be loaded.", path));
			}
        }

        public string this[string key]
        {
            get
            {
                // A missing key gives null instead of throwing, so callers must check the result.
                var value = _config.AppSettings.Settings[key];
                if (value != null)
                {
                    return value.Value;
                }
                return null;
            }
        }

        public string FilePath
        {
            get { return _config.FilePath; }
        }

        public System.Configuration.Configuration Configuration
        {
            get { return _config; }
        }

        public AppSettingsSection AppSettings
        {
            get { return _config.AppSettings; }
        }
    }
}
