/*
 * Registers one Box Drive account for the current Windows user and prepares the Box desktop app at
 * logon. Load reads the account from the Box preferences registry key under the current user,
 * builds a BoxDriveAccount, optionally loads its workspace info, and adds it to the collection
 * kept by the base class. InitializeUserLogon works only on the first account in that collection.
 * For non-admin users it may redirect the Box location on an ephemeral drive, then starts Box if
 * no process named Box is running. It then polls the registry for the sync folder and waits for
 * that folder and the workspace root to appear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Diagnostics.Contracts;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// class of BoxDrive
    /// </summary>
    public class BoxDrive : RemoteStorageBase
    {
        /// <summary>
        /// the workspace file name of the remote storage
        /// </summary>
        public override string WorkspaceFileName
        {
            // Fixed names that the base class uses to find this storage's workspace file, account
            // table, workspace XML node and app table; changing any of them points the base class
            // at different stored data.
            get { return "BoxDrive.xml"; }
        }

        /// <summary>
        /// the account table name of the remote storage
        /// </summary>
        public override string AccountTableName
        {
            get { return "BoxDrive"; }
        }

        /// <summary>
        /// the workspace xml name of the remote storage
        /// </summary>
        public override string WorkspaceXmlName
        {
            get { return "BoxDriveXml"; }
        }

        /// <summary>
        /// the app table name of the remote storage
        /// </summary>
        public override string AppTableName
        {
            get { return "BoxDriveApp"; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="requireLoadWorkSpace">True:load the workspace info</param>
        /// <param name="user">userinfo</param>
        public BoxDrive(bool requireLoadWorkSpace, UserInfo user = null)
          : this(true, requireLoadWorkSpace, user)
        { }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="load">True:execute base.Load(), False:not execute base.Load()</param>
        /// <param name="requireLoadWorkSpace">True:load the workspace info</param>
        /// <param name="user">userinfo</param>
        public BoxDrive(bool load, bool requireLoadWorkSpace, UserInfo user = null)
          : base(load, requireLoadWorkSpace, user)
        {
            // Any work that base.Load does runs in the base constructor before this body, so
            // LastError logged on exit already reflects it.
            Log.Write(LogLevels.DeepDebug,
              LogTypes.Enter, 0, null, "BoxDrive");

            Log.Write(LogLevels.DeepDebug,
              LogTypes.Exit, 0, string.Format("LastError[{0}]", LastError), "BoxDrive");
        }

        /// <summary>
        /// allocate the RemoteStorageAccount
        /// </summary>
        /// <returns>allocated RemoteStorageAccount</returns>
        public override IRemoteStorageAccount AllocateAccount()
        {
            // Gives the base class a Box-specific account object whenever it needs an empty
            // account to fill.
            return new BoxDriveAccount();
        }

        /// <summary>
        /// load the account info
        /// </summary>
        /// <returns>0:success, not0:error</returns>
        public override int Load()
        {
            // ret reports only an unexpected exception (1); the normal failure cases leave ret at
            // 0 and report through LastError instead.
            int ret = 0;

            Log.Write(LogLevels.DeepDebug,
              LogTypes.Enter, ret, null, "Load");

            try
            {
                // When the Box app is not installed, nothing is read and no account is added, yet
                // the method still returns 0.
                if (!Env.RemoteStorageApp.AppInstalled)
                {
                    LastError = PsgdErr.SyncAppNotInstalled;
                }
                else
                {
                    string cid = string.Empty;          // login name
                    string id = string.Empty;           // boxDriveUserID
                    string tenantId = string.Empty;     // enterprise id
                    string userFolderPath = string.Empty;
                    string userFolderPathDefault = string.Empty;
                    string displayUserName = string.Empty;
                    string userEmail = string.Empty;
                    string cachePath = string.Empty;
                    string unsyncedFilesPath = string.Empty;
                    
                    bool requireReadFileOnDemand = true;

                    using (RegistryKey boxKey = Registry.CurrentUser.OpenSubKey(@"Software\Box\Box\preferences"))
                    {
                        if (boxKey != null)
                        {
                            // All values stay empty strings when the preferences key is missing,
                            // and then no account is added.
                            cid = boxKey.GetValue("login_name", string.Empty)?.ToString();
                            id = boxKey.GetValue("user_id", string.Empty)?.ToString();
                            tenantId = boxKey.GetValue("enterprise_id", string.Empty)?.ToString();
                            // When sync_directory_path is absent the folder falls back to
                            // %userprofile%\box, the same value kept below as the original folder,
                            // so a missing value looks like an unchanged folder.
                            userFolderPath = boxKey.GetValue("sync_directory_path", "%userprofile%\\box")?.ToString();
                            userFolderPathDefault = "%userprofile%\\box";
                            displayUserName = boxKey.GetValue("display_user_name", string.Empty)?.ToString();
                            // The email and Cid both come from login_name, so the emptiness check
                            // below is really a check that Box has a logged-in user.
                            userEmail = boxKey.GetValue("login_name", string.Empty)?.ToString();
                            // Cache and unsynced-file folders are fixed paths under local app
                            // data; they are not read from the registry and are set only when the
                            // preferences key exists.
                            cachePath = (string)new XDir(@"%LOCALAPPDATA%\Box\Box\cache");
                            unsyncedFilesPath = (string)new XDir(@"%LOCALAPPDATA%\Box\Box\unsyncedFiles");
                        }
                    }

                    // A missing key or an empty login_name gives StorageAccountLoginNameEmpty and
                    // no account, so later calls see Count == 0.
                    if (string.IsNullOrEmpty(userEmail))
                    {
                        LastError = PsgdErr.StorageAccountLoginNameEmpty;
                    }
                    else
                    {
                        // On-demand reading is always enabled, and BoxLocation and Workspaces
                        // start as null; BoxLocation has to be set by the ephemeral-drive steps
                        // before InitializeUserLogon compares the sync path with it.
                        BoxDriveAccount account = new BoxDriveAccount
                        {
                            Cid = cid,
                            Id = id,
                            IsChangedUserFolder = false,
                            ConfiguredTenantId = tenantId,
                            DisplayName = displayUserName,
                            EnabledOnDemand = requireReadFileOnDemand,
                            OriginalUserFolder = new XDir(userFolderPathDefault),
                            UserEmail = userEmail,
                            UserFolder = new XDir(userFolderPath),
                            OriginalCacheDir = new XDir(cachePath),
                            CacheDir = new XDir(cachePath),
                            OriginalUnsyncdDir = new XDir(unsyncedFilesPath),
                            UnsyncdDir = new XDir(unsyncedFilesPath),
                            BoxLocation = null,
                            Workspaces = null
                        };

                        // The result of the workspace load is ignored, so the account is added
                        // even when its user folder does not exist yet.
                        if (RequireLoadWorkSpace)
                        {
                            Load_WorkspaceInfo(account);
                        }

                        Add(account);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Load");
                ret = 1;
            }

            Log.Write(LogLevels.DeepDebug,
              LogTypes.Exit, ret, null, "Load");

            return ret;
        }

        protected override int Load_WorkspaceInfo(IRemoteStorageAccount account)
        {
            int ret = 0;
            // The workspace info is loaded only when the expanded user folder already exists on
            // disk; otherwise 1 is returned and the base loader is never called.
            DirectoryInfo di = new DirectoryInfo(account.UserFolder.ExpandPathWithoutBackslash);
            if(di.Exists)
            {
                ret = base.Load_WorkspaceInfo(account);
            }
            else
            {
                ret = 1;
            }

            return ret;
        }

        /// <summary>
        /// Initialize for user logon
        /// </summary>
        /// <returns>Success:success, other:error</returns>
        public override PsgdErr InitializeUserLogon()
        {
            Log.Write(LogLevels.DeepDebug,
              LogTypes.Enter, 0, null, "InitializeUserLogon");

            PsgdErr iRet = PsgdErr.Success;

            // Every later step uses this[0], so an empty collection must stop here before
            // indexing.
            if (this.Count == 0)
            {
                return PsgdErr.StorageAccountNotExist;
            }

            // Admin users only get the flag set on the first account; Box is not started and no
            // folders are waited for.
            if (User.IsAdminUser)
            {
                BoxDriveAccount account = this[0] as BoxDriveAccount;
                if (account != null)
                {
                    account.IsAdminUser = true;
                }

                return PsgdErr.Success;
            }

            try
            {
                BoxDriveAccount account = this[0] as BoxDriveAccount;
                string boxFile = string.Empty;

                // RunCommand is the full command line of the Box app, which is split below into
                // executable and arguments.
                boxFile = (Env.RemoteStorageApp as BoxDriveApp).RunCommand;

                if (Env.IsUsingEphemeralDrive)
                {
                    iRet = account.Reset(true, 5000);

                    // The result of Reset is overwritten here, so only the location change and the
                    // cache redirect decide whether Box is started.
                    iRet = account.ChangeCustomBoxLocation(User);
                    if (iRet == PsgdErr.Success)
                    {
                        iRet = account.ExecuteRedirectBoxCache(User);
                    }
                }

                if (iRet == PsgdErr.Success)
                {
                    Process appProcess = null;

                    try
                    {
                        Process[] boxProcesses = null;

                        try
                        {
                            // If a process named Box already runs, it is reused and no new
                            // instance is started.
                            boxProcesses = Process.GetProcessesByName("Box");
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "InitializeUserLogon");
                        }

                        if (boxProcesses.Length > 0)
                        {
                            appProcess = boxProcesses[0];
                        }
                        else
                        {
                            // start Box Drive, up to 5 tries
                            string appName = null;
                            string commandLine = "";

                            // For a quoted command such as "C:\B\Box.exe" /s, ".exe" is found at
                            // index 9, so the end index is 13 (the closing quote); appName becomes
                            // C:\B\Box.exe and commandLine starts after the quote as " /s".
                            if (boxFile[0] == '"')
                            {
                                int appPathendIndex = boxFile.IndexOf(".exe", 1) + 4;

                                appName = boxFile.Substring(1, appPathendIndex - 1);
                                commandLine = boxFile.Substring(appPathendIndex + 1);
                            }
                            else
                            {
                                // For an unquoted C:\B\Box.exe /s, ".exe" is at index 8, the end
                                // index is 12, appName is C:\B\Box.exe and commandLine is " /s".
                                int appPathendIndex = boxFile.IndexOf(".exe", 0) + 4;

                                appName = boxFile.Substring(0, appPathendIndex);
                                commandLine = boxFile.Substring(appPathendIndex);
                            }

                            // Up to five start attempts with one second between them; the loop
                            // stops at the first process that has not already exited.
                            for (int reTryCount = 5; reTryCount > 0; reTryCount--)
                            {
                                Log.Write(LogLevels.Debug,
                                  LogTypes.Information, 0, "App: " + appName + ", command: " + commandLine, "InitializeUserLogon");

                                appProcess = Process.Start(appName, commandLine);

                                if (appProcess != null && (!appProcess.HasExited))
                                {
                                    break;
                                }

                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "InitializeUserLogon");
                        iRet = PsgdErr.SyncAppNotStart;
                    }
                }

                if (iRet == PsgdErr.Success)
                {
                    string syncPath = string.Empty;
                    int sleepMilliseconds = 2000;

                    // Polls the preferences key up to 60 times, 2 seconds apart, so Box has about
                    // two minutes to publish its sync folder.
                    for (int retry = 60; retry > 0; retry--)
                    {
                        using (RegistryKey boxKey = Registry.CurrentUser.OpenSubKey(@"Software\Box\Box\preferences"))
                        {
                            if (boxKey != null)
                            {
                                syncPath = boxKey.GetValue("sync_directory_path", null)?.ToString();
                                Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "SyncPath:" + syncPath, "InitializeUserLogon");
                                if (!string.IsNullOrEmpty(syncPath))
                                {
                                    if (!Env.IsUsingEphemeralDrive)
                                        break;

                                    // On an ephemeral drive the path is accepted only once it
                                    // contains the redirected Box location, so a stale path from
                                    // before the redirect keeps the loop waiting.
                                    if (syncPath.Contains((string)account.BoxLocation))
                                    break;
                                }
                            }
                        }

                        // Clearing the value after an attempt that did not break means that, once
                        // all attempts run out, syncPath is empty and the code below reports
                        // SyncAppPathChange instead of using a non-matching path.
                        syncPath = null;
                        System.Threading.Thread.Sleep(sleepMilliseconds);
                    }

                    if (iRet == PsgdErr.Success)
                    {
                        if (String.IsNullOrEmpty(syncPath))
                        {
                            iRet = PsgdErr.SyncAppPathChange;
                        }
                        else if ((string)account.UserFolder != syncPath)
                        {
                            Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0,
                                "UserFolder old:" + account.UserFolder.ExpandPath + ", new:" + syncPath, "InitializeUserLogon");

                            // A sync folder that differs from the one loaded from the registry
                            // replaces the account's user folder, so later checks and workspace
                            // paths use the folder Box reports now.
                            account.UserFolder = new XDir(syncPath);
                        }
                        else
                        {
                            Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0,
                                "UserFolder:" + syncPath, "InitializeUserLogon");
                        }
                    }
                }

                if (iRet == PsgdErr.Success)
                {
                    // Waits up to 20 seconds for the sync folder and then up to 40 seconds for the
                    // workspace root inside it; neither wait changes iRet, so a timeout still
                    // returns the earlier result.
                    int retryCount = 20;
                    while (retryCount > 0)
                    {
                        if (System.IO.Directory.Exists(account.UserFolder.ExpandPathWithoutBackslash))
                        {
                            Log.Write(LogLevels.Debug,
                              LogTypes.Information, 0, "found SyncPath:" + account.UserFolder.ExpandPathWithoutBackslash, "InitializeUserLogon");
                            break;
                        }
                        retryCount--;
                        System.Threading.Thread.Sleep(1000);
                    }

                    retryCount = 40;
                    while (retryCount > 0)
                    {
                        if (System.IO.Directory.Exists(account.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME))
                        {
                            Log.Write(LogLevels.Debug,
                              LogTypes.Information, 0, "found root:" + account.UserFolder.ExpandPath + Env.WORKSPACE_ROOT_FOLDERNAME, "InitializeUserLogon");
                            break;
                        }
                        retryCount--;
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and the method returns whatever iRet held when it was
                // thrown.
                Log.WriteException(ex.HResult, ex, "InitializeUserLogon");
            }

            Log.Write(LogLevels.DeepDebug,
              LogTypes.Exit, (int)iRet, null, "InitializeUserLogon");

            return iRet;
        }
    }
}
