/*
 * Keeps one OneDrive account's settings and moves its synced folder onto the ephemeral drive and
 * back. ChangeRemoteStoragePath copies the [Cid].ini file to a backup once. From that backup it
 * rewrites the libraryScope entry with ID 0 to point at a per-user folder on the ephemeral drive,
 * then updates the account's UserFolder value in the registry. Any failure on that path calls
 * RestoreRemoteStoragePath, which copies the backup back and, in volatile or deactivation modes,
 * resets the registry from its OriginalUserFolder value. DeleteUserFolder empties the original
 * folder tree, and the remaining methods supply permitted paths and table rows for reporting.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// OneDrive 用アカウント情報クラス。
    /// </summary>
    [Serializable]
    public class OneDriveAccount : IRemoteStorageAccount
    {
        /// <summary>
        /// Backing field for UserFolder. Write it only through the property setter, because the
        /// setter also recomputes IsChangedUserFolder.
        /// </summary>
        private XDir _userFolder;
        /// <summary>アカウントの処理基準（個人用、ビジネス用、NameSpace用）。</summary>
        public OneDriveAccoutType Type;
        /// <summary>NamespaceRootId。</summary>
        public string NamespaceRootId;
        /// <summary>[インストールディレクトリ]/settings/[ドメイン]/Business1。設定ファイルを格納しているディレクトリ。</summary>
        public XDir SettingsDir;
        /// <summary> [Cid].ini ファイル。アカウントの情報が記録されています。</summary>
        public XFile CidIniFile;
        /// <summary>[Cid].ini.backup ファイル。[Cid].iniのバックアップしています。</summary>
        public XFile CidIniFileBackup;
        /// <summary>アカウント情報を格納しているレジストリキー。</summary>
        private const string ACCOUNTSREGKYEPATH = @"Software\Microsoft\OneDrive\Accounts";

        /// <summary>
        /// Name of the account's subkey below Software\Microsoft\OneDrive\Accounts; both
        /// ChangeRemoteStoragePath and RestoreRemoteStoragePath open that subkey by this value.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Base name of the settings files that Reset deletes; Reset fails with
        /// PropertyFileNotExist when it is null or empty.
        /// </summary>
        public string Cid { get; set; }
        public string ConfiguredTenantId { get; set; }
        public string DisplayName { get; set; }
        public string UserEmail { get; set; }
        /// <summary>UserFolder（XDir 型）。</summary>
        public XDir UserFolder
        {
            get { return _userFolder; }
            set
            {
                _userFolder = value;
                // Full paths without a trailing backslash are compared case-insensitively, and a
                // null OriginalUserFolder always counts as unchanged. Set OriginalUserFolder
                // before UserFolder, because assigning it later does not recompute the flag.
                // Example: original C:\Users\a\OneDrive and new E:\sid\OneDrive give true.
                if (OriginalUserFolder == null || String.Compare(OriginalUserFolder.ExpandPathWithoutBackslash, _userFolder.ExpandPathWithoutBackslash, true) == 0)
                {
                    IsChangedUserFolder = false;
                }
                else
                {
                    IsChangedUserFolder = true;
                }
            }
        }
        public XDir OriginalUserFolder { get; set; }
        public bool EnabledOnDemand { get; set; }
        public List<WorkspaceInfo> Workspaces { get; set; }
        /// <summary>
        /// Creation time of UserFolder in Unix seconds. ChangeRemoteStoragePath does nothing while
        /// this is zero or negative, and on success stores the new folder's value here.
        /// </summary>
        public long UserFolderTimestamp { get; set; }
        public long OriginalUserFolderTimestamp { get; set; }
        /// <summary>
        /// Recomputed by the UserFolder setter. Its own setter is public, so a direct write holds
        /// only until UserFolder is next assigned.
        /// </summary>
        public bool IsChangedUserFolder { get; set; }

        /// <summary>
        /// オブジェクトの文字列表現。
        /// </summary>
        /// <returns>オブジェクトの文字列表現</returns>
        public override string ToString()
        {
            // Builds one comma-separated line of key:value pairs for logging; null members come
            // out as empty text.
            return "Id:" + Id + ",Cid:" + Cid + ",ConfiguredTenantId:" + ConfiguredTenantId + ",UserEmail:" + UserEmail + ",DisplayName:" + DisplayName + ","
                + string.Format("UserFolder:{0},", UserFolder)
                + string.Format("OriginalUserFolder:{0},", OriginalUserFolder)
                + string.Format("IsChangedUserFolder:{0},", IsChangedUserFolder)
                + string.Format("EnabledOnDemand:{0},", EnabledOnDemand)
                + string.Format("SettingsDir:{0},", SettingsDir)
                + string.Format("CidIniFile:{0},", CidIniFile)
                + string.Format("CidIniFileBackup:{0},", CidIniFileBackup)
                + string.Format("UserFolderTimestamp:{0},", UserFolderTimestamp)
                + string.Format("OriginalUserFolderTimestamp:{0}", OriginalUserFolderTimestamp);

        }

        /// <summary>
        /// OneDrive アカウントの初期化
        /// </summary>
        /// <returns>エラーコード</returns>
        public PsgdErr Reset()
        {
            PsgdErr err = PsgdErr.Success;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, (int)err, "", "Reset");

            // Both the settings folder and a non-empty Cid are needed to build the file names.
            // Without them nothing is deleted and PropertyFileNotExist is returned.
            if (this.SettingsDir == null || this.Cid == null || this.Cid.Length == 0)
            {
                err = PsgdErr.PropertyFileNotExist;
            }

            if (err == PsgdErr.Success)
            {
                // Example: with Cid abc the targets are <SettingsDir>\abc.dat and
                // <SettingsDir>\abc.dat.previous.
                XFile file = new XFile(this.SettingsDir.ExpandPathWithoutBackslash + '\\' + this.Cid + ".dat");
                XFile fileprev = new XFile(String.Format("{0}.previous", file.ExpandPath));
                // Makes up to three attempts. A failed delete sets PropertyFileDelete, but the
                // existence check afterwards resets the code to Success as soon as both files are
                // gone. Files already absent succeed on the first pass, so only files that survive
                // every attempt leave the error.
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        if (file.Exists)
                        {
                            File.Delete(file);
                        }
                        if (fileprev.Exists)
                        {
                            File.Delete(fileprev);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Reset");
                        err = PsgdErr.PropertyFileDelete;
                    }
                    if (file.Exists == false && fileprev.Exists == false)
                    {
                        err = PsgdErr.Success;
                        break;
                    }
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, "", "Reset");
            return err;
        }

        /// <summary>
        /// OneDrive の [*Cid*.ini] ファイルに記載の UserFolder エントリを書き換える。
        /// 合わせてレジストリの UserFolder パスなども書き換えを実施。
        /// バックアップを先に実行していますが、書き換えに失敗したらリストアもできます。
        /// また、この処理の前にタイムスタンプを取得しておきます。
        /// </summary>
        /// <param name="user">対象アカウント</param>
        /// <returns>エラーコード</returns>
        public PsgdErr ChangeRemoteStoragePath(UserInfo user)
        {
            PsgdErr err = PsgdErr.Success;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, (int)err, "", "ChangeRemoteStoragePath");

            // Environments
            if (CidIniFile == null || CidIniFileBackup == null || UserFolder == null || UserFolderTimestamp <= 0)
            {
                // Each of these members must be filled in beforehand, including a positive
                // timestamp. When one is missing, nothing is touched and no restore runs.
                err = PsgdErr.PropertyFileNotExist;
            }
            else if (CidIniFile.Exists == false)
            {
                // The live ini file must exist; the backup need not, since it is created below.
                err = PsgdErr.INIFileNotExist;
            }
            else
            {
                // The target is <drive letter>\<user SID>\<last segment of the original folder>.
                // For example, an original C:\Users\a\OneDrive with drive letter E: gives
                // E:\<sid>\OneDrive. The name comes from OriginalUserFolder rather than
                // UserFolder, so repeated calls build the same target.
                XDir newdir = new XDir(EphemeralDrive.DriveLetter + "\\" + Env.User.Sid + "\\" + Path.GetFileName(OriginalUserFolder.ExpandPathWithoutBackslash));
                if (newdir.Exists == false)
                {
                    // A non-zero result from Create counts as failure, and the restore at the end
                    // then runs.
                    if (newdir.Create() != 0)
                    {
                        err = PsgdErr.UserFolderForDestinationNotExist;
                    }
                }

                if (err == PsgdErr.Success)
                {
                    /// .ini のバックアップファイルを作成する
                    try
                    {
                        // An existing backup is kept, so it holds the ini contents from before the
                        // first change. A later call therefore rebuilds from those contents and
                        // never from an already rewritten file, and nothing in this class deletes
                        // the backup.
                        if (CidIniFileBackup.Exists == false)
                        {
                            File.Copy(CidIniFile.ExpandPath, CidIniFileBackup.ExpandPath);
                        }
                    }
                    catch (Exception e0)
                    {
                        Log.WriteException(e0.HResult, e0, "ChangeRemoteStoragePath");
                        err = PsgdErr.INIFileBackupCreate;
                    }

                    long timestamp = 0;
                    if (err == PsgdErr.Success)
                    {
                        /// Userフォルダの CreationTime を取得する
                        try
                        {
                            // Converts the folder's creation time through file time to an
                            // offset-aware value, then to Unix seconds. The result is written into
                            // the libraryScope entry and later kept in UserFolderTimestamp.
                            DateTimeOffset dto = DateTimeOffset.FromFileTime(newdir.CreationTime.ToFileTime());
                            timestamp = dto.ToUnixTimeSeconds();
                        }
                        catch (Exception e1)
                        {
                            Log.WriteException(e1.HResult, e1, "ChangeRemoteStoragePath");
                            err = PsgdErr.GetTimeStamp;
                        }
                    }

                    if (err == PsgdErr.Success)
                    {
                        /// .ini ファイルの UserFolder の値を書き換える
                        bool changeflag = false;
                        // Collects the whole new file in memory; nothing is written to disk until
                        // every line has been processed without error.
                        StringBuilder childText = new StringBuilder();
                        try
                        {
                            /// .iniのバックアップから更新後の.iniファイルに書き出し、バックアップを元に戻す
                            using (StreamReader sr = new StreamReader(CidIniFileBackup.ExpandPath, System.Text.Encoding.Unicode))
                            {
                                string sline = "";
                                string[] splits = null;
                                List<string> setvalues = null;
                                // Scope ID parsed from the first libraryScope field; it stays -1
                                // until a libraryScope line is seen.
                                int id = -1;
                                do
                                {
                                    // The backup is read as UTF-16 and written back in the same
                                    // encoding. On an empty backup ReadLine returns null, the
                                    // Split below throws into the catch, and the result is
                                    // UserFolderCreateAndChange.
                                    sline = sr.ReadLine();
                                    // Splits on the first '=' only, so values that contain '='
                                    // stay intact. An empty line leaves splits empty and is copied
                                    // as it is.
                                    splits = sline.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                    // The key is matched case-insensitively, ignoring surrounding
                                    // spaces.
                                    if (splits.Length > 0 && String.Compare("libraryScope", splits[0].Trim(), true) == 0)
                                    {
                                        (int ret, List<string> values) = GetLibraryScopeValues(splits[1]);
                                        setvalues = values;
                                        if (ret == 0)
                                        {
                                            // The first field is the scope ID. A non-numeric ID,
                                            // or a value that GetLibraryScopeValues rejects, stops
                                            // the loop with SyncAppSettingInvalid.
                                            if (int.TryParse(setvalues[0], out id) == false)
                                            {
                                                err = PsgdErr.SyncAppSettingInvalid;
                                            }
                                        }
                                        else
                                        {
                                            err = PsgdErr.SyncAppSettingInvalid;
                                        }
                                        // Only the scope with ID 0 is redirected; other
                                        // libraryScope lines pass through unchanged.
                                        if (err == PsgdErr.Success && id == 0)
                                        {
                                            // Field 11 takes the new timestamp and field 12 the
                                            // quoted new path, and the line is rebuilt with single
                                            // spaces. Example: a field 12 of "C:\Users\a\OneDrive"
                                            // becomes "E:\<sid>\OneDrive". A scope with fewer than
                                            // 13 fields throws into the catch below.
                                            setvalues[11] = timestamp.ToString();
                                            setvalues[12] = "\"" + newdir.ExpandPathWithoutBackslash + "\"";
                                            sline = "libraryScope = " + string.Join(" ", setvalues.ToArray());
                                            changeflag = true;
                                        }
                                    }
                                    if (err == PsgdErr.Success)
                                    {
                                        // Lines are kept only while no error has occurred, and the
                                        // loop condition also stops on error, so one bad
                                        // libraryScope line ends reading.
                                        childText.AppendLine(sline);
                                    }
                                } while (err == PsgdErr.Success && sr.EndOfStream == false);
                            }
                        }
                        catch (Exception e2)
                        {
                            Log.WriteException(e2.HResult, e2, "ChangeRemoteStoragePath");
                            err = PsgdErr.UserFolderCreateAndChange;
                        }

                        // Reading to the end without finding scope ID 0 counts as failure, which
                        // also triggers the restore.
                        if (err == PsgdErr.Success && changeflag == false)
                        {
                            err = PsgdErr.UserFolderNotChange;
                            Log.Write(LogLevels.Normal, LogTypes.Error, (int)err, "libraryScope ID 0 not found", "ChangeRemoteStoragePath");
                        }

                        if (err == PsgdErr.Success)
                        {
                            /// 新規ファイルを作成
                            try
                            {
                                // The new content goes first to a .psgdwork sibling, which is then
                                // copied over the ini file. RestoreRemoteStoragePath removes this
                                // work file if it is left behind.
                                XFile newfile = new XFile(CidIniFile.ExpandPath + ".psgdwork");
                                File.WriteAllText(newfile.ExpandPath, childText.ToString(), System.Text.Encoding.Unicode);
                                File.Copy(newfile.ExpandPath, CidIniFile.ExpandPath, true);
                                File.Delete(newfile.ExpandPath);
                            }
                            catch (Exception e3)
                            {
                                Log.WriteException(e3.HResult, e3, "ChangeRemoteStoragePath");
                                err = PsgdErr.UserFolderChangeAndSave;
                            }
                        }
                    }

                    if (err == PsgdErr.Success)
                    {
                        /// レジストリを書き換える
                        try
                        {
                            // The registry changes only after the ini file has been replaced. The
                            // key is opened writable under HKEY_CURRENT_USER; a missing account
                            // key is skipped silently and still counts as success.
                            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ACCOUNTSREGKYEPATH + "\\" + this.Id, true))
                            {
                                if (key != null)
                                {
                                    key.SetValue("UserFolder", newdir.ExpandPathWithoutBackslash, RegistryValueKind.String);
                                }
                            }
                        }
                        catch (Exception e4)
                        {
                            Log.WriteException(e4.HResult, e4, "ChangeRemoteStoragePath");
                            err = PsgdErr.UserFolderRegistry;
                        }
                    }

                    // Any failure after the target folder was prepared undoes the ini and registry
                    // changes. The restore result is ignored, so the caller sees the first error
                    // code.
                    if (err == PsgdErr.Success)
                    {
                        /// インスタンスの UserFolderを書き換える
                        this.UserFolder = newdir;
                        // UserFolder was just assigned through its setter, which marks
                        // IsChangedUserFolder when the new folder differs from the original.
                        this.UserFolderTimestamp = timestamp;
                    }
                    else
                    {
                        /// バックアップを元に戻す
                        this.RestoreRemoteStoragePath();
                    }
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, "", "ChangeRemoteStoragePath");
            return err;
        }

        /// <summary>
        /// OneDrive の [*Cid*.ini] ファイルを退避してあるバックアップファイルで書き換える。
        /// バックアップファイルが存在しない場合は、何もしない。
        /// 合わせてレジストリにリダイレクトした場合、 UserFolder と元の登録値を比較して、リダイレクトされていた場合は元の値に戻す。
        /// USBメモリモードおよびストレージ管理ポリシーの削除モードの場合のみレジストリも戻す。
        /// （常駐モードの場合、終了処理で戻すと、次回のバックアップ対象にバックアップファイルが含まれなくなるし、OneDriveはアンインストールされていないので戻す必要がない。）
        /// </summary>
        /// <returns>エラーコード</returns>
        public int RestoreRemoteStoragePath(string userSid = "")
        {
            int ret = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, ret, "", "RestoreRemoteStoragePath");

            // Without both file references nothing is restored and 1 is returned.
            if (CidIniFile == null || CidIniFileBackup == null)
            {
                ret = 1;
            }

            // Holds the OriginalUserFolder registry value; it stays empty unless the account key
            // has one.
            string destinationUserFolder = "";

            if (ret == 0)
            {
                // Same work file name that ChangeRemoteStoragePath writes; each attempt removes it
                // if present.
                XFile newfile = new XFile(CidIniFile.ExpandPath + ".psgdwork");
                // Makes up to three attempts and stops once the backup has been copied back or no
                // longer exists; only a copy failure in every attempt leaves ret at 1.
                for (int i = 0; i < 3; i++)
                {
                    if (CidIniFileBackup.Exists)
                    {
                        try
                        {
                            // Overwrites the live ini with the backup; the backup itself stays in
                            // place.
                            File.Copy(CidIniFileBackup.ExpandPath, CidIniFile.ExpandPath, true);
                            ret = 0;
                        }
                        catch (Exception e0)
                        {
                            Log.WriteException(e0.HResult, e0, "RestoreRemoteStoragePath");
                            ret = 1;
                        }
                    }
                    // The registry is reset only for a volatile ephemeral drive or during
                    // deactivation; other modes restore only the ini file. This step repeats on
                    // every retry of the loop.
                    if ((Env.IsUsingEphemeralDrive == true && Env.IsVolatile == true) || Env.ActivateMode == ActivateMode.Deactivation)
                    {
                        RegistryKey usersKey = null;
                        try
                        {
                            // When running as the system account with a SID given, the user's hive
                            // under HKEY_USERS is opened; otherwise the current user's hive is
                            // used. If the SID has no loaded hive, usersKey is null and the
                            // registry step is skipped.
                            if (Env.User.IsSystem && userSid.Length > 0)
                            {
                                usersKey = Microsoft.Win32.Registry.Users.OpenSubKey(userSid, true);
                            }
                            else
                            {
                                usersKey = Microsoft.Win32.Registry.CurrentUser;
                            }
                            if (usersKey != null)
                            {
                                using (RegistryKey key = usersKey.OpenSubKey(ACCOUNTSREGKYEPATH + "\\" + this.Id, true))
                                {
                                    if (key != null)
                                    {
                                        destinationUserFolder = Convert.ToString(key.GetValue("OriginalUserFolder", ""));
                                        Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0,
                                            "reg OriginalUserFolder:" + destinationUserFolder + ", DriveLetter:" + EphemeralDrive.DriveLetter
                                            , "RestoreRemoteStoragePath");
                                        // The original path is written back only when it is
                                        // non-empty and does not start with the ephemeral drive
                                        // letter, compared without regard to case. A value already
                                        // on that drive is therefore never copied into UserFolder.
                                        if (destinationUserFolder.Length > 0 && destinationUserFolder.StartsWith(EphemeralDrive.DriveLetter, StringComparison.CurrentCultureIgnoreCase) == false)
                                        {
                                            key.SetValue("UserFolder", destinationUserFolder, RegistryValueKind.String);
                                            // The instance is updated through the setter, which
                                            // recomputes IsChangedUserFolder. The timestamp is
                                            // refreshed only if the folder exists; otherwise the
                                            // old value stays.
                                            this.UserFolder = new XDir(destinationUserFolder);
                                            if (this.UserFolder.Exists)
                                            {
                                                this.UserFolderTimestamp = DateTimeOffset.FromFileTime(this.UserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            // Registry errors are only logged and never change ret.
                            Log.WriteException(e1.HResult, e1, "RestoreRemoteStoragePath");                            
                        }
                        if (usersKey != null)
                        {
                            usersKey.Close();
                        }
                    }
                    if (newfile.Exists)
                    {
                        try
                        {
                             File.Delete(newfile);
                        }
                        catch (Exception e1)
                        {
                            Log.WriteException(e1.HResult, e1, "RestoreRemoteStoragePath");
                        }
                    }
                    if(CidIniFileBackup.Exists == false || ret == 0)
                    {
                        ret = 0;
                        break;
                    }
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, ret, "", "RestoreRemoteStoragePath");
            return ret;
        }

        /// <summary>
        /// 共有用ファイル(workspace-*.xml)を削除後、OneDrive フォルダ内のファイル/フォルダを削除します。
        /// </summary>
        /// <returns>エラーコード。 0以上:正常  それ以外:異常</returns>
        public int DeleteUserFolder(bool original = false)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0
                , string.Format("WorkspaceLocationType={0}, OriginalUserFolder={1}", Env.WorkspaceLocation, this.OriginalUserFolder?.PathWithoutBackslash)
                , "DeleteUserFolder");
            int ret = 0;
            // With no workspace location configured, nothing is deleted and 0 is returned.
            if (Env.WorkspaceLocation == WorkspaceLocationType.NotSpecific)
            {
                return ret;
            }

            try
            {
                // Works on OriginalUserFolder, not on the redirected UserFolder.
                DirectoryInfo di1 = new DirectoryInfo(this.OriginalUserFolder.PathWithoutBackslash);
                // Only top-level workspace-*.xml files are renamed, by appending a GUID (for
                // example workspace-1.xml followed by 36 GUID characters), and their attributes
                // are cleared. A failed rename is only logged. Since the renamed files stay in the
                // root, DeleteDirTree removes them with everything else.
                foreach (FileInfo file in di1.GetFiles("workspace-*.xml"))
                {
                    string tmpFname = file.FullName + Guid.NewGuid().ToString("D");
                    try
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, ret, "Move Src=" + file.FullName + ", Dst=" + tmpFname, "DeleteUserFolder");
                        File.Move(file.FullName, tmpFname);
                        File.SetAttributes(tmpFname, FileAttributes.Normal);
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(e1.HResult, e1, "DeleteUserFolder");
                    }
                }

                // The result of the tree deletion is returned. An exception from enumerating the
                // root returns 3.
                ret = DeleteDirTree(this.OriginalUserFolder.PathWithoutBackslash);
            }
            catch (Exception e0)
            {
                Log.WriteException(e0.HResult, e0, "DeleteUserFolder");
                ret = 3;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, ret, "", "DeleteUserFolder");

            return ret;
        }

        /// <summary>
        /// 指定フォルダ以下のファイル、ディレクトリを削除して、フォルダを削除する。
        /// この処理は再帰的に呼ばれる。
        /// </summary>
        /// <param name="dirPath">操作対象のディレクトリパス</param>
        /// <returns>エラーコード</returns>
        int DeleteDirTree(string dirPath)
        {
            // Every log entry here carries the DeleteUserFolder label, so recursion levels are
            // told apart only by order.
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "DeleteUserFolder");
            // Codes are 0 for all deleted, 1 for a file that could not be deleted, 3 for a failed
            // listing and 4 for a folder that could not be removed. Later steps overwrite earlier
            // ones, so the last failure wins. Example: a locked file (1) followed by a failed
            // folder removal gives 4.
            int err = 0;
            try
            {
                foreach (string file in Directory.GetFiles(dirPath))
                {
                    try
                    {
                        // Attributes are reset to Normal first, clearing read-only, hidden and
                        // similar flags.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception e1)
                    {
                        Log.WriteException(e1.HResult, e1, "DeleteUserFolder");
                        err = 1;
                    }
                }

                foreach (string subdir in Directory.GetDirectories(dirPath))
                {
                    // A later success does not hide an earlier failure.
                    int subErr = DeleteDirTree(subdir);
                    if (subErr != 0)
                    {
                        err = subErr;
                    }
                }
            }
            catch (Exception e0)
            {
                Log.WriteException(e0.HResult, e0, "DeleteUserFolder");
                err = 3;
            }
            try
            {
                // The root OriginalUserFolder is emptied but kept, while every subfolder is
                // removed. The path comparison ignores case.
                if (String.Compare(OriginalUserFolder.PathWithoutBackslash, dirPath, true) != 0)
                {
                    // The attributes are reset before removal; the Delete is recursive.
                    File.SetAttributes(dirPath, FileAttributes.Directory | FileAttributes.Normal);
                    Directory.Delete(dirPath, true);
                }
            }
            catch (Exception e2)
            {
                Log.WriteException(e2.HResult, e2, "DeleteUserFolder");
                err = 4;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, err, "", "DeleteUserFolder");
            return err;
        }

        /// <summary>
        /// ライブラリスコープの値から各フィールドを取得する。
        /// </summary>
        /// <param name="values">ライブラリスコープに入っている値</param>
        /// <returns>エラーコードと各フィールド値</returns>
        private (int, List<string>) GetLibraryScopeValues(string values)
        {
            // Returns 1 with an empty list for null or empty input, else 0 with the parsed fields.
            int ret = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, ret, "", "GetLibraryScopeValues");
            List<string> setvalues = new List<string>();
            string keep = "";
            string setvalue = "";
            if (values != null && values.Length > 0)
            {
                // Trims leading white space, then splits on single spaces, so consecutive spaces
                // yield empty fields, which are kept.
                foreach (string split in values.TrimStart(null).Split(new char[] { ' ' }))
                {
                    // A token that opens or closes a quote but not both, or any token while a
                    // quoted value is pending, is joined into one field, and the quotes are kept.
                    // Example: 0 5 "My Files" x splits into 0, 5, "My, Files", x and returns 0, 5,
                    // "My Files", x.
                    if ((split.StartsWith("\"") == true ^ split.EndsWith("\"") == true) || keep.Length > 0)
                    {
                        setvalue = "";
                        if (split.StartsWith("\""))
                        {
                            keep = split;
                            continue;
                        }
                        else if (split.EndsWith("\""))
                        {
                            setvalue = keep + " " + split;
                            keep = "";
                        }
                        else
                        {
                            // Middle token of a quoted value that spans more than one space.
                            keep = keep + " " + split;
                            continue;
                        }
                    }
                    else
                    {
                        setvalue = split;
                    }
                    // Each field is trimmed. Tokens still pending in keep when the input ends are
                    // not added.
                    setvalues.Add(setvalue.Trim());
                }
            }
            else
            {
                ret = 1;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, ret, "", "GetLibraryScopeValues");
            return (ret, setvalues);
        }

        /// <summary>
        /// 破棄モードで作成できるPath一覧を作成する。
        /// </summary>
        /// <returns>Pathの文字列リスト</returns>
        public List<string> GetPermitPath()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetPermitPath");
            List<string> permitpaths = new List<string>();
            try
            {
                // An exception, for example from a null UserFolder, is logged and the list built
                // so far is returned.
                string start = this.UserFolder.ExpandPathWithoutBackslash;
                if (string.IsNullOrEmpty(start) == false)
                {
                    permitpaths.Add(start);
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(UserFolder): " + start, "GetPermitPath");
                }
                /// MS社 サポート＃11980903より、ワーキングフォルダ以下に作成されるエントリは下記の通り
                /// E:\OneDriveTemp(干渉した場合はワーキングフォルダが変わるかも)
                string strTmp = String.Format("{0}:\\OneDriveTemp", start[0]);
                // The temporary folder sits at the root of the UserFolder's drive: a UserFolder of
                // E:\<sid>\OneDrive gives E:\OneDriveTemp.
                if (string.IsNullOrEmpty(strTmp) == false)
                {
                    permitpaths.Add(strTmp);
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(Temp): " + strTmp, "GetPermitPath");
                }

            }
            catch (Exception e0)
            {
                Log.WriteException(e0.HResult, e0, "GetPermitPath");
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetPermitPath");
            return permitpaths;
        }

        /// <summary>
        /// 破棄モードでリダイレクトするユーザーフォルダパスを取得する。
        /// OneDriveの場合、ユーザーフォルダは変更しないので、nullをかえす。
        /// </summary>
        /// <returns>nullを返す</returns>
        public List<MigrateUserShellFolder> GetRedirectPath()
        {
            // Returns null rather than an empty list, so callers must check for null.
            return null;
        }

        /// <summary>
        /// アカウント情報のヘッダーをテーブルに追加する。
        /// </summary>
        /// <param name="dt">出力先DataTable</param>
        public void GetAccountInfoHeader(DataTable dt)
        {
            // These names must match the ones GetAccountInfo writes. Call this on the table before
            // filling its rows.
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Cid", typeof(string));
            dt.Columns.Add("ConfiguredTenantId", typeof(string));
            dt.Columns.Add("DisplayName", typeof(string));
            dt.Columns.Add("UserEmail", typeof(string));
            dt.Columns.Add("UserFolder", typeof(string));
            dt.Columns.Add("NamespaceRootId", typeof(string));
            dt.Columns.Add("EnabledOnDemand", typeof(bool));
        }

        /// <summary>
        /// アカウント情報をテーブルに追加する。
        /// </summary>
        /// <param name="dr">出力先DataRow</param>
        public void GetAccountInfo(DataRow dr)
        {
            dr["Id"] = Id;
            dr["Type"] = Type.ToString();
            dr["Cid"] = Cid;
            dr["ConfiguredTenantId"] = ConfiguredTenantId;
            dr["DisplayName"] = DisplayName;
            dr["UserEmail"] = UserEmail;
            // UserFolder must be set and the row's table must have the columns from
            // GetAccountInfoHeader, or this method throws. Type is stored as its enum name.
            dr["UserFolder"] = this.UserFolder.ExpandPath;
            dr["NamespaceRootId"] = NamespaceRootId;
            dr["EnabledOnDemand"] = EnabledOnDemand;
        }


        /// <summary>
        /// 文字列に暗黙的に変換する。
        /// </summary>
        /// <param name="o">アカウントオブジェクト</param>
        /// <returns>アカウントオブジェクトのアカウント名</returns>
        public static implicit operator string(ZENTAVIK.SELNELIX.PassageDrive.OneDriveAccount o)
        {
            // Lets an account stand where a string is expected, yielding its display name; a null
            // account throws.
            return o.DisplayName;
        }

    }

}
