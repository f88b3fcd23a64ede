/*
 * Writes or deletes one registry value in a hive chosen by its name. Each call is logged at
 * DeepDebug before any work is done. Outcomes are returned as the codes 0, 1 or 2, never as
 * exceptions; any exception is logged with its HResult.
 */
using System;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The registry writes that the elevated service does for a user process. The key names the
    /// hive: "LocalMachine", "CurrentUser" or "Users". Returns 0 on success, 1 for an unknown hive
    /// and 2 when the registry call fails.
    /// </summary>
    public class ServiceRequest : IServiceRequest
    {
        public int RegistrySetValue(string key, string subkey, string name, object value, RegistryValueKind valueKind)
        {
            // Logged before the hive check, so calls naming an unknown hive are logged too.
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, key + @"\" + subkey + ":" + name);
            var hive = GetHive(key);
            if (hive == null) return 1;
            try
            {
                // CreateSubKey creates any missing part of the path, so a value can be set under a
                // subkey that does not exist yet.
                using (var regkey = hive.CreateSubKey(subkey, true))
                {
                    regkey.SetValue(name, value, valueKind);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                return 2;
            }
            return 0;
        }

        public int RegistryDeleteValue(string key, string subkey, string name)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, key + @"\" + subkey + ":" + name);
            var hive = GetHive(key);
            if (hive == null) return 1;
            try
            {
                // OpenSubKey does not create keys. A missing subkey gives null and is skipped, and
                // DeleteValue with false ignores a missing value, so deleting something absent
                // returns 0.
                using (var regkey = hive.OpenSubKey(subkey, true))
                {
                    regkey?.DeleteValue(name, false);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                return 2;
            }
            return 0;
        }

        private static RegistryKey GetHive(string key)
        {
            // The match is exact and case-sensitive: "HKLM" or "localmachine" gives null, and the
            // callers return 1.
            switch (key)
            {
                case "LocalMachine": return Registry.LocalMachine;
                case "CurrentUser": return Registry.CurrentUser;
                case "Users": return Registry.Users;
                default: return null;
            }
        }
    }
}
