/*
 * Base class for sync apps whose files are stored on demand. It reads the pinned, unpinned and
 * recall-on-data-access flags of a file's attributes to report cache state, and rewrites them to
 * ask that a file's local copy be released. The attribute converters and IsFileCacheExist only
 * interpret a value passed in, while UncacheFile reads and rewrites the attributes of a path
 * itself. Subclasses supply the install check, the columns and values of an info row, and the
 * process name that WaitProcessFinish polls for.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using System.Management;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public abstract class FileOndemandApp : IRemoteStorageApp
    {
        public virtual Version Version { get; set; }

        public virtual string CacheDirName { get; set; }
        /// <summary>
        /// Defaults to true, and neither subclass below overrides it.
        /// </summary>
        public virtual Boolean IsUncacheSupport { get => true; }

        public abstract void GetAppInfoHeader(DataTable dt);
        public abstract void GetAppInfo(DataRow dr);
        public abstract bool AppInstalled { get; }
        public abstract bool IsSupportEphemeralDrive();

        /// <summary>
        /// Marks a file to be released: Pinned is cleared and Unpinned is set, unless the file
        /// already has RecallOnDataAccess together with Unpinned (alone or with Pinned). Returns 0
        /// on success, including when nothing was changed, and 10000 when any step throws, with the
        /// exception logged.
        /// </summary>
        public virtual int UncacheFile(string path)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0);

            int rtn = 0;

            try
            {
                Win32API.FileAttributes sourceFileAttributes = Win32API.GetFileAttributes(path);

                if ((sourceFileAttributes & Win32API.FileAttributes.RecallOnDataAccess) == 0
                    || (sourceFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == 0
                    || (sourceFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == Win32API.FileAttributes.Pinned
                   )
                {
                    // set unpinned to source file, if don't on a demand files
                    sourceFileAttributes &= ~Win32API.FileAttributes.Pinned; // clear
                    // Pinned is cleared in its own write before Unpinned is added, so neither
                    // write carries both flags. Every other attribute bit read from the file is
                    // written back unchanged.
                    Win32API.SetFileAttributes(path, sourceFileAttributes);
                    sourceFileAttributes |= Win32API.FileAttributes.Unpinned; // set
                    Win32API.SetFileAttributes(path, sourceFileAttributes);
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                rtn = 10000;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, rtn);

            return rtn;

        }
        /// <summary>
        /// Only non-directory files without RecallOnDataAccess change the status: no pin flag or
        /// Pinned alone gives Cached, and Unpinned alone gives RequestedUncache. Everything else
        /// stays Uncached, which covers directories, any file with RecallOnDataAccess, and both pin
        /// flags together. For example, Archive|Unpinned gives RequestedUncache, while
        /// Directory|Pinned gives Uncached.
        /// </summary>
        public virtual RemoteStorageFileCacheLogStatus ConvertAttributesToLogStatus(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, string.Format("attrib:{0:X}", attributes), "ConvertAttributesToLogStatus");
            RemoteStorageFileCacheLogStatus status = RemoteStorageFileCacheLogStatus.Uncached;

            if ((attributes & Win32API.FileAttributes.Directory) == 0 &&
                    (attributes & Win32API.FileAttributes.RecallOnDataAccess) == 0 &&
                   (attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == 0)
            {
                status = RemoteStorageFileCacheLogStatus.Cached;
            }
            else if ((attributes & Win32API.FileAttributes.Directory) == 0 &&
                    (attributes & Win32API.FileAttributes.RecallOnDataAccess) == 0 &&
                    (attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == Win32API.FileAttributes.Pinned)
            {
                status = RemoteStorageFileCacheLogStatus.Cached;
            }
            else if ((attributes & Win32API.FileAttributes.Directory) == 0 &&
                    (attributes & Win32API.FileAttributes.RecallOnDataAccess) == 0 &&
                    (attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == Win32API.FileAttributes.Unpinned)
            {
                status = RemoteStorageFileCacheLogStatus.RequestedUncache;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "status=" + status.ToString(), "ConvertAttributesToLogStatus");
            return status;
        }
        // FILE_ATTRIBUTE_UNPINNED	    0x00100000
        // FILE_ATTRIBUTE_PINNED	    0x00080000
        // FILE_ATTRIBUTE_RECALL_ON_OPEN	0x00040000
        // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS	0x00400000

        public virtual RemoteStorageFileCacheViewStatus ConvertAttributesToViewStatus(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, string.Format("attrib:{0:X}", attributes), "ConvertAttributesToViewStatus");
            // The checks are ordered. RecallOnDataAccess outranks any pin flag, so
            // Pinned|RecallOnDataAccess gives NoCache. Otherwise the pin flags decide, and no pin
            // flag at all maps to the Unpinned view status rather than RequestedUncache. Only
            // Pinned and Unpinned together reach LocalFile, and directories get no special case.
            RemoteStorageFileCacheViewStatus status = RemoteStorageFileCacheViewStatus.NoCache;

            if ((attributes & Win32API.FileAttributes.RecallOnDataAccess) == Win32API.FileAttributes.RecallOnDataAccess)
            {   // on demand file, data is not local.
                status = RemoteStorageFileCacheViewStatus.NoCache;
            }
            else if ((attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == 0)
            {
                status = RemoteStorageFileCacheViewStatus.Unpinned;
            }
            else if ((attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == Win32API.FileAttributes.Pinned)
            {
                status = RemoteStorageFileCacheViewStatus.Pinned;
            }
            else if ((attributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == Win32API.FileAttributes.Unpinned)
            {
                status = RemoteStorageFileCacheViewStatus.RequestedUncache;
            }
            else
            {
                status = RemoteStorageFileCacheViewStatus.LocalFile;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "status=" + status.ToString(), "ConvertAttributesToViewStatus");
            return status;
        }

        // Summary check if file data is in local or not.
        public virtual bool IsFileCacheExist(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, string.Format("attrib:{0:X}", attributes), "IsFileCacheExist");
            bool exist = false;

            // Archive alone is enough to report a local copy; otherwise the data is local when
            // neither Virtual nor RecallOnDataAccess is set.
            if ((attributes & Win32API.FileAttributes.Archive) != 0 ||
                ((attributes & Win32API.FileAttributes.Virtual) == 0 &&
                (attributes & Win32API.FileAttributes.RecallOnDataAccess) == 0))
            {
                // For example, Archive|RecallOnDataAccess counts as local, while Virtual alone
                // does not.
                exist = true;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "exist:" + exist.ToString(), "IsFileCacheExist");
            return exist;
        }
        /// <summary>
        /// Checks once per second, up to waitsec times, for any process named app;
        /// GetProcessesByName takes the name without .exe. It returns 0 both when the process is
        /// gone and when the wait runs out with it still running, so the result only signals an
        /// exception (10000). A waitsec of zero or less checks nothing and returns 0.
        /// </summary>
        public int WaitProcessFinish(int waitsec, string app)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0);
            int rtn = 0;

            try
            {
                for (int intCnt = 0; intCnt < waitsec; intCnt++)
                {
                    if (Process.GetProcessesByName(app).Length == 0)
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, app + " was finished.");
                        break;
                    }
                    else
                    {
                        Log.Write(LogLevels.Debug, LogTypes.Information, 0, app + " is running.");
                        // Blocks the calling thread for the second between checks.
                        Task.Delay(1000).Wait();
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e);
                rtn = 10000;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, rtn);
            return rtn;
        }
        /// <summary>
        /// Subclasses fix the process name and pass it to the overload above.
        /// </summary>
        public abstract int WaitProcessFinish(int waitsec);
    }
}
