// Stand-in for the kernel32 file calls the library makes (FindFirstFileW and the rest), which
// Mono on Linux does not have. It works over System.IO: a file's ReadOnly and Directory come from
// the real file system; a folder's ReadOnly (which on Windows still lets new files in, while Linux
// would take away write permission) and the bits Linux has no place for (Archive, System,
// Offline, Pinned, Unpinned, ...) are kept per path for the life of the process. A file that has
// none kept reads as Archive, as a new file does on Windows. Failures answer as kernel32 does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class Win32API
    {
        [Flags]
        public enum FileAttributes : int
        {
            ReadOnly = 0x1,
            System = 0x4,
            Directory = 0x10,
            Archive = 0x20,
            ReparsePoint = 0x400,
            Offline = 0x1000,
            Virtual = 0x10000,
            Pinned = 0x80000,
            Unpinned = 0x100000,
            RecallOnDataAccess = 0x400000
        }

        public struct WIN32_FIND_DATAW
        {
            public FileAttributes dwFileAttributes;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public string cFileName;
        }

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const FileAttributes INVALID_FILE_ATTRIBUTES = (FileAttributes)(-1);

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, FileAttributes> _kept = new Dictionary<string, FileAttributes>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<long, Queue<WIN32_FIND_DATAW>> _finds = new Dictionary<long, Queue<WIN32_FIND_DATAW>>();
        private static long _nextHandle = 1;

        /// <summary>
        /// The bits taken from the file system; a folder's ReadOnly is kept instead.
        /// </summary>
        private static FileAttributes FileSystemBits(bool isDir)
        {
            return isDir ? FileAttributes.Directory : FileAttributes.ReadOnly | FileAttributes.Directory;
        }

        private static string Key(string path)
        {
            return Path.GetFullPath(path).TrimEnd('/', '\\');
        }

        public static FileAttributes GetFileAttributes(string lpFileName)
        {
            try
            {
                bool isDir = Directory.Exists(lpFileName);
                if (!isDir && !File.Exists(lpFileName)) return INVALID_FILE_ATTRIBUTES;
                var real = (FileAttributes)(int)File.GetAttributes(lpFileName) & FileSystemBits(isDir);
                FileAttributes kept;
                lock (_lock)
                {
                    if (!_kept.TryGetValue(Key(lpFileName), out kept))
                    {
                        kept = isDir ? 0 : FileAttributes.Archive;
                    }
                }
                return real | kept;
            }
            catch (Exception)
            {
                return INVALID_FILE_ATTRIBUTES;
            }
        }

        public static bool SetFileAttributes(string lpFileName, FileAttributes dwFileAttributes)
        {
            try
            {
                bool isDir = Directory.Exists(lpFileName);
                if (!isDir && !File.Exists(lpFileName)) return false;
                var real = (System.IO.FileAttributes)(int)(dwFileAttributes & FileAttributes.ReadOnly);
                if (!isDir) File.SetAttributes(lpFileName, real == 0 ? System.IO.FileAttributes.Normal : real);
                lock (_lock)
                {
                    _kept[Key(lpFileName)] = dwFileAttributes & ~FileSystemBits(isDir);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Like kernel32, a read-only file is not deleted.
        /// </summary>
        public static bool DeleteFile(string lpFileName)
        {
            try
            {
                if (!File.Exists(lpFileName) || (GetFileAttributes(lpFileName) & FileAttributes.ReadOnly) != 0) return false;
                File.Delete(lpFileName);
                lock (_lock)
                {
                    _kept.Remove(Key(lpFileName));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the folder of lpFileName whose names match its last part (e.g. "dir\*"),
        /// with "." and ".." first as Windows gives them.
        /// </summary>
        public static IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData)
        {
            lpFindFileData = default(WIN32_FIND_DATAW);
            try
            {
                string dir = Path.GetDirectoryName(lpFileName);
                string pattern = Path.GetFileName(lpFileName);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return INVALID_HANDLE_VALUE;
                var entries = new Queue<WIN32_FIND_DATAW>();
                if (pattern == "*")
                {
                    entries.Enqueue(Entry(dir, "."));
                    entries.Enqueue(Entry(dir, ".."));
                }
                foreach (var path in Directory.GetFileSystemEntries(dir, pattern).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    entries.Enqueue(Entry(path, Path.GetFileName(path)));
                }
                if (entries.Count == 0) return INVALID_HANDLE_VALUE;
                lpFindFileData = entries.Dequeue();
                lock (_lock)
                {
                    long handle = _nextHandle++;
                    _finds[handle] = entries;
                    return new IntPtr(handle);
                }
            }
            catch (Exception)
            {
                return INVALID_HANDLE_VALUE;
            }
        }

        public static bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData)
        {
            lpFindFileData = default(WIN32_FIND_DATAW);
            lock (_lock)
            {
                Queue<WIN32_FIND_DATAW> entries;
                if (!_finds.TryGetValue(hFindFile.ToInt64(), out entries) || entries.Count == 0) return false;
                lpFindFileData = entries.Dequeue();
                return true;
            }
        }

        public static bool FindClose(IntPtr hFindFile)
        {
            lock (_lock)
            {
                return _finds.Remove(hFindFile.ToInt64());
            }
        }

        private static WIN32_FIND_DATAW Entry(string path, string name)
        {
            var data = new WIN32_FIND_DATAW { cFileName = name, dwFileAttributes = GetFileAttributes(path) };
            if ((data.dwFileAttributes & FileAttributes.Directory) == 0)
            {
                long size = new FileInfo(path).Length;
                data.nFileSizeHigh = (uint)(size >> 32);
                data.nFileSizeLow = (uint)(size & 0xFFFFFFFF);
            }
            return data;
        }
    }
}
