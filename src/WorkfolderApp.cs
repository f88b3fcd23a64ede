using Microsoft.Win32;
using System;
using System.Data;


namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class WorkfolderApp : FileOndemandApp
    {
        public override Version Version { get; set; }
        public override bool AppInstalled { get => IsInstalled(); }
        public override string CacheDirName { get => "WorkfolderCacheLog"; }

        public WorkfolderApp()
        {
            Version = new Version("0.0.0.0");
        }

        public Boolean IsInstalled()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            Boolean rtn = true;

            try
            {
                using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\WorkFolders\Partnership\Microsoft.SyncShare.UserData", false))
                {
                    // Counts as installed only when the partnership key exists and has a
                    // LocalFolder value, whatever that value contains. A registry error also
                    // counts as not installed.
                    rtn = ((subkey != null) ? subkey.GetValue("LocalFolder") != null : false);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                rtn = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");

            return rtn;
        }

        public override void GetAppInfoHeader(DataTable dt)
        {
            dt.Columns.Add("RecordDate", typeof(DateTime));
        }
        public override void GetAppInfo(DataRow dr)
        {
            dr["RecordDate"] = DateTime.Now;
        }
        public override int WaitProcessFinish(int waitsec)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0);
            int rtn = 0;

            rtn = WaitProcessFinish(waitsec, "Explorer");

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, rtn, "");

            return rtn;
        }

        /// <summary>
        /// Fixed at false, where OneDriveApp returns true.
        /// </summary>
        public override bool IsSupportEphemeralDrive()
        {
            return false;
        }
    }
}
