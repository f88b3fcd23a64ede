/*
 * Three cache states for logs, with consecutive values 0, 1 and 2.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum RemoteStorageFileCacheLogStatus {
        Cached = 0,
        Uncached = 1,
        RequestedUncache = 2
    }
}
