/*
 * View cache states use distinct bits 1, 2, 4 and 8, with NoCache at zero.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum RemoteStorageFileCacheViewStatus {
        NoCache = 0,
        Unpinned = 1,
        Pinned = 2,
        RequestedUncache = 4,
        LocalFile = 8
    }
}
