/*
 * Resolves the process identity, folder paths and product configuration when each member is read.
 * Configuration comes from the product key under HKLM through GetString. GetString falls back to
 * the caller's default when the key or value is missing, empty or unreadable. ConfigDWord turns
 * that text into an int, and the enum properties cast that int. The data folders form a chain:
 * DataDir, then its UserData folder, then a folder named by the current user's SID.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The environment the product runs in: the process identity, Windows' folder variables and
    /// the installed configuration under the product's HKLM key. Every value is read when asked,
    /// so an operation run under impersonation sees that account.
    /// </summary>
    public static class Env
    {
        /// <summary>
        /// Every Config and ConfigDWord read looks under this key in HKLM.
        /// </summary>
        private const string PRODUCT_KEY = @"Software\ZENTAVIK\Flex Work Place\PassageDrive";

        public static class User
        {
            public static string Name { get { return AccountName(WindowsIdentity.GetCurrent().Name); } }
            public static string DomainName { get { return AccountDomain(WindowsIdentity.GetCurrent().Name); } }
            public static string DisplayName { get { return Name; } }
            public static string Sid { get { return AccountLookup.UserSid(WindowsIdentity.GetCurrent()); } }
            public static bool IsSystem { get { return WindowsIdentity.GetCurrent().IsSystem; } }
        }

        public static class Computer
        {
            public static string Name { get { return Environment.MachineName; } }
            public static string DomainName { get { return Environment.UserDomainName; } }
            public static string Sid { get { return AccountLookup.MachineSid(); } }
        }

        public static class SystemDirectory
        {
            public static XDir SystemRoot { get { return new XDir("%SystemRoot%"); } }
            public static XDir ProgramData { get { return new XDir("%ProgramData%"); } }
            /// <summary>
            /// Windows keeps the profiles folder in the ProfileList key; without it, the folder
            /// holding the current user's profile.
            /// </summary>
            public static XDir ProfilesRoot
            {
                get
                {
                    // A null default lets a missing ProfilesDirectory value reach the fallback on
                    // the next line.
                    var dir = GetString(Registry.LocalMachine, @"Software\Microsoft\Windows NT\CurrentVersion\ProfileList", "ProfilesDirectory", null);
                    // The trailing separator is dropped first; with one, GetDirectoryName would
                    // return the profile folder itself rather than its parent.
                    return new XDir(dir ?? Path.GetDirectoryName(new XDir("%USERPROFILE%").ExpandPathWithoutBackslash));
                }
            }
        }

        /// <summary>
        /// A DataDir value in the product key overrides the default folder under %ProgramData%.
        /// </summary>
        public static XDir DataDir { get { return new XDir(Config("DataDir", @"%ProgramData%\ZENTAVIK\Flex Work Place\PassageDrive")); } }
        /// <summary>
        /// Without an InstallDir value, this is the folder of the assembly that is running.
        /// </summary>
        public static XDir InstallDir { get { return new XDir(Config("InstallDir", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))); } }
        public static XDir UserDataRootDir { get { return new XDir(DataDir.ExpandPathWithoutBackslash + @"\UserData"); } }
        /// <summary>
        /// Builds on the two lines above, so DataDir "X" gives "X\UserData\&lt;sid&gt;". User.Sid
        /// is read on each call, so an impersonated account gets its own folder.
        /// </summary>
        public static XDir CurrentUserDataDir { get { return new XDir(UserDataRootDir.ExpandPathWithoutBackslash + @"\" + User.Sid); } }

        public static string InstallUserName { get { return Config("InstallUserName", null); } }
        public static string InstallUserDomainName { get { return Config("InstallUserDomainName", null); } }
        /// <summary>
        /// Log also uses this value to name its log file.
        /// </summary>
        public static string ProductShortName { get { return Config("ProductShortName", "PassageDrive"); } }
        /// <summary>
        /// The workspace root folder inside the sync service's folder.
        /// </summary>
        public static string WORKSPACE_ROOT_FOLDERNAME { get { return Config("WorkspaceRootFolderName", "PassageDrive"); } }

        /// <summary>
        /// An unset or non-numeric value reads as 0 and is cast as it stands. IsUsingEphemeralDrive
        /// is true for every value except NotSpecific.
        /// </summary>
        public static WorkspaceLocationType WorkspaceLocation { get { return (WorkspaceLocationType)ConfigDWord("WorkspaceLocation"); } }
        public static bool IsUsingEphemeralDrive { get { return WorkspaceLocation != WorkspaceLocationType.NotSpecific; } }
        public static bool IsVolatile { get { return (VolatileType)ConfigDWord("Volatile") == VolatileType.Volatile; } }
        public static ActivateMode ActivateMode { get { return (ActivateMode)ConfigDWord("ActivateMode"); } }

        /// <summary>
        /// The sync app of the installed workspace type, read from the machine on each call.
        /// </summary>
        public static IRemoteStorageApp RemoteStorageApp
        {
            get
            {
                // Every workspace type other than Workfolder and BoxDrive, including an unset one,
                // gets the OneDrive app. A new instance is made on each read.
                switch (App.WorkspaceType)
                {
                    case WorkspaceType.Workfolder: return new WorkfolderApp();
                    case WorkspaceType.BoxDrive: return new BoxDriveApp();
                    default: return new OneDriveApp();
                }
            }
        }
        /// <summary>
        /// Unlike the members above, this is a single instance created once for the process.
        /// </summary>
        public static IServiceRequest ServiceRequest { get; } = new ServiceRequest();

        internal static string Config(string name, string defaultValue)
        {
            return GetString(Registry.LocalMachine, PRODUCT_KEY, name, defaultValue);
        }
        internal static int ConfigDWord(string name)
        {
            int value;
            // A DWORD reaches here as its decimal text through ToString: a stored 2 becomes "2",
            // then 2. A missing or non-numeric value gives 0.
            return int.TryParse(Config(name, null), out value) ? value : 0;
        }
        private static string GetString(RegistryKey hive, string subKey, string name, string defaultValue)
        {
            try
            {
                // A missing subkey makes OpenSubKey return null, and the null-conditional chain
                // turns that into the default. Any exception, such as denied access, also gives
                // the default.
                using (var key = hive.OpenSubKey(subKey))
                {
                    var value = key?.GetValue(name, null)?.ToString();
                    // An empty string counts as absent, so it cannot override a default.
                    return string.IsNullOrEmpty(value) ? defaultValue : value;
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
        internal static string AccountName(string account)
        {
            // With no backslash, LastIndexOf gives -1, so Substring(0) returns the whole name.
            return account.Substring(account.LastIndexOf('\\') + 1);
        }
        private static string AccountDomain(string account)
        {
            int i = account.LastIndexOf('\\');
            return (i < 0) ? Environment.UserDomainName : account.Substring(0, i);
        }
    }
}
