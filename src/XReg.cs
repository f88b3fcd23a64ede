/*
 * Wraps one registry key, given as a hive plus a subkey path, in methods that never throw. Each
 * operation opens the key, uses it and disposes it, and catches every exception. Setters and the
 * key creator return 0 for success and 99 for any failure, and getters fall back to the caller's
 * default. Write methods open the key with CreateSubKey, so writing a value or deleting one
 * creates the key if it does not exist yet.
 */
using Microsoft.Win32;
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class XReg
    {
        public bool IsExists
        { get { return this.GetExists(); } }

        /// <summary>
        /// Read-only after construction; no method here closes or disposes it, so the caller keeps
        /// ownership of the hive key.
        /// </summary>
        private RegistryKey Hive { get; }

        private string SubKey { get; }

        public XReg(RegistryKey hive, string subKey)
        {
            this.Hive = hive ;
            this.SubKey = subKey ;
        }

        private bool GetExists()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "GetExists") ;
            bool result = false ;
            try
            {
                // OpenSubKey returns null when the key is missing, so calling Close on the result
                // throws, and the catch turns that into false.
                Hive.OpenSubKey(SubKey).Close() ;
                result = true ;
            }
            catch
            {
                result = false ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "GetExists") ;
            return result ;
        }

        public int CreateKey()
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "CreateKey") ;
            try
            {
                // CreateSubKey opens the key if it already exists, so calling this on an existing
                // key still returns 0.
                Hive.CreateSubKey(SubKey, false).Close() ;
            }
            catch
            {
                result = 99 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "CreateKey") ;
            return result ;
        }

        public int DeleteKey()
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "DeleteKey") ;
            try
            {
                // With throwOnMissingSubKey set to false, deleting a key that does not exist
                // returns 0 instead of 99.
                Hive.DeleteSubKeyTree(SubKey, false) ;
            }
            catch
            {
                result = 99 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "DeleteKey") ;
            return result ;
        }

        public int SetDWord(string valName, int valDWord)
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "SetDWord") ;
            try
            {
                // Opened writable, and created if absent, so a value can be set on a key that did
                // not exist before.
                using (RegistryKey key = Hive.CreateSubKey(SubKey, true))
                {
                    key.SetValue(valName, valDWord, RegistryValueKind.DWord) ;
                }
            }
            catch
            {
                result = 99 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "SetDWord") ;
            return result ;
        }

        public int SetString(string valName, string valString)
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "SetString") ;
            try
            {
                using (RegistryKey key = Hive.CreateSubKey(SubKey, true))
                {
                    key.SetValue(valName, valString, RegistryValueKind.String) ;
                }
            }
            catch
            {
                result = 99 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "SetString") ;
            return result ;
        }

        /// <summary>
        /// Returns defaultVal when the key or value is missing. It also returns defaultVal when the
        /// stored value is not a boxed int, such as a string value, because the cast then throws
        /// into the catch.
        /// </summary>
        public int GetDWord(string valName, int defaultVal = -1)
        {
            int result = defaultVal;
            int retval = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, retval, "", "GetDWord") ;
            try
            {
                using (RegistryKey key = Hive.OpenSubKey(SubKey))
                {
                    // DoNotExpandEnvironmentNames returns expandable strings as stored; here it
                    // matters only if the value is not a DWORD, and in that case the cast fails
                    // anyway.
                    result = (int)key.GetValue(valName, defaultVal, RegistryValueOptions.DoNotExpandEnvironmentNames) ;
                }
            }
            catch
            {
                retval = 1 ;
                result = defaultVal ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "GetDWord") ;
            return result ;
        }

        public string GetString(string valName, string defaultVal = null)
        {
            string result = defaultVal;
            int retval = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, retval, "", "GetString") ;
            try
            {
                using (RegistryKey key = Hive.OpenSubKey(SubKey))
                {
                    // A stored non-string value, such as a DWORD, fails the cast and gives
                    // defaultVal.
                    result = (string)key.GetValue(valName, defaultVal, RegistryValueOptions.DoNotExpandEnvironmentNames) ;
                }
            }
            catch
            {
                retval = 1 ;
                result = defaultVal ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "GetString") ;
            return result ;
        }

        public int DeleteValue(string valName)
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "DeleteValue") ;
            try
            {
                // With throwOnMissingValue set to false, a missing value still counts as success,
                // but a missing key is created as a side effect.
                using (RegistryKey key = Hive.CreateSubKey(SubKey, true))
                {
                    key.DeleteValue(valName, false) ;
                }
            }
            catch
            {
                result = 99 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "DeleteValue") ;
            return result ;
        }
    }
}
