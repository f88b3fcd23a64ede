/*
 * Tests the OneDrive, Box and Work Folders account classes against a scratch machine that the base
 * class provides. Each test first writes the registry keys and files a sync app would leave. It
 * then loads accounts and checks the loaded fields and the saved XML. Other checks cover
 * relocation onto an ephemeral drive, restore and folder deletion. Redirect rules are read from
 * FWPFControl's committed list for app 10000. That list is static and lasts for the whole process,
 * so tests compare counts taken before and after.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using FWPFramework.InterProcess;
using Microsoft.Win32;
using Xunit;

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    public class AccountTests : TestEnv
    {
        private const string OneDriveKey = @"Software\Microsoft\OneDrive";
        private const string PartnershipKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\WorkFolders\Partnership\Microsoft.SyncShare.UserData";

        /// <summary>
        /// Adds the OneDrive app key and one account under Accounts\&lt;id&gt;, with a new folder
        /// "OneDrive - &lt;id&gt;" as its UserFolder. A null display name leaves DisplayName unset;
        /// the first test expects such an account to be left out.
        /// </summary>
        private string AddOneDriveAccount(string id, string displayName)
        {
            var folder = MakeDir("OneDrive - " + id);
            using (var app = Registry.CurrentUser.CreateSubKey(OneDriveKey))
            {
                app.SetValue("Version", "23.1.0.1");
                app.SetValue("CurrentVersionPath", @"C:\OneDrive\23.1");
                app.SetValue("OneDriveTrigger", @"C:\OneDrive\OneDrive.exe");
            }
            using (var acc = Registry.CurrentUser.CreateSubKey(OneDriveKey + @"\Accounts\" + id))
            {
                acc.SetValue("cid", "cid-" + id);
                acc.SetValue("Business", 1, RegistryValueKind.DWord);
                acc.SetValue("ConfiguredTenantId", "tenant-" + id);
                if (displayName != null) acc.SetValue("DisplayName", displayName);
                acc.SetValue("UserEmail", id + "@example.com");
                acc.SetValue("UserFolder", folder);
            }
            return folder;
        }

        /// <summary>Writes a workspace file through the library's own table layout.</summary>
        private static void WriteWorkspaceFile(string path, string fileName, params string[] ids)
        {
            // Takes the table layout from the library, so the file matches what the account loader
            // reads.
            var ds = new OneDrives(false, false).CreateWorkspacesXml();
            foreach (var id in ids)
            {
                var row = ds.Tables["Workspaces"].NewRow();
                foreach (DataColumn c in ds.Tables["Workspaces"].Columns)
                {
                    // Fills every string column with "<column>-<id>", so DisplayName for w1
                    // becomes "DisplayName-w1", which a later test checks.
                    if (c.DataType == typeof(string)) row[c] = c.ColumnName + "-" + id;
                }
                row["RecordDate"] = DateTime.Now;
                row["Id"] = id;
                // FileName is stored apart from the file's real name, so a test can write a copy
                // whose recorded name points at another file.
                row["FileName"] = fileName;
                ds.Tables["Workspaces"].Rows.Add(row);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The schema is written with the data so that column types survive reading back.
            ds.WriteXml(path, XmlWriteMode.WriteSchema);
        }

        [Fact]
        public void OneDrives_LoadsAccountsAndSaves()
        {
            var folder = AddOneDriveAccount("business1", "Org");
            AddOneDriveAccount("incomplete", null);
            var settings = MakeDir("LOCALAPPDATA", "Microsoft", "OneDrive", "settings", "business1");
            // The file is UTF-16, and the flag set here is what the test expects EnabledOnDemand
            // to reflect.
            File.WriteAllText(Path.Combine(settings, "global.ini"), "Other = 1\r\nSavedPlaceholdersEnabledState = True\r\n", Encoding.Unicode);
            WriteWorkspaceFile(Path.Combine(folder, "PassageDrive", "workspace-pc-u.xml"), "workspace-pc-u.xml", "w1");

            var onedrives = new OneDrives(true);
            Assert.Equal(PsgdErr.Success, onedrives.LastError);
            var account = (OneDriveAccount)onedrives.Single();
            Assert.Equal("cid-business1", account.Cid);
            Assert.Equal(OneDriveAccoutType.Business, account.Type);
            Assert.Equal(folder, account.UserFolder.ExpandPathWithoutBackslash);
            Assert.False(account.IsChangedUserFolder);
            Assert.True(account.EnabledOnDemand);
            Assert.True(account.UserFolderTimestamp > 0);
            Assert.Equal("w1", account.Workspaces.Single().Id);
            // The expected ini path is settings\<account key>\<cid>.ini, appended with backslashes
            // to the native LOCALAPPDATA path.
            Assert.Equal(Path.Combine(Dir, "LOCALAPPDATA") + @"\Microsoft\OneDrive\settings\business1\cid-business1.ini", account.CidIniFile.ExpandPath);
            using (var key = Registry.CurrentUser.OpenSubKey(OneDriveKey + @"\Accounts\business1"))
            {
                // Loading records the current UserFolder as OriginalUserFolder in the account's
                // key.
                Assert.Equal(folder, key.GetValue("OriginalUserFolder"));
            }

            var dataDir = UserDataDir();
            // Save writes onedrives.xml into the folder UserDataDir returned.
            Assert.Equal(0, onedrives.Save());
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(dataDir, "onedrives.xml"), XmlReadMode.ReadSchema);
            Assert.Equal("23.1.0.1", ds.Tables["OneDriveApp"].Rows[0]["Version"]);
            Assert.Equal("Org", ds.Tables["OneDrives"].Rows.Cast<DataRow>().Single()["DisplayName"]);

            var moved = MakeDir("moved");
            // Moving UserFolder and reloading must set IsChangedUserFolder, since it no longer
            // matches the recorded original.
            Registry.CurrentUser.OpenSubKey(OneDriveKey + @"\Accounts\business1", true).SetValue("UserFolder", moved);
            var reloaded = (OneDriveAccount)new OneDrives(true).Single();
            Assert.Equal(moved, reloaded.UserFolder.ExpandPathWithoutBackslash);
            Assert.True(reloaded.IsChangedUserFolder);
        }

        [Fact]
        public void OneDrivesAndBoxDrive_WithoutAppHaveNoAccounts()
        {
            var onedrives = new OneDrives(true);
            // With no app key, the load reports SyncAppNotInstalled and has no accounts.
            Assert.Equal(PsgdErr.SyncAppNotInstalled, onedrives.LastError);
            Assert.Empty(onedrives);

            var dataDir = UserDataDir();
            Assert.Equal(0, onedrives.Save());
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(dataDir, "onedrives.xml"), XmlReadMode.ReadSchema);
            Assert.Equal("0.0.0.0", ds.Tables["OneDriveApp"].Rows[0]["Version"]);
            Assert.Empty(ds.Tables["OneDrives"].Rows);

            SetConfig("WorkspaceType", (int)WorkspaceType.BoxDrive);
            var box = new BoxDrive(true, new UserInfo());
            Assert.Equal(PsgdErr.SyncAppNotInstalled, box.LastError);
            Assert.Empty(box);
        }

        [Fact]
        public void WorkspaceFiles_MergedStaleDeletedOnetimeRecognised()
        {
            var folder = AddOneDriveAccount("b", "Org");
            var root = Path.Combine(folder, "PassageDrive");
            // The recorded name differs from the real name only in case; the test expects both
            // workspaces in this file to load.
            WriteWorkspaceFile(Path.Combine(root, "workspace-pc1-u1.xml"), "WORKSPACE-PC1-U1.xml", "w1", "onetime");
            WriteWorkspaceFile(Path.Combine(root, "workspace-pc2-u2.xml"), "workspace-pc2-u2.xml", "w2");
            // A copy whose recorded FileName names another file is deleted, and w2 is loaded only
            // once.
            WriteWorkspaceFile(Path.Combine(root, "workspace-copy.xml"), "workspace-pc2-u2.xml", "w2");
            // Unreadable XML is skipped and left on disk.
            MakeFile(Path.Combine(root, "workspace-broken.xml"), "<broken");

            var account = new OneDrives(true).Single();
            // Sorted, so the check does not depend on the order in which files are read.
            Assert.Equal(new[] { "onetime", "w1", "w2" }, account.Workspaces.Select(w => w.Id).OrderBy(id => id));
            Assert.Equal("onetime", account.Workspaces.Single(w => w.IsOnetime).Id);
            Assert.Equal("DisplayName-w1", account.Workspaces.Single(w => w.Id == "w1").DisplayName);
            Assert.False(File.Exists(Path.Combine(root, "workspace-copy.xml")));
            Assert.True(File.Exists(Path.Combine(root, "workspace-broken.xml")));

            var storage = new OneDrives(false, false);
            var machine = Environment.MachineName.ToLower();
            Assert.Equal("workspace-" + machine + ".xml", storage.GetWorkspaceFileName(null));
            // The name is "workspace-" plus the lower-case machine name and, when a user is given,
            // "-" and that user. Machine PC1 with user u1 gives workspace-pc1-u1.xml.
            Assert.Equal("workspace-" + machine + "-u1.xml", storage.GetWorkspaceFileName("u1"));
        }

        [Fact]
        public void OneDriveAccount_ResetChangeAndRestorePath()
        {
            var drive = UseEphemeralDrive();
            // An ephemeral drive and Volatile together make ChangeRemoteStoragePath relocate the
            // folder.
            SetConfig("Volatile", (int)VolatileType.Volatile);
            var folder = AddOneDriveAccount("b", "Org");
            var account = (OneDriveAccount)new OneDrives(true).Single();
            var settings = MakeDir("LOCALAPPDATA", "Microsoft", "OneDrive", "settings", "b");
            var dat = MakeFile(Path.Combine(settings, "cid-b.dat"));
            var prev = MakeFile(Path.Combine(settings, "cid-b.dat.previous"));
            // Reset is expected to delete the .dat file and its .previous copy.
            Assert.Equal(PsgdErr.Success, account.Reset());
            Assert.False(File.Exists(dat) || File.Exists(prev));

            var ini = Path.Combine(settings, "cid-b.ini");
            var scope = "libraryScope = 0 0 8 \"My Files\" \"\" 0 0 0 0 0 1 1600000000 \"" + folder + "\" 0 7";
            File.WriteAllText(ini, "library = 1\r\n" + scope + "\r\nlibraryScope = 1 0 8 \"Team\" \"\" 0 0 0 0 0 1 5 \"X\" 0 7\r\n", Encoding.Unicode);

            Assert.Equal(PsgdErr.Success, account.ChangeRemoteStoragePath(null));
            // The new folder is "<drive>\<SID>\<old folder name>". Here the SID is S-1-5-18, the
            // system account's.
            var newDir = drive + @"\S-1-5-18\OneDrive - b";
            Assert.True(Directory.Exists(newDir));
            Assert.Equal(newDir, account.UserFolder.ExpandPathWithoutBackslash);
            Assert.True(account.IsChangedUserFolder);
            var lines = File.ReadAllLines(ini, Encoding.Unicode);
            Assert.Equal("libraryScope = 0 0 8 \"My Files\" \"\" 0 0 0 0 0 1 " + account.UserFolderTimestamp + " \"" + newDir + "\" 0 7", lines[1]);
            Assert.StartsWith("libraryScope = 1", lines[2]);
            // The original line is kept in the .psgdbackup file, which RestoreRemoteStoragePath
            // puts back.
            Assert.Contains(scope, File.ReadAllText(ini + ".psgdbackup", Encoding.Unicode));
            using (var key = Registry.CurrentUser.OpenSubKey(OneDriveKey + @"\Accounts\b"))
            {
                Assert.Equal(newDir, key.GetValue("UserFolder"));
            }

            Assert.Equal(0, account.RestoreRemoteStoragePath());
            Assert.Contains(scope, File.ReadAllText(ini, Encoding.Unicode));
            Assert.Equal(folder, account.UserFolder.ExpandPathWithoutBackslash);
            using (var key = Registry.CurrentUser.OpenSubKey(OneDriveKey + @"\Accounts\b"))
            {
                Assert.Equal(folder, key.GetValue("UserFolder"));
            }
        }

        [Fact]
        public void OneDriveAccount_ChangePathErrors()
        {
            UseEphemeralDrive();
            AddOneDriveAccount("b", "Org");
            var account = (OneDriveAccount)new OneDrives(true).Single();
            // Until the account's ini file exists, the change fails with INIFileNotExist.
            Assert.Equal(PsgdErr.INIFileNotExist, account.ChangeRemoteStoragePath(null));
            // The backslashes are turned into '/' so that the file is created at the path on
            // Linux.
            var ini = MakeFile(account.CidIniFile.ExpandPath.Replace('\\', '/'));
            File.WriteAllText(ini, "libraryScope = 1 0 8 \"Team\" \"\" 0 0 0 0 0 1 5 \"X\" 0 7\r\n", Encoding.Unicode);
            // With no scope 0 in the ini, there is no folder to change, so UserFolderNotChange is
            // expected.
            Assert.Equal(PsgdErr.UserFolderNotChange, account.ChangeRemoteStoragePath(null));
            // An account that was never loaded reports PropertyFileNotExist for both Change and
            // Reset.
            Assert.Equal(PsgdErr.PropertyFileNotExist, new OneDriveAccount().ChangeRemoteStoragePath(null));
            Assert.Equal(PsgdErr.PropertyFileNotExist, new OneDriveAccount().Reset());
        }

        [Fact]
        public void OneDriveAccount_DeleteUserFolderKeepsRootAndPermitPaths()
        {
            var folder = AddOneDriveAccount("b", "Org");
            var account = (OneDriveAccount)new OneDrives(true).Single();
            MakeFile(Path.Combine(folder, "sub", "f.txt"));
            MakeFile(Path.Combine(folder, "workspace-a.xml"));
            Assert.Equal(0, account.DeleteUserFolder());
            // Without an ephemeral drive, both entries are expected to remain.
            Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length);

            UseEphemeralDrive();
            Assert.Equal(0, account.DeleteUserFolder());
            Assert.True(Directory.Exists(folder));
            // With the drive, everything goes except the folder itself.
            Assert.Empty(Directory.GetFileSystemEntries(folder));

            // The second permit path is "<first character of the folder>:\OneDriveTemp". OneDrive
            // has no redirects.
            Assert.Equal(new[] { folder, folder[0] + @":\OneDriveTemp" }, account.GetPermitPath());
            Assert.Null(account.GetRedirectPath());
        }

        private string SetUpBox(string syncPath)
        {
            SetConfig("WorkspaceType", (int)WorkspaceType.BoxDrive);
            var exe = Path.Combine(MakeDir("BoxApp"), "Box.exe");
            // The fake Box.exe is a copy of sleep, so starting Box gives a real process named Box.
            // The "3" on the Run line makes it exit after three seconds.
            File.Copy("/bin/sleep", exe);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box"))
            {
                key.SetValue("Version", "2.30.87");
                key.SetValue("InstallPath", Path.GetDirectoryName(exe));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                key.SetValue("Box", "\"" + exe + "\" 3");
            }
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Box\Box\preferences"))
            {
                key.SetValue("login_name", "user@example.com");
                key.SetValue("user_id", "1234");
                key.SetValue("enterprise_id", "55");
                key.SetValue("display_user_name", "User");
                key.SetValue("sync_directory_path", syncPath);
            }
            return exe;
        }

        [Fact]
        public void BoxDrive_LoadsAccountSavesAndAdminLogon()
        {
            // The last separator is written as a backslash to match the form the account reports.
            var folder = MakeDir("USERPROFILE", "box").Replace("/box", @"\box");
            SetUpBox(folder);
            WriteWorkspaceFile(Path.Combine(folder, "PassageDrive", "workspace-b.xml"), "workspace-b.xml", "wb");
            var box = new BoxDrive(true, new UserInfo { IsAdminUser = true });
            var account = (BoxDriveAccount)box.Single();
            // login_name becomes Cid, user_id becomes Id, and enterprise_id becomes
            // ConfiguredTenantId.
            Assert.Equal("user@example.com", account.Cid);
            Assert.Equal("1234", account.Id);
            Assert.Equal("55", account.ConfiguredTenantId);
            Assert.Equal(folder, account.UserFolder.ExpandPathWithoutBackslash);
            Assert.False(account.IsChangedUserFolder);
            Assert.Equal(Path.Combine(Dir, "LOCALAPPDATA") + @"\Box\Box\cache\", account.CacheDir.ExpandPath);
            Assert.Equal("wb", account.Workspaces.Single().Id);

            var dataDir = UserDataDir();
            Assert.Equal(0, box.Save());
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(dataDir, "BoxDrive.xml"), XmlReadMode.ReadSchema);
            Assert.Equal("2.30.87", ds.Tables["BoxDriveApp"].Rows[0]["Version"]);
            Assert.Equal("User", ds.Tables["BoxDrive"].Rows[0]["DisplayName"]);

            Assert.Equal(PsgdErr.Success, box.InitializeUserLogon());
            // InitializeUserLogon passes the user's admin flag to the account.
            Assert.True(account.IsAdminUser);
            // With no account loaded, logon fails with StorageAccountNotExist.
            Assert.Equal(PsgdErr.StorageAccountNotExist, new BoxDrive(false, false).InitializeUserLogon());
        }

        [Fact]
        public void BoxDrive_UserLogonRelocatesToEphemeralDriveAndStartsBox()
        {
            var drive = UseEphemeralDrive();
            var location = drive + @"\S-1-5-18";
            // The sync folder is already under "<drive>\<SID>", so logon can relocate without
            // error.
            var syncPath = location + @"\Box";
            Directory.CreateDirectory(syncPath + "/PassageDrive");
            SetUpBox(syncPath);
            int before = FWPFControl.GetCommittedRedirects(10000).Count;
            var box = new BoxDrive(true, new UserInfo());

            Assert.Equal(PsgdErr.Success, box.InitializeUserLogon());
            Assert.NotEmpty(Process.GetProcessesByName("Box"));
            var account = (BoxDriveAccount)box.Single();
            Assert.Equal(location + @"\", account.BoxLocation.ExpandPath);
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Box\Box"))
            {
                // The location is written to HKLM with a trailing backslash.
                Assert.Equal(location + @"\", key.GetValue("CustomBoxLocation"));
            }
            var redirects = FWPFControl.GetCommittedRedirects(10000).Skip(before).ToList();
            // Logon commits two redirects for app 10000, to BoxDriveCache and BoxDriveUnsynced
            // under the location.
            Assert.Equal(new[] { location + @"\BoxDriveCache\", location + @"\BoxDriveUnsynced\" }, redirects.Select(r => r.DestinationPath));
            Assert.Equal(2, account.GetRedirectPath().Count);
            Assert.Equal(new[] { syncPath, location + @"\BoxDriveCache", location + @"\BoxDriveUnsynced" }, account.GetPermitPath());
        }

        [Fact]
        public void BoxDriveAccount_ResetChangeRestoreAndDelete()
        {
            var folder = MakeDir("USERPROFILE", "box").Replace("/box", @"\box");
            SetUpBox(folder);
            var account = (BoxDriveAccount)new BoxDrive(true).Single();
            var cache = MakeFile(account.CacheDir.ExpandPathWithoutBackslash.Replace('\\', '/') + "/c.db");
            var unsynced = MakeFile(account.UnsyncdDir.ExpandPathWithoutBackslash.Replace('\\', '/') + "/u.txt");
            Assert.Equal(PsgdErr.Success, account.Reset());
            // Reset empties the cache and unsynced folders.
            Assert.False(File.Exists(cache) || File.Exists(unsynced));

            // Without an ephemeral drive nothing is relocated.
            Assert.Equal(PsgdErr.PropertyFileNotExist, account.ChangeRemoteStoragePath(new UserInfo()));
            Assert.Equal(PsgdErr.Success, account.UpdateAppData(null));
            // Without a drive, UpdateAppData keeps the very same original cache object.
            Assert.Same(account.OriginalCacheDir, account.CacheDir);
            Assert.Equal(PsgdErr.Success, account.ExecuteRedirectBoxCache(new UserInfo()));
            Assert.Null(account.GetRedirectPath());

            var drive = UseEphemeralDrive();
            var user = new UserInfo();
            // The sync path still lies outside the drive, so the change fails both before and
            // after ChangeCustomBoxLocation.
            Assert.Equal(PsgdErr.SyncAppLocationInvalid, account.ChangeRemoteStoragePath(user));
            Assert.Equal(PsgdErr.Success, account.ChangeCustomBoxLocation(user));
            Assert.Equal(PsgdErr.SyncAppLocationInvalid, account.ChangeRemoteStoragePath(user));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Box\Box\preferences", true))
            {
                key.SetValue("sync_directory_path", drive + @"\S-1-5-18\Box");
            }
            // The change succeeds once sync_directory_path is under "<drive>\<SID>".
            Assert.Equal(PsgdErr.Success, account.ChangeRemoteStoragePath(user));
            // The result ends in lower-case "box", the original folder's name, not "Box" from the
            // preference.
            Assert.Equal(drive + @"\S-1-5-18\box\", account.UserFolder.ExpandPath);
            Assert.True(account.IsChangedUserFolder);
            var original = account.OriginalUserFolder;
            account.OriginalUserFolder = null;
            // Without an original folder to return to, the change is refused.
            Assert.Equal(PsgdErr.UserFolderCreateAndChange, account.ChangeRemoteStoragePath(user));
            account.OriginalUserFolder = original;

            Assert.Equal(0, account.RestoreRemoteStoragePath());
            // Restore removes both the preference value and the HKLM location value.
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Box\Box\preferences").GetValue("sync_directory_path"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Box\Box").GetValue("CustomBoxLocation"));

            MakeFile(Path.Combine(folder, "d", "f.txt"));
            MakeFile(Path.Combine(folder, "workspace-x.xml"));
            // With true, the two entries remain; without it, the folder is emptied.
            Assert.Equal(0, account.DeleteUserFolder(true));
            Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length);
            Assert.Equal(0, account.DeleteUserFolder());
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void BoxDriveAccount_RefusedRedirectIsAborted()
        {
            SetUpBox(MakeDir("USERPROFILE", "box"));
            // LOCALAPPDATA is cleared before loading, so the cache path is built without a root.
            // The redirect control refuses such a path.
            Environment.SetEnvironmentVariable("LOCALAPPDATA", null);
            var account = (BoxDriveAccount)new BoxDrive(true).Single();
            UseEphemeralDrive();
            var user = new UserInfo();
            int before = FWPFControl.GetCommittedRedirects(10000).Count;
            Assert.Equal(PsgdErr.Success, account.ChangeCustomBoxLocation(user));
            // The refused redirect gives SyncAppNotPrepare and is aborted, so nothing new is
            // committed and the account keeps no redirect.
            Assert.Equal(PsgdErr.SyncAppNotPrepare, account.ExecuteRedirectBoxCache(user));
            Assert.Equal(before, FWPFControl.GetCommittedRedirects(10000).Count);
            Assert.Null(account.GetRedirectPath());
        }

        [Fact]
        public void Workfolder_LoadsPartnershipSavesAndOperations()
        {
            SetConfig("WorkspaceType", (int)WorkspaceType.Workfolder);
            var folder = MakeDir("Work Folders");
            using (var key = Registry.CurrentUser.CreateSubKey(PartnershipKey))
            {
                // The value splits on '|'; the second part becomes Cid and the third
                // ConfiguredTenantId.
                key.SetValue("ServerPartnershipId", "p|cid-1|tenant-1");
                key.SetValue("LocalFolder", folder);
                key.SetValue("ServerUrl", "https://workfolders.example.com/sync");
                key.SetValue("GhostedPolicy", (int)WorkfolderGhostedPolicyType.Enabled, RegistryValueKind.DWord);
                key.SetValue("StagingPath", @"C:\Staging");
                key.SetValue("StagingDownloadPath", @"C:\StagingDownload");
            }
            var workfolder = new Workfolder(true);
            var account = (WorkfolderAccount)workfolder.Single();
            Assert.Equal("cid-1", account.Cid);
            Assert.Equal("tenant-1", account.ConfiguredTenantId);
            // DisplayName is the host of ServerUrl. UserEmail is the current account's name, root
            // when the tests run as root.
            Assert.Equal("workfolders.example.com", account.DisplayName);
            Assert.Equal("root", account.UserEmail);
            Assert.True(account.EnabledOnDemand);

            var dataDir = UserDataDir();
            Assert.Equal(0, workfolder.Save());
            var ds = new DataSet();
            ds.ReadXml(Path.Combine(dataDir, "Workfolder.xml"), XmlReadMode.ReadSchema);
            Assert.Equal("cid-1", ds.Tables["Workfolder"].Rows[0]["Cid"]);

            Assert.Equal(PsgdErr.Success, account.Reset());
            // For Work Folders, Reset, Change and Restore only report success.
            Assert.Equal(PsgdErr.Success, account.ChangeRemoteStoragePath(null));
            Assert.Equal(0, account.RestoreRemoteStoragePath());
            // The permit order is the local folder, the staging download path, then the staging
            // path.
            Assert.Equal(new[] { folder, @"C:\StagingDownload", @"C:\Staging" }, account.GetPermitPath());

            MakeFile(Path.Combine(folder, "d", "f.txt"));
            Assert.Equal(0, account.DeleteUserFolder());
            // Without an ephemeral drive, one entry is expected to remain; with one, the folder is
            // emptied.
            Assert.Single(Directory.GetFileSystemEntries(folder));
            UseEphemeralDrive();
            Assert.Equal(0, account.DeleteUserFolder());
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
    }
}
