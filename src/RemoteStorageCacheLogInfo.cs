/*
 * Records one cache operation on a file: its kind, the local time it was recorded, its size, and
 * the file path split into a directory part and a name.
 */
using System;
using System.IO;
using Microsoft.VisualBasic.Devices;
using System.Security.Principal;
using ZENTAVIK.SELNELIX.PassageDrive;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class RemoteStorageCacheLogInfo
    {
        public int Id { get; set; }
        public RemoteStorageFileCacheLogStatus Operation { get; private set; }
        public string DirPath { get; private set; }
        public string FileName { get; private set; }
        public DateTime OperationDate { get; private set; }
        public long Size { get; private set; }
        /// <summary>
        /// For example, "C:\a\b.txt" yields DirPath "C:\a" and FileName "b.txt"; for a file at a
        /// drive root, "C:\" is trimmed to "C:". Id is not set here.
        /// </summary>
        public RemoteStorageCacheLogInfo(string filePath, long size, RemoteStorageFileCacheLogStatus operation)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", ".ctor");
            try
            {
                OperationDate = DateTime.Now;
                Operation = operation;
                DirPath = Path.GetDirectoryName(filePath).TrimEnd(new char[] { '\\' });
                FileName = Path.GetFileName(filePath);
                Size = size;
            }
            catch (Exception e)
            {
                // On failure, such as a null filePath making GetDirectoryName return null, DirPath
                // and FileName end null; Operation and OperationDate are already set, but Size
                // stays 0.
                Log.WriteException(e.HResult, e, ".ctor");
                DirPath = null;
                FileName = null;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", ".ctor");
        }
    }
}
