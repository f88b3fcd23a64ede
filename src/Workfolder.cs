/*
 * Presents the Windows Work Folders client as a remote storage provider. It supplies fixed names
 * for its workspace XML file and tables, creates WorkfolderAccount objects, and builds an account
 * from the current user's Work Folders partnership in the registry. Load reads one registry key
 * and adds at most one account per call; if the sync app is not installed, it only sets LastError.
 * When RequireLoadWorkSpace is true, workspace information is attached to the account before the
 * account is added.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows.Controls;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Workfolderを表すクラス
    /// </summary>
    public class Workfolder : RemoteStorageBase
    {
        #region Public Override Property : WorkspaceFileName 
        public override string WorkspaceFileName { get { return "Workfolder.xml"; } }
        #endregion

        #region Public Override Property : AccountTableName
        public override string AccountTableName { get { return "Workfolder"; } }
        #endregion

        #region Public Override Property : WorkspaceXmlName
        public override string WorkspaceXmlName { get { return "WorkfolderXml"; } }
        #endregion

        #region Public Override Property : AppTableName
        public override string AppTableName { get { return "WorkfolderApp"; } }
        #endregion

        #region Constructor
        /// <summary>
        /// 初期化（管理者権限指定あり）
        /// </summary>
        /// <param name="requireLoadWorkSpace">ワークスペースの読み込み要求是非</param>
        /// <param name="user">管理者権限ユーザ情報</param>
        public Workfolder(bool requireLoadWorkSpace, UserInfo user = null)
            : this(true, requireLoadWorkSpace, user)
        {
        }

        /// <summary>
        /// 初期化（管理者権限指定あり）
        /// </summary>
        /// <param name="load">コンストラクタ内でLoad()を呼び出すか否か</param>
        /// <param name="requireLoadWorkSpace">ワークスペースの読み込み要求是非</param>
        /// <param name="user">管理者権限ユーザ情報</param>
        public Workfolder(bool load, bool requireLoadWorkSpace, UserInfo user = null)
            : base(load, requireLoadWorkSpace, user)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "LastError[" + LastError + "]");
        }

        /// <summary>
        /// Each call returns a new, empty account object.
        /// </summary>
        public override IRemoteStorageAccount AllocateAccount()
        {
            return new WorkfolderAccount();
        }
        #endregion

        #region Public Override Method : Load
        /// <summary>
        /// アカウントを読み込みます。
        /// </summary>
        /// <returns>ErrorNumber（0：正常終了、1：異常終了）</returns>
        public override int Load()
        {
            // Returns 1 only when an exception escapes. A missing sync app, which only sets
            // LastError, and an absent partnership key both return 0 with no account added.
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result);
            try
            {
                if (Env.RemoteStorageApp.AppInstalled == false)
                {
                    LastError = PsgdErr.SyncAppNotInstalled;
                }
                else
                {
                    // The key is opened for writing. When it does not exist, rkey is null and no
                    // account is added.
                    using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\WorkFolders\Partnership\Microsoft.SyncShare.UserData", true))
                    {
                        if (rkey != null)
                        {
                            string cid = string.Empty;
                            string id = rkey.GetValue("ServerPartnershipId", string.Empty).ToString();
                            string configuredTenantId = string.Empty;
                            // ServerPartnershipId must split on '|' into exactly three parts for
                            // Cid and the tenant to be set. "a|b|c" gives Cid "b" and tenant "c".
                            // Any other shape leaves both empty, while Id keeps the whole string.
                            string[] parts = id.Split('|');
                            if (parts.Length == 3) {
                                cid = parts[1];
                                configuredTenantId = parts[2];
                            }
                            var userfolder = (string)rkey.GetValue("LocalFolder");
                            // A missing ServerUrl becomes an empty string, which the Uri
                            // constructor rejects. The exception reaches the outer catch, and Load
                            // returns 1.
                            var url = new Uri(rkey.GetValue("ServerUrl")?.ToString() ?? string.Empty);
                            bool enabledOnDemand = false;
                            string stagingDownloadPath = null;
                            string stagingPath = null;
                            try
                            {
                                // A missing or non-integer GhostedPolicy leaves on-demand off; the
                                // staging paths are read either way.
                                enabledOnDemand = rkey.GetValue("GhostedPolicy") is int policy && policy == (int)WorkfolderGhostedPolicyType.Enabled;
                                stagingDownloadPath = rkey.GetValue("StagingDownloadPath", string.Empty)?.ToString();
                                stagingPath = rkey.GetValue("StagingPath", string.Empty)?.ToString();
                            }
                            catch
                            {}
                            // DisplayName is the server URL's host name. OriginalUserFolder and
                            // UserFolder are built from the same LocalFolder path as two separate
                            // XDir objects, and UserEmail comes from the current user's name.
                            var account = new WorkfolderAccount() { Cid = cid, Id = id, ConfiguredTenantId = configuredTenantId, DisplayName = url.Host, EnabledOnDemand = enabledOnDemand, OriginalUserFolder = new XDir(userfolder), UserEmail = Env.User.Name, UserFolder = new XDir(userfolder), StagingDownloadPath = stagingDownloadPath, StagingPath = stagingPath };
                            if (RequireLoadWorkSpace == true)
                            {
                                Load_WorkspaceInfo(account);
                            }
                            Add(account);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 1;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result);
            return result;
        }
        #endregion

        #region public Override Method : InitializeUserLogon
        /// <summary>
        /// Userの初期化時の処理（Workfolderの場合は無し）
        /// </summary>
        /// <returns></returns>
        public override PsgdErr InitializeUserLogon()
        {
            // No step runs at user logon for this provider, and Success is returned
            // unconditionally.
            return PsgdErr.Success;
        }
        #endregion
    }
}
