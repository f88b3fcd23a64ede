/*
 * Reads Box's machine-wide install details from HKEY_LOCAL_MACHINE once, at construction: version,
 * install path, custom location and Run entry. It answers installation, cache-status and process
 * questions from them. Installed status depends entirely on that cached version, so an existing
 * instance does not see a later install or removal. File attribute flags are turned into log and
 * view statuses, with the Offline flag meaning no local copy.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Threading.Tasks;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class BoxDriveApp : IRemoteStorageApp
    {
        /// <summary>
        /// Stays 0.0.0 when the key or value is missing or cannot be parsed, which IsInstalled
        /// treats as not installed.
        /// </summary>
        public Version Version { get; private set; }

        public string CacheDirName
        {
            get
            {
                return "BoxDriveCacheLog";
            }
        }

        public string InstallPath { get; private set; }

        public string CustomBoxLocation { get; private set; }

        public string RunCommand { get; private set; }

        public bool IsUncacheSupport
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Re-runs IsInstalled on each read, but that only looks at the Version read by the
        /// constructor.
        /// </summary>
        public bool AppInstalled
        {
            get
            {
                return IsInstalled();
            }
        }

        public BoxDriveApp()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            try
            {
                // Set before reading the registry so that a missing key, or a version string that
                // makes the Version constructor throw, leaves 0.0.0 rather than null; in the
                // throwing case InstallPath and CustomBoxLocation also stay unset.
                Version = new Version("0.0.0");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box\", false))
                {
                    if (key != null)
                    {
                        Version = new Version((string)key.GetValue("Version", "0.0.0"));
                        InstallPath = (key.GetValue("InstallPath", null))?.ToString();
                        CustomBoxLocation = (key.GetValue("CustomBoxLocation", null))?.ToString();
                    }
                }

                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (key != null)
                    {
                        // RunCommand stays null when the Run key is missing, and becomes empty
                        // when the key exists without a Box entry.
                        RunCommand = key.GetValue("Box", string.Empty)?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, MethodBase.GetCurrentMethod().Name);
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// インストールされているか判定
        /// レジストリのバージョン情報がnullなものなら未インストール扱い
        /// それ以外ならインストール済み
        /// </summary>
        /// <returns></returns>
        public bool IsInstalled()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodInfo.GetCurrentMethod().Name);
            bool installed = false;
            try
            {
                // Any version that compares unequal to 0.0.0 counts as installed.
                if (Version != null && Version.CompareTo(new Version("0.0.0")) != 0)
                {
                    installed = true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "IsInstalled");
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", MethodInfo.GetCurrentMethod().Name);
            return installed;
        }

        /// <summary>
        /// Always reports success without doing anything, in line with IsUncacheSupport being
        /// false.
        /// </summary>
        public int UncacheFile(string path)
        {
            return 0;
        }

        /// <summary>
        /// 属性からBoxのログに出力するStatusを生成する
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, $"attrib:{attributes:X}", MethodInfo.GetCurrentMethod().Name);
            RemoteStorageFileCacheLogStatus status = RemoteStorageFileCacheLogStatus.Uncached;

            // Directories are always logged as Uncached; for files only the Offline flag decides,
            // so a file with Offline set is Uncached and one without it is Cached.
            if ((attributes & Win32API.FileAttributes.Directory) == 0)
            {
                if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
                {
                    status = RemoteStorageFileCacheLogStatus.Uncached;
                }
                else
                {
                    status = RemoteStorageFileCacheLogStatus.Cached;
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "status=" + status.ToString(), MethodInfo.GetCurrentMethod().Name);
            return status;
        }

        /// <summary>
        /// 属性からBoxのViewに出力するStatusを生成する
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, $"attrib:{attributes:X}", MethodInfo.GetCurrentMethod().Name);
            RemoteStorageFileCacheViewStatus status = RemoteStorageFileCacheViewStatus.NoCache;

            // Offline takes precedence over System, so a file with both flags is NoCache; System
            // alone gives LocalFile, and neither gives Unpinned. Directories get no special case.
            if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
            {
                status = RemoteStorageFileCacheViewStatus.NoCache;
            }
            else if ((attributes & Win32API.FileAttributes.System) == Win32API.FileAttributes.System)
            {
                status = RemoteStorageFileCacheViewStatus.LocalFile;
            }
            else
            {
                status = RemoteStorageFileCacheViewStatus.Unpinned;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "status=" + status.ToString(), MethodInfo.GetCurrentMethod().Name);
            return status;
        }

        public bool IsFileCacheExist(Win32API.FileAttributes attributes)
        {
            bool cached = false;

            // Same rule as the log status but without the directory case: anything without
            // Offline, folders included, counts as cached.
            if ((attributes & Win32API.FileAttributes.Offline) == Win32API.FileAttributes.Offline)
            {
                cached = false;
            }
            else
            {
                cached = true;
            }

            return cached;
        }


        /// <summary>
        /// Defines the columns GetAppInfo fills; run it once per table before adding rows.
        /// </summary>
        public void GetAppInfoHeader(DataTable dt)
        {
            dt.Columns.Add("RecordDate", typeof(DateTime));
            dt.Columns.Add("Version", typeof(string));
            dt.Columns.Add("InstallPath", typeof(string));
            dt.Columns.Add("CustomBoxLocation", typeof(string));
            dt.Columns.Add("RunCommand", typeof(string));
        }

        public void GetAppInfo(DataRow dr)
        {
            // RecordDate is the local time of this call, not the time the constructor read the
            // registry.
            dr["RecordDate"] = DateTime.Now;
            dr["Version"] = Version.ToString();
            dr["InstallPath"] = InstallPath;
            dr["CustomBoxLocation"] = CustomBoxLocation;
            dr["RunCommand"] = RunCommand;
        }

        /// <summary>
        /// Box正常終了確認 waitsec秒待つ
        /// </summary>
        /// <returns>0以外はエラー</returns>
        public int WaitProcessFinish(int waitsec)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, MethodInfo.GetCurrentMethod().Name);
            int retVal = 0;

            try
            {
                string processName = "Box";
                // Polls once a second for up to waitsec checks, so a waitsec of 5 allows about 5
                // seconds; it returns 0 even if Box is still running at the end, and only an
                // exception yields 10000. A waitsec of 0 or less checks nothing.
                for (int i = 0; i < waitsec; i++)
                {
                    Process[] processes = Process.GetProcessesByName(processName);
                    if (processes.Length <= 0)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, processName + " was finished.", "WaitProcessFinish");
                        break;
                    }
                    else
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, processName + " is running.", "WaitProcessFinish");
                        Task.Delay(1000).Wait();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, MethodInfo.GetCurrentMethod().Name);
                retVal = 10000;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retVal, null, MethodInfo.GetCurrentMethod().Name);
            return retVal;
        }

        /// <summary>
        /// エフェメラルドライブの使い切りサポート
        /// </summary>
        /// <returns></returns>
        public bool IsSupportEphemeralDrive()
        {
            return true;
        }
    }

}
