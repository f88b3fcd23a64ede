/*
 * An IList of remote storage accounts that also holds its user, its workspace file and table
 * names, and a settable LastError slot. Implementations load and save the list, allocate and find
 * accounts, and report results as int or PsgdErr codes.
 */
using System.Collections.Generic;
using System.Data;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public interface IRemoteStorage : IList<IRemoteStorageAccount>
    {
        string WorkspaceFileName { get; }
        string WorkspaceXmlName { get; }
        string AccountTableName { get; }
        string AppTableName { get; }
        UserInfo User { get; set; }

        PsgdErr LastError { get; set; }

        IRemoteStorageAccount AllocateAccount();

        int Load();
        int Save();
        string GetWorkspaceFileName(string userId);

        DataSet CreateWorkspacesXml();
        IRemoteStorageAccount Find(System.Predicate<IRemoteStorageAccount> predicate);
        PsgdErr InitializeUserLogon();
    }
}
