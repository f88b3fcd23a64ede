/*
 * Holds the per-user record that maps Windows user shell folders to redirected locations and
 * builds the throwaway folders of a one-time workspace. A new UserInfo captures the current user
 * from Env, reads each folder's present path from the registry into MigrateUserShellFolders, and
 * then derives OnetimeUserShellFolders from the same keys, so the second step depends on the
 * first. SelectEnv later fills each entry's To path under the chosen account and workspace.
 * CreateOnetimeEnv and DeleteOnetimeEnv create and remove the one-time folders. Most methods catch
 * exceptions, log them and return a status code, and CtorStatus records whether construction fully
 * succeeded.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Pairs a shell folder's current location (From, read from the registry) with its redirect
    /// target (To, set by UserInfo.SelectEnv); either side may be null.
    /// </summary>
    [Serializable()]
    public class MigrateUserShellFolder
    {
        public XDir From { get; set; }
        public XDir To { get; set; }
        public override string ToString()
        {
            // XDir values format through their ToString, so unexpanded paths appear and a null
            // side prints empty.
            return String.Format("From:{0}, To:{1}", From, To);
        }
    }
    [Serializable()]
    public class UserInfo
    {
        /// <summary>
        /// Backing field for Migrated; once it is true, it cannot be reset to false through the
        /// property.
        /// </summary>
        private bool _Migrated = false;

        /// <summary>
        /// True when a new-record construction got through both folder steps without error; a
        /// construction with _new false also ends with it true.
        /// </summary>
        public bool CtorStatus { get; private set; }

        public DateTime RecordDate { get; set; }
        public string Sid { get; set; }
        public string DomainName { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsAdminUser { get; set; }
        ///////////////////////////////////////////////////////////
        // Before migration (return values of SHGetKnownFolderPath)
        ///////////////////////////////////////////////////////////
        public XDir UserProfileDir { get; set; }
        public XDir AppDataDir { get; set; }
        public XDir LocalAppDataDir { get; set; }
        public XDir PsgdUserDataDir { get; set; }
        /// <summary>
        /// After SetMigrateUserShellFoldersFrom, holds one entry per UserShellFolder value, or none
        /// if the registry key is missing; its key set also defines OnetimeUserShellFolders.
        /// </summary>
        public Dictionary<UserShellFolder, MigrateUserShellFolder> MigrateUserShellFolders { get; set; }
        /// <summary>
        /// Set by SetMigrateUserShellFoldersFrom even when the registry key was absent; SelectEnv
        /// refuses to run until it is true.
        /// </summary>
        public bool IsSetMigrateUserShellFoldersFrom { get; set; }
        public DateTime LastUseTime { get; set; }
        public string LastUseOneDriveId { get; set; }
        public string LastUseWorkspaceId { get; set; }
        /// <summary>
        /// The setter routes through SetMigrated, so assigning false after true has no effect.
        /// </summary>
        public bool Migrated
        {
            get { return _Migrated; }
            set { SetMigrated(value); }
        }
        public IRemoteStorageAccount RemoteStorageAccount { get; set; }
        public WorkspaceInfo Workspace { get; set; }
        ///////////////////////////////////////////////////////////
        // Onetime folder environment
        ///////////////////////////////////////////////////////////
        public Dictionary<UserShellFolder, XDir> OnetimeUserShellFolders { get; set; }

        /// <summary>
        /// With _new false, only IsAdminUser, RemoteStorageAccount and Workspace are reset and
        /// CtorStatus ends true; every other property stays at its default for the caller to fill
        /// in. With _new true, result records the first failing step: 1 for the registry read, 2
        /// for the one-time folder setup, 3 for an exception.
        /// </summary>
        public UserInfo(bool _new = true)
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "UserInfo", ".ctor");
            try
            {
                IsAdminUser = false;
                RemoteStorageAccount = null;
                Workspace = null;
                if(_new)
                {
                    RecordDate = DateTime.Now;
                    Sid = Env.User.Sid;
                    DomainName = Env.User.DomainName;
                    Name = Env.User.Name;
                    DisplayName = Env.User.DisplayName;
                    // Each of these keeps the %VAR% text as Path and expands it once for the
                    // current process.
                    UserProfileDir = new XDir("%USERPROFILE%");
                    AppDataDir = new XDir("%APPDATA%");
                    LocalAppDataDir = new XDir("%LOCALAPPDATA%");
                    PsgdUserDataDir = new XDir(Env.CurrentUserDataDir.Path);
                    // new DateTime() equals DateTime.MinValue (0001-01-01 00:00), which SelectEnv
                    // later replaces with the current time.
                    LastUseTime = new DateTime();
                    LastUseOneDriveId = null;
                    LastUseWorkspaceId = null;
                    _Migrated = false;
                    ///////////////////////////////////////////////////////////
                    // Before migration (return values of SHGetKnownFolderPath)
                    ///////////////////////////////////////////////////////////
                    if(SetMigrateUserShellFoldersFrom() != 0)
                    {
                        result = 1;
                    }
                    ///////////////////////////////////////////////////////////
                    // After migration
                    ///////////////////////////////////////////////////////////
                    if(result == 0)
                    {
                        // Runs only after the registry step succeeded, because the one-time
                        // folders are built from the keys of MigrateUserShellFolders.
                        if(SetOnetimeUserShellFolders() != 0)
                        {
                            result = 2;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, ".ctor");
                result = 3;
            }
            if(result == 0)
            {
                CtorStatus = true;
            }
            else
            {
                CtorStatus = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "UserInfo", ".ctor");
        }
        /// <summary>
        /// The two dictionaries format as their type name, not their contents.
        /// </summary>
        public override string ToString()
        {
            string retval;
            retval = "Name:" + Name + ", Sid:" + Sid + ", ";
            retval += String.Format("CtorStatus:{0}, ", CtorStatus);
            retval += String.Format("IsAdminUser:{0}, ", IsAdminUser);
            retval += "DomainName:" + DomainName + ", DisplayName:" + DisplayName + ", ";
            retval += String.Format("LastUseTime:{0}, ", LastUseTime);
            retval += String.Format("AppDataDir:{0}, ", AppDataDir);
            retval += String.Format("UserProfileDir:{0}, ", UserProfileDir);
            retval += String.Format("LocalAppDataDir:{0}, ", LocalAppDataDir);
            retval += String.Format("PsgdUserDataDir:{0}, ", PsgdUserDataDir);
            retval += String.Format("Migrated:{0}, ", Migrated);
            retval += String.Format("IsSetMigrateUserShellFoldersFrom:{0}, ", IsSetMigrateUserShellFoldersFrom);
            retval += String.Format("MigrateUserShellFolders:{0}, ", MigrateUserShellFolders);
            retval += String.Format("OnetimeUserShellFolders:{0}, ", OnetimeUserShellFolders);
            retval += String.Format("RecordDate:{0}, ", RecordDate);
            retval += String.Format("RemoteStorageAccount:{0}, ", RemoteStorageAccount);
            retval += "LastUseOneDriveId:" + LastUseOneDriveId + ", LastUseWorkspaceId:" + LastUseWorkspaceId + ", ";
            retval += String.Format("Workspace:{0}", Workspace);
            return retval;
        }
        /// <summary>
        /// Acts as a one-way latch: the value is stored only while _Migrated is still false.
        /// </summary>
        private void SetMigrated(bool migrated)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            if(_Migrated == false)
            {
                _Migrated = migrated;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", MethodBase.GetCurrentMethod().Name);
        }
        /// <summary>
        /// Points each MigrateUserShellFolders entry's To at &lt;account user
        /// folder&gt;\&lt;WORKSPACE_ROOT_FOLDERNAME&gt;\&lt;workspace folder&gt;\&lt;shell folder
        /// name&gt; and records the account and workspace as last used. Returns AssociateEnvStatus
        /// if the registry step has not run, and MigrateFolderSet if building the paths throws. A
        /// null account or workspace returns Success without changing anything.
        /// </summary>
        public PsgdErr SelectEnv(IRemoteStorageAccount remoteStorageAccount, WorkspaceInfo workspace)
        {
            PsgdErr status = PsgdErr.Success;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, (int)status, "", MethodBase.GetCurrentMethod().Name);
            do
            {
                if(remoteStorageAccount == null || workspace == null)
                {
                    break;
                }
                if(IsSetMigrateUserShellFoldersFrom == false)
                {
                    status = PsgdErr.AssociateEnvStatus;
                    break;
                }
                try
                {
                    ///////////////////////////////////////////////////////////
                    // Setup folder redirction path
                    ///////////////////////////////////////////////////////////
                    string workspacePath = remoteStorageAccount.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
                    foreach(UserShellFolder usf in MigrateUserShellFolders.Keys)
                    {
                        // For example, usf Documents with workspace folder "W1" gives
                        // "...\<root>\W1\Documents"; the last part comes from the enum's ToString.
                        MigrateUserShellFolders[usf].To = new XDir(workspacePath + "\\" + workspace.FolderName + "\\" + usf.ToString());
                    }

                    // Update last use information
                    RemoteStorageAccount = remoteStorageAccount;
                    // The last-use fields are set only after every To path was built, so a failure
                    // above leaves them at their previous values.
                    Workspace = workspace;
                    LastUseTime = DateTime.Now;
                    LastUseOneDriveId = remoteStorageAccount.Id;
                    LastUseWorkspaceId = workspace.Id;
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, MethodBase.GetCurrentMethod().Name);
                    status = PsgdErr.MigrateFolderSet;
                    break;
                }
                // This runs outside the try, so exceptions from these account calls reach the
                // caller.
                if (Env.IsUsingEphemeralDrive && workspace.IsOnetime)
                {
                    // Do not save ONETIME workspace settings to locakl machine drive; opt-in files distroy local settings.
                    remoteStorageAccount.RestoreRemoteStoragePath("");
                    remoteStorageAccount.Reset();
                }
            } while(false);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)status, "", MethodBase.GetCurrentMethod().Name);
            return status;
        }
        /// <summary>
        /// Rebuilds MigrateUserShellFolders from the current user's Explorer "Shell Folders"
        /// registry key and returns 0, or 1 if anything threw. Each UserShellFolder value gets
        /// exactly one entry. Its From is the registry path, or null when the member is unmapped or
        /// the value is absent, and its To starts null.
        /// </summary>
        public int SetMigrateUserShellFoldersFrom()
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, null, MethodBase.GetCurrentMethod().Name);
            do
            {
                try
                {
                    // A fresh dictionary on each call, so repeated calls never hit duplicate keys,
                    // but they also discard any To paths set by SelectEnv.
                    MigrateUserShellFolders = new Dictionary<UserShellFolder, MigrateUserShellFolder>();
                    using(RegistryKey usfKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"))
                    {
                        // A missing key leaves the dictionary empty, yet the step is still marked
                        // as done below.
                        if(usfKey != null)
                        {
                            foreach(UserShellFolder usf in Enum.GetValues(typeof(UserShellFolder)))
                            {
                                // Key name list of "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders"
                                // {374DE290-123F-4565-9164-39C4925E467B}
                                // AppData
                                // Cache
                                // Cookies
                                // {4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}
                                // {56784854-C6CB-462B-8169-88E350ACB882}
                                // Desktop
                                // Favorites
                                // History
                                // Local AppData
                                // My Music
                                // My Pictures
                                // My Video
                                // Personal
                                // SendTo
                                // Type
                                string subKeyName = null;
                                // Only the members handled in this chain are looked up; any other
                                // enum member keeps subKeyName null and gets a null From.
                                if(usf == UserShellFolder.Downloads)
                                {
                                    subKeyName = "{374DE290-123F-4565-9164-39C4925E467B}";
                                }
                                else if(usf == UserShellFolder.SavedGames)
                                {
                                    subKeyName = "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}";
                                }
                                else if(usf == UserShellFolder.Contacts)
                                {
                                    subKeyName = "{56784854-C6CB-462B-8169-88E350ACB882}";
                                }
                                else if(usf == UserShellFolder.Desktop)
                                {
                                    subKeyName = "Desktop";
                                }
                                else if(usf == UserShellFolder.Favorites)
                                {
                                    subKeyName = "Favorites";
                                }
                                else if(usf == UserShellFolder.Music)
                                {
                                    subKeyName = "My Music";
                                }
                                else if(usf == UserShellFolder.Pictures)
                                {
                                    subKeyName = "My Pictures";
                                }
                                else if(usf == UserShellFolder.Videos)
                                {
                                    subKeyName = "My Video";
                                }
                                else if(usf == UserShellFolder.Documents)
                                {
                                    subKeyName = "Personal";
                                }
                                string value = null;
                                if(subKeyName != null)
                                {
                                    // A missing value gives null through ?., so that folder also
                                    // gets a null From.
                                    value = usfKey.GetValue(subKeyName)?.ToString();
                                }
                                XDir path = null;
                                if(value != null)
                                {
                                    path = new XDir(value);
                                }
                                MigrateUserShellFolders.Add(usf, new MigrateUserShellFolder { From = path, To = null });
                                Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "SetMigrateUserShellFoldersFrom " + subKeyName + "=" + value, MethodBase.GetCurrentMethod().Name);
                            }
                        }
                    }
                    // Reached only if nothing above threw.
                    IsSetMigrateUserShellFoldersFrom = true;
                }
                catch(Exception e)
                {
                    Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                    result = 1;
                }
            } while(false);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, null, MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Builds one one-time folder path per key of MigrateUserShellFolders, so it must run after
        /// SetMigrateUserShellFoldersFrom. Returns 1 if anything throws, including on a second
        /// call, because Add would meet keys already present.
        /// </summary>
        private int SetOnetimeUserShellFolders()
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", MethodBase.GetCurrentMethod().Name);
            do
            {
                try
                {
                    // By default the base is <current user data dir>\OnetimeWorkspace; with an
                    // ephemeral drive it is <drive letter>\<user SID>\OnetimeWorkspace instead.
                    string path = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\OnetimeWorkspace";
                    if (Env.IsUsingEphemeralDrive)
                    {
                        path = EphemeralDrive.DriveLetter + "\\" + Env.User.Sid + "\\OnetimeWorkspace";
                    }
                    foreach (UserShellFolder usf in MigrateUserShellFolders.Keys)
                    {
                        // Created lazily inside the loop, so an empty MigrateUserShellFolders
                        // leaves it null, and CreateOnetimeEnv then reports
                        // OnetimeUserShellFolder.
                        if (OnetimeUserShellFolders == null)
                        {
                            OnetimeUserShellFolders = new Dictionary<UserShellFolder, XDir>();
                        }
                        // For example, base "C:\Data\OnetimeWorkspace" and usf Desktop give
                        // "C:\Data\OnetimeWorkspace\Desktop"; TrimEnd keeps a trailing backslash
                        // on the base from doubling.
                        OnetimeUserShellFolders.Add(usf, new XDir(path.TrimEnd(new char[] { '\\' }) + "\\" + usf.ToString()));
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                    result = 1;
                }
            } while (false);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Deletes each one-time folder with its contents, continuing past failures; returns 1 if
        /// any folder could not be removed, else 0, including when no one-time folders exist.
        /// </summary>
        public int DeleteOnetimeEnv()
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", MethodBase.GetCurrentMethod().Name);
            if(OnetimeUserShellFolders != null)
            {
                foreach(UserShellFolder usf in OnetimeUserShellFolders.Keys)
                {
                    try
                    {
                        string path = OnetimeUserShellFolders[usf].ExpandPathWithoutBackslash;
                        if(System.IO.Directory.Exists(path))
                        {
                            // Clears the read-only flag that CreateOnetimeEnv set on the folder
                            // itself before trying to delete it.
                            Win32API.FileAttributes attr = Win32API.GetFileAttributes(path);
                            attr &= ~Win32API.FileAttributes.ReadOnly;
                            Win32API.SetFileAttributes(path, attr);
                            // Makes up to three recursive deletes with errors swallowed, stopping
                            // as soon as the folder is gone.
                            for(int i = 0; i < 3; i++)
                            {
                                try
                                {
                                    Directory.Delete(path, true);
                                }
                                catch(Exception)
                                {
                                }
                                if(!Directory.Exists(path))
                                {
                                    break;
                                }
                            }
                            // A last attempt after Utility.RemoveReadonlyAttribute; if it throws,
                            // the catch below logs the error and marks the result, and the loop
                            // moves on to the next folder.
                            if (System.IO.Directory.Exists(path))
                            {
                                Utility.RemoveReadonlyAttribute(path);
                                Directory.Delete(path, true);
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                        result = 1;
                    }
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Creates each one-time folder, marks it read-only, then copies desktop.ini into it from
        /// the matching From folder. The steps are staged. A null OnetimeUserShellFolders returns
        /// OnetimeUserShellFolder at once. A creation failure returns OnetimeEnviromentCreate and
        /// skips the copy, and a copy failure returns OnetimeInfomationSetting.
        /// </summary>
        public PsgdErr CreateOnetimeEnv()
        {
            PsgdErr result = PsgdErr.Success;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, (int)result, "", MethodBase.GetCurrentMethod().Name);
            if(OnetimeUserShellFolders == null)
            {
                result = PsgdErr.OnetimeUserShellFolder;
            }
            if(result == PsgdErr.Success)
            {
                try
                {
                    foreach (UserShellFolder usf in OnetimeUserShellFolders.Keys)
                    {
                        if (OnetimeUserShellFolders[usf].Exists == false)
                        {
                            OnetimeUserShellFolders[usf].Create();
                        }
                        string folderPath = OnetimeUserShellFolders[usf].ExpandPathWithoutBackslash;
                        // The read-only flag is OR-ed into the existing attributes, so the other
                        // flags are kept.
                        Win32API.FileAttributes attr = Win32API.GetFileAttributes(folderPath);
                        Win32API.SetFileAttributes(folderPath, attr | Win32API.FileAttributes.ReadOnly);
                    }
                }
                catch(Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, MethodBase.GetCurrentMethod().Name);
                    result = PsgdErr.OnetimeEnviromentCreate;
                }
            }
            if(result == PsgdErr.Success)
            {
                try
                {
                    // Every key here also exists in MigrateUserShellFolders, since
                    // OnetimeUserShellFolders was built from its keys.
                    foreach(UserShellFolder usf in OnetimeUserShellFolders.Keys)
                    {
                        // A folder with no source path (no registry value) has no desktop.ini
                        // to copy and is skipped.
                        if (MigrateUserShellFolders[usf].From == null)
                        {
                            continue;
                        }
                        string srcPath = MigrateUserShellFolders[usf].From.ExpandPathWithoutBackslash + "\\desktop.ini";
                        string dstPath = OnetimeUserShellFolders[usf].ExpandPathWithoutBackslash + "\\desktop.ini";
                        if(File.Exists(srcPath))
                        {
                            // Overwrites any desktop.ini already in the one-time folder; a source
                            // folder without one is skipped.
                            File.Copy(srcPath, dstPath, true);
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                    result = PsgdErr.OnetimeInfomationSetting;
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Converting a null UserInfo throws here.
        /// </summary>
        public static implicit operator string(UserInfo u)
        {
            return u.Name;
        }
    }
}
