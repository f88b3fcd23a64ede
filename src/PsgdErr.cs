/*
 * Shared status and error codes. The members before ErrorStart sit outside the numbered blocks.
 * From 10 on, members are grouped in blocks whose first value is set explicitly (10, 20, 30 and so
 * on up to 170, then 10000), and the rest of each block counts up by one. Inserting a member
 * mid-block shifts every later value in that block, and a block that outgrows its gap of ten
 * collides with the next one.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum PsgdErr {
        /// <summary>
        /// Unknown is -1, so Success falls on 0, AdminUser on 1, FirstLogin on 2 and AdminMode on
        /// 3.
        /// </summary>
        Unknown = -1,
        Success,
        AdminUser,
        FirstLogin,
        AdminMode,
        /// <summary>
        /// ErrorStart is itself 10, so PsgdsvcNotStarted is 11 and Exception_SetDefault is 17.
        /// </summary>
        ErrorStart = 10,
        PsgdsvcNotStarted,
        Exception_SettingFileLoad,
        SettingFileInvalidValue,
        SettingFileLoad,
        SettingFileNotFound,
        SettingFilePathNotFound,
        Exception_SetDefault,
        Exception_SystemRequirements = 20,
        WindowsIDNotSupported,
        WindowsVersionNotSupported,
        WorkspaceTypeVersionNotSupported,
        Exception_StorageAccocuntInfoSave = 30,
        StorageAccountLoginNameEmpty,
        StorageAccountExcluded,
        StorageAccountInitialize,
        StorageAccountNotAvailable,
        StorageAccountNotExist,
        StorageAccountInfoSave,
        XMLFileBackupRead = 40,
        XMLFileBackupSave,
        XMLFileCorrupted,
        XMLFileCreate,
        XMLFileSave,
        XMLFileWrite,
        Exception_MigrateUserData = 50,
        MigrateCopySpace,
        MigrateDirectory,
        MigrateFileGet,
        MigrateFileProcess,
        MigrateFolderSet,
        MigrateToPreScanData,
        MigrationSourceFileDelete,
        Exception_UserDataSave = 60,
        UserDataSave,
        UserDataSet,
        /// <summary>
        /// This block holds fifteen members, 70 through 84 for WorkspacesMax, so only five values
        /// remain before 90.
        /// </summary>
        Exception_SaveWorkspaceInfo = 70,
        Exception_SetWorkspace,
        Exception_SetWorkspaceList,
        Exception_WorkspaceCreate,
        Exception_WorkspaceDescSet,
        Exception_WorkspaceDirCheck,
        WorkspaceCreate,
        WorkspaceEmpty,
        WorkspaceExistSame,
        WorkspaceInfoNotFound,
        WorkspaceInfoSave,
        WorkspaceInformationReload,
        WorkspaceInvalidState,
        WorkspaceSave,
        WorkspacesMax,
        Exception_SaveUserInfo = 90,
        SaveUserInfo,
        UserFolderChangeAndSave,
        UserFolderCreateAndChange,
        UserFolderForDestinationNotExist,
        UserFolderName,
        UserFolderNotChange,
        UserFolderNotFound,
        UserFolderRegistry,
        /// <summary>
        /// Runs from 100 to 114 for INIFileNotExist, leaving five free values before 120.
        /// </summary>
        Exception_CheckRemoteStorageAccValid = 100,
        Exception_SyncAppReset,
        SyncAppDirectoryPath,
        SyncAppFileScanExecute,
        SyncAppLocationInvalid,
        SyncAppNotInstalled,
        SyncAppNotPrepare,
        SyncAppNotStart,
        SyncAppPathChange,
        SyncAppReset,
        SyncAppSettingInvalid,
        PropertyFileDelete,
        PropertyFileNotExist,
        INIFileBackupCreate,
        INIFileNotExist,
        DirectoryExistSame = 120,
        DirectoryPathNotFound,
        Exception_CreateDirectory,
        EphemeralDriveFormatFailed,
        EphemeralDriveNotFound,
        OnetimeEnviromentCreate = 130,
        OnetimeInfomationSetting,
        OnetimeUserShellFolder,
        ShellFolderPathChange,
        AssociateEnvStatus,
        /// <summary>
        /// The largest block: 140 through 155 for Exception_ShowWSEditDialog, four short of 160.
        /// </summary>
        Exception_ButtonClick = 140,
        Exception_CloseMessage,
        Exception_CloseWSEditDialog,
        Exception_NextPage,
        Exception_PageControl,
        Exception_Page0,
        Exception_Page1,
        Exception_Page2,
        Exception_Page3,
        Exception_Page4,
        Exception_Page100,
        Exception_PageLast,
        Exception_PsgdinitMain,
        Exception_SetPage,
        Exception_ShowMessage,
        Exception_ShowWSEditDialog,
        WorkspaceCraeteInvalidFileName = 160,
        WorkspaceCraeteSameDirectory,
        WorkspaceCraeteSameWSFolderName,
        WorkspaceCraeteFolderCheck,
        AbnormalCondition = 170,
        GetTimeStamp,
        SetProtect,
        Exception_SetUnprotect,
        LogonAnimation,
        /// <summary>
        /// Activation codes start at 10000, so ActivateErrorUnassigned is 10001 and
        /// NetworkNotAvailable is 10006. In ActivateContract and LicenseStatus the same-named
        /// members are 1 or 11 and 100, and PsgdErr 100 is Exception_CheckRemoteStorageAccValid, so
        /// casting between these enums by number doesn't map same-named members.
        /// </summary>
        LoadActivateFile = 10000,
        ActivateErrorUnassigned,
        PsgdService,
        DeactivatePassword,
        ActivateFail,
        DeactivateFail,
        NetworkNotAvailable,
    };
}
