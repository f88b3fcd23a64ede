/*
 * Keeps one Workfolders account's settings behind the same interface as the OneDrive account, but
 * never moves the synced folder. Reset, ChangeRemoteStoragePath and RestoreRemoteStoragePath just
 * report success. DeleteUserFolder empties the original folder only while an ephemeral drive is in
 * use. It renames top-level workspace-*.xml files, then DeleteDirTree removes every file and
 * subfolder and keeps the root. GetPermitPath adds the two staging paths to the user folder, and
 * the table methods export the account without Type or NamespaceRootId.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{

    /// <summary>
    /// Workfolders用アカウント情報クラス。
    /// </summary>
    [Serializable]
    public class WorkfolderAccount : IRemoteStorageAccount
    {
        /// <summary>
        /// Backing field for UserFolder. Write it only through the setter, which also recomputes
        /// IsChangedUserFolder.
        /// </summary>
        private XDir _userFolder;

        public string Id { get; set; }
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
                // Case-insensitive comparison of full paths without a trailing backslash. A null
                // OriginalUserFolder counts as unchanged, and assigning OriginalUserFolder later
                // does not recompute the flag.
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
        /// <summary>
        /// Recomputed whenever UserFolder is assigned; a direct write holds only until then.
        /// </summary>
        public bool IsChangedUserFolder { get; set; }
        public List<WorkspaceInfo> Workspaces { get; set; }
        /// <summary>
        /// The staging paths are read only by ToString and GetPermitPath; nothing in this class
        /// sets them.
        /// </summary>
        public string StagingDownloadPath { get; set; }
        public string StagingPath { get; set; }


        /// <summary>
        /// オブジェクトの文字列表現。
        /// </summary>
        /// <returns>オブジェクトの文字列表現</returns>
        public override string ToString()
        {
            return "Id:" + Id + ",Cid:" + Cid + ",ConfiguredTenantId:" + ConfiguredTenantId + ",UserEmail:" + UserEmail + ",DisplayName:" + DisplayName + ","
                + string.Format("UserFolder:{0},", UserFolder)
                + string.Format("OriginalUserFolder:{0},", OriginalUserFolder)
                + string.Format("IsChangedUserFolder:{0},", IsChangedUserFolder)
                + string.Format("EnabledOnDemand:{0},", EnabledOnDemand)
                + "StagingDownloadPath:" + StagingDownloadPath + ",StagingPath:" + StagingPath;
        }

        /// <summary>
        /// Wokfolders アカウントの初期化
        /// </summary>
        /// <returns>エラーコード</returns>
        public PsgdErr Reset()
        {
            // There is nothing to reset, so Success is returned.
            return PsgdErr.Success;
        }

        /// <summary>
        /// Workfolders は UserFolder の変更をサポートしていないので、何もせずに Success を返す。
        /// </summary>
        /// <param name="user">対象アカウント</param>
        /// <returns>エラーコード</returns>
        public PsgdErr ChangeRemoteStoragePath(UserInfo user)
        {
            return PsgdErr.Success;
        }

        /// <summary>
        /// Workfolders は UserFolder の変更をサポートしていないので、0で抜ける。
        /// </summary>
        /// <returns>エラーコード</returns>
        public int RestoreRemoteStoragePath(string userSid = "")
        {
            return 0;
        }

        /// <summary>
        /// 共有用ファイル(workspace-*.xml)を削除後、Workfolders フォルダ内のファイル/フォルダを削除します。
        /// </summary>
        /// <returns>エラーコード。 0以上:正常  それ以外:異常</returns>
        public int DeleteUserFolder(bool original = false)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0
                , string.Format("WorkspaceLocationType={0}, OriginalUserFolder={1}", Env.WorkspaceLocation, this.OriginalUserFolder?.PathWithoutBackslash)
                , "DeleteUserFolder");
            int ret = 0;
            // Unlike the OneDrive account, the gate here is the ephemeral drive rather than the
            // workspace location. Without that drive, 0 is returned and nothing is touched.
            if (Env.IsUsingEphemeralDrive == false)
            {
                return ret;
            }

            try
            {
                // Targets OriginalUserFolder. Only its top-level workspace-*.xml files get a GUID
                // suffix and cleared attributes, and a failed rename is only logged. The renamed
                // files then go with the rest of the root in DeleteDirTree.
                DirectoryInfo di1 = new DirectoryInfo(this.OriginalUserFolder.PathWithoutBackslash);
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

                // An exception from the root enumeration is logged and the method returns 3.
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
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "DeleteUserFolder");
            // Codes are 0 for all deleted, 1 for a file that could not be deleted, 3 for a failed
            // listing and 4 for a folder that could not be removed; the last failure wins.
            // Example: a locked file (1) and then a failed folder removal give 4.
            int err = 0;
            try
            {
                foreach (string file in Directory.GetFiles(dirPath))
                {
                    try
                    {
                        // Attributes are reset to Normal first, clearing read-only and similar
                        // flags.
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
                // The root is emptied but kept, while every subfolder is removed; the path
                // comparison ignores case.
                if (String.Compare(OriginalUserFolder.PathWithoutBackslash, dirPath, true) != 0)
                {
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
        /// 破棄モードで作成できるPath一覧を作成する。
        /// </summary>
        /// <returns>Pathの文字列リスト</returns>
        public List<string> GetPermitPath()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetPermitPath");
            List<string> permitpaths = new List<string>();
            try
            {
                string start = this.UserFolder.ExpandPathWithoutBackslash;
                if (string.IsNullOrEmpty(start) == false)
                {
                    permitpaths.Add(start);
                    Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(UserFolder): " + start, "GetPermitPath");
                }
                // Both staging paths are added as they are, even when null or empty. An exception
                // earlier, for example from a null UserFolder, skips them and returns the list
                // built so far.
                string stagingdownloadpath = this.StagingDownloadPath;
                string stagingpath = this.StagingPath;
                permitpaths.Add(stagingdownloadpath);
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, "StagingDownloadPath: " + stagingdownloadpath, "GetPermitPath");
                permitpaths.Add(stagingpath);
                Log.Write(LogLevels.Debug, LogTypes.Information, 0, "StagingPath: " + stagingpath, "GetPermitPath");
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
        /// Workfolders の場合、ユーザーフォルダは変更しないので、nullをかえす。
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
            // These names must match the ones GetAccountInfo writes. Unlike the OneDrive table,
            // there are no Type or NamespaceRootId columns.
            dt.Columns.Add("Id", typeof(string));
            dt.Columns.Add("Cid", typeof(string));
            dt.Columns.Add("ConfiguredTenantId", typeof(string));
            dt.Columns.Add("DisplayName", typeof(string));
            dt.Columns.Add("UserEmail", typeof(string));
            dt.Columns.Add("UserFolder", typeof(string));
            dt.Columns.Add("EnabledOnDemand", typeof(bool));
        }

        /// <summary>
        /// アカウント情報をテーブルに追加する。
        /// </summary>
        /// <param name="dr">出力先DataRow</param>
        public void GetAccountInfo(DataRow dr)
        {
            dr["Id"] = Id;
            dr["Cid"] = Cid;
            dr["ConfiguredTenantId"] = ConfiguredTenantId;
            dr["DisplayName"] = DisplayName;
            dr["UserEmail"] = UserEmail;
            // UserFolder must be set and the columns from GetAccountInfoHeader must exist, or this
            // method throws.
            dr["UserFolder"] = this.UserFolder.ExpandPath;
            dr["EnabledOnDemand"] = EnabledOnDemand;
        }

        /// <summary>
        /// 文字列に暗黙的に変換する。
        /// </summary>
        /// <param name="o">アカウントオブジェクト</param>
        /// <returns>アカウントオブジェクトのアカウント名</returns>
        public static implicit operator string(ZENTAVIK.SELNELIX.PassageDrive.WorkfolderAccount o)
        {
            // Lets an account stand where a string is expected, yielding its display name; a null
            // account throws.
            return o.DisplayName;
        }

    }
}
