using System;
using System.Data;
using System.Windows;
using Microsoft.Win32;


namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class OneDriveApp : FileOndemandApp
    {
        public override string CacheDirName { get => "OneDriveCacheLog"; }
        public XDir CurrentVersionPath { get; set; }

        public XFile OneDriveTrigger { get; set; }

        public override bool AppInstalled
        {
            get { return IsInstalled(); }
        }

        public OneDriveApp()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");

            try
            {
                Version = new Version("0.0.0.0");
                CurrentVersionPath = null;
                OneDriveTrigger = null;

                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\", false))
                {
                    if (subkey != null)
                    {
                        Version = new Version((String)subkey.GetValue("Version", "0.0.0.0"));
                        CurrentVersionPath = new XDir((String)(subkey.GetValue("CurrentVersionPath", null)));
                        OneDriveTrigger = new XFile((String)(subkey.GetValue("OneDriveTrigger", null)));
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0);
        }

        public Boolean IsInstalled()
        {
            Boolean rtn = true;
            if (Version.CompareTo(new Version("0.0.0.0")) == 0)
            {
                rtn = false;
            }
            return rtn;
        }

        /// <summary>
        /// The default of 15 applies only when the call goes through an OneDriveApp reference; a
        /// call through FileOndemandApp must pass waitsec.
        /// </summary>
        public override int WaitProcessFinish(int waitsec = 15)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0);
            int rtn = 0;

            rtn = WaitProcessFinish(waitsec, "OneDrive");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, rtn);

            return rtn;
        }

        /// <summary>
        /// Columns.Add throws on a duplicate name, so this runs once per table. GetAppInfo then
        /// fills a row of that table using the same four column names.
        /// </summary>
        public override void GetAppInfoHeader(DataTable dt)
        {
            dt.Columns.Add("RecordDate", typeof(DateTime));
            dt.Columns.Add("Version", typeof(string));
            dt.Columns.Add("CurrentVersionPath", typeof(string));
            dt.Columns.Add("OneDriveTrigger", typeof(string));
        }
        public override void GetAppInfo(DataRow dr)
        {
            dr["RecordDate"] = DateTime.Now;
            dr["Version"] = Version.ToString();
            dr["CurrentVersionPath"] = CurrentVersionPath?.ExpandPath;
            dr["OneDriveTrigger"] = OneDriveTrigger?.ExpandPath;
        }

        public override bool IsSupportEphemeralDrive()
        {
            return true;
        }
    }
}
