/*
 * Wraps a file path, storing it as given and with environment variables expanded, plus an XDir for
 * its directory. Exists checks the expanded path, and the string conversion yields the expanded
 * path.
 */
using System;
using System.IO;
using System.Reflection;
using ZENTAVIK.SELNELIX.PassageDrive;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class XFile
    {
        public string Path { get; private set; } = null;
        public string ExpandPath { get; private set; } = null;
        public XDir DirPath { get; set; }
        public bool Exists
        {
            get { return ExistsFile(); }
        }
        public XFile(string filePath)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", ".ctor");
            try
            {
                if(filePath != null)
                {
                    Path = filePath;
                    ExpandPath = Environment.ExpandEnvironmentVariables(Path);
                    // DirPath comes from the unexpanded path, so it keeps any %VAR% references and
                    // expands them itself; for example, "%TEMP%\a.txt" gives an XDir built from
                    // "%TEMP%".
                    string dirPath = System.IO.Path.GetDirectoryName(filePath);
                    DirPath = new XDir(dirPath);
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, ".ctor");
                Path = null;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", ".ctor");
        }
        /// <summary>
        /// Returns false for a null path, since File.Exists returns false rather than throwing, and
        /// also on any logged error.
        /// </summary>
        private bool ExistsFile()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "Path:" + ExpandPath, MethodBase.GetCurrentMethod().Name);
            bool result = false;
            try
            {
                result = File.Exists(ExpandPath);
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, String.Format("{0}", result), MethodBase.GetCurrentMethod().Name);
            return result;
        }

        /// <summary>
        /// Converting a null XFile throws here.
        /// </summary>
        public static implicit operator string(XFile f)
        {
            return f.ExpandPath;
        }
    }
}
