/*
 * Reads the client's settings from named configuration subkeys under the local machine registry
 * hive. Initialize must run first because it picks the configuration name that GetSetting uses. A
 * per-user choice is honoured only when the machine allows changes and the chosen subkey exists;
 * otherwise the machine-wide name is used. The dynamic properties read the registry again on every
 * access, and typed helpers convert the raw value to string, bool or StringCollection.
 * UseConfigurationFile is false, so the file-based branch is never taken.
 */
using System;
using System.Collections.Specialized;
using AuthenticationClient.Properties;
using AuthenticationClient.Utils;
using Common.Models;
using NLog;

namespace AuthenticationClient.Models
{
    public class LocalConfiguration : ILocalConfiguration
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly bool DefaultMinimizeOnClose = true;
        private static readonly bool DefaultEnableCardMgmt = true;

        private string configurationName;

        public void Initialize()
        {
            try
            {
                Log.Debug("Initializing local configuration");
                // Reset first so a repeated Initialize cannot keep a name chosen by an earlier
                // call.
                configurationName = null;
                // The per-user override is considered only when the machine-level flag is set; a
                // missing flag counts as false.
                if (RegistryUtils.GetLocalMachineValueAsBoolean(Constants.LocalConfigurationSubKey, Constants.AllowConfigurationChangeRegistryValue, false))
                {
                    configurationName = RegistryUtils.GetCurrentUserValueAsString(Constants.LocalConfigurationRegistryValue);
                    if (RegistryUtils.LocalMachineSubKeyExists($"{Constants.LocalConfigurationSubKey}\\{configurationName}"))
                    {
                        Log.Debug("Using configuration {0}", configurationName);
                    }
                    else
                    {
                        // Removing the bad per-user entry stops later starts from retrying it, and
                        // nulling the name lets the machine-wide fallback below run.
                        Log.Error("Configuration does not exist ({0}). Removing invalid entry and reverting to default configuration", configurationName);
                        RegistryUtils.RemoveCurrentUserValue(Constants.LocalConfigurationRegistryValue);
                        configurationName = null;
                    }
                }

                if (configurationName == null)
                {
                    // The machine-wide default may itself be missing, leaving the name null;
                    // GetSetting then warns and returns null for every setting.
                    configurationName = RegistryUtils.GetLocalMachineValueAsString(Constants.LocalConfigurationSubKey, Constants.LocalConfigurationRegistryValue);
                }

                Log.Debug("Local configuration initialized");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so configurationName keeps whatever value it
                // had when the exception was thrown, possibly null.
                Log.Error("Failed to initialize local configuration: {0}", ex.Message);
            }
        }

        public string GetConfigurationName()
        {
            return configurationName;
        }

        // Static configurations
        public string RegistrySubKey => Settings.Default.RegistrySubKey;

        // Dynamic configurations
        public bool MinimizeOnClose => GetSettingAsBool(@"MinimizeOnClose", DefaultMinimizeOnClose);
        public StringCollection Pkcs11LibraryPaths => GetSettingAsStringCollection("Pkcs11LibraryPaths");
        public StringCollection TokenImplementations => GetSettingAsStringCollection("TokenImplementations");
        public string AuthenticationBaseUrl => GetSettingAsString("AuthenticationBaseUrl");
        public string CardMgmtBaseUrl => GetSettingAsString("CardMgmtBaseUrl");
        public StringCollection ConfigurationSigners => GetSettingAsStringCollection("ConfigurationSigners");
        public string ExternalResourceMissingUrl => GetSettingAsString("ExternalResourceMissingUrl");
        public bool EnableCardMgmt => GetSettingAsBool(@"EnableCardMgmt", DefaultEnableCardMgmt);
        /// <summary>
        /// This uses the overload without a default, so a missing value throws ArgumentException on
        /// every read instead of falling back.
        /// </summary>
        public bool Use64BitCKULong => GetSettingAsBool("Use64BitCKULong");
        public string ExtensionsOverride => GetSettingAsString("ExtensionsOverride", null);
        public StringCollection TokenIssuerNames => GetSettingAsStringCollection("TokenIssuerNames");

        public bool UseConfigurationFile => false;

        // Help methods
        private string GetSettingAsString(string setting, string defaultValue = null)
        {
            // A stored value that is not a string, such as a number, also yields the default,
            // because the `as` cast gives null.
            return GetSetting(setting) as string ?? defaultValue;
        }

        private bool GetSettingAsBool(string setting)
        {
            var value = GetSetting(setting);
            if (value != null)
            {
                // Accepts either a stored bool or text such as "True" or "false", since bool.Parse
                // ignores case. Any other text throws FormatException, and a value that is neither
                // bool nor string reaches bool.Parse as null and throws ArgumentNullException.
                return value is bool ? (bool)value : bool.Parse(value as string);
            }

            throw new ArgumentException(String.Format("Required boolean setting is missing ({0}). Make sure you are using the correct configuration.", setting));
        }

        private bool GetSettingAsBool(string setting, bool defaultValue)
        {
            var value = GetSetting(setting);
            if (value != null)
            {
                // Same conversion rules as the required overload; only a missing value differs,
                // returning defaultValue instead of throwing.
                return value is bool ? (bool)value : bool.Parse(value as string);
            }
            else
            {
                Log.Debug("Setting is missing ({0}). Using default value: {1}", setting, defaultValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns a StringCollection as is, or copies a string[] into a new one. A missing value
        /// or any other type, including a single string, gives null, so callers must handle null.
        /// </summary>
        private StringCollection GetSettingAsStringCollection(string setting)
        {
            var value = GetSetting(setting);
            if (value is StringCollection)
            {
                return value as StringCollection;
            }
            else
            {
                var array = value as string[];
                if (array != null)
                {
                    var collection = new StringCollection();
                    foreach (var item in array)
                    {
                        collection.Add(item);
                    }

                    return collection;
                }
            }

            return null;
        }

        private object GetSetting(string setting)
        {
            if (UseConfigurationFile)
            {
                Log.Debug("Reading local configuration from file: {0}", setting);
                return GetFileBasedSetting(setting);
            }

            Log.Debug("Reading local configuration from registry: {0} ({1})", setting, configurationName);
            // Both a null and an empty name skip the lookup, because the key path would otherwise
            // end in a bare separator.
            if (configurationName != null && configurationName.Length > 0)
            {
                // Settings live under LocalConfigurationSubKey\<configurationName>. For example,
                // name "Test" reads value "MinimizeOnClose" from LocalConfigurationSubKey\Test.
                return RegistryUtils.GetLocalMachineValue($"{Constants.LocalConfigurationSubKey}\\{configurationName}", setting);
            }
            else
            {
                Log.Warn("Cannot retrieve setting. Configuration name missing");
            }

            return null;
        }

        private bool GetFileBasedSetting(string setting, bool defaultValue)
        {
            var value = GetFileBasedSetting(setting);

            if (value != null)
            {
                // Casts the stored object directly, so any stored value that is not a bool throws
                // InvalidCastException.
                return (bool)value;
            }

            return defaultValue;
        }

        private object GetFileBasedSetting(string setting)
        {
            // Returns the PropertyValue of the application settings property with this name, or
            // null when the settings class has no such property value.
            if (Settings.Default.PropertyValues[setting] != null)
            {
                return Settings.Default.PropertyValues[setting].PropertyValue;
            }

            return null;
        }
    }
}
