using Microsoft.Win32;
using System;

namespace tray.Services
{
    /// <summary>
    /// Service for managing Windows Registry settings
    /// </summary>
    public static class RegistryService
    {
        private const string NordariaKeyPath = @"SOFTWARE\Nordaria";

        /// <summary>
        /// Sets a user-specific registry setting
        /// </summary>
        /// <param name="name">Setting name</param>
        /// <param name="value">Setting value</param>
        public static void SetUserSetting(string name, object value)
        {
            // CreateSubKey opens the key for writing and creates it if absent, so the first write
            // needs no setup.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(NordariaKeyPath))
            {
                if (key == null)
                {
                    return;
                }

                // The registry kind is inferred from the runtime type of value, so a string is
                // stored as REG_SZ.
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Gets a user-specific registry setting
        /// </summary>
        /// <param name="name">Setting name</param>
        /// <param name="defaultValue">Default value if not found</param>
        /// <returns>Setting value or default</returns>
        public static object GetUserSetting(string name, object defaultValue = null)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(NordariaKeyPath))
                {
                    if (key != null)
                    {
                        // GetValue returns null for a missing name, which falls through to the
                        // default.
                        object value = key.GetValue(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors and return default
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets a system-wide registry setting
        /// </summary>
        /// <param name="name">Setting name</param>
        /// <param name="defaultValue">Default value if not found</param>
        /// <returns>Setting value or default</returns>
        public static object GetSystemSetting(string name, object defaultValue = null)
        {
            try
            {
                // The machine-wide key is only read here, since writing under LocalMachine
                // normally needs elevation.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NordariaKeyPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(name);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors and return default
            }

            return defaultValue;
        }

        /// <summary>
        /// Sets the user's preferred start state
        /// </summary>
        public static void SetStartState(string state)
        {
            // Null becomes an empty string because SetValue cannot store null, and GetStartState
            // treats empty as unset.
            SetUserSetting("start_state", state ?? string.Empty);
        }

        /// <summary>
        /// Gets the user's preferred start state
        /// </summary>
        public static string GetStartState()
        {
            string value = GetUserSetting("start_state") as string;
            // An empty or non-string value counts as unset.
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Writing the default back means later reads find a stored value under the user key.
            SetStartState("STANDBY");
            return "STANDBY";
        }

        /// <summary>
        /// Gets the current connection state
        /// </summary>
        public static string GetCurrentState()
        {
            // A missing value or one that is not a string falls back to STANDBY, but nothing is
            // written back here.
            return GetSystemSetting("current_state") as string ?? "STANDBY";
        }

        /// <summary>
        /// Gets the logging level from system registry
        /// </summary>
        public static string GetLogLevel()
        {
            // Returns null when the value is missing or not a string, leaving the default to the
            // caller.
            return GetSystemSetting("LogLevel") as string;
        }
    }
}
