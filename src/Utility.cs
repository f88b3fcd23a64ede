/*
 * Static helpers for the rest of the program: walking a directory tree through the Win32 find
 * calls to clear read-only flags or to write a file listing, mapping drive letters to DriveBits,
 * stripping file-name characters, registering Active Setup entries, testing an XML data file,
 * reading and writing INI-style profile values through memory-mapped files, and formatting byte
 * counts. The class holds no fields, so the methods share no state. Most of them catch and log
 * their own exceptions and report failure through a return code, false or a fallback value instead
 * of throwing. The two profile methods match section headers and key names without regard to case.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class Utility
    {
        #region Public Method : Directory
        /// <summary>
        /// Clears the read-only flag on the files and subdirectories beneath dir, depth first, and
        /// leaves dir's own attributes as they are. Returns 0, or 1 when an exception is raised in
        /// this call's own loop. Codes from nested calls are not folded into the result, so a
        /// failure deeper in the tree is only logged.
        /// </summary>
        public static int RemoveReadonlyAttribute(string dir)
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "");
            // FindFirstFileW reports failure, including a missing or unreadable directory, with a
            // handle of -1. In that case nothing is changed and 0 is returned.
            var INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW win32_FindData;
            var findHandle = new IntPtr(-1);
            try
            {
                // Ensures exactly one trailing backslash. "C:\data" and "C:\data\" both search
                // "C:\data\*", and children are joined as "C:\data\name".
                dir = dir + (dir.EndsWith(@"\") ? "" : @"\");
                findHandle = Win32API.FindFirstFileW(dir + @"*", out win32_FindData);
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        // The find calls also return the "." and ".." entries for the directory
                        // itself and its parent. Following them would loop forever or climb out of
                        // the tree.
                        if (win32_FindData.cFileName != "." && win32_FindData.cFileName != "..")
                        {
                            string path_sub = dir + win32_FindData.cFileName;

                            if ((win32_FindData.dwFileAttributes & Win32API.FileAttributes.Directory) !=
                                0)
                            {
                                // The recursion runs before the directory's own flag is cleared,
                                // so a directory is changed only after all of its contents.
                                RemoveReadonlyAttribute(path_sub);
                                // The current attributes are read back and only the ReadOnly bit
                                // is masked off, so other flags stay as they were. For example,
                                // ReadOnly plus Hidden becomes Hidden.
                                Win32API.FileAttributes fileAttributes = Win32API.GetFileAttributes(path_sub);
                                // リードオンリー属性解除
                                fileAttributes = fileAttributes & ~Win32API.FileAttributes.ReadOnly;
                                Win32API.SetFileAttributes(path_sub, fileAttributes);
                            }
                            else
                            {
                                // A file gets the same mask as a directory but without recursion.
                                Win32API.FileAttributes fileAttributes = Win32API.GetFileAttributes(path_sub);
                                // リードオンリー属性解除
                                fileAttributes = fileAttributes & ~Win32API.FileAttributes.ReadOnly;
                                Win32API.SetFileAttributes(path_sub, fileAttributes);
                            }
                        }
                    } while (Win32API.FindNextFile(findHandle, out win32_FindData));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 1;
            }
            finally
            {
                // Closing in finally keeps an exception inside the loop from leaking the search
                // handle. A failed first search leaves the handle at -1, and FindClose is skipped.
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    Win32API.FindClose(findHandle);
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "");
            return result;
        }

        /// <summary>
        /// Writes one line per file found under dir to listFile, which is created or overwritten,
        /// and then a footer with the totals. Returns Listing's code (0, or 1 when the top-level
        /// walk threw), or 2 when listFile cannot be opened or written.
        /// </summary>
        public static int DirectoryListing(string dir, string listFile)
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "");
            try
            {
                // The totals start at zero and are passed by reference, so every nested Listing
                // call adds to the same three counters.
                long listDirs = 0L;
                long listFiles = 0L;
                long listSize = 0L;
                using (StreamWriter list = new StreamWriter(listFile))
                {
                    if (list != null)
                    {
                        result = Listing(list, dir, ref listDirs, ref listFiles, ref listSize);
                        // For a tree with 2 subfolders and 3 files totalling 1500 bytes, the
                        // footer reads "Dirs = 2", "Files = 3" and "Size = 1500" between two
                        // rules.
                        list.WriteLine();
                        list.WriteLine("===========================================================================");
                        list.WriteLine("Dirs = " + listDirs.ToString());
                        list.WriteLine("Files = " + listFiles.ToString());
                        list.WriteLine("Size = " + listSize.ToString());
                        list.WriteLine("===========================================================================");
                    }
                    else
                    {
                        result = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 2;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "");
            return result;
        }

        /// <summary>
        /// Depth-first walk that writes each file as "attributes,path" and adds counts and byte
        /// sizes into the caller's counters. Directories are counted but get no line of their own,
        /// and dir itself is not counted. As in RemoveReadonlyAttribute, the return code covers
        /// only this level's loop.
        /// </summary>
        private static int Listing(StreamWriter list, string dir, ref long listDirs, ref long listFiles, ref long listSize)
        {
            int result = 0;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, result, "");
            var INVALID_HANDLE_VALUE = new IntPtr(-1);
            Win32API.WIN32_FIND_DATAW win32_FindData;
            var findHandle = new IntPtr(-1);
            try
            {
                // Uses the same trailing-backslash rule as RemoveReadonlyAttribute, so joined
                // paths get exactly one separator.
                dir = dir + (dir.EndsWith(@"\") ? "" : @"\");
                findHandle = Win32API.FindFirstFileW(dir + @"*", out win32_FindData);
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    do
                    {
                        if (win32_FindData.cFileName != "." && win32_FindData.cFileName != "..")
                        {
                            string path_sub = dir + win32_FindData.cFileName;

                            if ((win32_FindData.dwFileAttributes & Win32API.FileAttributes.Directory) !=
                                0)
                            {
                                // A subdirectory's files are listed before the subdirectory is
                                // counted. It is counted whether or not its own walk succeeded.
                                Listing(list, path_sub, ref listDirs, ref listFiles, ref listSize);
                                listDirs += 1;
                            }
                            else
                            {
                                listFiles += 1;
                                // Rebuilds the 64-bit size from its two 32-bit halves. A high part
                                // of 1 and a low part of 5 give 1 * 4294967296 + 5 = 4294967301
                                // bytes.
                                listSize += win32_FindData.nFileSizeHigh * 4294967296L + win32_FindData.nFileSizeLow;
                                // When the attributes render as a comma-separated flag list, the
                                // commas would clash with the comma before the path, so they
                                // become " |". ReadOnly plus Archive gives "ReadOnly |
                                // Archive,C:\x\a.txt".
                                list.WriteLine(win32_FindData.dwFileAttributes.ToString().Replace(",", " |") + "," + path_sub);
                            }
                        }
                    } while (Win32API.FindNextFile(findHandle, out win32_FindData));
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = 1;
            }
            finally
            {
                if (findHandle != INVALID_HANDLE_VALUE)
                {
                    Win32API.FindClose(findHandle);
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, result, "");
            return result;
        }
        #endregion

        #region Public Method : System
        /// <summary>
        /// Maps a drive letter to its single bit. The letter is upper-cased, and its distance from
        /// 'A' becomes the shift count. So 'a' gives 1, 'C' or 'c' gives 1 &lt;&lt; 2 = 4, and 'Z'
        /// gives 1 &lt;&lt; 25. DriveBits.Unknown comes back only if the conversion throws.
        /// </summary>
        public static DriveBits ConvertCharToDriveBits(Char driveLetter)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            var result = DriveBits.Unknown;
            try
            {
                result = (DriveBits)(1 << (driveLetter.ToString().ToUpper()[0] - 'A'));
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return result;
        }

        /// <summary>
        /// Returns str with every character that Path.GetInvalidFileNameChars lists removed,
        /// keeping the order of the rest; null comes back as null. On Windows "a:b?.txt" becomes
        /// "ab.txt", and a string made only of such characters becomes empty.
        /// </summary>
        public static string RemoveInvalidFileNameChars(string str)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            var result = str;
            try
            {
                if (str != null)
                {
                    var invalidChars = Path.GetInvalidFileNameChars();
                    result = new string(str.Where(c => !invalidChars.Contains(c)).ToArray());
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return result;
        }
        #endregion

        #region Public Method : Looper
        /// <summary>
        /// Resets this user's Active Setup entry for the product under HKEY_CURRENT_USER, and does
        /// nothing when running as the system account. The old key is deleted first. With create
        /// true, the key is recreated and stamped with the current local time. Because the key is
        /// volatile, it lives only in memory and is not kept once the user's hive is unloaded. The
        /// machine-wide entry that InitLooperMaster writes under the same name then again has no
        /// per-user counterpart.
        /// </summary>
        public static void InitLooper(bool create = true)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            if (Env.User.IsSystem == true) return;

            string subkey = @"Software\Microsoft\Active Setup\Installed Components\{PassageDrive}";
            try
            {
                // The false argument turns a missing key into a no-op instead of an error, so the
                // first call needs no special case.
                Registry.CurrentUser.DeleteSubKeyTree(subkey, false);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            if (create == true)
            {
                try
                {
                    using (RegistryKey rsub = Registry.CurrentUser.CreateSubKey(subkey, true, RegistryOptions.Volatile))
                    {
                        // Records year/month/day hour:minute:second in 24-hour form. In a .NET
                        // custom format the slashes are replaced by the current culture's date
                        // separator.
                        rsub.SetValue("LastDate", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
        }

        /// <summary>
        /// Registers the product under the machine-wide Active Setup key, and runs only when the
        /// current user is the system account. The key is created if absent or opened if present,
        /// and its values are overwritten each time.
        /// </summary>
        public static void InitLooperMaster()
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            if (Env.User.IsSystem == false) return;

            string subkey = @"Software\Microsoft\Active Setup\Installed Components\{PassageDrive}";
            try
            {
                using (RegistryKey rsub = Registry.LocalMachine.CreateSubKey(subkey, true))
                {
                    // StubPath holds the full path of psgdinit.exe in the install folder. The
                    // quotes keep the command intact when that folder contains spaces.
                    string stubPath = "\"" + Env.InstallDir.ExpandPathWithoutBackslash + @"\psgdinit.exe" + "\"";
                    rsub.SetValue("StubPath", stubPath);
                    // A null value name sets the key's default (unnamed) value, which here holds
                    // the product's short name.
                    rsub.SetValue(null, Env.ProductShortName);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
        }
        #endregion

        #region Public Method : XmlDataFile
        /// <summary>
        /// Reports whether xmlFilePath loads into a DataSet using the schema embedded in the file.
        /// Any exception, such as a missing file or malformed XML, gives false. The loaded data is
        /// discarded, so the call serves only as a readability test.
        /// </summary>
        public static bool CheckReadXmlFile(string xmlFilePath)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            bool result = false;
            try
            {
                DataSet dsUsers = new DataSet("UsersXml");
                dsUsers.ReadXml(xmlFilePath, XmlReadMode.ReadSchema);
                result = true;
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return result;
        }
        #endregion

        #region Public Method : PrivateProfileString
        /// <summary>
        /// Looks up lpKeyName in section [lpAppName] of a UTF-8 INI-style file and appends its
        /// value to lpReturnedString, which is cleared first. The first matching key in the first
        /// matching section wins. If the file exists but the key is not found, lpDefault is
        /// appended and the result is still true. False means the file is missing or reading
        /// failed, and a missing file leaves the builder empty, without the default.
        /// </summary>
        public static bool GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            bool result = true;

            lpReturnedString.Clear();

            StreamReader srMemFile = null;
            FileStream fileStream = null;
            // ファイルが存在するかチェック
            if (File.Exists(lpFileName) == true)
            {
                try
                {
                    // メモリマップドファイルを作る(ファイルはあるよ前提)
                    // Mono maps the backslashes of a full path; its mapped files do not.
                    lpFileName = Path.GetFullPath(lpFileName);
                    // Mapped for reading only, sharing the file, so a read-only file or one that
                    // another reader holds open can be read.
                    fileStream = new FileStream(lpFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Capacity 0 maps the whole file, for reading only. Passing false for
                    // leaveOpen hands fileStream to memFile, so disposing memFile also closes the
                    // file.
                    var memFile = MemoryMappedFile.CreateFromFile(fileStream, null, 0, MemoryMappedFileAccess.Read, null, HandleInheritability.None, false);
                    try
                    {
                        // ビューを作ってストリームリーダーを初期化する
                        var memViewStream = memFile.CreateViewStream(0, 0, MemoryMappedFileAccess.Read);
                        // Decoding as UTF-8 skips a leading UTF-8 mark, such as the one
                        // WritePrivateProfileString writes.
                        srMemFile = new StreamReader(memViewStream, Encoding.UTF8);
                        try
                        {
                            // _result turns true once the wanted section header has been seen;
                            // _found turns true once the key's value has been taken.
                            bool _result = false;
                            bool _found = false;
                            string _buffer = "";
                            while (true)
                            {
                                // Each line loses NUL, CR, LF and tab characters at both ends,
                                // which drops NUL padding the view can yield past the text. Lines
                                // left empty are skipped.
                                _buffer = srMemFile.ReadLine().Trim('\0', '\r', '\n', '\t');
                                if (_buffer.Length > 0)
                                {
                                    // Key lines before the wanted section are ignored, and the
                                    // next section header ends the search.
                                    if (System.Text.RegularExpressions.Regex.Match(_buffer, "^\\[" + ".+" + "\\]").Success == true)
                                    {
                                        // Any line that starts with '[' and has a later ']' counts
                                        // as a header. Reaching another header after the wanted
                                        // one stops the scan with _found still false, so the
                                        // default is used.
                                        if (_result == true) break;
                                        //セクション名ならば
                                        if (string.Compare(_buffer, "[" + lpAppName + "]", true) == 0)
                                        {
                                            // The whole trimmed line must equal "[" + lpAppName +
                                            // "]" ignoring case. "[main]" matches "Main", but
                                            // "[Main] ;note" does not.
                                            _result = true;
                                        }
                                    }
                                    else
                                    {
                                        if (_result == true)
                                        {
                                            // Splits at the first '=' only, so values may contain
                                            // '='. The name is trimmed of spaces but the value is
                                            // not: "  Path = C:\x" yields the name "Path" and the
                                            // value " C:\x" with its leading space. A line with no
                                            // '=' never matches.
                                            string[] _buf = _buffer.Split(new char[] { '=' }, 2);
                                            if (_buf.Length == 2)
                                            {
                                                _buf[0] = _buf[0].Trim('\0', '\r', '\n', '\t', ' ');
                                                _buf[1] = _buf[1].Trim('\0', '\r', '\n', '\t');
                                            }

                                            if (_buf.Length == 2 && string.Compare(_buf[0], lpKeyName, true) == 0)
                                            {
                                                _found = true;
                                                try
                                                {
                                                    lpReturnedString.Append(_buf[1]);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.WriteException(ex.HResult, ex);
                                                    result = false;
                                                }
                                                // The first match ends the scan, so a later
                                                // duplicate of the key in the same section is
                                                // ignored.
                                                break;
                                            }
                                        }
                                    }
                                }
                                // End of stream is tested after the line is handled, so the last
                                // line is still examined.
                                if (srMemFile.EndOfStream == true) break;
                            }
                            if (_found == false)
                            {
                                try
                                {
                                    // A null lpDefault appends nothing, which leaves the builder
                                    // empty.
                                    lpReturnedString.Append(lpDefault);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex);
                                    result = false;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            result = false;
                        }
                        // Closing the reader also closes the view stream underneath it, so the
                        // view's own Close has no further effect.
                        srMemFile.Close();
                        memViewStream.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex);
                        result = false;
                    }
                    memFile.Dispose();
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex);
                    result = false;
                    // A file that cannot be mapped (an empty one) is closed here.
                    fileStream?.Dispose();
                }
            }
            else
            {
                result = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return result;
        }

        /// <summary>
        /// Edits an INI-style file. With both lpKeyName and lpString given, it sets or replaces
        /// lpKeyName=lpString in section [lpAppName]. A null lpKeyName removes the whole section,
        /// and a null lpString removes that key. The new text is built in _buffer from a
        /// memory-mapped read. The file is then deleted and recreated at the exact size of that
        /// text plus a UTF-8 mark. When no file exists yet and a value is written, the file is
        /// created directly instead. Returns false for a null section name, an empty or
        /// unresolvable path, an empty section or key name when writing, or any I/O error.
        /// </summary>
        public static bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            bool result = true;

            StringBuilder _buffer = null;
            StreamWriter swMemFile = null;

            if (lpAppName == null)
            {
                return false;
            }
            else
            {
                if (lpFileName == null || lpFileName.Length <= 0)
                {
                    return false;
                }
                else
                {
                    // The path is made absolute for the mapping calls. A path that GetFullPath
                    // rejects fails the call.
                    try { lpFileName = Path.GetFullPath(lpFileName); } catch (Exception) { return false; }
                    // Delete mode. A null key removes the whole section and a null value removes
                    // one key; when both are null, the section goes.
                    if (lpKeyName == null || lpString == null)
                    {
                        if (File.Exists(lpFileName) == false)
                        {
                            try
                            {
                                // When there is nothing to delete and the file does not exist, a
                                // file holding only the UTF-8 mark is created (an empty file cannot
                                // be mapped) and the method reports success.
                                new StreamWriter(lpFileName, false, Encoding.UTF8).Close(); return true;
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex);
                                return false;
                            }
                        }
                        MemoryMappedFile memFile = null;                       // メモリマップドファイル
                        MemoryMappedViewStream memViewStream = null;           // メモリマップドビュー

                        // 作業テキストファイル読み込みリーダー
                        StreamReader srMemFile = null;

                        try
                        {
                            _buffer = new StringBuilder();

                            var inputFileInfo = new FileInfo(lpFileName);

                            // ファイルが存在するかチェックしてからここまできてます。
                            memFile = MemoryMappedFile.CreateFromFile(lpFileName, FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);

                            memViewStream = memFile.CreateViewStream();

                            srMemFile = new StreamReader(memViewStream, Encoding.UTF8);

                            string buffer = "";
                            string strTmp = "";

                            bool isKeyAppName = false;

                            do
                            {
                                // buffer keeps the line as read, minus NULs, and is what gets
                                // copied. strTmp is the trimmed form used only for matching, so
                                // kept lines retain their tabs and blank lines survive.
                                buffer = srMemFile.ReadLine().Trim('\0');
                                strTmp = buffer.Trim(new char[] { '\r', '\n', '\t' });

                                // Here a header is any trimmed line that starts with '[' and ends
                                // with ']'.
                                if (strTmp.Length > 0 && strTmp.StartsWith("[") && strTmp.EndsWith("]"))
                                {
                                    // [xxx] AppNameだったら

                                    if (string.Compare(strTmp, "[" + lpAppName + "]", true) == 0)
                                    {
                                        // [xxx] AppNameと、lpAppNameが同じだったら

                                        isKeyAppName = true;
                                    }
                                    else
                                    {
                                        // Any other header ends the matching section, so only
                                        // lines up to the next header are affected.
                                        isKeyAppName = false;
                                    }
                                }

                                // With a null key, every line from the matching header up to the
                                // next header is left out, the header included. Deleting section
                                // "A" from the lines "[A]", "x=1", "[B]", "y=2" leaves "[B]",
                                // "y=2".
                                if ((isKeyAppName == true && lpKeyName == null) == false)   // lpKeyNameが一致しない以外は、AppName以下から保存
                                {
                                    // Drops only the line whose text before '=' matches lpKeyName
                                    // inside the matching section; the name is trimmed as Get does.
                                    if ((isKeyAppName == true && string.Compare(strTmp.Split('=')[0].Trim('\0', '\r', '\n', '\t', ' '), lpKeyName, true) == 0 && lpString == null) == false)   // 削除対象以外
                                    {
                                        // Every line in the matching section whose name equals
                                        // lpKeyName is dropped. Deleting key "x" from "[A]",
                                        // "x=1", "y=2" keeps "[A]" and "y=2", and an "x=1" under
                                        // another section is kept.
                                        _buffer.AppendLine(buffer);
                                    }
                                }
                            } while (srMemFile.EndOfStream == false);

                            srMemFile.Close();
                            memFile.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            result = false;
                        }

                        // These closes run after both success and failure, so an exception
                        // part-way still releases the reader, view and mapping. Repeating Close or
                        // Dispose on an object already closed in the try has no further effect.
                        if (srMemFile != null)
                        {
                            srMemFile.Close();
                        }

                        if (memViewStream != null)
                        {
                            memViewStream.Close();
                        }

                        if (memFile != null)
                        {
                            memFile.Dispose();
                        }

                        // On success the method falls through to the rewrite at the end with the
                        // filtered text.
                        if (result == false)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        if (lpAppName.Length <= 0 || lpKeyName.Length <= 0)
                        {
                            result = false;
                            return result;
                        }
                        else
                        {
                            string findAppName = "[" + lpAppName + "]";
                            string appendAppNameValue = "";
                            // Both branches give "key=" followed by the value: "Path=C:\x", or
                            // "Path=" for an empty string.
                            if (lpString.Length > 0) appendAppNameValue = lpKeyName + "=" + lpString;
                            else appendAppNameValue = lpKeyName + "=";

                            bool keyAppNameExists = false;
                            bool keyAppNameWritten = false;

                            StreamReader srMemFile = null;

                            // キー名を検索するコード //

                            // ファイル自体が存在しないなら新規作成
                            if (File.Exists(lpFileName) == false)
                            {
                                try
                                {
                                    // A mapped file cannot grow, so a new file gets its size up
                                    // front. The 3 bytes cover the UTF-8 mark the StreamWriter
                                    // writes first; the rest is the byte count of the header and
                                    // key line.
                                    int iniStringLength =
                                        3 +
                                        Encoding.UTF8.GetByteCount(findAppName + "\n" + appendAppNameValue + "\n");
                                    // FileMode.CreateNew throws if the file has appeared since the
                                    // existence check; the exception is caught and false is
                                    // returned.
                                    var memFile = MemoryMappedFile.CreateFromFile(lpFileName, FileMode.CreateNew, null, iniStringLength);
                                    try
                                    {
                                        var memViewStream = memFile.CreateViewStream();
                                        swMemFile = new StreamWriter(memViewStream, Encoding.UTF8);

                                        try
                                        {
                                            swMemFile.WriteLine(findAppName);
                                            swMemFile.WriteLine(appendAppNameValue);
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteException(ex.HResult, ex);
                                            result = false;
                                        }

                                        swMemFile.Close();
                                        memViewStream.Close();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException(ex.HResult, ex);
                                        result = false;
                                    }
                                    memFile.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex);
                                    result = false;
                                }
                                // A newly created file is finished here and skips the rewrite at
                                // the end.
                                return result;
                            }

                            try
                            {
                                var inputFileInfo = new FileInfo(lpFileName);

                                // 作成するiniファイル用に、必要なStringBufferを作る
                                int iniStringLength =
                                    (int)inputFileInfo.Length +
                                    Encoding.UTF8.GetByteCount(findAppName + "\n" + appendAppNameValue + "\n");
                                // The capacity is only a starting size for the builder, which
                                // grows as needed.
                                _buffer = new StringBuilder(iniStringLength);
                                _buffer.Clear();
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex);
                                result = false;
                                return result;
                            }

                            // メモリマップドファイルを作る(ファイルはあるよ前提)
                            try
                            {
                                // Capacity 0 maps the whole existing file with the default
                                // read-write access.
                                var memFile = MemoryMappedFile.CreateFromFile(lpFileName, FileMode.Open, null, 0);
                                try
                                {
                                    var memViewStream = memFile.CreateViewStream();
                                    srMemFile = new StreamReader(memViewStream, Encoding.UTF8);

                                    // メモリマップドファイルを作る(ファイルはあるよ前提) ********************** 

                                    if (result == true)
                                    {
                                        try
                                        {
                                            string line = "";

                                            // Each non-blank line is handled in one of three
                                            // states. Before the section, lines are copied and a
                                            // matching header is noted. Inside the section, before
                                            // the value is written, the key line is replaced, or
                                            // the new line is placed ahead of the next header.
                                            // After writing, lines are copied. Lines are stored in
                                            // trimmed form, so blank lines and edge tabs disappear
                                            // from the rewritten file.
                                            while (true)
                                            {
                                                line = srMemFile.ReadLine().Trim('\0', '\r', '\n', '\t');
                                                if (line.Length > 0)
                                                {
                                                    if (keyAppNameExists == false && keyAppNameWritten == false)
                                                    {
                                                        // Uses the same header test as
                                                        // GetPrivateProfileString: a leading '[' and a later
                                                        // ']'.
                                                        if (System.Text.RegularExpressions.Regex.Match(line, "^\\[" + ".+" + "\\]").Success == true)
                                                        {
                                                            // セクション名ならば
                                                            if (string.Compare(line, "[" + lpAppName + "]", true) == 0)
                                                            {
                                                                keyAppNameExists = true;
                                                            }
                                                            _buffer.AppendLine(line);
                                                        }
                                                        else
                                                        {
                                                            _buffer.AppendLine(line);
                                                        }
                                                    }
                                                    else if (keyAppNameExists == true && keyAppNameWritten == false)
                                                    {
                                                        if (System.Text.RegularExpressions.Regex.Match(line, "^\\[" + ".+" + "\\]").Success == true)
                                                        {
                                                            // キー名は存在するが、キー値が存在しない
                                                            _buffer.AppendLine(appendAppNameValue);
                                                            // The key was absent from the section, so the new
                                                            // line goes at the section's end, just before the
                                                            // next header. Writing z=3 into [A] of "[A]", "x=1",
                                                            // "[B]" gives "[A]", "x=1", "z=3", "[B]".
                                                            _buffer.AppendLine(line);
                                                            keyAppNameWritten = true;
                                                        }
                                                        else
                                                        {
                                                            // Key names are matched as in
                                                            // GetPrivateProfileString: split at the first '=',
                                                            // with the name trimmed of spaces.
                                                            string[] _buf = line.Split(new char[] { '=' }, 2);
                                                            if (_buf.Length == 2)
                                                            {
                                                                _buf[0] = _buf[0].Trim('\0', '\r', '\n', '\t', ' ');
                                                                _buf[1] = _buf[1].Trim('\0', '\r', '\n', '\t');
                                                            }

                                                            if (_buf.Length == 2)
                                                            {
                                                                // キー名とキー値が存在する
                                                                if (string.Compare(_buf[0], lpKeyName, true) == 0)
                                                                {
                                                                    // The old line is replaced in place. The state then
                                                                    // moves on, so later lines with the same name in the
                                                                    // section are copied unchanged.
                                                                    _buffer.AppendLine(appendAppNameValue);
                                                                    keyAppNameWritten = true;
                                                                }
                                                                else
                                                                {
                                                                    _buffer.AppendLine(line);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                _buffer.AppendLine(line);
                                                            }
                                                        }
                                                    }
                                                    else if (keyAppNameExists == true && keyAppNameWritten == true)
                                                    {
                                                        _buffer.AppendLine(line);
                                                    }
                                                    else
                                                    {
                                                        result = false;
                                                    }
                                                }
                                                if (srMemFile.EndOfStream == true) break;
                                            }
                                            // A section never seen during the scan is appended
                                            // with the key line. Writing k=v for [New] into "[A]",
                                            // "x=1" gives "[A]", "x=1", "[New]", "k=v". A section
                                            // seen last but lacking the key gets just the key line
                                            // appended.
                                            if (keyAppNameExists == false && keyAppNameWritten == false)
                                            {
                                                _buffer.AppendLine(findAppName);
                                                keyAppNameExists = true;
                                            }
                                            if (keyAppNameExists == true && keyAppNameWritten == false)
                                            {
                                                _buffer.AppendLine(appendAppNameValue);
                                                // AppName、appendAppNameValue = 末尾書き込み
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.WriteException(ex.HResult, ex);
                                            result = false;
                                        }
                                        srMemFile.Close();
                                        memViewStream.Close();
                                    }
                                    // メモリマップドファイルを作る(ファイルはあるよ前提) ********************** 

                                    memFile.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException(ex.HResult, ex);
                                    result = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException(ex.HResult, ex);
                                result = false;
                            }
                        }
                    }
                }
            }

            try
            {
                // メモリマップドファイルを作る(ファイルはあるよ前提)
                if (result == true)
                {
                    // Trailing newlines are trimmed, and the same trimmed text is both measured
                    // and written. The mapping therefore holds exactly the 3-byte UTF-8 mark plus
                    // the text. The lines "[A]" and "x=1" with CRLF endings trim to 8 bytes and
                    // give an 11-byte file with no final newline.
                    int fileLength = 3 + Encoding.UTF8.GetByteCount(_buffer.ToString().TrimEnd('\0', '\r', '\n', '\t'));

                    // Mono checks the capacity against the old file before truncating it.
                    File.Delete(lpFileName);
                    var memFile = MemoryMappedFile.CreateFromFile(lpFileName, FileMode.Create, null, fileLength);
                    try
                    {
                        // ビューを作ってストリームリーダーを初期化する
                        var memViewStream = memFile.CreateViewStream();

                        swMemFile = new StreamWriter(memViewStream, Encoding.UTF8);
                        try
                        {
                            swMemFile.Write(_buffer.ToString().TrimEnd('\0', '\r', '\n', '\t'));
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException(ex.HResult, ex);
                            result = false;
                        }
                        swMemFile.Close();
                        memViewStream.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(ex.HResult, ex);
                        result = false;
                    }
                    memFile.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex);
                result = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return result;
        }
        #endregion

        #region Public Method : Data Format
        /// <summary>
        /// Scales a byte count into a short string with two decimals, truncated rather than
        /// rounded. Each step divides by 1024, but the unit moves up once the number reaches 1000.
        /// Counts of 999 or less are shown in KB: 500 gives 500 / 1024 = 0.488..., shown as
        /// "0.48KB", and 0 gives "0KB". 1000 gives 0.976... and "0.97KB". 1048576 gives 1024 in KB,
        /// which is at least 1000, so one more step gives "1MB".
        /// </summary>
        public static string FormatDataUnit(ulong bytesize)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "");
            // Seven units reach EB, which covers the largest ulong, about 16 EB.
            string[] units = new string[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            int unitIndex = 0;
            double size = bytesize;

            if (size <= 999)
            {
                size /= 1024.0;
                unitIndex = 1;
            }
            while (size >= 1000)
            {
                size /= 1024.0;
                unitIndex++;
            }
            // Multiplying by 100, truncating and dividing back keeps two decimals without
            // rounding, so 1.239 becomes 1.23. The decimal separator follows the current culture.
            size *= 100;
            size = Math.Truncate(size);
            size /= 100;
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "");
            return string.Format("{0}{1}", size, units[unitIndex]);
        }
        #endregion
    }
}
