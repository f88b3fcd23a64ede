/*
 * Builds the list of sync-client accounts for the current Windows user from the per-account
 * subkeys under HKCU\Software\Microsoft\OneDrive\Accounts, adding one account per subkey that has
 * a display name, an email and a folder. For each account it works out the folder paths and their
 * creation timestamps, the settings paths, and whether on-demand placeholders are on. If asked, it
 * also attaches the account's workspace list. Load is not called by this class's own constructors:
 * the base constructor calls it through the virtual dispatch before the constructor bodies here
 * run. The table and file names given here tell the base class's Save where and under which names
 * to write the accounts.
 */
using System;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class OneDrives : RemoteStorageBase {
        public override string WorkspaceFileName { get { return "onedrives.xml"; } }
        public override string AccountTableName  { get { return "OneDrives";    } }
        public override string WorkspaceXmlName  { get { return "OneDrivesXml";  } }
        public override string AppTableName      { get { return "OneDriveApp";   } }

        /// <summary>
        /// Chains with load set to true, so building the object also reads the registry.
        /// </summary>
        public OneDrives(bool requireLoadWorkSpace, UserInfo user = null) : this(true, requireLoadWorkSpace, user) { }

        /// <summary>
        /// The base constructor has already run Load by the time this body executes, so the logged
        /// LastError already holds the load result.
        /// </summary>
        public OneDrives(bool load, bool requireLoadWorkSpace, UserInfo user = null) : base(load, requireLoadWorkSpace, user)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "OneDrives");
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, $"LastError[{LastError}]", "OneDrives");
        }
        /// <summary>
        /// Gives the base class an empty account, which it uses only to build the account table's
        /// column headers.
        /// </summary>
        public override IRemoteStorageAccount AllocateAccount()
        {
            return new OneDriveAccount();
        }
        /// <summary>
        /// Returns 0 when the overall pass completes and 1 only when something outside the
        /// per-account try fails. A missing sync app is reported through LastError with a return of
        /// 0, so the base constructor keeps that error instead of replacing it with
        /// SettingFileLoad. A missing Accounts key simply yields no accounts.
        /// </summary>
        public override int Load()
        {
            int err = 0;

            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, err, null, "Load");

            try
            {
                if(!Env.RemoteStorageApp.AppInstalled)
                {
                    LastError = PsgdErr.SyncAppNotInstalled;
                }else{
                    var accountsKeyPath = @"Software\Microsoft\OneDrive\Accounts";
                    using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(accountsKeyPath, false))
                    {
                        if (subKey != null)
                        {
                            var keynames = subKey.GetSubKeyNames();
                            if (keynames != null)
                            {
                                foreach (var keyname in keynames)
                                {
                                    try
                                    {
                                        // Opened writable because the first visit to an account
                                        // writes OriginalUserFolder back. If the key cannot be
                                        // opened or any value below has an unexpected type, the
                                        // catch around it logs the error and skips only that
                                        // account.
                                        using (var accountKey = subKey.OpenSubKey(keyname, true))
                                        {
                                            if (accountKey != null)
                                            {
                                                var Cid = (string)accountKey.GetValue("cid", null);

                                                var business = (Int32)accountKey.GetValue("Business", 0);

                                                var ConfiguredTenantId = (string)accountKey.GetValue("ConfiguredTenantId", null);

                                                var displayname  = (string)accountKey.GetValue("DisplayName", null);
                                                var useremail    = (string)accountKey.GetValue("UserEmail", null);
                                                var userfolder   = (string)accountKey.GetValue("UserFolder", null);
                                                var namespaceId  = (string)accountKey.GetValue("NamespaceRootId", null);
                                                var userfolder_o = (string)accountKey.GetValue("OriginalUserFolder", null);

                                                // The first time an account is seen, its current
                                                // folder is recorded as the original folder. Later
                                                // runs can then fall back to it if the folder is
                                                // moved.
                                                if ((userfolder_o == null) || (userfolder_o.Length <= 0))
                                                {
                                                    userfolder_o = userfolder;
                                                    if(userfolder != null) { accountKey.SetValue("OriginalUserFolder", userfolder, Microsoft.Win32.RegistryValueKind.String); }
                                                }

                                                var acc = new OneDriveAccount();
                                                // An account missing any of the three values is
                                                // dropped without logging. It is not added to the
                                                // list.
                                                if ((displayname != null) && (displayname.Length > 0) && (useremail != null) && (useremail.Length > 0) && (userfolder != null) && (userfolder.Length > 0))
                                                {
                                                    acc.Id = keyname;
                                                    acc.Cid = Cid;
                                                    // Only a Business value of exactly 1 counts as
                                                    // business. A missing value (read as 0) or any other
                                                    // number gives Personal.
                                                    acc.Type = (business == 1 ? OneDriveAccoutType.Business : OneDriveAccoutType.Personal);
                                                    acc.ConfiguredTenantId = ConfiguredTenantId;
                                                    acc.DisplayName = displayname;
                                                    acc.UserEmail = useremail;
                                                    acc.OriginalUserFolder = new XDir(userfolder_o);
                                                    acc.UserFolder = new XDir(userfolder);
                                                    acc.NamespaceRootId = namespaceId;

                                                    // When the current folder no longer exists, the
                                                    // original folder is used instead, so workspace
                                                    // loading below looks there.
                                                    if(acc.UserFolder.Exists == false) { acc.UserFolder = acc.OriginalUserFolder; }

                                                    // The local creation time is converted through
                                                    // FILETIME to Unix seconds in UTC. For example, a
                                                    // folder created 100 seconds after the Unix epoch
                                                    // gives 100.
                                                    if (acc.UserFolder.Exists) { acc.UserFolderTimestamp = DateTimeOffset.FromFileTime(acc.UserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds(); }
                                                    if (acc.OriginalUserFolder.Exists) { acc.OriginalUserFolderTimestamp = DateTimeOffset.FromFileTime(acc.OriginalUserFolder.CreationTime.ToFileTime()).ToUnixTimeSeconds(); }

                                                    // The settings folder is keyed by the registry
                                                    // subkey name (Id), not by Cid. Environment
                                                    // variables in the path are left for XDir to handle.
                                                    acc.SettingsDir = new XDir(@"%LOCALAPPDATA%\Microsoft\OneDrive\settings\" + acc.Id);

                                                    // The ini file is named after Cid. A null Cid yields
                                                    // a file named just ".ini" in the settings folder.
                                                    acc.CidIniFile = new XFile(acc.SettingsDir.ExpandPathWithoutBackslash + @"\" + acc.Cid + @".ini");
                                                    acc.CidIniFileBackup = new XFile(acc.CidIniFile.ExpandPath + @".psgdbackup");

                                                    // Stays false unless global.ini explicitly says
                                                    // true. A missing or unreadable file is logged by
                                                    // the catch below and leaves it false.
                                                    acc.EnabledOnDemand = false;
                                                    var globalini_p = @"%LOCALAPPDATA%\Microsoft\OneDrive\settings\" + acc.Id + @"\global.ini";
                                                    globalini_p = Environment.ExpandEnvironmentVariables(globalini_p);
                                                    try
                                                    {
                                                        // The file is read as UTF-16 (Encoding.Unicode).
                                                        using (var sr = new System.IO.StreamReader(globalini_p, System.Text.Encoding.Unicode))
                                                        {
                                                            if (sr != null)
                                                            {
                                                                string s, ss;
                                                                while ((s = sr.ReadLine()) != null)
                                                                {
                                                                    // Spaces are removed before matching, so
                                                                    // "SavedPlaceholdersEnabledState = TRUE" becomes
                                                                    // "SavedPlaceholdersEnabledState=TRUE" and turns the
                                                                    // flag on. Only the first matching line is
                                                                    // considered, because of the break.
                                                                    ss = s.Replace(" ", "");
                                                                    if (ss.StartsWith("SavedPlaceholdersEnabledState=", StringComparison.CurrentCultureIgnoreCase))
                                                                    {
                                                                        if (ss.EndsWith("=true", StringComparison.CurrentCultureIgnoreCase))
                                                                        {
                                                                            acc.EnabledOnDemand = true;
                                                                        }
                                                                        break;
                                                                    }
                                                                }
                                                             }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log.WriteException(ex.HResult, ex, "Load");
                                                    }

                                                    // Reads the account's folder, so it runs after the
                                                    // folder fallback above has picked an existing
                                                    // folder.
                                                    if (RequireLoadWorkSpace)
                                                    {
                                                        Load_WorkspaceInfo(acc);
                                                    }

                                                    Add(acc);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex, "Load");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Load");
                err = 1;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, err, null, "Load");

            return err;
        }
        /// <summary>
        /// Accounts here need no per-logon setup, so this always reports success.
        /// </summary>
        public override PsgdErr InitializeUserLogon()
        {
            return PsgdErr.Success;
        }
    }
}
