using System;
using System.IO;
using tray.Controls;

namespace tray.Services
{
    /// <summary>
    /// Service for managing configuration files (.netcloudclient.json)
    /// </summary>
    public static class ConfigurationService
    {
        private const string ConfigDirectoryName = @"Nordaria\NetCloudClient";
        private const string ConfigFileName = ".netcloudclient.json";

        /// <summary>
        /// Gets the user-specific application data directory for configuration files
        /// </summary>
        /// <returns>Path to %LocalAppData%\Nordaria\NetCloudClient</returns>
        public static string GetUserConfigDirectory()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ConfigDirectoryName
            );
        }

        /// <summary>
        /// Gets the full path to the configuration file
        /// </summary>
        /// <returns>Full path to .netcloudclient.json</returns>
        public static string GetUserConfigFilePath()
        {
            return Path.Combine(GetUserConfigDirectory(), ConfigFileName);
        }

        /// <summary>
        /// Gets the legacy configuration file path (executable directory)
        /// </summary>
        /// <returns>Path to configuration file in executable directory</returns>
        public static string GetLegacyConfigFilePath()
        {
            // BaseDirectory is the program folder, which may not be writable by the user.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        /// <summary>
        /// Ensures the user configuration directory exists
        /// </summary>
        public static void EnsureConfigDirectoryExists()
        {
            string configDir = GetUserConfigDirectory();
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
        }

        /// <summary>
        /// Loads configuration from the user configuration file
        /// </summary>
        /// <returns>NetCloudClientJson object or null if file doesn't exist</returns>
        public static NetCloudClientJson LoadConfiguration()
        {
            string configFilePath = GetUserConfigFilePath();
            // A missing file is reported as null rather than as an empty object, so callers can
            // tell "never saved" apart from "saved with defaults".
            if (!File.Exists(configFilePath))
            {
                return null;
            }

            string jsonContent = File.ReadAllText(configFilePath);
            // Read and parse errors are not caught here and reach the caller.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<NetCloudClientJson>(jsonContent);
        }

        /// <summary>
        /// Saves configuration to the user configuration file
        /// </summary>
        /// <param name="config">Configuration object to save</param>
        public static void SaveConfiguration(NetCloudClientJson config)
        {
            // A null config is rejected before any directory is created, so a bad call leaves the
            // disk untouched.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // The directory must exist before writing, since WriteAllText does not create missing
            // folders.
            EnsureConfigDirectoryExists();

            string configFilePath = GetUserConfigFilePath();
            string jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
            // WriteAllText replaces any existing file, so the saved object always becomes the
            // whole configuration.
            File.WriteAllText(configFilePath, jsonContent);
        }

        /// <summary>
        /// Migrates configuration from legacy location to user configuration directory
        /// </summary>
        /// <returns>True if migration was successful, false if no migration was needed or failed</returns>
        public static bool MigrateFromLegacyLocation()
        {
            // Both paths are fixed for the process, so calling this again after a success returns
            // false at the existence check.
            string legacyPath = GetLegacyConfigFilePath();
            string newPath = GetUserConfigFilePath();

            // Only migrate if legacy file exists and new file doesn't exist
            if (!File.Exists(legacyPath) || File.Exists(newPath))
            {
                return false;
            }

            try
            {
                // File.Copy with overwrite false also throws if another process creates the target
                // between the check and the copy, which the outer IOException handler turns into
                // false.
                EnsureConfigDirectoryExists();

                // Copy file to new location
                File.Copy(legacyPath, newPath, false);

                // Attempt to retire legacy file (best effort - doesn't fail migration if it fails)
                try
                {
                    // Rename legacy file to indicate it has been migrated
                    string migratedPath = legacyPath + ".migrated";
                    // Moving onto an existing ".migrated" file would throw, so on a repeat
                    // migration the legacy file is deleted instead.
                    if (!File.Exists(migratedPath))
                    {
                        File.Move(legacyPath, migratedPath);
                    }
                    else
                    {
                        File.Delete(legacyPath);
                    }
                }
                catch (IOException)
                {
                    // Non-critical if we can't rename/delete legacy file
                }
                catch (UnauthorizedAccessException)
                {
                    // Non-critical if we don't have permission to rename/delete legacy file
                }

                // True means the user copy exists, even when the legacy file could not be renamed
                // or deleted.
                return true;
            }
            catch (IOException)
            {
                // If copy fails, keep using the legacy file
                return false;
            }
        }
    }
}
