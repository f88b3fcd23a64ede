/*
 * Copies each of a user's shell-folder pairs from source to destination and marks each copied
 * source item by setting both the Pinned and Unpinned attribute bits. It can later delete the
 * marked sources or undo the run. PreScan counts the source trees and, outside a retry, clears old
 * marks; Execute copies and marks; Commit deletes marked source files; Rollback clears marks and
 * deletes the destination's parent folders. Each public step walks User.MigrateUserShellFolders
 * and passes each path to a private recursive twin that enumerates entries with FindFirstFileW and
 * FindNextFile. Counters and CopyDirPaths are shared between calls, so Rollback only does work
 * after Execute has filled CopyDirPaths. Problems are appended to a caller-owned error list capped
 * at 1000 entries, and each step reports an integer code rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// One instance serves one user; the counters it exposes are zeroed in the constructor and
    /// reset again by the steps that fill them, so read them right after the matching call.
    /// </summary>
    public class udOneDriveFileMigrate
    {
        private const uint NO_ERROR = 0;

        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;

        /// <summary>
        /// Tells FormatMessage to look the error code up in the system message table;
        /// AddErrorListItemWin32 passes it with no source handle and no insert arguments.
        /// </summary>
        private const uint FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /// <summary>
        /// Returns the number of characters written into lpBuffer, or 0 when no text could be
        /// produced, which AddErrorListItemWin32 treats as "add nothing".
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FormatMessage")]
        private static extern uint FormatMessage(uint dwFlags, IntPtr lpSource,
           uint dwMessageId, uint dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);

        /// <summary>
        /// Filled by PreScan: folders found under all source roots, not counting the roots
        /// themselves, reparse points or "." and "..".
        /// </summary>
        public long TotalDirs { get; private set; }

        /// <summary>
        /// Filled by PreScan: source files found, excluding desktop.ini and anything reached
        /// through a reparse point.
        /// </summary>
        public long TotalFiles { get; private set; }

        /// <summary>
        /// Filled by PreScan as the sum of 64-bit sizes built from the high and low halves of the
        /// find data.
        /// </summary>
        public long TotalSize { get; private set; }

        /// <summary>
        /// Incremented by Execute only for a subfolder whose whole subtree copied with result 0;
        /// the top-level roots are never counted.
        /// </summary>
        public long CopyDirs { get; private set; }

        /// <summary>
        /// Incremented by Execute for each file that ends without an error flag, which also
        /// includes files skipped because they were already marked or already present at the
        /// destination.
        /// </summary>
        public long CopyFiles { get; private set; }

        /// <summary>
        /// Byte total matching CopyFiles, accumulated with the same high/low size formula.
        /// </summary>
        public long CopySize { get; private set; }

        /// <summary>
        /// Source roots that Execute attempted, added even when their copy failed; Rollback walks
        /// this list, and PreScan sets it back to null.
        /// </summary>
        public List<XDir> CopyDirPaths { get; private set; }

        /// <summary>
        /// Filled by Commit for each marked source file it deletes; Execute zeroes this counter,
        /// but Commit only adds to it.
        /// </summary>
        public long DeleteFiles { get; private set; }

        public long DeleteSize { get; private set; }

        public List<XDir> DeleteDirPaths { get; private set; }

        /// <summary>
        /// Filled by Rollback: subfolders whose marker bits it cleared.
        /// </summary>
        public long RollbackDirs { get; private set; }

        /// <summary>
        /// Filled by Rollback: files on which at least one marker bit was found and cleared.
        /// </summary>
        public long RollbackFiles { get; private set; }

        public long RollbackSize { get; private set; }

        /// <summary>
        /// Source roots whose attribute walk in Rollback returned 0.
        /// </summary>
        public List<XDir> RollbackDirPaths { get; private set; }

        private udUserInfo User { get; set; }

        /// <summary>
        /// Chosen from App.WorkspaceType in the constructor; the upload-related call in Execute
        /// goes through Env.RemoteStorageApp instead.
        /// </summary>
        private IRemoteStorageApp RemoteStorageApp { get; set; }

        /// <summary>
        /// Needs a non-null user, since user.Name is read before anything else; a null
        /// MigrateUserShellFolders is tolerated here and reported later as code 97.
        /// </summary>
        public udOneDriveFileMigrate(udUserInfo user)
        {
            string strUserInfo = "user.Name[" + user.Name + "] user.DomainName[" + user.DomainName + "]";
            if (user.OneDrive != null)
            {
                strUserInfo += " user.OneDrive.DisplayName[" + user.OneDrive.DisplayName + "]" +
                               " user.OneDrive.UserEmail[" + user.OneDrive.UserEmail + "]" +
                               " user.OneDrive.UserFolder[" + user.OneDrive.UserFolder.ExpandPath + "]";
            }

            User = user;

            TotalDirs = 0;
            TotalFiles = 0;
            TotalSize = 0;

            CopyDirs = 0;
            CopyFiles = 0;
            CopySize = 0;
            // Null path lists mean "no run yet"; Rollback refuses to work (code 99) until Execute
            // has replaced CopyDirPaths with a list.
            CopyDirPaths = null;

            DeleteFiles = 0;
            DeleteSize = 0;
            DeleteDirPaths = null;

            RollbackDirs = 0;
            RollbackFiles = 0;
            RollbackSize = 0;
            RollbackDirPaths = null;

            // Any workspace type not listed falls back to the OneDrive implementation.
            switch (App.WorkspaceType)
            {
                case WorkspaceType.OneDrive: RemoteStorageApp = new OneDriveApp(); break;
                case WorkspaceType.Workfolder: RemoteStorageApp = new WorkfolderApp(); break;
                case WorkspaceType.BoxDrive: RemoteStorageApp = new BoxDriveApp(); break;
                default: RemoteStorageApp = new OneDriveApp(); break;
            }
        }

        /// <summary>
        /// Copies every shell-folder pair. Codes: 98 no user, 97 no folder pairs, 96 a destination
        /// root could not be created while stopping on errors, 99 an exception; otherwise it
        /// returns the code of the last pair copied (0, 1, 2 or 3 from the recursive overload).
        /// _behaviorError 0 means stop at the first error, any other value means carry on;
        /// _behaviorOverwrite is passed through to the per-file copy.
        /// </summary>
        public int Execute(long _freespace, string _ramdrv, ArrayList _migrateErrorList, int _behaviorError, int _behaviorOverwrite)
        {
            int iRetCode = 0;
            try
            {
                if (User != null)
                {
                    if (User.MigrateUserShellFolders != null && User.MigrateUserShellFolders.Count > 0)
                    {
                        // Starting a copy clears copy, delete and rollback results from any
                        // earlier run, but leaves the PreScan totals intact so progress can be
                        // measured against them.
                        CopyDirs = 0;
                        CopyFiles = 0;
                        CopySize = 0;
                        DeleteFiles = 0;
                        DeleteSize = 0;
                        // A fresh list is created here, and this is what later enables Rollback.
                        CopyDirPaths = new List<XDir>();
                        RollbackDirs = 0;
                        RollbackFiles = 0;
                        RollbackSize = 0;
                        RollbackDirPaths = null;

                        foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> item in User.MigrateUserShellFolders)
                        {
                            XDir from = item.Value.From;
                            XDir to = item.Value.To;
                            // Destination roots are created on demand; the creation result and
                            // message come from XDir.Create, and a failure is recorded as a
                            // directory error.
                            if (!to.Exists)
                            {
                                string strMessage = "";
                                if (to.Create(ref strMessage) != 0)
                                {
                                    AddErrorListItem(true, to.ExpandPathWithoutBackslash, _migrateErrorList, strMessage);
                                    if (_behaviorError == 0)
                                    {
                                        iRetCode = 96;
                                        break;
                                    }
                                }
                            }
                            // Checked again rather than trusting Create's return code, so a root
                            // that still does not exist is never copied into.
                            if (to.Exists)
                            {
                                iRetCode = Execute(from.ExpandPath, to.ExpandPath, _freespace, _ramdrv, _migrateErrorList, _behaviorError, _behaviorOverwrite);
                                // Recorded even when the copy failed part way, so Rollback also
                                // revisits sources that were only partly marked.
                                CopyDirPaths.Add(from);
                                if (iRetCode != 0)
                                {
                                    if (_behaviorError != 0)
                                        continue;
                                    else
                                        break;
                                }
                            }
                            else
                            {
                                // Reached when the destination root is still missing.
                                // Stop-on-error ends the loop, leaving iRetCode at its previous
                                // value; otherwise this pair is skipped without a copy.
                                if (_behaviorError == 0)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        iRetCode = 97;
                    }
                }
                else
                {
                    iRetCode = 98;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Execute");
                iRetCode = 99;
            }
            return iRetCode;
        }

        /// <summary>
        /// Recursively copies one source folder into dstDir and marks what it copied. Codes: 0
        /// success, 1 exception, 2 the folder could not be enumerated (logged with the Win32
        /// message), 3 at least one entry failed. A failing subfolder always sets the error flag,
        /// even when errors are being ignored, so its parent also ends with 3.
        /// </summary>
        private int Execute(string srcDir, string dstDir, long _freespace, string _ramdrv, ArrayList _migrateErrorList, int _behaviorError, int _behaviorOverwrite)
        {
            int iRetCode = 0;

            // FindFirstFileW signals failure with a handle of -1; starting with that value lets
            // the finally block know whether there is anything to close.
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW ffdata;
            IntPtr hFind = INVALID_HANDLE_VALUE;

            try
            {
                // Both paths are given one trailing backslash so entry names can simply be
                // appended, e.g. "C:\a" and "C:\a\" both become "C:\a\".
                srcDir = srcDir + (srcDir.EndsWith("\\") ? "" : "\\");
                dstDir = dstDir + (dstDir.EndsWith("\\") ? "" : "\\");
                // The "*" pattern returns every entry, including "." and ".."; the first entry
                // arrives here, and the do-while loop handles it before calling FindNextFile.
                hFind = Win32API.FindFirstFileW(srcDir + "*", out ffdata);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    bool bErr = false;

                    do
                    {
                        // ディレクトリかつ、".", ".."じゃない場合は、必ずディレクトリの属性をチェックする。
                        if (!(ffdata.cFileName == ".") && !(ffdata.cFileName == ".."))
                        {
                            // Entries with the reparse-point bit, such as junctions and symbolic
                            // links, are neither copied nor descended into.
                            if ((ffdata.dwFileAttributes & Win32API.FileAttributes.ReparsePoint) == 0)
                            {
                                string srcFile = srcDir + ffdata.cFileName;
                                string dstFile = dstDir + ffdata.cFileName;

                                if ((ffdata.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                                {
                                    // Set when the destination subfolder cannot be made; unlike
                                    // bErr it only decides whether to recurse.
                                    bool bErrDir = false;

                                    try
                                    {
                                        // A creation exception is only logged; the existence test
                                        // below is what decides whether this folder counts as an
                                        // error.
                                        if (!Directory.Exists(dstFile))
                                        {
                                            Directory.CreateDirectory(dstFile);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex, "Execute");
                                    }

                                    if (!Directory.Exists(dstFile))
                                    {
                                        string strMessage = "";
                                        if (App.Lang == Language.Japanese)
                                            strMessage = $"フォルダーを作成できません。";
                                        else
                                            strMessage = $"Can't create folder.";
                                        AddErrorListItem(true, dstFile, _migrateErrorList, strMessage);

                                        //エラーあり
                                        bErrDir = true;
                                    }

                                    // The subfolder's own entries are copied first, and the folder
                                    // itself is marked only after all of them succeeded.
                                    if (!bErrDir)
                                    {
                                        int iRetCodeDir = Execute(srcFile, dstFile, _freespace, _ramdrv, _migrateErrorList, _behaviorError, _behaviorOverwrite);
                                        if (iRetCodeDir == 0)
                                        {
                                            CopyDirs++;

                                            // Marking uses the attributes from the enumeration
                                            // plus both marker bits; Commit, Rollback and PreScan
                                            // recognise a migrated item by these bits.
                                            Win32API.SetFileAttributes(srcFile, ffdata.dwFileAttributes | Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned);
                                        }
                                        else
                                        {
                                            bErr = true;
                                        }
                                    }
                                    else
                                    {
                                        // エラー無視の指定がない場合は終了。
                                        if (_behaviorError == 0)
                                        {
                                            bErr = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    //desktop.iniの場合はスキップ
                                    if (string.Compare(ffdata.cFileName, @"desktop.ini", true) != 0)
                                    {
                                        // The file size is computed as nFileSizeHigh * 4294967296
                                        // + nFileSizeLow, e.g. high 2 and low 10 give 8589934602
                                        // bytes. A file is attempted only if it is smaller than
                                        // the caller's _freespace budget, and then again only if
                                        // the _ramdrv drive reports more free space than the file
                                        // needs.
                                        bool bErrFile = false;

                                        // ファイルをコピー
                                        if (_freespace > (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow)
                                        {
                                            // On a RAM-disk workspace, a drive that is currently
                                            // too full gets a single 10-second wait before the
                                            // real check below.
                                            if (Env.WorkspaceLocation == WorkspaceLocationType.RamDisk)
                                            {
                                                // 残りが、ファイルサイズ以下の場合は、サービスが成長するまで待つ
                                                DriveInfo drvinfo = new DriveInfo(_ramdrv);
                                                if (drvinfo.TotalFreeSpace < (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow)
                                                {
                                                    // This blocks the calling thread; there is no loop,
                                                    // so a drive that is still full afterwards is
                                                    // reported as out of space.
                                                    System.Threading.Tasks.Task.Delay(10000).Wait();
                                                }
                                            }
                                            // 物理的にディスクの容量が足りない場合は書き込めないのでちゃんとチェック
                                            DriveInfo drvinfo2 = new DriveInfo(_ramdrv);
                                            // A new DriveInfo is created so the free space is read
                                            // after the possible wait, not reused from before it.
                                            if (drvinfo2.TotalFreeSpace > (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow)
                                            {
                                                // Overwrite mode 0 never replaces: an existing
                                                // destination file is left alone, and the steps
                                                // further down still count that file as copied and
                                                // mark its source.
                                                if (_behaviorOverwrite == 0)
                                                {
                                                    //上書きしない場合のみ存在チェック
                                                    if (!File.Exists(dstFile))
                                                    {
                                                        // A source that already has both marker bits was
                                                        // copied in an earlier run, such as before a retry
                                                        // whose PreScan kept the marks, so the copy is
                                                        // skipped but the file still counts as successful.
                                                        if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) != (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned))
                                                        {
                                                            try
                                                            {
                                                                // File.Copy with overwrite false throws if the file
                                                                // appeared in the meantime, and the catch records
                                                                // that as a file error.
                                                                File.Copy(srcFile, dstFile, false);

                                                                // The existence check after copying catches a copy
                                                                // that returned without leaving a file.
                                                                if (!File.Exists(dstFile))
                                                                {
                                                                    string strMessage = "";
                                                                    if (App.Lang == Language.Japanese)
                                                                        strMessage = $"ファイルをコピーできません。";
                                                                    else
                                                                        strMessage = $"Can't copy file.";
                                                                    AddErrorListItem(false, srcFile, _migrateErrorList, strMessage);

                                                                    //エラーあり
                                                                    bErrFile = true;
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                //コピーできなかったファイルをログに追加。
                                                                AddErrorListItem(false, srcFile, _migrateErrorList, ex.Message);

                                                                //エラーあり
                                                                bErrFile = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                else if (_behaviorOverwrite == 1)
                                                {
                                                    // Overwrite mode 1 replaces any existing destination
                                                    // file, again skipping sources that are already
                                                    // marked.
                                                    if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) != (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned))
                                                    {
                                                        try
                                                        {
                                                            File.Copy(srcFile, dstFile, true);

                                                            if (!File.Exists(dstFile))
                                                            {
                                                                string strMessage = "";
                                                                if (App.Lang == Language.Japanese)
                                                                    strMessage = $"ファイルを上書きできません。";
                                                                else
                                                                    strMessage = $"Can't overwite file.";
                                                                AddErrorListItem(false, srcFile, _migrateErrorList, strMessage);

                                                                //エラーあり
                                                                bErrFile = true;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            //上書きできなかったファイルをログに追加。
                                                            AddErrorListItem(false, srcFile, _migrateErrorList, ex.Message);

                                                            //エラーあり
                                                            bErrFile = true;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Any other overwrite value lets the Visual Basic
                                                    // FileSystem.CopyFile show the Windows shell's copy
                                                    // dialogs, so the user decides about conflicts; a
                                                    // cancel surfaces as an exception and is recorded as
                                                    // a file error.
                                                    if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) != (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned))
                                                    {
                                                        try
                                                        {
                                                            FileSystem.CopyFile(srcFile, dstFile, UIOption.AllDialogs);

                                                            if (!File.Exists(dstFile))
                                                            {
                                                                string strMessage = "";
                                                                if (App.Lang == Language.Japanese)
                                                                    strMessage = $"ファイルをコピーできません。";
                                                                else
                                                                    strMessage = $"Can't copy file.";
                                                                AddErrorListItem(false, srcFile, _migrateErrorList, strMessage);

                                                                //エラーあり
                                                                bErrFile = true;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            //ダイアログコントロールできなかったファイルをログに追加。
                                                            AddErrorListItem(false, srcFile, _migrateErrorList, ex.Message);

                                                            //エラーあり
                                                            bErrFile = true;
                                                        }
                                                    }
                                                }
                                                // After a copy with no error, the destination file
                                                // is handed to the remote storage app's UncacheFile;
                                                // this also happens for files that were skipped but
                                                // already exist at the destination.
                                                if (!bErrFile && File.Exists(dstFile))
                                                {
                                                    Env.RemoteStorageApp.UncacheFile(dstFile);
                                                }
                                            }
                                            else
                                            {
                                                // The file passed the caller's budget but the drive
                                                // did not have room, even after the optional wait.
                                                string strMessage = "";
                                                if (App.Lang == Language.Japanese)
                                                    strMessage = $"ディスク容量が不足しています。";
                                                else
                                                    strMessage = $"Out of disk space.";
                                                AddErrorListItem(false, srcFile, _migrateErrorList, strMessage);

                                                //エラーあり
                                                bErrFile = true;
                                            }
                                        }
                                        else
                                        {
                                            // The file is not smaller than the caller's _freespace
                                            // budget, so it is never tried.
                                            string strMessage = "";
                                            if (App.Lang == Language.Japanese)
                                                strMessage = $"ディスク容量が不足しています。";
                                            else
                                                strMessage = $"Out of disk space.";
                                            AddErrorListItem(false, srcFile, _migrateErrorList, strMessage);

                                            //エラーあり
                                            bErrFile = true;
                                        }

                                        // Success counts the file and marks the source. Commit
                                        // later deletes exactly these marked files, so a source
                                        // must never get the marks unless its copy is present.
                                        if (!bErrFile)
                                        {
                                            //コピー後の処理()。
                                            CopyFiles++;    //カウントを進める。
                                            // Same high/low formula as above; a file of exactly
                                            // 4294967296 bytes has high 1 and low 0.
                                            CopySize += (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow;  //ファイルサイズを累計に足しておく。

                                            // The source is marked, not the destination.
                                            Win32API.SetFileAttributes(srcFile, ffdata.dwFileAttributes | Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned);
                                        }
                                        else
                                        {
                                            // エラー無視の指定がない場合は終了。
                                            if (_behaviorError == 0)
                                            {
                                                bErr = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } while (Win32API.FindNextFile(hFind, out ffdata));

                    // bErr is set when a subfolder failed or when the loop was cut short under
                    // stop-on-error.
                    if (bErr)
                        iRetCode = 3;
                }
                else
                {
                    //ログ。
                    AddErrorListItemWin32(true, srcDir, _migrateErrorList);

                    // The error list gets the system message for the enumeration failure; with
                    // stop-on-error the parent's loop then breaks.
                    iRetCode = 2;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Execute");
                iRetCode = 1;
            }
            finally
            {
                if (hFind != INVALID_HANDLE_VALUE)
                    Win32API.FindClose(hFind);
            }

            return iRetCode;
        }

        /// <summary>
        /// Counts all source trees and, when _inRetry is false, removes marker bits left by an
        /// earlier run. Codes: 98 no user, 97 no folder pairs, 96 exception during the walk, 1 a
        /// root or subtree failed, 99 outer exception. Every pair is scanned even after one fails,
        /// and on any non-zero code the totals, copy and rollback counters are zeroed again so no
        /// partial figures are shown.
        /// </summary>
        public int PreScan(ArrayList _migrateErrorList, bool _inRetry)
        {
            int iRetCode = 0;

            try
            {
                if (User != null)
                {
                    if (User.MigrateUserShellFolders != null && User.MigrateUserShellFolders.Count > 0)
                    {
                        TotalDirs = 0;
                        TotalFiles = 0;
                        TotalSize = 0;

                        CopyDirs = 0;
                        CopyFiles = 0;
                        CopySize = 0;
                        // Setting this to null disables Rollback until Execute runs again.
                        CopyDirPaths = null;

                        RollbackDirs = 0;
                        RollbackFiles = 0;
                        RollbackSize = 0;
                        RollbackDirPaths = null;

                        try
                        {
                            bool bErr = false;

                            foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> item in User.MigrateUserShellFolders)
                            {
                                XDir from = item.Value.From;
                                // iRetCode is overwritten by each pair, so the bErr flag is what
                                // carries an earlier failure through to the final code 1.
                                iRetCode = PreScan(from.ExpandPath, _migrateErrorList, _inRetry);
                                if (iRetCode != 0)
                                {
                                    bErr = true;
                                }
                            }

                            if (bErr)
                                iRetCode = 1;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "PreScan");
                            iRetCode = 96;
                        }
                    }
                    else
                    {
                        iRetCode = 97;
                    }
                }
                else
                {
                    iRetCode = 98;
                }

                if (iRetCode != 0)
                {
                    TotalDirs = 0;
                    TotalFiles = 0;
                    TotalSize = 0;

                    CopyDirs = 0;
                    CopyFiles = 0;
                    CopySize = 0;

                    RollbackDirs = 0;
                    RollbackFiles = 0;
                    RollbackSize = 0;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "PreScan");
                iRetCode = 99;
            }
            return iRetCode;
        }

        /// <summary>
        /// Recursive walk for PreScan. Codes: 0 success, 1 exception, 2 the folder could not be
        /// enumerated (not written to the error list), 3 a subfolder failed. Reparse points and
        /// desktop.ini are skipped, matching exactly what Execute would copy.
        /// </summary>
        private int PreScan(string dir, ArrayList _migrateErrorList, bool _inRetry)
        {
            int iRetCode = 0;

            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW ffdata;
            IntPtr hFind = INVALID_HANDLE_VALUE;

            try
            {
                dir = dir + (dir.EndsWith("\\") ? "" : "\\");
                hFind = Win32API.FindFirstFileW(dir + "*", out ffdata);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    bool bErr = false;

                    do
                    {
                        // ディレクトリかつ、".", ".."じゃない場合は、必ずディレクトリの属性をチェックする。
                        if (!(ffdata.cFileName == ".") && !(ffdata.cFileName == ".."))
                        {
                            if ((ffdata.dwFileAttributes & Win32API.FileAttributes.ReparsePoint) == 0)
                            {
                                string strfile = dir + ffdata.cFileName;

                                if ((ffdata.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                                {
                                    // On a first pass, both marker bits are cleared from every
                                    // folder so Execute sees nothing as already migrated; in a
                                    // retry they are kept so items already copied are skipped.
                                    if (!_inRetry)
                                    {
                                        // The attributes are read fresh from disk instead of taken
                                        // from the find data, then only the two marker bits are
                                        // masked off before writing them back.
                                        Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strfile);
                                        attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                        Win32API.SetFileAttributes(strfile, attribute);
                                    }

                                    // The folder is counted after recursing, whether or not its
                                    // subtree scanned cleanly.
                                    int iRetCodeDir = PreScan(strfile, _migrateErrorList, _inRetry);
                                    TotalDirs++;
                                    if (iRetCodeDir != 0)
                                    {
                                        bErr = true;
                                    }
                                }
                                else
                                {
                                    //desktop.iniの場合はスキップ
                                    if (string.Compare(ffdata.cFileName, @"desktop.ini", true) != 0)
                                    {
                                        // Same reasoning as for folders: marks from a previous
                                        // attempt are cleared on a first pass but kept during a
                                        // retry.
                                        if (!_inRetry)
                                        {
                                            Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strfile);
                                            attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                            Win32API.SetFileAttributes(strfile, attribute);
                                        }

                                        TotalFiles++;
                                        TotalSize += (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow;
                                    }
                                }
                            }
                        }
                    } while (Win32API.FindNextFile(hFind, out ffdata));

                    if (bErr)
                        iRetCode = 3;
                }
                else
                {
                    iRetCode = 2;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "PreScan");
                iRetCode = 1;
            }
            finally
            {
                if (hFind != INVALID_HANDLE_VALUE)
                    Win32API.FindClose(hFind);
            }

            return iRetCode;
        }

        /// <summary>
        /// Undoes an Execute: clears marker bits under each source root in CopyDirPaths, then
        /// deletes the parent folder of each destination root. Returns 99 when there is no user or
        /// Execute has not filled CopyDirPaths, 97 or 96 for exceptions around the loops, and 95
        /// when deleting some destination parent failed; any non-zero result zeroes the totals and
        /// copy counters.
        /// </summary>
        public int Rollback()
        {
            int iRetCode = 0;

            if (User != null && CopyDirPaths != null && CopyDirPaths.Count > 0)
            {
                RollbackDirs = 0;
                RollbackFiles = 0;
                RollbackSize = 0;
                // A new list is created for each call, so its contents describe only the latest
                // rollback.
                RollbackDirPaths = new List<XDir>();

                try
                {
                    foreach (XDir dir in CopyDirPaths)
                    {
                        // Each root is attempted regardless of earlier results, and only roots
                        // that returned 0 are listed as rolled back.
                        iRetCode = Rollback(dir.ExpandPath);
                        if (iRetCode == 0)
                            RollbackDirPaths.Add(dir);
                    }

                    try
                    {
                        string strParentDir = null;

                        foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> item in User.MigrateUserShellFolders)
                        {
                            try
                            {
                                // The trailing backslash must be absent for GetDirectoryName to
                                // return the parent: for "C:\work\Docs" it yields "C:\work", and
                                // that whole folder is deleted recursively. Pairs that share the
                                // same parent find it already gone on later iterations and skip
                                // it.
                                strParentDir = Path.GetDirectoryName(item.Value.To.ExpandPathWithoutBackslash);
                                if (Directory.Exists(strParentDir))
                                {
                                    Win32API.FileAttributes dwAttrs = Win32API.GetFileAttributes(strParentDir);
                                    // Only the parent's own read-only bit is cleared before the
                                    // first delete attempts.
                                    dwAttrs &= ~Win32API.FileAttributes.ReadOnly;
                                    Win32API.SetFileAttributes(strParentDir, dwAttrs);

                                    // Workaround: Sometimes this operation fails at once because some higher layer is still holding the handle.
                                    for (int i = 0; i < 3; i++)
                                    {
                                        try
                                        {
                                            Directory.Delete(strParentDir, true);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Failed attempts are only logged at DeepDebug level;
                                            // the existence check after each one decides whether
                                            // to try again.
                                            Log.Write(LogLevels.DeepDebug, ex.ToString(), 0);
                                        }
                                        if (!Directory.Exists(strParentDir))
                                            break;
                                    }

                                    if (Directory.Exists(strParentDir))
                                    {
                                        // it still exists so first remove any read-only attributes in all children.
                                        Utility.RemoveReadonlyAttribute(strParentDir);
                                        // An exception here is caught for this pair only, sets 95,
                                        // and the loop moves on to the next destination.
                                        Directory.Delete(strParentDir, true);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex, "Rollback");
                                iRetCode = 95;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "Rollback");
                        iRetCode = 96;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "Rollback");
                    iRetCode = 97;
                }
            }
            else
            {
                iRetCode = 99;
            }

            if (iRetCode != 0)
            {
                TotalDirs = 0;
                TotalFiles = 0;
                TotalSize = 0;

                CopyDirs = 0;
                CopyFiles = 0;
                CopySize = 0;
            }

            return iRetCode;
        }

        /// <summary>
        /// Clears marker bits under one source folder and counts what it cleared. It descends only
        /// into subfolders that carry at least one marker bit, ignores the result of nested calls,
        /// and returns 1 only on an exception; a folder that cannot be enumerated still returns 0.
        /// </summary>
        private int Rollback(string dir)
        {
            int iRetCode = 0;

            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW ffdata;
            IntPtr hFind = INVALID_HANDLE_VALUE;

            try
            {
                dir = dir + (dir.EndsWith("\\") ? "" : "\\");
                hFind = Win32API.FindFirstFileW(dir + "*", out ffdata);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // ディレクトリかつ、".", ".."じゃない場合は、必ずディレクトリの属性をチェックする。
                        if (!(ffdata.cFileName == ".") && !(ffdata.cFileName == ".."))
                        {
                            string strfile = dir + ffdata.cFileName;
                            if ((ffdata.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                            {
                                // Either bit alone qualifies here, whereas Execute and Commit
                                // require both, so a half-set mark is also removed.
                                if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) != 0)
                                {
                                    Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strfile);
                                    attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                    Win32API.SetFileAttributes(strfile, attribute);

                                    Rollback(strfile);

                                    RollbackDirs++;
                                }
                            }
                            else
                            {
                                if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) != 0)
                                {
                                    Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strfile);
                                    attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                    Win32API.SetFileAttributes(strfile, attribute);

                                    RollbackFiles++;
                                    // The same high/low size formula as the other walks, added
                                    // only for files whose bits were cleared.
                                    RollbackSize += (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow;
                                }
                            }
                        }
                    } while (Win32API.FindNextFile(hFind, out ffdata));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Rollback");
                iRetCode = 1;
            }
            finally
            {
                if (hFind != INVALID_HANDLE_VALUE)
                    Win32API.FindClose(hFind);
            }

            return iRetCode;
        }

        /// <summary>
        /// Deletes the marked source files under every pair's source root. Codes: 98 no user, 97 no
        /// pairs, 96 exception in the loop, 1 any pair failed, 99 outer exception. Every pair is
        /// processed even after a failure; DeleteFiles and DeleteSize grow across calls because
        /// this method never resets them.
        /// </summary>
        public int Commit(ArrayList _migrateErrorList)
        {
            int iRetCode = 0;

            try
            {
                if (User != null)
                {
                    if (User.MigrateUserShellFolders != null && User.MigrateUserShellFolders.Count > 0)
                    {
                        try
                        {
                            bool bErr = false;

                            foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> item in User.MigrateUserShellFolders)
                            {
                                XDir from = item.Value.From;
                                iRetCode = Commit(from.ExpandPath, _migrateErrorList);
                                if (iRetCode != 0)
                                {
                                    bErr = true;
                                }
                            }

                            if (bErr)
                                iRetCode = 1;
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex, "Commit");
                            iRetCode = 96;
                        }
                    }
                    else
                    {
                        iRetCode = 97;
                    }
                }
                else
                {
                    iRetCode = 98;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Commit");
                iRetCode = 99;
            }

            return iRetCode;
        }

        /// <summary>
        /// Recursive delete walk. It removes only files carrying both marker bits, never folders
        /// and never desktop.ini, and returns 2 when some deletion failed, 1 on an exception, and 0
        /// when the folder could not be enumerated at all.
        /// </summary>
        private int Commit(string dir, ArrayList _migrateErrorList)
        {
            int iRetCode = 0;

            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW ffdata;
            IntPtr hFind = INVALID_HANDLE_VALUE;

            try
            {
                dir = dir + (dir.EndsWith("\\") ? "" : "\\");
                hFind = Win32API.FindFirstFileW(dir + "*", out ffdata);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    bool bErr = false;

                    do
                    {
                        // ディレクトリかつ、".", ".."じゃない場合は、必ずディレクトリの属性をチェックする。
                        if (!(ffdata.cFileName == ".") && !(ffdata.cFileName == ".."))
                        {
                            if ((ffdata.dwFileAttributes & Win32API.FileAttributes.ReparsePoint) == 0)
                            {
                                string strsrcfile = dir + ffdata.cFileName;

                                if ((ffdata.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                                {
                                    // The read-only bit is cleared on every non-reparse subfolder
                                    // before descending, whether or not anything inside gets
                                    // deleted.
                                    Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strsrcfile);
                                    attribute &= ~Win32API.FileAttributes.ReadOnly;
                                    Win32API.SetFileAttributes(strsrcfile, attribute);

                                    int iRetCodeDir = Commit(strsrcfile, _migrateErrorList);
                                    if (iRetCodeDir != 0)
                                    {
                                        bErr = true;
                                    }
                                }
                                else
                                {
                                    //desktop.iniの場合はスキップ
                                    if (string.Compare(ffdata.cFileName, @"desktop.ini", true) != 0)
                                    {
                                        // Requiring both bits means only files that Execute
                                        // finished, and marked, are deleted; files missing either
                                        // bit stay in place.
                                        if ((ffdata.dwFileAttributes & (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned)) == (Win32API.FileAttributes.Pinned | Win32API.FileAttributes.Unpinned))
                                        {
                                            // Read-only is cleared first because DeleteFile fails
                                            // on read-only files; the marker bits are left in the
                                            // written attributes.
                                            Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strsrcfile);
                                            attribute &= ~Win32API.FileAttributes.ReadOnly;
                                            Win32API.SetFileAttributes(strsrcfile, attribute);

                                            //指定されたファイルを削除する。
                                            if (Win32API.DeleteFile(strsrcfile))
                                            {
                                                //削除れた場合は処理を行う。
                                                DeleteFiles++;
                                                // Counted only after DeleteFile reports success,
                                                // using the size captured during enumeration.
                                                DeleteSize += (Convert.ToInt64(ffdata.nFileSizeHigh) * (Convert.ToInt64(uint.MaxValue) + 1L)) + ffdata.nFileSizeLow;
                                            } 
                                            else 
                                            {
                                                // The Win32 error text from the failed DeleteFile is
                                                // put in the list, and the walk continues with the
                                                // next entry.
                                                AddErrorListItemWin32(false, strsrcfile, _migrateErrorList);

                                                //削除できなかった場合は、エラーとする
                                                bErr = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } while (Win32API.FindNextFile(hFind, out ffdata));

                    // A nested folder that failed also yields 2, because its non-zero code set
                    // bErr above.
                    if (bErr)
                        iRetCode = 2;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Commit");
                iRetCode = 1;

            }
            finally
            {
                if (hFind != INVALID_HANDLE_VALUE)
                    Win32API.FindClose(hFind);
            }

            return iRetCode;
        }

        /// <summary>
        /// Removes marker bits from all source trees without copying or deleting anything. Errors
        /// are only logged, and nothing is reported back to the caller.
        /// </summary>
        public void ClearMigrateFlag()
        {
            try
            {
                if (User != null && User.MigrateUserShellFolders != null &&  User.MigrateUserShellFolders.Count > 0)
                {
                    try
                    {
                        foreach (KeyValuePair<UserShellFolder, MigrateUserShellFolder> item in User.MigrateUserShellFolders)
                        {
                            XDir from = item.Value.From;
                            ClearMigrateFlag(from.ExpandPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex, "ClearMigrateFlag");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "ClearMigrateFlag");
            }
        }

        /// <summary>
        /// Recursive walk that clears both marker bits on every folder and file except reparse
        /// points and desktop.ini. Folders are cleared before their contents, and an unreadable
        /// folder is silently skipped.
        /// </summary>
        private void ClearMigrateFlag(string dir)
        {
            IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW ffdata;
            IntPtr hFind = INVALID_HANDLE_VALUE;

            try
            {
                dir = dir + (dir.EndsWith("\\") ? "" : "\\");
                hFind = Win32API.FindFirstFileW(dir + "*", out ffdata);
                if (hFind != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // ディレクトリかつ、".", ".."じゃない場合は、必ずディレクトリの属性をチェックする。
                        if (!(ffdata.cFileName == ".") && !(ffdata.cFileName == ".."))
                        {
                            if ((ffdata.dwFileAttributes & Win32API.FileAttributes.ReparsePoint) == 0)
                            {
                                string strsrcfile = dir + ffdata.cFileName;

                                if ((ffdata.dwFileAttributes & Win32API.FileAttributes.Directory) != 0)
                                {
                                    Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strsrcfile);
                                    attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                    Win32API.SetFileAttributes(strsrcfile, attribute);

                                    ClearMigrateFlag(strsrcfile);
                                }
                                else
                                {
                                    //desktop.iniの場合はスキップ
                                    if (string.Compare(ffdata.cFileName, @"desktop.ini", true) != 0)
                                    {
                                        Win32API.FileAttributes attribute = Win32API.GetFileAttributes(strsrcfile);
                                        attribute &= (~Win32API.FileAttributes.Pinned & ~Win32API.FileAttributes.Unpinned);
                                        Win32API.SetFileAttributes(strsrcfile, attribute);
                                    }
                                }
                            }
                        }
                    } while (Win32API.FindNextFile(hFind, out ffdata));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "ClearMigrateFlag");
            }
            finally
            {
                if (hFind != INVALID_HANDLE_VALUE)
                    Win32API.FindClose(hFind);
            }
        }


        /// <summary>
        /// Turns the calling thread's last Win32 error into a list entry. Nothing is added when the
        /// list is null or full, when the last error is 0, or when FormatMessage produces no text,
        /// so a call that makes another Win32 call first could record the wrong code.
        /// </summary>
        public void AddErrorListItemWin32(bool _dir, string _fullpath, ArrayList _migrateErrorList)
        {
            try
            {
                //最大1000件に制限する
                if (_migrateErrorList != null && _migrateErrorList.Count < 1000)
                {
                    //Win32ApiのエラーコードからWin32Apiのエラーメッセージを作る
                    int error = 0;
                    // Marshal.GetLastWin32Error reports the error saved by the most recent
                    // P/Invoke call made with SetLastError enabled, so this must run right after
                    // the failing call.
                    error = Marshal.GetLastWin32Error();
                    if (error != 0)
                    {
                        //Win32ApiのエラーメッセージからWin32Api依存でない標準のエラーメッセージを作る
                        StringBuilder str = new StringBuilder(1024);
                        // The buffer holds up to 1024 characters; language 0 lets the system
                        // choose the message language, and no insert arguments are supplied.
                        if (FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, (uint)error, 0, str, str.Capacity, IntPtr.Zero) > 0)
                        {
                            //エラーリストにアイテムを追加する。
                            AddErrorListItem(_dir, _fullpath, _migrateErrorList, str.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "AddErrorListItemWin32");
            }
        }

        /// <summary>
        /// Appends one MigrateErrorItem to the caller's list, at most 1000 in total, with further
        /// errors dropped silently. A null _reason makes Replace throw, which is caught and logged,
        /// so no entry is added in that case.
        /// </summary>
        public void AddErrorListItem(bool _dir, string _fullpath, ArrayList _migrateErrorList, string _reason)
        {
            try
            {
                //最大1000件に制限する
                if (_migrateErrorList != null && _migrateErrorList.Count < 1000)
                {
                    //エラーメッセージに改行コードが含まれていた場合に、
                    //ListViewのラベル編集機能で改行コードが含まれていたら、複数行としてみなされ、
                    //改行コードが含まれたアイテムだけ選択状態がリセットされてしまうため、改行コードは削除する。
                    _reason = _reason.Replace("\r", "").Replace("\n", "");

                    //ディレクトリだった場合は、パスの最後に入っている\を取り除く
                    if (_dir)
                        _fullpath = _fullpath.TrimEnd('\\');

                    //移行エラーリストに追加
                    PSGDUserdataMain.MigrateErrorItem item = new PSGDUserdataMain.MigrateErrorItem();
                    // Directory paths lose their trailing backslash just above, e.g. "C:\a\b\" is
                    // stored as "C:\a\b".
                    item.IsDirectory = _dir;
                    item.FullName = _fullpath;
                    item.Reason = _reason;
                    // The ArrayList is not synchronised, so callers sharing one list between
                    // threads must lock around these calls.
                    _migrateErrorList.Add(item);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "AddErrorListItem");
            }
        }
    }
}
