using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    /// <summary>
    /// Gives each test its own machine: a temp folder holding Windows' folder variables
    /// (%ProgramData%, %APPDATA%, ...), an empty private registry (HKCU and HKLM, see
    /// mono.runsettings) and a product key pointing the ephemeral drive into the folder.
    /// </summary>
    public abstract class TestEnv : IDisposable
    {
        public const string ProductKey = @"Software\ZENTAVIK\Flex Work Place\PassageDrive";
        protected readonly string Dir;

        protected TestEnv()
        {
            Dir = Path.Combine("/tmp/passagedrive-tests", "t" + Guid.NewGuid().ToString("N"));
            foreach (var v in new[] { "ProgramData", "APPDATA", "LOCALAPPDATA", "USERPROFILE", "SystemRoot" })
            {
                Directory.CreateDirectory(Path.Combine(Dir, v));
                // Windows' variables ignore case; the code writes %userprofile% too.
                Environment.SetEnvironmentVariable(v, Path.Combine(Dir, v));
                Environment.SetEnvironmentVariable(v.ToLower(), Path.Combine(Dir, v));
            }
            Directory.CreateDirectory(Path.Combine(DataDir, "UserData"));
            Chmod(Dir);
            Registry.CurrentUser.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.CreateSubKey(ProductKey).Close();
            Settings.Reload();
        }

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        protected string DataDir { get { return Path.Combine(Dir, "ProgramData", "ZENTAVIK", "Flex Work Place", "PassageDrive"); } }

        /// <summary>The current account's data folder, created writable for every account.</summary>
        protected string UserDataDir()
        {
            var dir = Env.CurrentUserDataDir.ExpandPathWithoutBackslash;
            Directory.CreateDirectory(dir);
            Chmod(dir);
            return dir;
        }

        protected static void SetConfig(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ProductKey))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>Configures a RAM-disk ephemeral drive in a folder of the test's own.</summary>
        protected string UseEphemeralDrive()
        {
            var drive = Path.Combine(Dir, "ramdisk");
            Directory.CreateDirectory(drive);
            SetConfig("EphemeralDrive", drive);
            SetConfig("WorkspaceLocation", (int)WorkspaceLocationType.RamDisk);
            return drive;
        }

        protected string MakeDir(params string[] parts)
        {
            var dir = Path.Combine(Dir, Path.Combine(parts));
            Directory.CreateDirectory(dir);
            return dir;
        }

        protected string MakeFile(string path, string text = "data")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs the action as the ordinary account "nobody".</summary>
        protected static void AsUser(Action action)
        {
            Registry.CurrentUser.Flush();
            Chmod(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/.mono");
            var context = new WindowsIdentity("nobody").Impersonate();
            try
            {
                action();
            }
            finally
            {
                context.Undo();
            }
        }

        protected static void Chmod(string path)
        {
            Directory.CreateDirectory(path);
            Process.Start("chmod", "-R 777 \"" + path + "\"").WaitForExit();
        }
    }
}
