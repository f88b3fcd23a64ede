/*
 * An installed remote storage application: its version, its cache directory name, install and
 * uncache support flags, and conversions from file attributes into log and view cache statuses.
 * FileAttributes resolves through the static Win32API import, since System.IO isn't imported.
 */
using System;
using System.Data;
using static ZENTAVIK.SELNELIX.PassageDrive.Win32API;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    public interface IRemoteStorageApp {
        Version Version { get; }
        string CacheDirName { get; }
        bool AppInstalled { get; }
        bool IsUncacheSupport { get; }

        int UncacheFile(string path);
        RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(FileAttributes attributes);
        RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(FileAttributes attributes);
        bool IsFileCacheExist(FileAttributes attributes);

        void GetAppInfoHeader(DataTable dt);
        void GetAppInfo(DataRow dr);
        int WaitProcessFinish(int waitsec = 15);
        bool IsSupportEphemeralDrive();
    }
}
