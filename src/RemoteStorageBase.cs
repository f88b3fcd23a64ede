/*
 * Provides the shared base for a list of remote-storage accounts, holding them in a list that it
 * exposes through IList with logging around most calls. A derived class supplies the table and
 * file names, an empty account for column headers, and Load, which the constructor can call at
 * once. For workspaces, Load_WorkspaceInfo asks LoadCloudWorkspaces to merge every workspace-*.xml
 * file in an account's folder into one DataSet, then maps its rows into WorkspaceInfo objects.
 * IsWorkspaceFile and LoadWorkspaceFileName decide which files are kept and which are deleted.
 * Save builds an empty schema with CreateRemoteStorageXml, adds one app row and one row per
 * account, and writes the result to the user data folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class RemoteStorageBase : IRemoteStorage, IList<IRemoteStorageAccount>
    {
        /// <summary>
        /// These four names must be overridden. The constructor logs AccountTableName, so a
        /// subclass that does not override it throws during construction.
        /// </summary>
        public virtual string WorkspaceFileName { get { throw new NotImplementedException(); } }
        public virtual string AccountTableName  { get { throw new NotImplementedException(); } }
        public virtual string WorkspaceXmlName  { get { throw new NotImplementedException(); } }
        public virtual string AppTableName      { get { throw new NotImplementedException(); } }

        public UserInfo User { get; set; }

        /// <summary>
        /// The backing store for every IList member below, which passes each call straight through.
        /// The reference never changes; only its contents do.
        /// </summary>
        protected readonly IList<IRemoteStorageAccount> _accounts = new List<IRemoteStorageAccount>();

        /// <summary>
        /// Starts as Success in the constructor. Load may set a specific error, and the constructor
        /// sets SettingFileLoad only when Load fails without setting one.
        /// </summary>
        public PsgdErr LastError { get; set; }

        public bool RequireLoadWorkSpace { get; set; }

        protected RemoteStorageBase(bool requireLoadWorkSpace, UserInfo user = null) : this(true, requireLoadWorkSpace, user) { }

        /// <summary>
        /// User and RequireLoadWorkSpace are assigned before Load because Load reads them. Load is
        /// a virtual call made here, so it runs before any derived constructor body and cannot
        /// depend on fields set there.
        /// </summary>
        protected RemoteStorageBase(bool load, bool requireLoadWorkSpace, UserInfo user = null)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, AccountTableName);

            User = user;
            LastError = PsgdErr.Success;

            RequireLoadWorkSpace = requireLoadWorkSpace;
            if (load && LastError == PsgdErr.Success)
            {
                if (Load() != 0)
                {
                    if (LastError == PsgdErr.Success) LastError = PsgdErr.SettingFileLoad;
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, $"LastError[{LastError}]", AccountTableName);
        }
        /// <summary>
        /// Must return a new, empty account of the concrete type. CreateRemoteStorageXml uses it
        /// only for its column headers.
        /// </summary>
        public virtual IRemoteStorageAccount AllocateAccount()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Must return 0 on success. A non-zero value makes the constructor record SettingFileLoad
        /// unless Load already set LastError.
        /// </summary>
        public virtual int Load()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Replaces the account's workspace list with a fresh one, then fills it from the workspace
        /// files in the account's folder. The return code of LoadCloudWorkspaces is not checked, so
        /// a missing folder just gives an empty list and 0. If any row fails to map (for example a
        /// missing column or an empty RecordDate), the rows already added stay, the rest are
        /// skipped, and 6 is returned.
        /// </summary>
        protected virtual int Load_WorkspaceInfo(IRemoteStorageAccount account)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Load_WorkspaceInfo");

            int err = 0;

            account.Workspaces = new List<WorkspaceInfo>();

            var ds = new DataSet("WorkspacesXml");

            // An empty exclusion string never equals a path from Directory.GetFiles, so every
            // matching file is considered.
            LoadCloudWorkspaces(account.UserFolder.ExpandPathWithoutBackslash + "\\" + Env.WORKSPACE_ROOT_FOLDERNAME, ds, "");
            try
            {
                if (ds != null && ds.Tables != null && ds.Tables.Contains("Workspaces") &&
                    ds.Tables["Workspaces"].Rows != null && ds.Tables["Workspaces"].Rows.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables["Workspaces"].Rows)
                    {
                        var workspaceinfo = new WorkspaceInfo(null, null, null)
                        {
                            RecordDate = (DateTime)dr["RecordDate"],
                            Id = dr["Id"].ToString(),
                            CreateComputerSid = dr["CreateComputerSid"].ToString(),
                            CreateComputerDomainName = dr["CreateComputerDomainName"].ToString(),
                            CreateComputerName = dr["CreateComputerName"].ToString(),
                            CreateUserSid = dr["CreateUserSid"].ToString(),
                            CreateUserDomainName = dr["CreateUserDomainName"].ToString(),
                            CreateUserName = dr["CreateUserName"].ToString(),
                            CreateUserDisplayName = dr["CreateUserDisplayName"].ToString(),
                            DisplayName = dr["DisplayName"].ToString(),
                            FolderName = dr["FolderName"].ToString(),
                            Description = dr["Description"].ToString(),
                            UserId = dr["UserId"].ToString(),
                            FileName = dr["FileName"].ToString()
                        };

                        // The comparison ignores case, so an Id of "onetime" or "ONETIME" marks
                        // the workspace as one-time.
                        if ((string.Compare(workspaceinfo.Id, "ONETIME", true) != 0))
                        {
                            workspaceinfo.IsOnetime = false;
                        }
                        else
                        {
                            //- Onetime ワークスペース
                            workspaceinfo.IsOnetime = true;
                        }

                        account.Workspaces.Add(workspaceinfo);
                    }
                }
            }
            catch (Exception ex)
            {
                err = 6;
                Log.WriteException(ex.HResult, ex, "Load_WorkspaceInfo");
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, err, null, "Load_WorkspaceInfo");

            return err;
        }

        /// <summary>
        /// Merges each valid workspace-*.xml file into ds, appending rows from every file to the
        /// same Workspaces table. A file whose stored FileName differs from its actual name is
        /// deleted. A file that cannot be judged (result 2) is left in place. Returns 1 for a null
        /// ds and 2 if listing or reading fails, which stops the loop at that file.
        /// </summary>
        protected virtual int LoadCloudWorkspaces(string searchpath, DataSet ds, string exclusionFile)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "LoadCloudWorkspaces");

            int err = 0;

            if (ds == null)
            {
                Log.Write(LogLevels.Normal, LogTypes.Error, 0, "DataSet null", "LoadCloudWorkspaces");
                err = 1;
            }
            if (err == 0)
            {
                //----------------------------------------
                //- CLOUDディレクトリから読み込む

                try
                {
                    string[] paths = Directory.GetFiles(searchpath, "workspace-*.xml");
                    if ((paths != null) && (paths.Length > 0))
                    {
                        int isws = 0;
                        foreach (string path in paths)
                        {
                            if (string.Compare(path, exclusionFile, true) != 0)
                            {
                                //- ワークスペースファイル?
                                isws = IsWorkspaceFile(path);
                                if (isws == 1)
                                {
                                    ds.ReadXml(path, XmlReadMode.ReadSchema);
                                }
                                else if (isws == 0)
                                {
                                    try
                                    {
                                        // A failed delete is only logged, so the remaining files
                                        // are still processed.
                                        File.Delete(path);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex, "LoadCloudWorkspaces");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    err = 2;
                    Log.WriteException(ex.HResult, ex, "LoadCloudWorkspaces");
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, err, null, "LoadCloudWorkspaces");

            return err;
        }

        /// <summary>
        /// Judges a file by comparing its own file name with the FileName stored in its first
        /// Workspaces row, ignoring case. For example, a copy named "workspace-pc01 (2).xml" that
        /// still stores "workspace-pc01.xml" gives 0, so the caller deletes it. A file storing its
        /// own name gives 1.
        /// </summary>
        protected virtual int IsWorkspaceFile(string filePath)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "filePath:" + filePath, "IsWorkspaceFile");

            int err = 0;

            // 1:一致
            // 0:不一致
            // 2:失敗

            if ((filePath == null) || (filePath.Length <= 0))
            {
                err = 2;   //error
            }
            else
            {
                try
                {
                    var fileName = Path.GetFileName(filePath);
                    var storedFileName = LoadWorkspaceFileName(filePath);
                    if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(storedFileName))
                    {
                        if (string.Compare(storedFileName, fileName, true) == 0)
                        {
                            err = 1;    //on
                        }
                        else
                        {
                            err = 0;    //off
                        }
                    }
                    else
                    {
                        // An empty stored name, or an unreadable file (which makes
                        // LoadWorkspaceFileName return null), counts as a failure rather than a
                        // mismatch. The caller then keeps the file.
                        err = 2;   //error
                    }
                }
                catch
                {
                    err = 2;   //error
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "IsWorkspaceFile");
            return err;
        }

        /// <summary>
        /// Reads the whole file into a throwaway DataSet. Any failure, such as no Workspaces table,
        /// no rows, or a non-string FileName, gives null instead of an exception.
        /// </summary>
        protected virtual string LoadWorkspaceFileName(string filePath)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "filePath:" + filePath, "LoadWorkspaceFileName");

            string workspaceFileName = null;

            try
            {
                var ds = new DataSet("Work");
                ds.ReadXml(filePath, XmlReadMode.ReadSchema);
                workspaceFileName = (string)ds.Tables["Workspaces"].Rows[0]["FileName"];
            }
            catch
            {
                workspaceFileName = null;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "LoadWorkspaceFileName");

            return workspaceFileName;
        }
        /// <summary>
        /// Returns 0 on success. Otherwise it returns the stage that failed: 1 for the schema, 2
        /// for the app row, 3 for the account rows, 4 for the write. A failed stage skips the later
        /// ones, so nothing is written. With no accounts the file is still written, holding only
        /// the app row.
        /// </summary>
        public int Save()
        {
            int err = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, err, null, "Save");

            var ds = CreateRemoteStorageXml();

            if (ds == null) err = 1;

            if (err == 0)
            {
                try
                {
                    // The table is looked up by AppTableName, which must match the name
                    // CreateRemoteStorageXml gave it.
                    var dr = ds.Tables[AppTableName].NewRow();
                    Env.RemoteStorageApp.GetAppInfo(dr);
                    ds.Tables[AppTableName].Rows.Add(dr);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    err = 2;
                }
            }

            if (err == 0 && Count > 0)
            {
                try
                {
                    foreach (var f in this)
                    {
                        var dr = ds.Tables[AccountTableName].NewRow();
                        f.GetAccountInfo(dr);
                        ds.Tables[AccountTableName].Rows.Add(dr);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    err = 3;
                }
            }

            if (err == 0)
            {
                try
                {
                    // The file goes to the current user's data folder under the derived class's
                    // WorkspaceFileName. The schema is written with it so later reads keep the
                    // column types.
                    var filePath = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\" + WorkspaceFileName;

                    ds.AcceptChanges();
                    ds.WriteXml(filePath, XmlWriteMode.WriteSchema);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Save");
                    err = 4;
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, err, null, "Save");

            return err;
        }
        /// <summary>
        /// Builds an empty DataSet named WorkspaceXmlName with an app table and an account table.
        /// Their columns come from the app info header and a fresh account from AllocateAccount.
        /// Returns null if any step throws, and Save treats that as error 1.
        /// </summary>
        protected virtual System.Data.DataSet CreateRemoteStorageXml()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "CreateRemoteStorageXml");

            DataSet ds = null;

            try
            {
                ds = new DataSet(WorkspaceXmlName);

                var appTb = new DataTable(AppTableName);
                Env.RemoteStorageApp.GetAppInfoHeader(appTb);

                var accTb = new DataTable(AccountTableName);
                AllocateAccount().GetAccountInfoHeader(accTb);

                ds.Tables.Add(appTb);
                ds.Tables.Add(accTb);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "CreateRemoteStorageXml");
                ds = null;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "CreateRemoteStorageXml");

            return ds;
        }
        /// <summary>
        /// Builds the name a machine's workspace file should have, which is the same name
        /// IsWorkspaceFile expects a file to store. For example, computer "PC01" with userId "u1"
        /// gives "workspace-pc01-u1.xml", and a null userId gives "workspace-pc01.xml". Invalid
        /// file-name characters are then removed; null is returned if anything throws.
        /// </summary>
        public string GetWorkspaceFileName(string userId)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetWorkspaceFileName");

            string workspaceFileName = null;

            try
            {
                if (userId == null)
                {
                    workspaceFileName = "workspace-" + Env.Computer.Name.ToLower() + ".xml";
                }
                else
                {
                    workspaceFileName = "workspace-" + Env.Computer.Name.ToLower() + "-" + userId + ".xml";
                }

                workspaceFileName = Utility.RemoveInvalidFileNameChars(workspaceFileName);
            }
            catch
            {
                workspaceFileName = null;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetWorkspaceFileName");

            return workspaceFileName;
        }
        /// <summary>
        /// Creates an empty Workspaces schema whose column names and types are the ones
        /// Load_WorkspaceInfo reads back. Renaming a column here requires the same change there.
        /// </summary>
        public System.Data.DataSet CreateWorkspacesXml()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "CreateWorkspacesXml");

            DataSet ds = null;

            try
            {
                ds = new DataSet("WorkspacesXml");
                var dt = new DataTable("Workspaces");

                dt.Columns.Add("RecordDate", typeof(System.DateTime));
                dt.Columns.Add("Id", typeof(string));
                dt.Columns.Add("CreateComputerSid", typeof(string));
                dt.Columns.Add("CreateComputerDomainName", typeof(string));
                dt.Columns.Add("CreateComputerName", typeof(string));
                dt.Columns.Add("CreateUserSid", typeof(string));
                dt.Columns.Add("CreateUserDomainName", typeof(string));
                dt.Columns.Add("CreateUserName", typeof(string));
                dt.Columns.Add("CreateUserDisplayName", typeof(string));
                dt.Columns.Add("DisplayName", typeof(string));
                dt.Columns.Add("FolderName", typeof(string));
                dt.Columns.Add("Description", typeof(string));
                dt.Columns.Add("UserId", typeof(string));
                dt.Columns.Add("FileName", typeof(string));

                ds.Tables.Add(dt);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "CreateWorkspacesXml");
                ds = null;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "CreateWorkspacesXml");

            return ds;
        }

        #region IList<IRemoteStorageAccount> メンバー

        /// <summary>
        /// Returns the enumerator of the inner list directly, so adding to or removing from the
        /// list while enumerating makes the enumeration throw. Save iterates through this.
        /// </summary>
        public IEnumerator<IRemoteStorageAccount> GetEnumerator()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetEnumerator");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetEnumerator");

            return _accounts.GetEnumerator();
        }

        /// <summary>
        /// Forwards to the generic enumerator above.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetEnumerator");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetEnumerator");

            return GetEnumerator();
        }

        public void Add(IRemoteStorageAccount item)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Add");

            _accounts.Add(item);

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Add");
        }

        public void Clear()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Clear");

            _accounts.Clear();

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Clear");
        }

        public bool Contains(IRemoteStorageAccount item)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Contains");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Contains");

            return _accounts.Contains(item);
        }

        public void CopyTo(IRemoteStorageAccount[] array, int arrayIndex)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "CopyTo");

            _accounts.CopyTo(array, arrayIndex);

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "CopyTo");
        }

        public bool Remove(IRemoteStorageAccount item)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Remove");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Remove");

            return _accounts.Remove(item);
        }

        /// <summary>
        /// Save reads this to decide whether to write any account rows.
        /// </summary>
        public int Count
        {
            get { return _accounts.Count; }
        }

        public bool IsReadOnly
        {
            get { return _accounts.IsReadOnly; }
        }

        public int IndexOf(IRemoteStorageAccount item)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "IndexOf");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "IndexOf");

            return _accounts.IndexOf(item);
        }

        public void Insert(int index, IRemoteStorageAccount item)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Insert");

            _accounts.Insert(index, item);

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Insert");
        }

        public void RemoveAt(int index)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "RemoveAt");

            _accounts.RemoveAt(index);

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "RemoveAt");
        }

        /// <summary>
        /// Unlike the other members, this indexer does not log.
        /// </summary>
        public IRemoteStorageAccount this[int index]
        {
            get { return _accounts[index]; }
            set { _accounts[index] = value; }
        }

        /// <summary>
        /// Searches a copy of the inner list and returns null when nothing matches.
        /// </summary>
        public IRemoteStorageAccount Find(Predicate<IRemoteStorageAccount> predicate)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Find");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "Find");

            return _accounts.ToList().Find(predicate);
        }

        #endregion

        #region '-- setup

        /// <summary>
        /// Each storage type must supply its own per-logon setup. The base version throws.
        /// </summary>
        public virtual PsgdErr InitializeUserLogon()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
