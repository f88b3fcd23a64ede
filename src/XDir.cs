/*
 * Wraps a directory path kept in two forms: as given, possibly with %VAR% references, and expanded
 * against the process environment at construction. Each form is stored with and without a trailing
 * backslash, so callers can join names with "\\" either way. Exists, Create and CreationTime work
 * on the expanded form, while ToString returns the unexpanded form and the string conversion
 * returns the expanded one.
 */
using System;
using System.IO;
using System.Reflection;
using ZENTAVIK.SELNELIX.PassageDrive;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class XDir
    {
        public string Path { get; private set; } = null;
        public string PathWithoutBackslash { get; set; }
        public string ExpandPath { get; private set; } = null;
        public string ExpandPathWithoutBackslash { get; set; }
        public bool Exists
        {
            get { return ExistsDir(); }
        }
        public DateTime CreationTime
        {
            get { return GetCreationTime(); }
        }
        public XDir(string dirPath)
        {
            try
            {
                if(dirPath != null)
                {
                    Path = dirPath;
                    if(Path.EndsWith("\\") == false)
                    {
                        Path += "\\";
                    }
                    // TrimEnd strips every trailing backslash, so a root such as "C:\" becomes
                    // "C:".
                    PathWithoutBackslash = Path.TrimEnd(new char[] { '\\' });
                    // Expansion happens once here, so later environment changes are not seen, and
                    // ExpandEnvironmentVariables leaves an unknown variable as written.
                    ExpandPath = Environment.ExpandEnvironmentVariables(Path);
                    if(ExpandPath.EndsWith("\\") == false)
                    {
                        ExpandPath += "\\";
                    }
                    ExpandPathWithoutBackslash = ExpandPath.TrimEnd(new char[] { '\\' });
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, ".ctor");
                Path = null;
            }
        }
        /// <summary>
        /// Returns false when Path is null or the check throws; errors are logged, not passed on.
        /// </summary>
        private bool ExistsDir()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, ExpandPath, MethodBase.GetCurrentMethod().Name);
            bool result = false;
            try
            {
                if(Path != null)
                {
                    result = Directory.Exists(ExpandPath);
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, String.Format("{0}", result), MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Returns 0 when the directory already exists, was created, or Path is null, and 1 if
        /// creation threw; CreateDirectory also makes any missing parent directories.
        /// </summary>
        public int Create()
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, ExpandPath, MethodBase.GetCurrentMethod().Name);
            try
            {
                if(Path != null)
                {
                    if(Exists == false)
                    {
                        Directory.CreateDirectory(ExpandPath);
                    }
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                result = 1;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Same as Create(), but puts the exception message into _errReason instead of logging it;
        /// _errReason is left untouched on success.
        /// </summary>
        public int Create(ref string _errReason)
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, ExpandPath, MethodBase.GetCurrentMethod().Name);
            try
            {
                if(Path != null)
                {
                    if(Exists == false)
                    {
                        Directory.CreateDirectory(ExpandPath);
                    }
                }
            }
            catch(Exception e)
            {
                result = 1;
                _errReason = e.Message;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Returns DateTime.MinValue when the directory is missing or the lookup fails.
        /// </summary>
        private DateTime GetCreationTime()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            DateTime result = DateTime.MinValue;
            try
            {
                if(Exists)
                {
                    result = Directory.GetCreationTime(ExpandPathWithoutBackslash);
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }

        /// <summary>
        /// Gives the expanded path with its trailing backslash; converting a null XDir throws.
        /// </summary>
        public static implicit operator string(XDir d)
        {
            return d.ExpandPath;
        }
        /// <summary>
        /// Unlike the string conversion, returns the unexpanded Path, which is null when the
        /// constructor got null.
        /// </summary>
        public override string ToString()
        {
            return Path;
        }
    }
}
