/*
 * Checks that the sync-client classes and cache records respond correctly to registry keys, files
 * and processes that each fact creates itself. The first facts cover install state and version
 * info, and how attribute flags map to log and view cache statuses. They also check what uncaching
 * changes on disk and how waiting tracks a running OneDrive process. The later facts cover
 * cache-record paths, renames and equality, then localized resource lookups, and finally the
 * command and tree-item helpers used by the UI.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using A = ZENTAVIK.SELNELIX.PassageDrive.Win32API.FileAttributes;

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    public class AppAndCacheTests : TestEnv
    {
        [Fact]
        public void SyncApps_InstalledStateAndInfoFromRegistry()
        {
            // Before any key is written all three apps report not installed, so the later true
            // results come only from the keys this fact creates.
            Assert.False(new OneDriveApp().AppInstalled);
            Assert.False(new WorkfolderApp().AppInstalled);
            Assert.False(new BoxDriveApp().AppInstalled);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\OneDrive"))
            {
                key.SetValue("Version", "24.5.0.1");
                key.SetValue("CurrentVersionPath", @"%LOCALAPPDATA%\OneDrive\24.5");
                key.SetValue("OneDriveTrigger", @"C:\OneDrive\OneDrive.exe");
            }
            // Env.RemoteStorageApp yields a OneDriveApp here and a BoxDriveApp once WorkspaceType
            // is set below, so the environment chooses the app type from configuration.
            var onedrive = (OneDriveApp)Env.RemoteStorageApp;
            Assert.True(onedrive.AppInstalled);
            Assert.Equal(new Version("24.5.0.1"), onedrive.Version);
            // GetAppInfoHeader must run first so the table has the columns that GetAppInfo then
            // fills in the new row.
            var table = new DataTable();
            onedrive.GetAppInfoHeader(table);
            var row = table.NewRow();
            onedrive.GetAppInfo(row);
            // The key stores %LOCALAPPDATA% unexpanded, but the row holds it expanded to the
            // LOCALAPPDATA folder under Dir with a trailing backslash added, while OneDriveTrigger
            // comes back exactly as written.
            Assert.Equal(Path.Combine(Dir, "LOCALAPPDATA") + @"\OneDrive\24.5\", row["CurrentVersionPath"]);
            Assert.Equal(@"C:\OneDrive\OneDrive.exe", row["OneDriveTrigger"]);

            // Work Folders counts as installed once its partnership key has a LocalFolder value,
            // yet it still reports no ephemeral-drive support.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\WorkFolders\Partnership\Microsoft.SyncShare.UserData").SetValue("LocalFolder", Dir);
            Assert.True(new WorkfolderApp().AppInstalled);
            Assert.False(new WorkfolderApp().IsSupportEphemeralDrive());

            // Box keys live under LocalMachine rather than CurrentUser, and the WorkspaceType
            // setting makes the environment return a BoxDriveApp.
            SetConfig("WorkspaceType", (int)WorkspaceType.BoxDrive);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Box\Box"))
            {
                key.SetValue("Version", "2.31.64");
                key.SetValue("CustomBoxLocation", @"R:\S-1-5-18");
            }
            var box = (BoxDriveApp)Env.RemoteStorageApp;
            Assert.True(box.AppInstalled);
            // Box reports no uncache support, and CustomBoxLocation comes back verbatim from the
            // registry.
            Assert.False(box.IsUncacheSupport);
            Assert.Equal(new Version("2.31.64"), box.Version);
            Assert.Equal(@"R:\S-1-5-18", box.CustomBoxLocation);
        }

        [Fact]
        public void FileOndemandApp_MapsAttributesToCacheStatus()
        {
            // OneDrive maps on-demand flags for the log: plain Archive or Pinned is Cached,
            // Unpinned is RequestedUncache, and RecallOnDataAccess or a bare Directory is
            // Uncached.
            IRemoteStorageApp app = new OneDriveApp();
            Assert.Equal(RemoteStorageFileCacheLogStatus.Cached, app.ConvertAttributesToLogStatus(A.Archive));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Cached, app.ConvertAttributesToLogStatus(A.Pinned));
            Assert.Equal(RemoteStorageFileCacheLogStatus.RequestedUncache, app.ConvertAttributesToLogStatus(A.Unpinned));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, app.ConvertAttributesToLogStatus(A.RecallOnDataAccess));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, app.ConvertAttributesToLogStatus(A.Directory));

            // For the view, RecallOnDataAccess outweighs Pinned and gives NoCache, and Pinned
            // together with Unpinned counts as LocalFile rather than either pin state.
            Assert.Equal(RemoteStorageFileCacheViewStatus.NoCache, app.ConvertAttributesToViewStatus(A.RecallOnDataAccess | A.Pinned));
            Assert.Equal(RemoteStorageFileCacheViewStatus.Unpinned, app.ConvertAttributesToViewStatus(A.Archive));
            Assert.Equal(RemoteStorageFileCacheViewStatus.Pinned, app.ConvertAttributesToViewStatus(A.Pinned));
            Assert.Equal(RemoteStorageFileCacheViewStatus.RequestedUncache, app.ConvertAttributesToViewStatus(A.Unpinned));
            Assert.Equal(RemoteStorageFileCacheViewStatus.LocalFile, app.ConvertAttributesToViewStatus(A.Pinned | A.Unpinned));

            // A local copy counts as present unless RecallOnDataAccess is set, and zero attributes
            // count as present too.
            Assert.True(app.IsFileCacheExist(A.Archive));
            Assert.False(app.IsFileCacheExist(A.RecallOnDataAccess));
            Assert.False(app.IsFileCacheExist(A.RecallOnDataAccess | A.Virtual));
            Assert.True(app.IsFileCacheExist(0));
        }

        [Fact]
        public void BoxDriveApp_MapsOfflineAttribute()
        {
            // Box keys off Offline instead: Offline means Uncached, NoCache and no local copy even
            // alongside System, while System alone gives LocalFile.
            IRemoteStorageApp app = new BoxDriveApp();
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, app.ConvertAttributesToLogStatus(A.Offline));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Cached, app.ConvertAttributesToLogStatus(A.Archive));
            Assert.Equal(RemoteStorageFileCacheLogStatus.Uncached, app.ConvertAttributesToLogStatus(A.Directory));
            Assert.Equal(RemoteStorageFileCacheViewStatus.NoCache, app.ConvertAttributesToViewStatus(A.Offline | A.System));
            Assert.Equal(RemoteStorageFileCacheViewStatus.LocalFile, app.ConvertAttributesToViewStatus(A.System));
            Assert.Equal(RemoteStorageFileCacheViewStatus.Unpinned, app.ConvertAttributesToViewStatus(A.Archive));
            Assert.False(app.IsFileCacheExist(A.Offline));
            Assert.True(app.IsFileCacheExist(A.Archive));
            // UncacheFile on Box returns 0 for an ordinary file.
            Assert.Equal(0, app.UncacheFile(MakeFile(Path.Combine(Dir, "f"))));
        }

        [Fact]
        public void UncacheFile_ReleasesLocalCopyOnly()
        {
            // Uncaching swaps Pinned for Unpinned and keeps the other flags, so Archive|Pinned
            // becomes Archive|Unpinned; an online Unpinned file keeps all its flags, ReadOnly
            // included, and both calls return 0.
            var app = new OneDriveApp();
            var pinned = MakeFile(Path.Combine(Dir, "pinned.txt"));
            Win32API.SetFileAttributes(pinned, A.Archive | A.Pinned);
            Assert.Equal(0, app.UncacheFile(pinned));
            Assert.Equal(A.Archive | A.Unpinned, Win32API.GetFileAttributes(pinned));

            var online = MakeFile(Path.Combine(Dir, "online.txt"));
            Win32API.SetFileAttributes(online, A.RecallOnDataAccess | A.Unpinned | A.ReadOnly);
            Assert.Equal(0, app.UncacheFile(online));
            Assert.Equal(A.RecallOnDataAccess | A.Unpinned | A.ReadOnly, Win32API.GetFileAttributes(online));
        }

        [Fact]
        public void WaitProcessFinish_WaitsWhileAppRuns()
        {
            // With no OneDrive process running, the wait returns 0 well inside a second although 5
            // is passed in.
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, new OneDriveApp().WaitProcessFinish(5));
            Assert.True(watch.ElapsedMilliseconds < 1000);

            // Copying sleep to a file named OneDrive gives a running process with that name for
            // ten seconds, so the wait with 2 must block at least 1.5 seconds and still return 0;
            // the kill keeps the process from outliving the fact.
            var exe = Path.Combine(MakeDir("bin"), "OneDrive");
            File.Copy("/bin/sleep", exe);
            using (var process = Process.Start(exe, "10"))
            {
                watch.Restart();
                Assert.Equal(0, new OneDriveApp().WaitProcessFinish(2));
                Assert.True(watch.ElapsedMilliseconds >= 1500);
                process.Kill();
            }
        }

        [Fact]
        public void CacheRecords_PathsRenameDiskStateAndCompare()
        {
            // Log records split the full path into DirPath and FileName, and a null path yields a
            // null DirPath instead of an exception.
            var file = MakeFile(Path.Combine(Dir, "d", "a.txt"), "12345");
            var log = new RemoteStorageCacheLogInfo(file, 5, RemoteStorageFileCacheLogStatus.Cached);
            Assert.Equal(Path.Combine(Dir, "d"), log.DirPath);
            Assert.Equal("a.txt", log.FileName);
            Assert.Null(new RemoteStorageCacheLogInfo(null, 0, RemoteStorageFileCacheLogStatus.Cached).DirPath);

            // A view record reads size and last-write time from the file and gets a fresh
            // GUID-shaped Id; its attribute calls act on the real file, and RequestUncache swaps
            // Pinned for Unpinned.
            var view = new RemoteStorageCacheViewInfo(file);
            Assert.Matches("^[0-9a-f-]{36}$", view.Id);
            Assert.Equal(5, view.FileSize);
            Assert.Equal(File.GetLastWriteTime(file), view.LastWriteDate);
            Assert.True(view.SetFileAttributes(A.Archive | A.Pinned));
            Assert.Equal(A.Archive | A.Pinned, view.GetFileAttributes());
            Assert.True(view.RequestUncache());
            Assert.Equal(A.Archive | A.Unpinned, view.GetFileAttributes());

            // Equality needs the same Id, and Compare also weighs Status and the file's write
            // time, as the later false results show; a record with a new Id is not equal.
            var same = new RemoteStorageCacheViewInfo(file) { Id = view.Id };
            Assert.True(view.Compare(same));
            Assert.True(view.Equals((object)same));
            Assert.Equal(view.GetHashCode(), same.GetHashCode());
            same.Status = RemoteStorageFileCacheViewStatus.Pinned;
            Assert.False(view.Compare(same));
            Assert.False(view.Equals(new RemoteStorageCacheViewInfo(file)));
            // The pause of over a second lets the rewrite give a last-write time different from
            // the one the view recorded.
            Thread.Sleep(1100);
            File.WriteAllText(file, "changed");
            Assert.False(view.Compare(new RemoteStorageCacheViewInfo(file) { Id = view.Id }));

            // RenameDir takes a directory ending in a backslash and keeps the file name; the size
            // then reads 0 because no file was created at the new path.
            Assert.Equal(0, view.RenameDir(Path.Combine(Dir, "e") + @"\"));
            // FilePath is joined with a backslash, so it is normalized before comparing with
            // Path.Combine output.
            Assert.Equal(Path.Combine(Dir, "e", "a.txt"), view.FilePath.Replace('\\', '/'));
            Assert.Equal("a.txt", view.FileName);
            Assert.Equal(0, view.FileSize);
            // RenameFile splits a full path into DirPath and FileName, and returns 1 for a null
            // path.
            Assert.Equal(0, view.RenameFile(Path.Combine(Dir, "f", "b.txt")));
            Assert.Equal(Path.Combine(Dir, "f"), view.DirPath);
            Assert.Equal("b.txt", view.FileName);
            Assert.Equal(1, view.RenameFile(null));
        }

        [Fact]
        public void ResourcesText_ByLanguage()
        {
            // Lookups take a language and a key: the Chinese title comes back as English text, and
            // an unknown key gives null.
            Assert.Equal("ワークスペースの作成", ResourcesText.GetResourcesText(Language.Japanese, "WSCreateDlg_Title"));
            Assert.Equal("Create Workspace", ResourcesText.GetResourcesText(Language.English, "WSCreateDlg_Title"));
            Assert.Equal("Confirmation", ResourcesText.GetResourcesText(Language.Chinese, "OKCancelMsgDlg_Title"));
            Assert.Null(ResourcesText.GetResourcesText(Language.Japanese, "NoSuchKey"));
        }

        [Fact]
        public void UiHelpers_CommandAndTreeItem()
        {
            var ran = new ManualResetEventSlim();
            string received = null;
            bool allowed = false;
            // The second delegate is the CanExecute predicate and is read on each call, so
            // flipping allowed changes the answer; the event wait covers Execute running its
            // action off the calling thread.
            var command = new DelegateCommand<string>(p => { received = p; ran.Set(); }, () => allowed);
            Assert.False(command.CanExecute(null));
            allowed = true;
            Assert.True(command.CanExecute(null));
            command.Execute("OK");
            Assert.True(ran.Wait(5000));
            Assert.Equal("OK", received);
            // A command built without a predicate can execute.
            Assert.True(new DelegateCommand<string>(p => { }).CanExecute(null));

            // Renaming the item raises PropertyChanged with the name "Name", and the node type is
            // unchanged.
            var item = new WSTreeItem("root", null, WSTreeItem.NodeType.Root);
            string changed = null;
            ((INotifyPropertyChanged)item).PropertyChanged += (s, e) => changed = e.PropertyName;
            item.Name = "renamed";
            Assert.Equal("Name", changed);
            Assert.Equal(WSTreeItem.NodeType.Root, item.Type);
        }
    }
}
