/*
 * Holds one signed-in user's identity, profile folders and a from/to path pair for each user shell
 * folder, plus a list of such users keyed by Sid. The constructor fills identity and folder paths
 * from Env, then fills each shell folder's source path either from saved users.xml data for this
 * Sid or from the current user's registry Shell Folders key. SelectEnv later fills each target
 * path under the chosen account and workspace and records that choice as the last one used.
 * udUsers stores these records, refusing nulls, null Sids and repeated Sids, and finds them by
 * Sid.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// ログインしたユーザー情報のビジネスロジック部分
    /// </summary>
    [Serializable]
    public class udUserInfo
    {
        /// <summary>
        /// Sid and SystemInstalled are assigned before SetMigrateUserShellFoldersFrom runs, because
        /// that method filters by Sid and chooses its source by SystemInstalled. CtorStatus ends
        /// true only when nothing threw and that method returned 0.
        /// </summary>
        public udUserInfo(bool _SystemInstalled)
        {
            int status = 0;
            try
            {
                RecordDate = DateTime.Now;
                Sid = Env.User.Sid;
                DomainName = Env.User.DomainName;
                Name = Env.User.Name;
                DisplayName = Env.User.DisplayName;
                UserProfileDir = new XDir("%USERPROFILE%");
                AppDataDir = new XDir("%APPDATA%");
                LocalAppDataDir = new XDir("%LOCALAPPDATA%");
                PsgdUserDataDir = new XDir(Env.CurrentUserDataDir.Path);
                OneDrive = null;
                Workspace = null;
                LastUseTime = new DateTime();
                LastUseOneDriveId = null;
                LastUseWorkspaceId = null;

                // The field is written directly because the Migrated setter can only raise the
                // flag, never clear it.
                _Migrated = false;
                SystemInstalled = _SystemInstalled;

                if (SetMigrateUserShellFoldersFrom() != 0) status = 1;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, ".ctor");
                status = 3;
            }

            if (status == 0) CtorStatus = true; else CtorStatus = false;
        }

        public bool CtorStatus { get; private set; }


        private bool _Migrated;
        /// <summary>
        /// OneDriveへの移行が完了したことを示すフラグです。一度trueになるとfalseには戻りません。
        /// </summary>
        public bool Migrated
        {
            get { return _Migrated; }
            set { SetMigrated(value); }
        }
        /// <summary>
        /// Once _Migrated is true every later value is ignored: setting true and then false leaves
        /// it true.
        /// </summary>
        private void SetMigrated(bool migrated)
        {
            if (!_Migrated) _Migrated = migrated;
        }
        /// <summary>
        /// このユーザー情報を作成した日時
        /// </summary>
        public DateTime RecordDate { get; set; }
        /// <summary>
        /// ユーザーのセキュリティID
        /// </summary>
        public string Sid { get; set; }
        /// <summary>
        /// このユーザーが所属するドメイン名
        /// </summary>
        public string DomainName { get; set; }
        /// <summary>
        /// このユーザーのログイン名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// ユーザーの表示名
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// ユーザープロファイルフォルダーです。
        /// </summary>
        public XDir UserProfileDir { get; set; }
        /// <summary>
        /// ユーザーのAppDataフォルダーです。
        /// </summary>
        public XDir AppDataDir { get; set; }
        /// <summary>
        /// ユーザーのローカルAppDataフォルダーです。
        /// </summary>
        public XDir LocalAppDataDir { get; set; }
        /// <summary>
        /// Passage Driveのユーザーデータフォルダー
        /// </summary>
        public XDir PsgdUserDataDir { get; set; }
        /// <summary>
        /// Read by SetMigrateUserShellFoldersFrom: only when true are the saved users.xml files
        /// consulted.
        /// </summary>
        public bool SystemInstalled;
        /// <summary>
        /// 選択されたリモートストレージアカウントです。
        /// </summary>
        public IRemoteStorageAccount OneDrive { get; set; }
        /// <summary>
        /// 選択されたワークスペースです。
        /// </summary>
        public WorkspaceInfo Workspace { get; set; }
        /// <summary>
        /// ユーザーシェルフォルダー名、移行前（ローカルディスク上）のパスおよび移行後のパスを保持します。
        /// </summary>
        public Dictionary<UserShellFolder, MigrateUserShellFolder> MigrateUserShellFolders { get; set; }
        /// <summary>
        /// MigrateUserShellFoldersの移行前のパスが設定済みかどうか。
        /// </summary>
        public bool IsSetMigrateUserShellFoldersFrom { get; set; }

        /// <summary>
        /// 一時的に設定されたユーザーシェルフォルダーのパスを保持します。
        /// </summary>
        public Dictionary<UserShellFolder, XDir> OnetimeUserShellFolders { get; set; }
        /// <summary>
        /// 最後にワークスペースを選択した日時
        /// </summary>
        public DateTime LastUseTime { get; set; }
        /// <summary>
        /// 最後に使用したリモートストレージアカウントのID
        /// </summary>
        public string LastUseOneDriveId { get; set; }
        /// <summary>
        /// 最後に使用したワークスペースのID
        /// </summary>
        public string LastUseWorkspaceId { get; set; }

        /// <summary>
        /// Lets a udUserInfo be used where a string is expected, yielding its Name; converting a
        /// null reference throws NullReferenceException.
        /// </summary>
        public static implicit operator string(udUserInfo u)
        {
            return u.Name;//implicit cast operator
        }

        /// <summary>
        /// 指定したアカウントとワークスペースを選択し、MigrateUserShellFoldersの移行後のパスを
        /// ワークスペース・フォルダー配下に設定します。
        /// </summary>
        /// <returns>0:正常 1:移行前のパスが未設定 2:例外発生</returns>
        public int SelectEnv(IRemoteStorageAccount onedrive, WorkspaceInfo workspace)
        {
            // With a null account or workspace nothing is changed and 0 is still returned; with
            // both present, 1 means the source paths were never filled.
            int status = 0;
            if (onedrive != null && workspace != null)
            {
                if (!IsSetMigrateUserShellFoldersFrom) status = 1;

                else
                {
                    try
                    {
                        // Targets join the account's user folder, the workspace root folder name,
                        // the workspace's FolderName and the enum name: with user folder C:\U\D,
                        // root name R and folder Sales, Desktop maps to C:\U\D\R\Sales\Desktop.
                        string workspacePath = onedrive.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME;
                        foreach (UserShellFolder usf in MigrateUserShellFolders.Keys)
                        {
                            MigrateUserShellFolders[usf].To =
                                new XDir(workspacePath + "\\" + workspace.FolderName + "\\" + usf.ToString());
                        }

                        // The selection and last-use fields are set only after every target was
                        // built; an exception mid-loop leaves some To values changed while these
                        // keep their old values.
                        OneDrive = onedrive;
                        Workspace = workspace;
                        LastUseTime = DateTime.Now;
                        LastUseOneDriveId = onedrive.Id;
                        LastUseWorkspaceId = workspace.Id;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "SelectEnv");
                        status = 2;
                    }
                }
            }
            return status;
        }
        /// <summary>
        /// MigrateUserShellFoldersのメンバのFromのプロパティ値として、
        /// users.xml内のこのユーザーの情報、またはレジストリの現在のユーザーシェルフォルダーを設定します。
        /// </summary>
        private int SetMigrateUserShellFoldersFrom()
        {
            int status = 0;
            try
            {
                // The dictionary is replaced on each call, so one call's From values come from a
                // single source. After an exception it may hold only some folders, 1 is returned,
                // and IsSetMigrateUserShellFoldersFrom keeps its previous value.
                MigrateUserShellFolders = new Dictionary<UserShellFolder, MigrateUserShellFolder>();
                DataSet usersDs = new DataSet("UsersXml");
                bool exists = false;
                // Single quotes are doubled so the Sid can sit inside the quoted literal of a
                // DataTable.Select filter; a null Sid becomes an empty string.
                string sidFilter = (Sid ?? "").Replace("'", "''");

                if (SystemInstalled)
                {
                    bool readOk = false;
                    // users.xml is read with its embedded schema; if it is absent or fails to
                    // load, users_backup.xml in the same folder is tried, and a failure on either
                    // file is only logged.
                    string usersXml = Env.UserDataRootDir.ExpandPathWithoutBackslash + "\\users.xml";
                    if (File.Exists(usersXml))
                    {
                        try { usersDs.ReadXml(usersXml, XmlReadMode.ReadSchema); readOk = true; }
                        catch (Exception ex) { Log.WriteException(ex.HResult, ex, "SetMigrateUserShellFoldersFrom"); }
                    }
                    if (!readOk)
                    {
                        usersXml = Env.UserDataRootDir.ExpandPathWithoutBackslash + "\\users_backup.xml";
                        try
                        {
                            if (File.Exists(usersXml))
                            {
                                usersDs.ReadXml(usersXml, XmlReadMode.ReadSchema); readOk = true;
                            }
                        }
                        catch (Exception ex) { Log.WriteException(ex.HResult, ex, "SetMigrateUserShellFoldersFrom"); }
                    }

                    if (readOk)
                    {
                        // The saved data counts only when the Users, MigrateUserShellFolders and
                        // OnetimeUserShellFolders tables all exist, the first two have rows, and
                        // this Sid has both a Users row and a Desktop row; otherwise the registry
                        // branch below is taken.
                        if (usersDs != null && usersDs.Tables != null &&
                            usersDs.Tables.Contains("Users") && usersDs.Tables["Users"].Rows != null && usersDs.Tables["Users"].Rows.Count > 0 &&
                            usersDs.Tables.Contains("MigrateUserShellFolders") && usersDs.Tables.Contains("OnetimeUserShellFolders") &&
                            usersDs.Tables["MigrateUserShellFolders"].Rows != null && usersDs.Tables["MigrateUserShellFolders"].Rows.Count > 0)
                        {
                            DataRow[] drusers = usersDs.Tables["Users"].Select("Sid='" + sidFilter + "'");
                            DataRow[] drmigs = usersDs.Tables["MigrateUserShellFolders"].Select("Sid='" + sidFilter + "' AND Name='Desktop'");

                            if (drusers.Length != 0 && drmigs.Length != 0)
                                exists = true;
                        }
                    }
                }

                if (!SystemInstalled || (SystemInstalled && !exists))
                {
                    using (RegistryKey rkFolders =
                        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
                    {
                        // If the key cannot be opened, the dictionary stays empty but the flag
                        // below is still set, so SelectEnv proceeds with no folders to target.
                        if (rkFolders != null)
                        {
                            // Each enum value is mapped to its Shell Folders value name: the first
                            // three use GUID-named values, the others classic names such as
                            // "Personal" for Documents.
                            foreach (UserShellFolder usf in Enum.GetValues(typeof(UserShellFolder)))
                            {
                                string name = null;
                                if (usf == UserShellFolder.Downloads) name = "{374DE290-123F-4565-9164-39C4925E467B}";
                                else if (usf == UserShellFolder.SavedGames) name = "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}";
                                else if (usf == UserShellFolder.Contacts) name = "{56784854-C6CB-462B-8169-88E350ACB882}";
                                else if (usf == UserShellFolder.Desktop) name = "Desktop";
                                else if (usf == UserShellFolder.Favorites) name = "Favorites";
                                else if (usf == UserShellFolder.Music) name = "My Music";
                                else if (usf == UserShellFolder.Pictures) name = "My Pictures";
                                else if (usf == UserShellFolder.Videos) name = "My Video";
                                else if (usf == UserShellFolder.Documents) name = "Personal";

                                string val = null;
                                if (name != null)
                                {
                                    // A missing registry value, or an enum value not named in the
                                    // chain above, leaves From null for that folder.
                                    val = (rkFolders.GetValue(name, null))?.ToString();
                                }

                                XDir from = null;
                                if (val != null)
                                {
                                    from = new XDir(val);
                                }

                                MigrateUserShellFolders.Add(usf, new MigrateUserShellFolder()
                                {
                                    From = from,
                                    To = null
                                });
                            }
                        }
                    }
                    IsSetMigrateUserShellFoldersFrom = true;
                }
                else
                {
                    // Each enum value is looked up by its saved row name for this Sid, and only
                    // the first matching row is used.
                    foreach (UserShellFolder usf in Enum.GetValues(typeof(UserShellFolder)))
                    {
                        string name = null;

                        if (usf == UserShellFolder.Downloads) name = "Downloads";
                        else if (usf == UserShellFolder.SavedGames) name = "SavedGames";
                        else if (usf == UserShellFolder.Contacts) name = "Contacts";
                        else if (usf == UserShellFolder.Desktop) name = "Desktop";
                        else if (usf == UserShellFolder.Favorites) name = "Favorites";
                        else if (usf == UserShellFolder.Music) name = "Music";
                        else if (usf == UserShellFolder.Pictures) name = "Pictures";
                        else if (usf == UserShellFolder.Videos) name = "Videos";
                        else if (usf == UserShellFolder.Documents) name = "Documents";

                        DataRow[] drmigs = usersDs.Tables["MigrateUserShellFolders"].Select("Sid='" + sidFilter + "' AND Name='" + name + "'");
                        string savedFrom = "";
                        // Trailing backslashes are removed from the saved path. When there is no
                        // row, savedFrom stays as an empty string and From is built from it, not set
                        // to null.
                        if (drmigs.Length != 0 && drmigs[0]["From"] != null) savedFrom = (drmigs[0]["From"].ToString()).TrimEnd('\\');
                        // savedFrom is never null at this point, so every folder gets a non-null
                        // From on this branch; a DBNull From reads as an empty string through
                        // ToString.
                        XDir from = null;
                        if (savedFrom != null) from = new XDir(savedFrom);

                        MigrateUserShellFolders.Add(usf, new MigrateUserShellFolder()
                        {
                            From = from,
                            To = null
                        });
                    }

                    IsSetMigrateUserShellFoldersFrom = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception makes the result 1, which the constructor reports as CtorStatus
                // false.
                Log.WriteException(ex.HResult, ex, "SetMigrateUserShellFoldersFrom");
                status = 1;
            }
            return status;
        }
    }
    /// <summary>
    /// ユーザー情報の一覧
    /// </summary>
    public class udUsers : List<udUserInfo>
    {
        public bool CtorStatus { get; set; }

        /// <summary>
        /// ログオンしているユーザーの情報を取得します。
        /// </summary>
        public udUserInfo Me
        {
            // Looks up the current user's Sid on each read, so it is null when that user has no
            // entry.
            get { return GetUserInfo(Env.User.Sid); }
        }
        public udUsers() : this(true) { }
        /// <param name="load">ユーザー情報ファイルからデータを読み込むときはtrue</param>
        public udUsers(bool load)
        {
            CtorStatus = true;
        }

        /// <summary>
        /// This hides List.Add with new, so the checks apply only through a udUsers-typed
        /// reference; calls through List&lt;udUserInfo&gt; or IList reach the base method directly.
        /// Null entries, null Sids and a Sid already present (compared case-insensitively) are
        /// dropped without notice.
        /// </summary>
        public new void Add(udUserInfo userInfo)
        {
            if (userInfo == null)
            {
                return;
            }

            if (userInfo.Sid == null)
            {
                return;
            }

            try
            {
                IEnumerable<udUserInfo> exists =
                    from u in this
                    where string.Compare(u.Sid, userInfo.Sid, true) == 0
                    select u;
                if (exists != null && exists.Count() > 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // If the duplicate query throws, the error is logged and the user is still added.
                Log.WriteException(ex.HResult, ex, "Add");
            }

            base.Add(userInfo);
        }
        /// <summary>
        /// 指定したセキュリティIDのユーザー情報をリストから取得します。
        /// </summary>
        public udUserInfo GetUserInfo(string sid)
        {
            udUserInfo target = null;
            try
            {
                // A null sid or an empty list returns null without searching.
                if (sid != null && Count > 0)
                {
                    IEnumerable<udUserInfo> res =
                        from u in this
                        where string.Compare(u.Sid, sid, true) == 0
                        select u;
                    // When no Sid matches, First throws InvalidOperationException, which the catch
                    // logs and turns into a null result; among several matches the first in list
                    // order is returned.
                    target = res?.First();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetUserInfo");
                target = null;
            }
            return target;
        }
    }


}
