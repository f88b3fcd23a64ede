/*
 * Exercises the account and migration layer against the per-test machine that TestEnv builds.
 * UserInfo and udUserInfo resolve an account's shell folders from the registry's Shell Folders key
 * or from users.xml, WorkspaceInfo creates workspace targets, and udOneDriveFileMigrate moves
 * folder contents into a OneDrive workspace. Shared helpers register nine shell folders under
 * USERPROFILE, build a OneDrive account rooted at Dir/OneDrive, and seed Documents and Pictures
 * with 9 bytes in three files. The migration tests follow the call order PreScan, then Execute,
 * then Commit or Rollback, and check the counters and file attributes each step leaves behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using A = ZENTAVIK.SELNELIX.PassageDrive.Win32API.FileAttributes;

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    public class UserAndMigrationTests : TestEnv
    {
        /// <summary>
        /// Registry value names under Shell Folders for each folder the tests register. The nine
        /// entries set the counts the tests expect, such as the nine onetime folders.
        /// </summary>
        private static readonly Dictionary<UserShellFolder, string> ValueNames = new Dictionary<UserShellFolder, string>
        {
            { UserShellFolder.Downloads, "{374DE290-123F-4565-9164-39C4925E467B}" },
            { UserShellFolder.SavedGames, "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}" },
            { UserShellFolder.Contacts, "{56784854-C6CB-462B-8169-88E350ACB882}" },
            { UserShellFolder.Desktop, "Desktop" },
            { UserShellFolder.Favorites, "Favorites" },
            { UserShellFolder.Music, "My Music" },
            { UserShellFolder.Pictures, "My Pictures" },
            { UserShellFolder.Videos, "My Video" },
            { UserShellFolder.Documents, "Personal" },
        };

        /// <summary>The user's shell folders, registered as Windows' Shell Folders key holds them.</summary>
        private string ShellFolder(UserShellFolder usf)
        {
            // Each folder sits under the fake USERPROFILE and is named after its enum member, e.g.
            // Dir/USERPROFILE/Music.
            return Path.Combine(Dir, "USERPROFILE", usf.ToString());
        }

        /// <summary>
        /// Writes the Shell Folders values into HKCU, which TestEnv empties per test, and creates
        /// each folder. Only Desktop gets a desktop.ini, so the tests can check where it is and is
        /// not copied.
        /// </summary>
        private void RegisterShellFolders()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            {
                foreach (var pair in ValueNames)
                {
                    Directory.CreateDirectory(ShellFolder(pair.Key));
                    key.SetValue(pair.Value, ShellFolder(pair.Key));
                }
            }
            MakeFile(Path.Combine(ShellFolder(UserShellFolder.Desktop), "desktop.ini"), "[.ShellClassInfo]");
        }

        private OneDriveAccount Account()
        {
            // OriginalUserFolder and UserFolder name the same Dir/OneDrive folder. SelectEnv
            // builds migration targets below UserFolder as PassageDrive\<folder name>\<shell
            // folder>.
            return new OneDriveAccount { Id = "acc", OriginalUserFolder = new XDir(MakeDir("OneDrive")), UserFolder = new XDir(Path.Combine(Dir, "OneDrive")) };
        }

        [Fact]
        public void UserInfo_SelectsEnvAndManagesOnetimeFolders()
        {
            RegisterShellFolders();
            var user = new UserInfo();
            // The test process runs as root, so the account resolves to the SID S-1-5-18.
            Assert.True(user.CtorStatus);
            Assert.Equal("S-1-5-18", user.Sid);
            Assert.Equal(ShellFolder(UserShellFolder.Music), user.MigrateUserShellFolders[UserShellFolder.Music].From.ExpandPathWithoutBackslash);
            var onetime = user.OnetimeUserShellFolders[UserShellFolder.Desktop].ExpandPathWithoutBackslash;
            // Onetime folders live under the current account's data folder as
            // OnetimeWorkspace\<folder>, joined with backslashes.
            Assert.Equal(Env.CurrentUserDataDir.ExpandPathWithoutBackslash + @"\OnetimeWorkspace\Desktop", onetime);

            Assert.Equal(PsgdErr.Success, user.CreateOnetimeEnv());
            // All nine registered folders get a onetime copy. Desktop is made read-only and gets
            // desktop.ini, while Music, whose source has none, gets none.
            Assert.Equal(9, user.OnetimeUserShellFolders.Values.Count(d => d.Exists));
            Assert.NotEqual(0, (int)(Win32API.GetFileAttributes(onetime) & A.ReadOnly));
            Assert.True(File.Exists(onetime + @"\desktop.ini"));
            Assert.False(File.Exists(user.OnetimeUserShellFolders[UserShellFolder.Music].ExpandPath + "desktop.ini"));
            Assert.Equal(0, user.DeleteOnetimeEnv());
            Assert.Equal(0, user.OnetimeUserShellFolders.Values.Count(d => d.Exists));

            var account = Account();
            var workspace = new WorkspaceInfo("Project", "proj", "");
            // SelectEnv uses the workspace's second constructor argument "proj" as the folder
            // name, not its GUID Id, so Documents maps to OneDrive\PassageDrive\proj\Documents. It
            // also records the account and workspace as last used.
            Assert.Equal(PsgdErr.Success, user.SelectEnv(account, workspace));
            Assert.Equal(Path.Combine(Dir, "OneDrive") + @"\PassageDrive\proj\Documents", user.MigrateUserShellFolders[UserShellFolder.Documents].To.ExpandPathWithoutBackslash);
            Assert.Same(workspace, user.Workspace);
            Assert.Equal("acc", user.LastUseOneDriveId);
            Assert.Equal(workspace.Id, user.LastUseWorkspaceId);

            // Migrated only moves one way: once it is set true, assigning false leaves it true.
            user.Migrated = true;
            user.Migrated = false;
            Assert.True(user.Migrated);

            // A UserInfo built with false has no folders set up, so both calls fail with their own
            // error codes instead of Success.
            var unset = new UserInfo(false);
            Assert.Equal(PsgdErr.AssociateEnvStatus, unset.SelectEnv(account, workspace));
            Assert.Equal(PsgdErr.OnetimeUserShellFolder, unset.CreateOnetimeEnv());
        }

        [Fact]
        public void UserInfo_OrdinaryAccountCreatesReadOnlyOnetimeFolders()
        {
            // Prepares the current account's data folder with open permissions before the work
            // switches to the ordinary account.
            UserDataDir();
            AsUser(() =>
            {
                // Registered inside AsUser, so the values go to nobody's HKCU rather than root's.
                RegisterShellFolders();
                // A folder with no registry value is skipped; the others still get desktop.ini.
                Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", true).DeleteValue("Personal");
                var user = new UserInfo();
                Assert.Equal(PsgdErr.Success, user.CreateOnetimeEnv());
                var desktop = user.OnetimeUserShellFolders[UserShellFolder.Desktop].ExpandPathWithoutBackslash;
                Assert.NotEqual(0, (int)(Win32API.GetFileAttributes(desktop) & A.ReadOnly));
                Assert.True(File.Exists(desktop + @"\desktop.ini"));
            });
        }

        [Fact]
        public void WorkspaceInfo_CreatesReadOnlyTargets()
        {
            RegisterShellFolders();
            var workspace = new WorkspaceInfo("Project", "proj", "desc");
            // Id is a fresh 36-character GUID string. The creator fields come from this machine
            // and the running root account, and casting to string gives the display name.
            Assert.Matches("^[0-9a-f-]{36}$", workspace.Id);
            Assert.Equal(Environment.MachineName, workspace.CreateComputerName);
            Assert.Equal(Env.Computer.Sid, workspace.CreateComputerSid);
            Assert.StartsWith("S-1-5-21-", workspace.CreateComputerSid);
            Assert.Equal("S-1-5-18", workspace.CreateUserSid);
            Assert.Equal("root", workspace.CreateUserName);
            Assert.Null(workspace.UserId);
            Assert.False(workspace.IsOnetime);
            Assert.Equal("Project", (string)workspace);

            var user = new UserInfo();
            user.SelectEnv(Account(), workspace);
            // CreateWorkspace creates the target folders chosen by SelectEnv, copies Desktop's
            // desktop.ini and marks Desktop read-only.
            Assert.Equal(PsgdErr.Success, workspace.CreateWorkspace(user));
            var desktop = user.MigrateUserShellFolders[UserShellFolder.Desktop].To.ExpandPathWithoutBackslash;
            Assert.True(File.Exists(desktop + @"\desktop.ini"));
            Assert.NotEqual(0, (int)(Win32API.GetFileAttributes(desktop) & A.ReadOnly));
            Assert.True(user.MigrateUserShellFolders[UserShellFolder.Videos].To.Exists);

            // The onetime workspace has the fixed Id ONETIME and no display name. Compare matches
            // it to another onetime instance but not to a regular workspace or to null.
            var onetime = WorkspaceInfo.CreateOnetime();
            Assert.Equal("ONETIME", onetime.Id);
            Assert.True(onetime.IsOnetime);
            Assert.Null(onetime.DisplayName);
            Assert.True(onetime.Compare(WorkspaceInfo.CreateOnetime()));
            Assert.False(onetime.Compare(workspace));
            Assert.False(onetime.Compare(null));
        }

        /// <summary>
        /// Writes a users.xml-style file with its schema. It holds one user row, a Desktop row
        /// whose From ends in a backslash, a Music row, and an OnetimeUserShellFolders table with
        /// only a Sid column, so every other folder has no row.
        /// </summary>
        private void WriteUsersXml(string name, string sid, string desktop)
        {
            var ds = new DataSet("UsersXml");
            ds.Tables.Add("Users").Columns.Add("Sid");
            var mig = ds.Tables.Add("MigrateUserShellFolders");
            mig.Columns.Add("Sid");
            mig.Columns.Add("Name");
            mig.Columns.Add("From");
            ds.Tables.Add("OnetimeUserShellFolders").Columns.Add("Sid");
            ds.Tables["Users"].Rows.Add(sid);
            mig.Rows.Add(sid, "Desktop", desktop + @"\");
            mig.Rows.Add(sid, "Music", @"D:\Music");
            Directory.CreateDirectory(Env.UserDataRootDir.ExpandPath);
            ds.WriteXml(Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\" + name, XmlWriteMode.WriteSchema);
        }

        [Fact]
        public void UdUserInfo_SourcesFromUsersXmlElseRegistry()
        {
            RegisterShellFolders();
            // With false, the constructor reads the registry's Shell Folders key.
            var fromRegistry = new udUserInfo(false);
            Assert.True(fromRegistry.CtorStatus);
            Assert.Equal(ShellFolder(UserShellFolder.Pictures), fromRegistry.MigrateUserShellFolders[UserShellFolder.Pictures].From.ExpandPathWithoutBackslash);

            // users.xml is made unreadable while users_backup.xml holds valid rows, so
            // udUserInfo(true) must fall back to the backup. Videos, absent from the rows, gets an
            // empty From.
            WriteUsersXml("users_backup.xml", "S-1-5-18", @"E:\Desk");
            File.WriteAllText(Env.UserDataRootDir.ExpandPathWithoutBackslash + @"\users.xml", "<broken");
            var fromXml = new udUserInfo(true);
            Assert.Equal(@"E:\Desk", fromXml.MigrateUserShellFolders[UserShellFolder.Desktop].From.PathWithoutBackslash);
            Assert.Equal(@"D:\Music", fromXml.MigrateUserShellFolders[UserShellFolder.Music].From.PathWithoutBackslash);
            Assert.Equal("", fromXml.MigrateUserShellFolders[UserShellFolder.Videos].From.PathWithoutBackslash);

            // A valid users.xml for a different SID has no row for this account, so the folders
            // come from the registry instead.
            WriteUsersXml("users.xml", "S-1-5-21-1-2-3-1001", @"E:\Other");
            var otherSid = new udUserInfo(true);
            Assert.Equal(ShellFolder(UserShellFolder.Desktop), otherSid.MigrateUserShellFolders[UserShellFolder.Desktop].From.ExpandPathWithoutBackslash);

            var account = Account();
            var workspace = new WorkspaceInfo("W", "w", "");
            // udUserInfo.SelectEnv returns a plain 0 and keeps the account object itself. Targets
            // follow the same OneDrive\PassageDrive\<name>\<folder> pattern.
            Assert.Equal(0, fromRegistry.SelectEnv(account, workspace));
            Assert.Same(account, fromRegistry.OneDrive);
            Assert.Equal(Path.Combine(Dir, "OneDrive") + @"\PassageDrive\w\Music", fromRegistry.MigrateUserShellFolders[UserShellFolder.Music].To.ExpandPathWithoutBackslash);

            // Four adds leave two entries, because fromXml and the null are not kept. Me is
            // fromRegistry, and GetUserInfo matches SIDs ignoring case and returns null for an
            // unknown SID.
            var users = new udUsers();
            users.Add(fromRegistry);
            users.Add(fromXml);
            users.Add(null);
            users.Add(new udUserInfo(false) { Sid = "S-1-5-21-9" });
            Assert.Equal(2, users.Count);
            Assert.Same(fromRegistry, users.Me);
            Assert.Equal("S-1-5-21-9", users.GetUserInfo("s-1-5-21-9").Sid);
            Assert.Null(users.GetUserInfo("S-1-5-21-0"));
        }

        /// <summary>
        /// Seeds Documents with a.txt (4 bytes) and sub\b.txt (2 bytes), and Pictures with p.jpg (3
        /// bytes): 9 bytes in three files. It then selects workspace folder w and returns the user
        /// and the workspace's target root.
        /// </summary>
        private (udUserInfo, string) MigrationUser()
        {
            RegisterShellFolders();
            MakeFile(Path.Combine(ShellFolder(UserShellFolder.Documents), "a.txt"), "aaaa");
            MakeFile(Path.Combine(ShellFolder(UserShellFolder.Documents), "sub", "b.txt"), "bb");
            MakeFile(Path.Combine(ShellFolder(UserShellFolder.Pictures), "p.jpg"), "pic");
            var user = new udUserInfo(false);
            user.SelectEnv(Account(), new WorkspaceInfo("W", "w", ""));
            return (user, Path.Combine(Dir, "OneDrive") + @"\PassageDrive\w");
        }

        [Fact]
        public void Migration_PreScanExecuteCommit()
        {
            var (user, target) = MigrationUser();
            var documents = ShellFolder(UserShellFolder.Documents);
            // new.txt adds a fourth file of 16 bytes that only PreScan sees; it is deleted before
            // Execute.
            MakeFile(Path.Combine(documents, "new.txt"), "not yet migrated");
            var migrate = new udOneDriveFileMigrate(user);
            var errors = new ArrayList();

            // PreScan counts 4 files, the sub folder, and 4 + 2 + 3 + 16 = 25 bytes. The Desktop
            // desktop.ini is not counted.
            Assert.Equal(0, migrate.PreScan(errors, false));
            Assert.Equal(4, migrate.TotalFiles);
            Assert.Equal(1, migrate.TotalDirs);
            Assert.Equal(4 + 2 + 3 + 16, migrate.TotalSize);
            File.Delete(Path.Combine(documents, "new.txt"));

            // The first argument acts as a byte budget. long.MaxValue lets all 3 files and the sub
            // folder copy, 9 bytes, and CopyDirPaths gets 9 entries, as many as the registered
            // folders.
            Assert.Equal(0, migrate.Execute(long.MaxValue, "/", errors, 0, 0));
            Assert.Empty(errors);
            Assert.Equal(3, migrate.CopyFiles);
            Assert.Equal(1, migrate.CopyDirs);
            Assert.Equal(9, migrate.CopySize);
            Assert.Equal(9, migrate.CopyDirPaths.Count);
            Assert.Equal("bb", File.ReadAllText(target + @"\Documents\sub\b.txt"));
            // desktop.ini is not copied. On the source, Pinned plus Unpinned together mark a
            // migrated file, while the copy carries only Unpinned.
            Assert.False(File.Exists(target + @"\Desktop\desktop.ini"));
            Assert.Equal(A.Unpinned, Win32API.GetFileAttributes(target + @"\Documents\a.txt") & (A.Pinned | A.Unpinned));
            Assert.Equal(A.Pinned | A.Unpinned, Win32API.GetFileAttributes(documents + @"\a.txt") & (A.Pinned | A.Unpinned));

            // later.txt appears after Execute and carries no mark, so Commit keeps it. Commit
            // deletes only the 3 marked files (9 bytes) and keeps desktop.ini.
            MakeFile(Path.Combine(documents, "later.txt"));
            Assert.Equal(0, migrate.Commit(errors));
            Assert.Equal(3, migrate.DeleteFiles);
            Assert.Equal(9, migrate.DeleteSize);
            Assert.False(File.Exists(documents + @"\a.txt"));
            Assert.False(File.Exists(documents + @"\sub\b.txt"));
            Assert.True(File.Exists(documents + @"\later.txt"));
            Assert.True(File.Exists(ShellFolder(UserShellFolder.Desktop) + @"\desktop.ini"));
            Assert.True(File.Exists(target + @"\Documents\a.txt"));
        }

        [Fact]
        public void Migration_SkipOrOverwriteExistingTargets()
        {
            var (user, target) = MigrationUser();
            // MakeFile takes the folder from Path.GetDirectoryName, which on this host splits only
            // at slashes. The backslashes are swapped first so the nested folders get created.
            MakeFile((target + @"\Documents\a.txt").Replace('\\', '/'), "old");
            var errors = new ArrayList();

            // With 0 as the last argument an existing target is kept, so a.txt still reads old.
            Assert.Equal(0, new udOneDriveFileMigrate(user).Execute(long.MaxValue, "/", errors, 0, 0));
            Assert.Equal("old", File.ReadAllText(target + @"\Documents\a.txt"));

            var migrate = new udOneDriveFileMigrate(user);
            // ClearMigrateFlag removes the mark the first run left on the source, so a.txt is
            // taken up again. With 1 as the last argument the target is overwritten with aaaa.
            migrate.ClearMigrateFlag();
            Assert.Equal((A)0, Win32API.GetFileAttributes(ShellFolder(UserShellFolder.Documents) + @"\a.txt") & (A.Pinned | A.Unpinned));
            Assert.Equal(0, migrate.Execute(long.MaxValue, "/", errors, 0, 1));
            Assert.Equal("aaaa", File.ReadAllText(target + @"\Documents\a.txt"));
            Assert.Empty(errors);
        }

        [Fact]
        public void Migration_ErrorsListedInUserLanguage()
        {
            var (user, _) = MigrationUser();
            var errors = new ArrayList();
            // App.Lang picks the language of error reasons. It is restored to Japanese in finally
            // because the setting is shared by every test.
            App.Lang = Language.English;
            try
            {
                // A 3-byte budget cannot hold the 9 bytes. With 1 as the fourth argument the run
                // goes on, reporting two files, a.txt among them, and Execute still returns 0.
                Assert.Equal(0, new udOneDriveFileMigrate(user).Execute(3, "/", errors, 1, 0));
                var item = errors.Cast<PSGDUserdataMain.MigrateErrorItem>().Single(e => e.FullName.EndsWith("a.txt"));
                Assert.False(item.IsDirectory);
                Assert.Equal("Out of disk space.", item.Reason);
                Assert.Equal(2, errors.Count);

                errors.Clear();
                App.Lang = Language.Japanese;
                // A budget of 0 with 0 as the fourth argument returns 3 and reports one item,
                // p.jpg, with its reason in Japanese.
                Assert.Equal(3, new udOneDriveFileMigrate(user).Execute(0, "/", errors, 0, 0));
                // Stopping on error ends the run at its first failure.
                item = errors.Cast<PSGDUserdataMain.MigrateErrorItem>().Single();
                Assert.Equal("ディスク容量が不足しています。", item.Reason);
                Assert.EndsWith("p.jpg", item.FullName);
            }
            finally
            {
                App.Lang = Language.Japanese;
            }
            // Without a folder map, PreScan returns 97.
            Assert.Equal(97, new udOneDriveFileMigrate(new udUserInfo(false) { MigrateUserShellFolders = null }).PreScan(errors, false));
        }

        [Fact]
        public void Migration_RollbackClearsMarksAndRemovesTargets()
        {
            var (user, target) = MigrationUser();
            var migrate = new udOneDriveFileMigrate(user);
            var errors = new ArrayList();
            // Rollback before any Execute has nothing to undo and returns 99.
            Assert.Equal(99, migrate.Rollback());
            Assert.Equal(0, migrate.Execute(long.MaxValue, "/", errors, 0, 0));
            Assert.True(Directory.Exists(target));

            // Rollback after Execute counts the 3 files, 1 folder and 9 bytes it removes. It
            // deletes the target root and clears the source marks, so the later Commit deletes
            // nothing.
            Assert.Equal(0, migrate.Rollback());
            Assert.Equal(3, migrate.RollbackFiles);
            Assert.Equal(1, migrate.RollbackDirs);
            Assert.Equal(9, migrate.RollbackSize);
            Assert.False(Directory.Exists(target));
            Assert.Equal((A)0, Win32API.GetFileAttributes(ShellFolder(UserShellFolder.Documents) + @"\a.txt") & (A.Pinned | A.Unpinned));
            Assert.Equal(0, migrate.Commit(errors));
            Assert.Equal(0, migrate.DeleteFiles);
            Assert.True(File.Exists(ShellFolder(UserShellFolder.Documents) + @"\a.txt"));
        }
    }
}
