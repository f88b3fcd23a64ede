/*
 * Checks the Utility helpers and the small wrapper types on the per-test machine from TestEnv. It
 * covers INI-style profile reads and writes, attribute and listing walks, size and version
 * conversions, the Active Setup registration, and the XReg, XDir and XFile wrappers. Each test
 * works only in its own Dir and the emptied registry, and the AsUser cases switch to the ordinary
 * account nobody to show what differs for a non-root caller.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace ZENTAVIK.SELNELIX.PassageDrive.Tests
{
    public class UtilityTests : TestEnv
    {
        /// <summary>
        /// Reads a value into a 1024-character buffer with "default" as the fallback, so a missing
        /// section or key shows up as the string default.
        /// </summary>
        private static string Read(string section, string key, string file)
        {
            var sb = new StringBuilder(1024);
            Utility.GetPrivateProfileString(section, key, "default", sb, (uint)sb.Capacity, file);
            return sb.ToString();
        }

        [Fact]
        public void PrivateProfileString_SetAddReplaceDelete()
        {
            var ini = Path.Combine(Dir, "x.ini");
            // Reading a file that does not exist yet returns false.
            Assert.False(Utility.GetPrivateProfileString("A", "k", "default", new StringBuilder(), 10, ini));

            Assert.True(Utility.WritePrivateProfileString("A", "k1", "v1", ini));
            Assert.True(Utility.WritePrivateProfileString("B", "k2", "v2", ini));
            Assert.True(Utility.WritePrivateProfileString("A", "k3", "v3", ini));
            // Sections and keys match ignoring case. Writing a/K1 replaces k1 in section A, taking
            // the new key spelling K1 while the section keeps A, and new keys are appended to the
            // end of their section.
            Assert.True(Utility.WritePrivateProfileString("a", "K1", "new", ini));
            Assert.Equal("[A]\r\nK1=new\r\nk3=v3\r\n[B]\r\nk2=v2".Replace("\r\n", Environment.NewLine), File.ReadAllText(ini));
            Assert.Equal("new", Read("A", "k1", ini));
            Assert.Equal("v2", Read("B", "k2", ini));
            Assert.Equal("default", Read("C", "k2", ini));

            // A null value deletes just that key. A null key deletes the whole section and leaves
            // the other sections.
            Assert.True(Utility.WritePrivateProfileString("A", "k3", null, ini));
            Assert.Equal("default", Read("A", "k3", ini));
            Assert.Equal("new", Read("A", "k1", ini));

            Assert.True(Utility.WritePrivateProfileString("A", null, null, ini));
            Assert.Equal("default", Read("A", "k1", ini));
            Assert.Equal("v2", Read("B", "k2", ini));

            // A null section or an empty key is refused with false.
            Assert.False(Utility.WritePrivateProfileString(null, "k", "v", ini));
            Assert.False(Utility.WritePrivateProfileString("A", "", "v", ini));
        }

        [Fact]
        public void PrivateProfileString_HandWrittenAndMissingFiles()
        {
            var ini = Path.Combine(Dir, "hand.ini");
            // The file pads around '='. The key is matched without its trailing space, but the
            // value keeps its leading space and reads as " 3".
            File.WriteAllText(ini, "[Net]\r\nHost=h\r\n[Log]\r\nLevel = 3\r\n");
            Assert.Equal("default", Read("Net", "Level", ini));
            Assert.Equal(" 3", Read("Log", "Level", ini));
            Assert.True(Utility.WritePrivateProfileString("Log", "Level", null, ini));
            Assert.Equal("default", Read("Log", "Level", ini));

            var missing = Path.Combine(Dir, "missing.ini");
            // Deleting from a missing file still returns true, and reading afterwards succeeds
            // with the default. A later write adds the key.
            Assert.True(Utility.WritePrivateProfileString("A", "k", null, missing));
            var sb = new StringBuilder(1024);
            Assert.True(Utility.GetPrivateProfileString("A", "k", "default", sb, (uint)sb.Capacity, missing));
            Assert.Equal("default", sb.ToString());
            Assert.True(Utility.WritePrivateProfileString("A", "k", "v", missing));
            Assert.Equal("v", Read("A", "k", missing));

            // A file the reader may not write (root's, read by an ordinary account) is still read.
            AsUser(() => Assert.Equal("h", Read("Net", "Host", ini)));
        }

        [Fact]
        public void RemoveReadonlyAttribute_ClearsBelowFolder()
        {
            var root = MakeDir("ro");
            var file = MakeFile(Path.Combine(root, "sub", "f.txt"));
            // Both the file and the root folder are read-only. Only entries below the given folder
            // are cleared, so the root stays read-only.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            File.SetAttributes(root, FileAttributes.Directory | FileAttributes.ReadOnly);

            Assert.Equal(0, Utility.RemoveReadonlyAttribute(root + "\\"));
            Assert.Equal(0, (int)(File.GetAttributes(file) & FileAttributes.ReadOnly));
            Assert.NotEqual(0, (int)(File.GetAttributes(root) & FileAttributes.ReadOnly));
        }

        [Fact]
        public void DirectoryListing_ListsEveryFileWithTotals()
        {
            var root = MakeDir("tree");
            MakeFile(Path.Combine(root, "a.txt"), "12345");
            MakeFile(Path.Combine(root, "d", "b.txt"), "123");
            var list = Path.Combine(Dir, "list.txt");

            // Each file is listed as its attributes and full path, followed by totals: 1 sub
            // folder, 2 files and 5 + 3 = 8 bytes. A list path inside a missing folder gives 2.
            Assert.Equal(0, Utility.DirectoryListing(root, list));
            var text = File.ReadAllText(list);
            Assert.Contains("Archive," + root + "\\a.txt", text);
            Assert.Contains("Archive," + root + "\\d\\b.txt", text);
            Assert.Contains("Dirs = 1", text);
            Assert.Contains("Files = 2", text);
            Assert.Contains("Size = 8", text);
            Assert.Equal(2, Utility.DirectoryListing(root, Path.Combine(Dir, "missing", "list.txt")));
        }

        [Fact]
        public void SmallConversions()
        {
            // Drive letters map ignoring case.
            Assert.Equal(DriveBits.C, Utility.ConvertCharToDriveBits('c'));
            Assert.Equal(DriveBits.Z, Utility.ConvertCharToDriveBits('Z'));
            Assert.Equal("ab.txt", Utility.RemoveInvalidFileNameChars("a\0b.txt"));
            Assert.Null(Utility.RemoveInvalidFileNameChars(null));
            // Sizes are divided by 1024 and cut, not rounded, to two decimals. 500 / 1024 = 0.488
            // gives 0.48KB, 1000 stays in KB as 0.97KB, and 1536000 / 1024 / 1024 = 1.4648 gives
            // 1.46MB.
            Assert.Equal("0.48KB", Utility.FormatDataUnit(500));
            Assert.Equal("0.97KB", Utility.FormatDataUnit(1000));
            Assert.Equal("1.46MB", Utility.FormatDataUnit(1536000));

            var xml = Path.Combine(Dir, "w.xml");
            var ds = new System.Data.DataSet("X");
            ds.Tables.Add("T").Columns.Add("C");
            ds.WriteXml(xml, System.Data.XmlWriteMode.WriteSchema);
            // CheckReadXmlFile accepts a file that DataSet wrote with its schema and rejects
            // malformed XML.
            Assert.True(Utility.CheckReadXmlFile(xml));
            File.WriteAllText(xml, "<broken");
            Assert.False(Utility.CheckReadXmlFile(xml));

            // Both bounds are inclusive. A string that is not a version passes, and empty or null
            // bounds accept any version.
            var range = new VersionRange("1.0", "2.0");
            Assert.True(range.Compare("1.0"));
            Assert.True(range.Compare("2.0"));
            Assert.False(range.Compare("2.0.1"));
            Assert.False(range.Compare(new Version("0.9")));
            Assert.True(range.Compare("garbage"));
            Assert.True(new VersionRange("", null).Compare("99.0"));
        }

        [Fact]
        public void InitLooper_MasterForSystemAccountAndVolatileKeyForUser()
        {
            const string key = @"Software\Microsoft\Active Setup\Installed Components\{PassageDrive}";
            // InitLooperMaster writes the Active Setup entry under HKLM. Its StubPath quotes
            // psgdinit.exe inside InstallDir, and its default value is PassageDrive.
            SetConfig("InstallDir", @"C:\Program Files\PassageDrive");
            Utility.InitLooperMaster();
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.Equal("\"C:\\Program Files\\PassageDrive\\psgdinit.exe\"", k.GetValue("StubPath"));
                Assert.Equal("PassageDrive", k.GetValue(null));
            }
            // Run as root, InitLooper writes nothing under HKCU.
            Utility.InitLooper();
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));

            string lastDate = null, afterDelete = "x";
            // As nobody, InitLooper writes LastDate as yyyy/MM/dd HH:mm:ss under the account's own
            // key, and InitLooper(false) removes it. Both values are captured and checked after
            // impersonation ends.
            AsUser(() =>
            {
                Utility.InitLooperMaster();
                Utility.InitLooper();
                lastDate = (string)Registry.CurrentUser.OpenSubKey(key)?.GetValue("LastDate");
                Utility.InitLooper(false);
                afterDelete = (string)Registry.CurrentUser.OpenSubKey(key)?.GetValue("LastDate");
            });
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d$", lastDate);
            Assert.Null(afterDelete);
        }

        [Fact]
        public void XReg_KeysAndValues()
        {
            // On a missing key, GetDWord returns -1 and GetString returns the given default.
            // CreateKey makes the key exist.
            var reg = new XReg(Registry.CurrentUser, @"Software\Test\XReg");
            Assert.False(reg.IsExists);
            Assert.Equal(-1, reg.GetDWord("n"));
            Assert.Equal("d", reg.GetString("s", "d"));
            Assert.Equal(0, reg.CreateKey());
            Assert.True(reg.IsExists);
            Assert.Equal(0, reg.SetDWord("n", 5));
            // Strings are stored and returned unexpanded, so %TEMP% comes back as written. Reading
            // a string value as a DWORD yields the given default 7.
            Assert.Equal(0, reg.SetString("s", "%TEMP%"));
            Assert.Equal(5, reg.GetDWord("n"));
            Assert.Equal("%TEMP%", reg.GetString("s"));
            Assert.Equal(7, reg.GetDWord("s", 7));
            Assert.Equal(0, reg.DeleteValue("n"));
            Assert.Equal(-1, reg.GetDWord("n"));
            // Deleting a key that is already gone still returns 0.
            Assert.Equal(0, reg.DeleteKey());
            Assert.False(reg.IsExists);
            Assert.Equal(0, reg.DeleteKey());
        }

        [Fact]
        public void XDirAndXFile_ExpandAndCreate()
        {
            // Path keeps the raw text with its trailing backslash. ExpandPath replaces
            // %LOCALAPPDATA% with the fake folder, the string cast gives the expanded form, and
            // ToString gives the raw one.
            var dir = new XDir(@"%LOCALAPPDATA%\New\");
            var expanded = Path.Combine(Dir, "LOCALAPPDATA") + @"\New";
            Assert.Equal(@"%LOCALAPPDATA%\New\", dir.Path);
            Assert.Equal(@"%LOCALAPPDATA%\New", dir.PathWithoutBackslash);
            Assert.Equal(expanded + @"\", dir.ExpandPath);
            Assert.Equal(expanded, dir.ExpandPathWithoutBackslash);
            Assert.Equal(expanded + @"\", (string)dir);
            Assert.Equal(@"%LOCALAPPDATA%\New\", dir.ToString());
            // A missing folder reports DateTime.MinValue as its creation time.
            Assert.False(dir.Exists);
            Assert.Equal(DateTime.MinValue, dir.CreationTime);
            Assert.Equal(0, dir.Create());
            Assert.True(dir.Exists);
            Assert.True((DateTime.Now - dir.CreationTime).TotalMinutes < 5);

            // Creating a folder beneath a regular file fails with 1 and fills reason. A null XDir
            // has a null Path, and its Create returns 0.
            var blocker = MakeFile(Path.Combine(Dir, "blocker"));
            string reason = null;
            Assert.Equal(1, new XDir(blocker + @"\sub").Create(ref reason));
            Assert.NotNull(reason);
            Assert.Null(new XDir(null).Path);
            Assert.Equal(0, new XDir(null).Create());

            // XFile expands its path the same way. DirPath is its folder, which exists because
            // dir.Create ran above.
            var file = new XFile(@"%LOCALAPPDATA%\New\f.txt");
            Assert.Equal(expanded + @"\f.txt", (string)file);
            Assert.True(file.DirPath.Exists);
            Assert.False(file.Exists);
            File.WriteAllText(file.ExpandPath, "x");
            Assert.True(file.Exists);
        }
    }
}
