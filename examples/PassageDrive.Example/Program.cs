// Example: the library as its calling program uses it. It lays out, in a scratch folder and in
// Mono's registry, what a Windows PC holds for one user with OneDrive, then loads the settings
// and accounts, creates a workspace and migrates the user's folders into it.
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using ZENTAVIK.SELNELIX.PassageDrive;

/// <summary>
/// Builds a scratch imitation of one Windows user's machine, then drives the library through
/// settings, accounts, workspace creation and migration in order.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        // With no argument, the root is /tmp/passagedrive-example. It is deleted and rebuilt on
        // each run, so every run starts from the same state.
        var root = Path.GetFullPath(args.Length > 0 ? args[0] : "/tmp/passagedrive-example");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        // Each variable points at a folder of the same name under the root, such as APPDATA at
        // root/APPDATA. The library's %VAR% paths then land inside the scratch tree.
        foreach (var v in new[] { "ProgramData", "APPDATA", "LOCALAPPDATA", "USERPROFILE", "SystemRoot" })
        {
            Environment.SetEnvironmentVariable(v, Directory.CreateDirectory(Path.Combine(root, v)).FullName);
        }

        // The machine: settings.ini, a OneDrive account with the workspace root, shell folders.
        var dataDir = Directory.CreateDirectory(Path.Combine(root, "ProgramData", "ZENTAVIK", "Flex Work Place", "PassageDrive"));
        File.WriteAllText(Path.Combine(dataDir.FullName, "settings.ini"), "[System]\nLogLevel=Normal\n[Init]\nWorkspaceMaxCreate=10\n");
        var oneDrive = Path.Combine(root, "OneDrive - Contoso");
        Directory.CreateDirectory(Path.Combine(oneDrive, "PassageDrive", "Project"));
        // false means a missing key is not an error. Deleting first means a rerun starts with only
        // the account written below.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\OneDrive", false);
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\OneDrive"))
        {
            key.SetValue("Version", "24.5.0.1");
        }
        // The account's UserFolder is the folder created above. The tests read workspace files
        // from its PassageDrive folder.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\OneDrive\Accounts\business1"))
        {
            key.SetValue("cid", "c0ffee");
            key.SetValue("Business", 1);
            key.SetValue("DisplayName", "Contoso");
            key.SetValue("UserEmail", "user@contoso.example");
            key.SetValue("UserFolder", oneDrive);
        }
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
        {
            // Each entry is "value name:folder name". For example, "Personal:Documents" creates
            // root/USERPROFILE/Documents and stores that path under the value Personal.
            foreach (var pair in new[] { "{374DE290-123F-4565-9164-39C4925E467B}:Downloads", "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}:Saved Games",
                "{56784854-C6CB-462B-8169-88E350ACB882}:Contacts", "Desktop:Desktop", "Favorites:Favorites", "My Music:Music",
                "My Pictures:Pictures", "My Video:Videos", "Personal:Documents" })
            {
                var dir = Directory.CreateDirectory(Path.Combine(root, "USERPROFILE", pair.Split(':')[1])).FullName;
                key.SetValue(pair.Split(':')[0], dir);
            }
        }
        File.WriteAllText(Path.Combine(root, "USERPROFILE", "Documents", "report.txt"), "quarterly report");
        File.WriteAllText(Path.Combine(root, "USERPROFILE", "Desktop", "notes.txt"), "notes");

        // The library.
        Settings.Reload();
        Console.WriteLine("Settings: loaded {0}, log level {1}, max workspaces {2}", Settings.InitStatus, Settings.SystemLogLevel, Settings.InitWorkspaceMaxCreate);

        var onedrives = new OneDrives(true);
        Console.WriteLine("OneDrive accounts: {0} (last error {1})", onedrives.Count, onedrives.LastError);
        // Index 0 is the business1 account written above.
        var account = onedrives[0];
        Console.WriteLine("  {0} <{1}> at {2}, {3} workspace(s)", account.DisplayName, account.UserEmail, account.UserFolder.ExpandPathWithoutBackslash, account.Workspaces.Count);

        var workspace = new WorkspaceInfo("Project", "Project", "Example workspace");
        var user = new UserInfo();
        // The user is bound to the account and workspace before CreateWorkspace is handed that
        // user.
        user.SelectEnv(account, workspace);
        Console.WriteLine("Workspace {0} ({1}): create {2}", workspace.DisplayName, workspace.Id, workspace.CreateWorkspace(user));
        // The workspace is added before Save so that onedrives.xml includes it. The folder is
        // created because Save writes into it.
        account.Workspaces.Add(workspace);
        Directory.CreateDirectory(Env.CurrentUserDataDir.ExpandPath);
        Console.WriteLine("Account list saved: {0} ({1}onedrives.xml)", onedrives.Save(), Env.CurrentUserDataDir.ExpandPath);

        // Migration uses its own user object, bound to the same account and workspace.
        var udUser = new udUserInfo(false);
        udUser.SelectEnv(account, workspace);
        var migrate = new udOneDriveFileMigrate(udUser);
        var errors = new ArrayList();
        // PreScan counts, Execute copies and Commit deletes the sources, in that order. One errors
        // list collects problems from all three steps.
        Console.WriteLine("PreScan: {0}, {1} file(s), {2} folder(s), {3} byte(s)", migrate.PreScan(errors, false), migrate.TotalFiles, migrate.TotalDirs, migrate.TotalSize);
        Console.WriteLine("Execute: {0}, {1} file(s) copied, {2} byte(s)", migrate.Execute(new DriveInfo("/").AvailableFreeSpace, "/", errors, 1, 0), migrate.CopyFiles, migrate.CopySize);
        Console.WriteLine("Commit: {0}, {1} source file(s) deleted, {2} error(s)", migrate.Commit(errors), migrate.DeleteFiles, errors.Count);
        // The Documents target comes from the first user object, not the migration's.
        Console.WriteLine("In the workspace: {0}", File.ReadAllText(user.MigrateUserShellFolders[UserShellFolder.Documents].To.ExpandPath + "report.txt"));
    }
}
