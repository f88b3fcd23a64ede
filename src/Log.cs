using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Appends one line per call (time, level, type, code, method, message) to the product's log
    /// file in DataDir\Log when the level is within Settings.SystemLogLevel. Logging never throws.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static void Write(LogLevels level, LogTypes type, int code = 0, string message = "", [CallerMemberName] string method = "")
        {
            WriteLine(level, type.ToString(), code, message, method);
        }

        public static void Write(LogLevels level, string message, int code = 0, [CallerMemberName] string method = "")
        {
            WriteLine(level, LogTypes.Information.ToString(), code, message, method);
        }

        public static void WriteException(int hresult, Exception e, [CallerMemberName] string method = "")
        {
            WriteLine(LogLevels.Normal, LogTypes.Exception.ToString(), hresult, e?.ToString(), method);
        }

        private static void WriteLine(LogLevels level, string type, int code, string message, string method)
        {
            try
            {
                // While Settings is still being initialised on this thread, its level reads as
                // None, so nothing is written and the static constructors do not loop.
                if (level == LogLevels.None || level > Settings.SystemLogLevel) return;
                var line = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}\t{5}",
                    DateTime.Now, level, type, code, method, (message ?? "").Replace("\r", "").Replace("\n", " "));
                var dir = Env.DataDir.ExpandPathWithoutBackslash + @"\Log";
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(dir + @"\" + Env.ProductShortName + ".log", line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
