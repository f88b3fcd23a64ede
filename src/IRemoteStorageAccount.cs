using System.Collections.Generic;
using System.Data;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    /// <summary>
    /// One remote storage account: identifiers, display name and e-mail, its current and original
    /// user folder as XDir values, two flags, and a replaceable list of workspaces. Its operations
    /// return PsgdErr or int codes. GetAccountInfoHeader takes a DataTable and GetAccountInfo a
    /// DataRow.
    /// </summary>
    public interface IRemoteStorageAccount {
        string Id { get; }
        string Cid { get; }
        string ConfiguredTenantId { get; }
        string DisplayName { get; }
        string UserEmail { get; }
        XDir UserFolder { get; }
        XDir OriginalUserFolder { get; }
        bool EnabledOnDemand { get; }
        bool IsChangedUserFolder { get; }
        List<WorkspaceInfo> Workspaces { get; set; }
        
        PsgdErr Reset();
        PsgdErr ChangeRemoteStoragePath(UserInfo user);
        int RestoreRemoteStoragePath(string userSid = "");
        int DeleteUserFolder(bool original = false);
        List<string> GetPermitPath();
        List<MigrateUserShellFolder> GetRedirectPath();
        void GetAccountInfoHeader(DataTable dt);
        void GetAccountInfo(DataRow dr);
    }
}
