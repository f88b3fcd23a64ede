/*
 * Checks how Settings loads settings.ini from DataDir section by section, and what it keeps when
 * values are bad, duplicated or missing. It also covers the other stores that feed Settings: the
 * product registry key for the log-level override and file-server values, and the per-user
 * usersettings.ini. WriteSettings writes the file and then calls Settings.Reload, so each fact
 * asserts the state just after a load, and InitStatus reports whether that load succeeded. Logging
 * and the version reader for other ini files are covered near the end.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    public class SettingsTests : TestEnv
    {
        /// <summary>
        /// Reload has to follow the write, since Settings holds what was loaded last rather than
        /// reading the file on demand.
        /// </summary>
        private void WriteSettings(string text)
        {
            File.WriteAllText(Path.Combine(DataDir, "settings.ini"), text);
            Settings.Reload();
        }

        [Fact]
        public void Reload_AppliesFileSectionBySection()
        {
            // Spaces around the equals sign and quoted values are accepted, lines starting with #
            // are skipped, and list sections take one bare entry per line.
            WriteSettings(string.Join("\n",
                "# comment", "[Version]", "Modules = 2.1.0.0", "Settings=\"3.0.0.0\"",
                "[Condition]", "WindowsVersion = 10.0.0.0 - 10.0.99999.0", "WindowsRelease=1903",
                "[OneDrivePolicy]", "FilesOnDemandEnabled=True", "AllowTenantListEnabled=1",
                "[System]", "LogLevel=Debug", "ProtectDisabled=Policy, Watch", "OneDriveCacheAutoRemoveTimespan=60",
                "[Init]", "WorkspaceMaxDisplay=7", "Font=Meiryo",
                "[Plate]", "Show=0", "ViewInterval=9",
                "[AdminUserList]", @"DOM\admin",
                "[OneDriveAllowTenantList]", "tenant-a", "tenant-b",
                "[OneDriveBlockTenantList]", "tenant-x",
                "[WritableDirList]", @"D:\Work", @"\\server\share", "relative"));

            Assert.True(Settings.InitStatus);
            Assert.Equal(new System.Version("2.1.0.0"), Settings.VersionModules);
            Assert.Equal(new System.Version("3.0.0.0"), Settings.VersionSettings);
            Assert.True(Settings.ConditionWindowsVersion.Compare("10.0.19045.0"));
            Assert.False(Settings.ConditionWindowsVersion.Compare("6.3.0.0"));
            Assert.Equal(1903d, Settings.ConditionWindowsRelease);
            Assert.True(Settings.OneDrivePolicyFilesOnDemandEnabled);
            Assert.Equal(LogLevels.Debug, Settings.SystemLogLevel);
            // ProtectDisabled names protections to turn off, so Policy and Watch read false while
            // Driver, not listed, stays true; AutoRemove also reads false here.
            Assert.False(Settings.SystemProtectPolicy);
            Assert.True(Settings.SystemProtectDriver);
            Assert.False(Settings.SystemProtectWatch);
            Assert.False(Settings.SystemProtectAutoRemove);
            Assert.Equal(60, Settings.SystemOneDriveCacheAutoRemoveTimespan);
            Assert.Equal(7, Settings.InitWorkspaceMaxDisplay);
            Assert.Equal("Meiryo", Settings.InitFont);
            Assert.False(Settings.PlateShow);
            Assert.Equal(9, Settings.PlateViewInterval);
            Assert.Equal(new[] { @"DOM\admin" }, Settings.AdminUserList);
            Assert.Equal(new[] { "tenant-a", "tenant-b" }, Settings.OneDriveAllowTenantList);
            // The block list only applies when the allow list is not enabled.
            Assert.Null(Settings.OneDriveBlockTenantList);
            // Three defaults, then only the drive-letter entry.
            Assert.Equal(4, Settings.WritableDirList.Count);
            // The UNC and relative entries are dropped, which puts the drive-letter path at index
            // 3; entry 0 is a default whose expanded path is the SystemRoot folder under Dir.
            Assert.Equal(@"D:\Work", Settings.WritableDirList[3].PathWithoutBackslash);
            Assert.Equal(Path.Combine(Dir, "SystemRoot"), Settings.WritableDirList[0].ExpandPathWithoutBackslash);
        }

        [Fact]
        public void Reload_BadValuesKeepDefaults()
        {
            // Each unreadable or out-of-range value keeps its default without failing the load,
            // such as an unknown level, a negative timespan, non-numbers or a zero ViewInterval,
            // yet WorkspaceInterval accepts 0; LogLevel under an unknown section has no effect.
            WriteSettings(string.Join("\n",
                "[System]", "LogLevel=Loud", "OneDriveCacheAutoRemoveTimespan=-5", "UpdateCheckInterval=abc",
                "[Plate]", "ViewInterval=0", "WorkspaceInterval=0", "ItemMaxDisplay=x",
                "[Version]", "Modules=not.a.version",
                "[Unknown]", "LogLevel=None",
                "[OneDrivePolicy]", "BlockTenantListEnabled=1", "FilesOnDemandEnabled=maybe",
                "[OneDriveBlockTenantList]", "tenant-x"));

            Assert.True(Settings.InitStatus);
            Assert.Equal(LogLevels.Normal, Settings.SystemLogLevel);
            Assert.Equal(14400, Settings.SystemOneDriveCacheAutoRemoveTimespan);
            Assert.Equal(3600, Settings.SystemUpdateCheckInterval);
            Assert.Equal(3, Settings.PlateViewInterval);
            Assert.Equal(0, Settings.PlateWorkspaceInterval);
            Assert.Equal(50, Settings.PlateItemMaxDisplay);
            Assert.Equal(new System.Version("1.0.0.0"), Settings.VersionModules);
            // An unparsable FilesOnDemandEnabled leaves it null, and once BlockTenantListEnabled
            // is set the block list is read.
            Assert.Null(Settings.OneDrivePolicyFilesOnDemandEnabled);
            Assert.Equal(new[] { "tenant-x" }, Settings.OneDriveBlockTenantList);
        }

        [Fact]
        public void Load_FailsWholeFileOnDuplicateKeyNotOnUnparsableRestriction()
        {
            // A repeated key fails the whole load, so InitStatus is false, Load reports
            // Exception_SettingFileLoad, and even LogLevel from the earlier section is not
            // applied.
            WriteSettings("[System]\nLogLevel=Debug\n[Plate]\nShow=0\nShow=1\n");
            Assert.False(Settings.InitStatus);
            Assert.Equal(PsgdErr.Exception_SettingFileLoad, Settings.Load());
            Assert.Equal(LogLevels.Normal, Settings.SystemLogLevel);
            Assert.True(Settings.PlateShow);

            // An unparsable restriction keeps its default; the keys after it still apply.
            WriteSettings("[Init]\nExplorerAccessRestriction=yes\nWorkspaceMaxCreate=7\n[Plate]\nShow=0\n");
            Assert.True(Settings.InitStatus);
            Assert.Equal(7, Settings.InitWorkspaceMaxCreate);
            Assert.False(Settings.PlateShow);
        }

        [Fact]
        public void Reload_MissingFileKeepsDefaults()
        {
            // Without settings.ini the admin list falls back to the configured install user as
            // DOM\setup, and only the three default writable dirs remain.
            SetConfig("InstallUserName", "setup");
            SetConfig("InstallUserDomainName", "DOM");
            Settings.Reload();

            Assert.False(Settings.InitStatus);
            Assert.Equal(PsgdErr.SettingFilePathNotFound, Settings.Load());
            Assert.Equal(LogLevels.Normal, Settings.SystemLogLevel);
            Assert.Equal(new[] { @"DOM\setup" }, Settings.AdminUserList);
            Assert.Equal(3, Settings.WritableDirList.Count);
        }

        [Fact]
        public void ExplorerAccessRestriction_OnlyWithEphemeralDrive()
        {
            // The restriction is reported as 0 until an ephemeral drive is in use; after that the
            // loaded 2 shows through without another reload.
            WriteSettings("[Init]\nExplorerAccessRestriction=2\n");
            Assert.Equal(0, Settings.InitExplorerAccessRestriction);
            UseEphemeralDrive();
            Assert.Equal(2, Settings.InitExplorerAccessRestriction);
        }

        [Fact]
        public void GetVersions_ReadsVersionSection()
        {
            string modules = null, settings = null;
            // Only the [Version] section is read, so modules under [Other] is not taken, and
            // surrounding spaces and quotes are stripped from the values.
            var path = MakeFile(Path.Combine(Dir, "modules.ini"), "[Other]\nmodules=9\n[Version]\nModules = 1.2.3\nSettings = \"4.5\"\n");
            Assert.Equal(0, Settings.GetVersions(path, ref modules, ref settings));
            Assert.Equal("1.2.3", modules);
            Assert.Equal("4.5", settings);

            // Return codes: 1 for a missing file, which also clears modules, 4 when Modules is
            // absent and 5 when Settings is absent.
            Assert.Equal(1, Settings.GetVersions(Path.Combine(Dir, "none.ini"), ref modules, ref settings));
            Assert.Null(modules);
            File.WriteAllText(path, "[Version]\nSettings=1\n");
            Assert.Equal(4, Settings.GetVersions(path, ref modules, ref settings));
            File.WriteAllText(path, "[Version]\nModules=1\n");
            Assert.Equal(5, Settings.GetVersions(path, ref modules, ref settings));
        }

        [Fact]
        public void OverwriteLogLevel_SystemAccountWritesRegistryAndLoadAppliesIt()
        {
            // Setting the override writes LogLevel under the product key, with DeepDebug stored as
            // 3, and the next Reload uses it as SystemLogLevel.
            Settings.OverwriteLogLevel = LogLevels.DeepDebug;
            using (var key = Registry.LocalMachine.OpenSubKey(ProductKey))
            {
                Assert.Equal(3, key.GetValue("LogLevel"));
            }
            Assert.Equal(LogLevels.DeepDebug, Settings.OverwriteLogLevel);
            Settings.Reload();
            Assert.Equal(LogLevels.DeepDebug, Settings.SystemLogLevel);

            // A clear made through AsUser is ignored; only the default account can clear it, after
            // which Reload returns to Normal.
            AsUser(() => Settings.OverwriteLogLevel = null);
            Assert.Equal(LogLevels.DeepDebug, Settings.OverwriteLogLevel);

            Settings.OverwriteLogLevel = null;
            Assert.Null(Settings.OverwriteLogLevel);
            Settings.Reload();
            Assert.Equal(LogLevels.Normal, Settings.SystemLogLevel);
        }

        [Fact]
        public void Log_WritesOnlyWithinLevel()
        {
            var log = Path.Combine(DataDir, "Log", "PassageDrive.log");
            // Under the default Normal level the Debug entry is dropped, and the kept line is
            // tab-separated as type, code, calling method name and message.
            Log.Write(LogLevels.Debug, LogTypes.Information, 7, "hidden");
            Log.Write(LogLevels.Normal, LogTypes.Error, 42, "shown");
            var lines = File.ReadAllLines(log);
            Assert.Single(lines);
            Assert.Contains("\tError\t42\tLog_WritesOnlyWithinLevel\tshown", lines[0]);
        }

        [Fact]
        public void WindowsFileServer_ReadsAndWritesItsKey()
        {
            // Nothing is written while the key is missing.
            Settings.WindowsFileServer.ServerName = "srv";
            // Writes are dropped while the WindowsFileServer key is missing, so reading back gives
            // null.
            Assert.Null(Settings.WindowsFileServer.ServerName);

            Registry.LocalMachine.CreateSubKey(ProductKey + @"\WindowsFileServer").Close();
            Settings.WindowsFileServer.ServerName = "srv";
            Settings.WindowsFileServer.ShareName = "share";
            Settings.WindowsFileServer.GroupName = "GroupA";
            Settings.WindowsFileServer.IsUpdating = true;
            Assert.Equal("srv", Settings.WindowsFileServer.ServerName);
            Assert.True(Settings.WindowsFileServer.IsUpdating);
            // Paths are built as \\server\share, with Clients directly under it and Log and
            // CacheLog under the group folder.
            Assert.Equal(@"\\srv\share\Clients", Settings.WindowsFileServer.ClientsDir.PathWithoutBackslash);
            Assert.Equal(@"\\srv\share\GroupA\Log", Settings.WindowsFileServer.LogDir.PathWithoutBackslash);
            Assert.Equal(@"\\srv\share\GroupA\CacheLog", Settings.WindowsFileServer.CacheLogDir.PathWithoutBackslash);

            // Assigning null clears a value, so IsUpdating then reads false, and a null share
            // leaves an empty segment, giving \\srv\\GroupA.
            Settings.WindowsFileServer.ShareName = null;
            Settings.WindowsFileServer.IsUpdating = null;
            Assert.Null(Settings.WindowsFileServer.ShareName);
            Assert.False(Settings.WindowsFileServer.IsUpdating);
            Assert.Equal(@"\\srv\\GroupA", Settings.WindowsFileServer.GroupDir.PathWithoutBackslash);
        }

        [Fact]
        public void UserSettings_RoundTripForOrdinaryAccountOnly()
        {
            string first = null, second = null;
            bool? show = null;
            (int, int)? size = null, location = null;
            // Inside AsUser and after UserDataDir, UserId is created once and stays stable, and
            // assigning null to PlateLocation leaves the earlier (10, 20) stored.
            AsUser(() =>
            {
                UserDataDir();
                first = UserSettings.UserId;
                second = UserSettings.UserId;
                UserSettings.ShowPlate = false;
                show = UserSettings.ShowPlate;
                UserSettings.PlateSize = (800, 600);
                UserSettings.PlateLocation = (10, 20);
                UserSettings.PlateLocation = null;
                size = UserSettings.PlateSize;
                location = UserSettings.PlateLocation;
            });
            Assert.Matches("^[0-9a-f-]{36}$", first);
            Assert.Equal(first, second);
            Assert.False(show);
            Assert.Equal((800, 600), size);
            Assert.Equal((10, 20), location);
            // Tuples are saved as text such as (800,600) in a usersettings.ini found somewhere
            // below the UserData folder.
            Assert.Contains("PlateSize=(800,600)", File.ReadAllText(Directory.GetFiles(Path.Combine(DataDir, "UserData"), "usersettings.ini", SearchOption.AllDirectories).Single()));

            // Outside AsUser, UserId is null and writes are not kept, so ShowPlate reads null even
            // after it is set to true.
            UserDataDir();
            Assert.Null(UserSettings.UserId);
            UserSettings.ShowPlate = true;
            Assert.Null(UserSettings.ShowPlate);
        }
    }
}
