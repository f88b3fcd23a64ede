/*
 * Represents one file in the remote-storage cache view. A lowercase GUID identifies each record,
 * and the path is split into a directory and a file name whenever it is set through the
 * constructor or either rename method. Size and last-write time are read from disk on every
 * property access, but the constructor also keeps a snapshot of the last-write time so that
 * Compare can later detect a changed file. Attribute access and uncache requests use the current
 * FilePath, so they follow renames. Equality and hashing use only Id, while Compare is stricter.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class RemoteStorageCacheViewInfo : IEquatable<RemoteStorageCacheViewInfo>
    {
        public DateTime RecordDate { get; set; }

        public string Id { get; set; }

        public string FilePath { get; set;}

        /// <summary>
        /// Stored without a trailing backslash; it can only change through the constructor or the
        /// rename methods, which keep it in step with FilePath.
        /// </summary>
        public string DirPath 
        { 
            private set;
            get;
        }

        /// <summary>
        /// The constructor clears it to null; nothing else in this class reads or writes it.
        /// </summary>
        public string OffsetDirPath { get; set; }

        public string FileName
        {
            private set; 
            get;
        }

        /// <summary>
        /// Read from disk on every access, so a missing file or a null FilePath gives 0 rather than
        /// an exception.
        /// </summary>
        public long FileSize
        { 
            get { return this.GetFileSize() ; }
        }

        /// <summary>
        /// Like FileSize, this is read from disk each time; the constructor's snapshot is kept
        /// separately in compLastWriteDate.
        /// </summary>
        public DateTime LastWriteDate
        { get { return this.GetFileLastWriteDate() ; } }

        public RemoteStorageFileCacheViewStatus Status { get; set;}

        public bool Saved { get; set; }

        /// <summary>
        /// Last-write time taken once at construction; Compare checks it against the other record's
        /// live time, so a file touched after this record was built makes Compare return false.
        /// </summary>
        private DateTime compLastWriteDate = DateTime.MinValue ;

        /// <summary>
        /// A null path leaves Id, FilePath, DirPath and FileName null, and Status and RecordDate
        /// keep their defaults; such a record cannot be hashed, because GetHashCode uses Id.
        /// </summary>
        public RemoteStorageCacheViewInfo(string filePath)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", ".ctor") ;

            Id = null;
            FilePath = null;
            DirPath = null ;
            FileName = null ;

            if (filePath != null)
            {
                // IDの割り当て
                Id = Guid.NewGuid().ToString("D").ToLower();
                // new DateTime() is DateTime.MinValue, so RecordDate starts at its default until a
                // caller sets it.
                RecordDate = new DateTime();
                this.FilePath = filePath;
                DirPath = Path.GetDirectoryName(FilePath).TrimEnd('\\');
                FileName = Path.GetFileName(FilePath);
                OffsetDirPath = null ;
                // This must run after FilePath is set, because LastWriteDate reads the file at
                // that path.
                compLastWriteDate = this.LastWriteDate ;
                Saved = false ;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", ".ctor") ;
        }

        /// <summary>
        /// Moves the record to another directory but keeps the file name. For example, "D:\a\" plus
        /// FileName "x.txt" becomes "D:\a\x.txt". It returns 0 on success, 1 for a null argument
        /// and 2 if path parsing throws. Only the stored strings change; nothing on disk is moved.
        /// </summary>
        public int RenameDir(string newDirPath)
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "RenameDir") ;
            
            if (newDirPath == null)
            {
                result = 1 ;
            }

            if (result == 0)
            {
                try
                {
                    // Trimming first avoids a doubled separator when the caller passes a directory
                    // with a trailing backslash.
                    this.FilePath = newDirPath.TrimEnd('\\') + "\\" + FileName ;
                    DirPath = Path.GetDirectoryName(FilePath).TrimEnd('\\') ;
                    FileName = Path.GetFileName(FilePath) ;
                }
                catch(Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "RenameDir") ;
                    result = 2 ;
                }
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "RenameDir") ;

            return result ;
        }

        /// <summary>
        /// Replaces the whole path, so DirPath and FileName are derived again from the new value.
        /// Return codes are the same as in RenameDir: 0 for success, 1 for null and 2 for an
        /// exception.
        /// </summary>
        public int RenameFile(string newFilePath)
        {
            int result = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "", "RenameFile") ;

            if (newFilePath == null)
            {
                result = 1 ;
            }

            if (result == 0)
            {
                try
                {
                    this.FilePath = newFilePath ;
                    DirPath = Path.GetDirectoryName(FilePath).TrimEnd('\\') ;
                    FileName = Path.GetFileName(FilePath) ;
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "RenameFile") ;
                    result = 2 ;
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "", "RenameFile") ;
            return result ;
        }

        private long GetFileSize()
        {
            long result = 0 ;
            int retval = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, retval, "", "GetFileSize") ;
            try
            {
                if (FilePath != null)
                {
                    // FileInfo.Length throws for a missing file; the catch turns that into a
                    // result of 0, which callers cannot tell apart from an empty file.
                    FileInfo fi = new FileInfo(FilePath) ;
                    result = fi.Length ;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "GetFileSize") ;
                retval = 1 ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "GetFileSize") ;
            return result ;
        }

        private DateTime GetFileLastWriteDate()
        {
            int retval = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, retval, "", "GetFileLastWriteDate") ;

            DateTime result = new DateTime() ;
            try
            {
                if (FilePath != null)
                {
                    FileInfo fi = new FileInfo(FilePath) ;
                    result = fi.LastWriteTime ;
                }
            }
            catch (Exception ex)
            {
                retval = 1 ;
                Log.WriteException(ex.HResult, ex, "GetFileLastWriteDate") ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "GetFileLastWriteDate") ;

            return result ;
        }

        /// <summary>
        /// If the call throws, Archive is returned as the fallback value, and the failure shows
        /// only in the log.
        /// </summary>
        public Win32API.FileAttributes GetFileAttributes()
        {
            int retval = 0 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, retval, "", "GetFileAttributes") ;
            Win32API.FileAttributes result = Win32API.FileAttributes.Archive ;
            try
            {
                result = Win32API.GetFileAttributes(FilePath) ;
            }
            catch (Exception ex)
            {
                retval = 1;
                Log.WriteException(ex.HResult, ex, "GetFileAttributes") ;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "GetFileAttributes") ;

            return result; ;
        }

        /// <summary>
        /// Any exception is logged and reported as false, the same result as a failed set.
        /// </summary>
        public bool SetFileAttributes(Win32API.FileAttributes attributes)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "SetFileAttributes") ;
            
            bool result = false;
            try
            {
                result = Win32API.SetFileAttributes(FilePath, attributes) ;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "SetFileAttributes") ;
                result = false;
            }

            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "SetFileAttributes") ;

            return result;
        }

        /// <summary>
        /// Returns true only when the uncache call returns 0. Any nonzero code becomes false, and
        /// that code is kept only in the exit log entry.
        /// </summary>
        public bool RequestUncache()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "RequestUncache") ;
            int retval = 0 ;

            retval = Env.RemoteStorageApp.UncacheFile(this.FilePath) ;

            int rr = 0 ;
            if (retval != 0)
                rr = 0 ;
            else
                rr = 1 ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retval, "", "RequestUncache") ;

            return (rr==1);
        }

        /// <summary>
        /// Returns true only when Id, RecordDate, Status, FilePath (ignoring case) and the
        /// last-write time all match. A null info throws inside the try, so the result is false.
        /// </summary>
        public bool Compare(RemoteStorageCacheViewInfo info)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "Compare") ;
            bool result = true ;
            try
            {
                if (this.Id != info.Id) result = false ;
                else if (this.RecordDate != info.RecordDate) result = false ;
                else if(this.Status != info.Status) result = false;
                else if(string.Compare(this.FilePath, info.FilePath, true) != 0) result = false;
                else if(this.compLastWriteDate != info.LastWriteDate) result = false;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Compare") ;
                result = false ;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "Compare") ;
            

            return result ;
        }

        /// <summary>
        /// Identity is Id alone, so two records for different paths that share an Id count as equal
        /// in hashed collections.
        /// </summary>
        public bool Equals(RemoteStorageCacheViewInfo other)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "Equals") ;
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "Equals") ;
            return other != null && this.Id == other.Id ;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as RemoteStorageCacheViewInfo) ;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode() ;
        }
    }
}
