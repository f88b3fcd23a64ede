/*
 * Holds the program-wide configuration as static properties. Defaults are assigned first, then a
 * settings.ini file under the data directory overrides them section by section, and finally a
 * DWORD in the machine registry can override the log level. The static constructor and Reload both
 * run the same SetDefault-then-Load sequence and record the outcome in InitStatus rather than
 * throwing. Load collects every section before applying any of them, so an error while reading
 * aborts before anything changes, while one bad value only keeps its own earlier value.
 * GetVersions reads the two [Version] strings from any ini file and reports numeric codes. The
 * nested WindowsFileServer class reads and writes its values straight through the registry and
 * derives UNC folders from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Apart from SystemLogLevel and the registry-backed OverwriteLogLevel, the top-level
    /// properties have private setters or none. Their values therefore change only through
    /// SetDefault, Load and Reload, and readers see whatever the last of those calls left behind.
    /// </summary>
    public static class Settings
    {
        // 静的コンストラクタ
        static Settings()
        {
            // InitStatus starts true and each failing step below clears it, so callers can read it
            // to learn whether both defaults and the file were applied.
            InitStatus = true;
            try
            {
                // Defaults must be in place before Load runs. Load only overwrites values the file
                // names, can only clear the protect flags, and appends to WritableDirList, so
                // without this step those would build on unset properties.
                if (SetDefault() != PsgdErr.Success)
                {
                    // デフォルト値のセットに失敗
                    InitStatus = false;
                }
                else
                {
                    // InitStatus is still true at this point, because only the failing SetDefault
                    // branch clears it, so Load runs whenever the defaults succeeded.
                    if( InitStatus)
                    {
                        // A missing settings file also counts as a failure here, because Load then
                        // returns SettingFilePathNotFound. InitStatus becomes false even though
                        // the defaults and the registry log-level override are in effect.
                        if( Load() != PsgdErr.Success)
                        {
                            // 設定ファイルから値を取得するのに失敗
                            InitStatus = false;
                        }
                    }
                }
            }
            catch( Exception e)
            {
                // Catching here keeps an exception out of the static constructor, where it would
                // surface as a TypeInitializationException on every later access to Settings; the
                // failure is recorded in InitStatus instead.
                Log.WriteException( e.HResult, e);
                InitStatus = false;
            }
            return;
        }
        /// <summary>
        /// True only when both SetDefault and Load returned Success on the most recent run of the
        /// static constructor or Reload.
        /// </summary>
        public static bool InitStatus
        {
            get; private set;
        }

        // システムレジストリからの一時的な上書き
        // (無い時 or 空白の時は null を返す。未設定の時に値を指定すると何もしない)
        public static LogLevels? OverwriteLogLevel
        {
            // Each read goes to the registry through GetterOverwriteLogLevel and nothing is
            // cached, so a value changed in the registry is seen by the very next read.
            get { return GetterOverwriteLogLevel();}
            // The setter writes only when the process runs as the system user and the level
            // differs from SystemLogLevel. Assigning null deletes the registry value.
            set { SetterOverwriteLogLevel( value);}
        }

        // ※ [Version]
        //--------------------------------------------------
        public static System.Version VersionModules
        {
            get; private set;
        }
        public static System.Version VersionSettings
        {
            get; private set;
        }
        
        // [Condition]
        //--------------------------------------------------
        public static VersionRange ConditionWindowsVersion
        {
            // Set from WindowsVersion, written as two versions joined by '-'. The value is split
            // on the first '-' only and each half is trimmed before VersionRange receives it.
            get; private set;
        }
        public static double ConditionWindowsRelease
        {
            get; private set;
        }
        public static VersionRange ConditionOneDriveVersion
        {
            // Same 'low - high' format and first-'-' split as ConditionWindowsVersion, taken from
            // the OneDriveVersion key.
            get; private set;
        }
        public static VersionRange ConditionBoxDriveVersion
        {
            // Taken from BoxDriveVersion. Its default uses three-part versions, unlike the
            // four-part defaults of the other ranges; file values are passed through unchanged.
            get; private set;
        }
        
        // [OneDrivePolicy]
        //--------------------------------------------------
        public static bool? OneDrivePolicyFilesOnDemandEnabled
        {
            // The four OneDrivePolicy flags stay null unless the file gives 0/False or 1/True, so
            // null means the file did not configure them.
            get; private set;
        }
        public static bool? OneDrivePolicyDisablePersonalSync
        {
            get; private set;
        }
        public static bool? OneDrivePolicyAllowTenantListEnabled
        {
            get; private set;
        }
        /// <summary>
        /// Stays null unless AllowTenantListEnabled is true and the [OneDriveAllowTenantList]
        /// section has at least one line.
        /// </summary>
        public static List<string> OneDriveAllowTenantList
        {
            get; private set;
        }
        public static bool? OneDrivePolicyBlockTenantListEnabled
        {
            get; private set;
        }
        /// <summary>
        /// Stays null unless BlockTenantListEnabled is true, AllowTenantListEnabled is not true,
        /// and the [OneDriveBlockTenantList] section has lines. With both flags true, only the
        /// allow list is set.
        /// </summary>
        public static List<string> OneDriveBlockTenantList
        {
            get; private set;
        }

        // [System]
        //--------------------------------------------------
        public static LogLevels SystemLogLevel
        {
            // Publicly settable. Load sets it from LogLevel and then replaces it with
            // OverwriteLogLevel whenever the registry holds one, so the registry always has the
            // last word after a load.
            get; set;
        }

        // 解除可能
        public static int SystemOneDriveCacheAutoRemoveTimespan
        {
            // Load accepts any non-negative integer from OneDriveCacheAutoRemoveTimespan. Negative
            // or unparsable text keeps the 14400 default.
            get; private set;
        }
        public static int SystemInitOneDriveCacheLogFlushCount
        {
            get; private set;
        }
        public static bool SystemInitOneDriveCacheLogOnlyCached
        {
            get; private set;
        }
        public static int SystemPlateOneDriveCacheLogFlushCount
        {
            get; private set;
        }
        public static bool SystemProtectPolicy
        {
            // The four SystemProtect flags default to true. Load can only clear them through the
            // ProtectDisabled list and never sets them back to true.
            get; private set;
        }
        public static bool SystemProtectDriver
        {
            get; private set;
        }
        public static bool SystemProtectWatch
        {
            get; private set;
        }
        public static bool SystemProtectAutoRemove
        {
            get; private set;
        }
        public static bool System3DObjectsShellFolderEnabled
        {
            get; private set;
        }
        public static int SystemUpdateCheckInterval
        {
            get; private set;
        }
        public static int SystemUpdateCheckStartInterval
        {
            get; private set;
        }
        public static int SystemLogUpInterval
        {
            get; private set;
        }
        public static int SystemCacheLogUpInterval
        {
            get; private set;
        }
        public static int SystemCacheLogFlushTiming
        {
            get; private set;
        }

        // システム用（解除不可能）
        public static int SystemOneDriveWatcherBufferSize
        {
            // Defaults to 0; Load accepts only non-negative integers for it.
            get; private set;
        }
        public static long SystemRAMDiskSize
        {
            // An unparsable RAMDiskSize becomes 0 rather than keeping 256, and no range check is
            // applied to the parsed value.
            get; private set;
        }

        // [Init]
        //--------------------------------------------------
        public static int InitWorkspaceMaxDisplay
        {
            // Both Init workspace counts require a value above 0 in the file; 0 or a negative
            // number keeps the default of 50.
            get; private set;
        }
        public static int InitWorkspaceMaxCreate
        {
            get; private set;
        }
        public static string InitFont
        {
            // Null means no font was configured. A Font key with empty text also resets it to
            // null.
            get; private set;
        }
        public static int InitUserdataNotMigrated
        {
            get; private set;
        }
        /// <summary>
        /// Holds the file value. The public property below hides it behind
        /// Env.IsUsingEphemeralDrive.
        /// </summary>
        static int _initExplorerAccessRestriction = 0;
        public static int InitExplorerAccessRestriction
        {
            // Returns 0 whenever Env.IsUsingEphemeralDrive is false, whatever the file says. For
            // example, a file value of 2 reads as 2 only while that flag is true.
            get { return ( (!Env.IsUsingEphemeralDrive) ? 0 : _initExplorerAccessRestriction);}
        }
        public static int InitOnetimeWorkspaceNotAvailable
        {
            get; private set;
        }

        // [Plate]
        //--------------------------------------------------
        public static bool PlateShow
        {
            // Parsed as 0/False or 1/True; any other text leaves the previous value.
            get; private set;
        }
        public static int PlateItemMaxDisplay
        {
            get; private set;
        }
        public static int PlateViewInterval
        {
            get; private set;
        }
        public static int PlateWorkspaceInterval
        {
            get; private set;
        }
        public static int PlateLicenseAuthInterval
        {
            get; private set;
        }
        public static int PlateWorkspaceMaxDisplay
        {
            get; private set;
        }
        public static string PlateFont
        {
            get; private set;
        }
        public static int PlateFileExistsCheckInterval
        {
            get; private set;
        }
        public static int PlateUpdateMessageInterval
        {
            get; private set;
        }

        // [AdminUserList]
        //--------------------------------------------------
        public static List<string> AdminUserList
        {
            get; private set;
        }

        // [WritableDirList]
        //--------------------------------------------------
        public static List<XDir> WritableDirList
        {
            // Starts with three system folders from Env.SystemDirectory. The file can only append
            // drive-letter paths to it.
            get; private set;
        }

        // デフォルト値
        public static PsgdErr SetDefault()
        {
            // Success is returned unless an assignment throws. Because all assignments share one
            // try, any that follow the failing one keep their previous values, and
            // Exception_SetDefault is returned.
            var result = PsgdErr.Success;
            try
            {
                // ※ [Version]
                VersionModules = new System.Version( "1.0.0.0");
                VersionSettings = new System.Version( "1.0.0.0");
                
                // [Condition]
                ConditionWindowsVersion = new VersionRange( "0.0.0.0", "999.999.999.999");
                ConditionWindowsRelease = 0;
                ConditionOneDriveVersion = new VersionRange( "0.0.0.0", "999.999.999.999");
                ConditionBoxDriveVersion = new VersionRange( "0.0.0", "999.999.999");
                
                // [OneDrivePolicy]
                OneDrivePolicyFilesOnDemandEnabled = (bool?)null;
                OneDrivePolicyDisablePersonalSync = (bool?)null;
                OneDrivePolicyAllowTenantListEnabled = (bool?)null;
                OneDrivePolicyBlockTenantListEnabled = (bool?)null;

                // [System]
                SystemLogLevel = LogLevels.Normal;
                SystemOneDriveCacheAutoRemoveTimespan = 14400;
                SystemInitOneDriveCacheLogFlushCount = 10000;
                SystemInitOneDriveCacheLogOnlyCached = true;
                SystemPlateOneDriveCacheLogFlushCount = 50;
                // Resetting these to true is what lets a Reload re-enable protections that were
                // removed from ProtectDisabled, since Load can only clear them.
                SystemProtectPolicy = true;
                SystemProtectDriver = true;
                SystemProtectWatch = true;
                SystemProtectAutoRemove = true;
                System3DObjectsShellFolderEnabled = true;
                SystemUpdateCheckInterval = 3600;
                SystemUpdateCheckStartInterval = 300;
                SystemLogUpInterval = 3600;
                SystemCacheLogUpInterval = 3600;
                SystemOneDriveWatcherBufferSize = 0;
                SystemCacheLogFlushTiming = 0;

                // システム用（解除不可能）
	            SystemRAMDiskSize = 256;

                // [Init]
                InitWorkspaceMaxDisplay = 50;
                InitWorkspaceMaxCreate = 50;
                // Null here matches the file's empty-Font case, so 'not configured' has one
                // representation.
                InitFont = null;
                InitUserdataNotMigrated = 2;
                _initExplorerAccessRestriction = 0;
                InitOnetimeWorkspaceNotAvailable = 0;

                // [Plate]
                PlateShow = true;
                PlateItemMaxDisplay = 50;
                PlateViewInterval = 3;
                PlateLicenseAuthInterval = 300;                
                PlateWorkspaceInterval = 30;
                PlateWorkspaceMaxDisplay = 50;
                PlateFont = null;
                PlateFileExistsCheckInterval = 10;
                PlateUpdateMessageInterval = 600;

                // [AdminUserList]
                AdminUserList = new List<string>() { (Env.InstallUserDomainName + @"\" + Env.InstallUserName)};

                // [OneDriveAllowTenantList]
                OneDriveAllowTenantList = null;
                
                // [OneDriveBlockTenantList]
                OneDriveBlockTenantList = null;

                // [WritableDirList]
                WritableDirList = new List<XDir>();
                WritableDirList.Add( Env.SystemDirectory.SystemRoot);
                WritableDirList.Add( Env.SystemDirectory.ProgramData);
                WritableDirList.Add( Env.SystemDirectory.ProfilesRoot);
            }
            catch( Exception e)
            {
                Log.WriteException( e.HResult, e);
                result = PsgdErr.Exception_SetDefault;
            }
            return result;
        }
        // 設定値の上書き
        public static PsgdErr Load()
        {
            // trimの拡張
            //----------------------------------------------
            string trim( string value)
            {
                // Trims whitespace, then strips one pair of enclosing double quotes. For example,
                // '  "C:\Data"  ' becomes C:\Data, '""' and a lone '"' both become empty, and
                // 'a"b"' is left as it is because it does not start with a quote.
                string trimed = value.Trim();
                if( trimed.StartsWith( "\"") && trimed.EndsWith("\""))
                {
                    if( trimed.Length >= 3)
                    {
                        trimed = trimed.Substring( 1, trimed.Length - 2);
                    }
                    else
                    {
                        trimed = "";
                    }
                }
                return trimed;
            }

            var result = PsgdErr.Success;

            // 設定ファイルの存在チェック
            //----------------------------------------------
            string setting_file_path = null;
            try
            {
                // The file is expected to be named settings.ini directly under Env.DataDir.
                setting_file_path = ( Env.DataDir?.ExpandPathWithoutBackslash + @"\settings.ini");
                if( File.Exists( setting_file_path) == false)
                {
                    // A missing file is not an exception. Load skips reading but still applies the
                    // registry log-level override at the end, and the caller sees
                    // SettingFilePathNotFound.
                    result = PsgdErr.SettingFilePathNotFound;
                }
            }
            catch ( Exception e)
            {
                Log.WriteException( e.HResult, e);
                // An exception while checking for the file gives a distinct code,
                // SettingFileNotFound, so callers can tell it apart from a plain absence.
                result = PsgdErr.SettingFileNotFound;
            }

            // 設定ファイルの読み込み
            if ( result == PsgdErr.Success)
            {
                try
                {
                    // 取得結果
                    var Version = new Dictionary<string, string>();
                    var Condition = new Dictionary<string, string>();
                    var OneDrivePolicy = new Dictionary<string, string>();
                    var System = new Dictionary<string, string>();
                    var Init = new Dictionary<string, string>();
                    var Plate = new Dictionary<string, string>();
                    // These local lists shadow the properties of the same names, so the apply
                    // steps below must use the Settings. prefix to reach the properties.
                    var AdminUserList = new List<string>();
                    var OneDriveAllowTenantList = new List<string>();
                    var OneDriveBlockTenantList = new List<string>();
                    var WritableDirList = new List<string>();

                    // 再チェック
                    // [Version] …*
                    // [Condition]
                    // [OneDrivePolicy]
                    // [System]
                    // [Init] …*
                    // [Plate] …*

                    // 読み込み開始
                    using ( var sr = new StreamReader( setting_file_path))
                    {
                        // section_id tracks the last recognised header. A value of 0 means lines
                        // are dropped; this covers lines before any header and lines under an
                        // unknown header.
                        var section_id = 0;
                        while( sr.EndOfStream == false)
                        {
                            // 1行読み込み
                            var data = sr.ReadLine();
                            if( data == null)
                            {
                                break;
                            }
                            // Trim は無制限
                            data = data.Trim();
                            // Blank lines are skipped in every section. So are lines whose trimmed
                            // text starts with #, // or ', including lines in the list sections,
                            // which means a list entry cannot begin with those characters.
                            if( data.Length > 0)
                            {
                                // Comment checks come before the header check. A header is any
                                // line wrapped in [ ], even inside a list section, and header
                                // names are compared case-insensitively against the whole trimmed
                                // line.
                                if( data.StartsWith( "#"))
                                {
                                    // コメントはスキップ
                                }
                                else if( data.StartsWith( "//"))
                                {
                                    // コメントはスキップ
                                }
                                else if( data.StartsWith( "'"))
                                {
                                    // コメントはスキップ
                                }
                                else if( data.StartsWith( "[") && data.EndsWith( "]"))
                                {
                                    // セクション
                                    // 1=Version,2=Condition,3=OneDrivePolicy,4=System,5=Init,6=Plate,7..10=List(AdminUserList,OneDriveAllowTenantList,OneDriveBlockTenantList,WritableDirList)
                                    if( string.Compare( "[Version]", data, true) == 0)
                                    {
                                        section_id = 1;
                                    }
                                    else if( string.Compare( "[Condition]", data, true) == 0)
                                    {
                                        section_id = 2;
                                    }
                                    else if( string.Compare( "[OneDrivePolicy]", data, true) == 0)
                                    {
                                        section_id = 3;
                                    }
                                    else if( string.Compare( "[System]", data, true) == 0)
                                    {
                                        section_id = 4;
                                    }
                                    else if( string.Compare( "[Init]", data, true) == 0)
                                    {
                                        section_id = 5;
                                    }
                                    else if( string.Compare( "[Plate]", data, true) == 0)
                                    {
                                        section_id = 6;
                                    }
                                    else if( string.Compare( "[AdminUserList]", data, true) == 0)
                                    {
                                        section_id = 7;
                                    }
                                    else if( string.Compare( "[OneDriveAllowTenantList]", data, true) == 0)
                                    {
                                        section_id = 8;
                                    }
                                    else if( string.Compare( "[OneDriveBlockTenantList]", data, true) == 0)
                                    {
                                        section_id = 9;
                                    }
                                    else if( string.Compare( "[WritableDirList]", data, true) == 0)
                                    {
                                        section_id = 10;
                                    }
                                    else
                                    {
                                        // Setting 0 instead of keeping the previous section stops
                                        // lines under an unknown header, such as [Misc], from
                                        // being stored in the section above it.
                                        section_id = 0;
                                    }
                                }
                                else
                                {
                                    if( 1 <= section_id)
                                    {
                                        if( section_id <= 10)
                                        {
                                            // Section ids 1 to 6 hold key = value pairs; ids 7 to
                                            // 10 hold bare list entries.
                                            if(( 1 <= section_id) && ( section_id <= 6))
                                            {
                                                string key = null;
                                                string value = null;
                                                
                                                // key = value
                                                string[] items = data.Split( new char[] { '='}, 2);
                                                if( items.Length == 2)
                                                {
                                                    key = trim( items[ 0]);
                                                    value = trim( items[ 1]);
                                                }
                                                if( key != null)
                                                {
                                                    if( value != null)
                                                    {
                                                        // Dictionary.Add throws if the same key appears
                                                        // twice in one section, compared with exact case.
                                                        // That exception reaches the outer catch, ends the
                                                        // load with Exception_SettingFileLoad and skips
                                                        // every apply step. Keys differing only in case are
                                                        // both stored.
                                                        if( section_id == 1) Version.Add( key, value);
                                                        if( section_id == 2) Condition.Add( key, value);
                                                        if( section_id == 3) OneDrivePolicy.Add( key, value);
                                                        if( section_id == 4) System.Add( key, value);
                                                        if( section_id == 5) Init.Add( key, value);
                                                        if( section_id == 6) Plate.Add( key, value);
                                                    }
                                                }
                                            }
                                            else if( section_id == 7)
                                            {
                                                var value = trim( data);
                                                AdminUserList.Add( value);
                                            }
                                            else if( section_id == 8)
                                            {
                                                var value = trim( data);
                                                OneDriveAllowTenantList.Add( value);
                                            }
                                            else if( section_id == 9)
                                            {
                                                var value = trim( data);
                                                OneDriveBlockTenantList.Add( value);
                                            }
                                            else if( section_id == 10)
                                            {
                                                var value = trim( data);
                                                WritableDirList.Add( value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // 取得件数ありの時上書き（[Version]）
                    if( Version.Count > 0)
                    {
                        // Keys are matched case-insensitively here and in every section below;
                        // unknown keys are silently ignored.
                        foreach( var item in Version)
                        {
                            // ※ [Version]
                            if( string.Compare( item.Key, "Modules", true) == 0)
                            {
                                try
                                {
                                    // System.Version needs two to four numeric parts, so a value
                                    // such as '1' or 'abc' throws. The catch logs it and keeps the
                                    // previous VersionModules.
                                    VersionModules = new System.Version( item.Value);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "Settings", true) == 0)
                            {
                                try
                                {
                                    VersionSettings = new System.Version( item.Value);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }
                    
                    // 取得件数ありの時上書き（[Condition])
                    if( Condition.Count > 0)
                    {
                        foreach( var item in Condition)
                        {
                            // [Condition]
                            if( string.Compare( item.Key, "WindowsVersion", true) == 0)
                            {
                                try
                                {
                                    // Splits at the first '-' only: '10.0.17763.0 - 10.0.99999.0'
                                    // gives two parts, each trimmed before VersionRange gets them.
                                    // A value without '-' gives one part and is ignored.
                                    var element = item.Value.Split( new char[] { '-'}, 2);
                                    if( element != null)
                                    {
                                        if( element.Length == 2)
                                        {
                                            ConditionWindowsVersion = new VersionRange( element[ 0].Trim(), element[ 1].Trim());
                                        }
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "WindowsRelease", true) == 0)
                            {
                                try
                                {
                                    ConditionWindowsRelease = Convert.ToDouble( item.Value.Trim());
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "OneDriveVersion", true) == 0)
                            {
                                try
                                {
                                    var element = item.Value.Split( new char[] { '-'}, 2);
                                    if( element != null)
                                    {
                                        if( element.Length == 2)
                                        {
                                            ConditionOneDriveVersion = new VersionRange( element[ 0].Trim(), element[ 1].Trim());
                                        }
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "BoxDriveVersion", true) == 0)
                            {
                                try
                                {
                                    var element = item.Value.Split( new char[] { '-'}, 2);
                                    if( element != null)
                                    {
                                        if( element.Length == 2)
                                        {
                                            ConditionBoxDriveVersion = new VersionRange( element[ 0].Trim(), element[ 1].Trim());
                                        }
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }
                    
                    // 取得件数ありの時上書き（[OneDrivePolicy])
                    if( OneDrivePolicy.Count > 0)
                    {
                        foreach( var item in OneDrivePolicy)
                        {
                            // [OneDrivePolicy]
                            if( string.Compare( item.Key, "FilesOnDemandEnabled", true) == 0)
                            {
                                try
                                {
                                    // Values are compared case-insensitively against 0/False and
                                    // 1/True. Anything else, such as 'yes', leaves the property
                                    // null or as it was.
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyFilesOnDemandEnabled = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyFilesOnDemandEnabled = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "DisablePersonalSync", true) == 0)
                            {
                                try
                                {
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyDisablePersonalSync = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyDisablePersonalSync = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "AllowTenantListEnabled", true) == 0)
                            {
                                try
                                {
                                    // This flag must be parsed before the tenant lists are applied
                                    // further down, because those steps test it.
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyAllowTenantListEnabled = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyAllowTenantListEnabled = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "BlockTenantListEnabled", true) == 0)
                            {
                                try
                                {
                                    // This flag gates the block list, which is additionally held
                                    // back whenever the allow list is enabled.
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        OneDrivePolicyBlockTenantListEnabled = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        OneDrivePolicyBlockTenantListEnabled = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }
                    
                    // 取得件数ありの時上書き（[System]）
                    if( System.Count > 0)
                    {
                        foreach( var item in System)
                        {
                            // [System]
                            if( string.Compare( item.Key, "LogLevel", true) == 0)
                            {
                                try
                                {
                                    // Empty text or None gives None. Normal, Debug and DeepDebug
                                    // map by name, case-insensitively, and any other text, for
                                    // example 'Verbose', ends at Normal.
                                    SystemLogLevel = LogLevels.Normal;
                                    var value = item.Value.Trim();
                                    if( value.Length == 0 || string.Compare( value, "None", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.None;
                                    }
                                    else if( string.Compare( value, "Normal", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                    else if( string.Compare( value, "Debug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.Debug;
                                    }
                                    else if( string.Compare( value, "DeepDebug", true) == 0)
                                    {
                                        SystemLogLevel = LogLevels.DeepDebug;
                                    }
                                    else
                                    {
                                        SystemLogLevel = LogLevels.Normal;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "ProtectDisabled", true) == 0)
                            {
                                try
                                {
                                    // ProtectDisabled is a comma list. 'Policy, Watch' clears
                                    // SystemProtectPolicy, SystemProtectWatch and
                                    // SystemProtectAutoRemove, because Watch also clears
                                    // AutoRemove. Unknown tokens are ignored.
                                    var element = item.Value.Trim().Split(new char[] { ',' });
                                    if( element != null)
                                    {
                                        if( element.Length > 0)
                                        {
                                            foreach( var element_item in element)
                                            {
                                                var txt = element_item.Trim();
                                                if( string.Compare( txt, "Policy", true) == 0)
                                                {
                                                    SystemProtectPolicy = false;
                                                }
                                                if( string.Compare( txt, "Driver", true) == 0)
                                                {
                                                    SystemProtectDriver = false;
                                                }
                                                if( string.Compare( txt, "Watch", true) == 0)
                                                {
                                                    SystemProtectWatch = false;
                                                    SystemProtectAutoRemove = false;
                                                }
                                                if( string.Compare( txt, "AutoRemove", true) == 0)
                                                {
                                                    SystemProtectAutoRemove = false;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "OneDriveCacheAutoRemoveTimespan", true) == 0)
                            {
                                try
                                {
                                    // Convert.ToInt32 throws on non-numeric or out-of-range text,
                                    // which is logged and keeps the previous value. Negative
                                    // numbers are ignored, while 0 is accepted; the same rule
                                    // holds for every [System] integer read with this pattern.
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemOneDriveCacheAutoRemoveTimespan = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "InitOneDriveCacheLogFlushCount", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemInitOneDriveCacheLogFlushCount = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "InitOneDriveCacheLogOnlyCached", true) == 0)
                            {
                                try
                                {
                                    // Same 0/False and 1/True matching as the policy flags; other
                                    // text keeps the default true.
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        SystemInitOneDriveCacheLogOnlyCached = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        SystemInitOneDriveCacheLogOnlyCached = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "PlateOneDriveCacheLogFlushCount", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemPlateOneDriveCacheLogFlushCount = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "3DObjectsShellFolderEnabled", true) == 0)
                            {
                                try
                                {
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        System3DObjectsShellFolderEnabled = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        System3DObjectsShellFolderEnabled = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "UpdateCheckInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemUpdateCheckInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "UpdateCheckStartInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemUpdateCheckStartInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "LogUpInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemLogUpInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "CacheLogUpInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemCacheLogUpInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "OneDriveWatcherBufferSize", true) == 0)
                            {
                                try
                                {
                                    // 0, the default, is accepted along with any positive size.
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemOneDriveWatcherBufferSize = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "RAMDiskSize", true) == 0)
                            {
                                try
                                {
                                    long size;
                                    // TryParse is used instead of Convert here, so text that is
                                    // not a 64-bit integer sets the size to 0 instead of keeping
                                    // 256, and negative values are stored as given.
                                    SystemRAMDiskSize = (long.TryParse( item.Value.Trim(), out size) ? size : 0);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "CacheLogFlushTiming", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        SystemCacheLogFlushTiming = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }

                    // 取得件数ありの時上書き（[Init])
                    if( Init.Count > 0)
                    {
                        foreach( var item in Init)
                        {
                            // [Init]
                            if( string.Compare( item.Key, "WorkspaceMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    // In [Init], counts must be greater than 0; 0 or a negative
                                    // number keeps the current value.
                                    int count = Convert.ToInt32( item.Value.Trim());
                                    if( count > 0)
                                    {
                                        InitWorkspaceMaxDisplay = count;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "WorkspaceMaxCreate", true) == 0)
                            {
                                try
                                {
                                    int count = Convert.ToInt32( item.Value.Trim());
                                    if( count > 0)
                                    {
                                        InitWorkspaceMaxCreate = count;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "Font", true) == 0)
                            {
                                try
                                {
                                    // An empty Font value resets InitFont to null, the same result
                                    // as having no Font key.
                                    var font = item.Value.Trim();
                                    if( font.Length > 0)
                                    {
                                        InitFont = font;
                                    }
                                    else
                                    {
                                        InitFont = null;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "UserdataNotMigrated", true) == 0)
                            {
                                try
                                {
                                    // These three Init integers take any value Convert.ToInt32
                                    // accepts, negatives included, with no range check. A
                                    // conversion failure keeps the default.
                                    InitUserdataNotMigrated = Convert.ToInt32( item.Value);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "ExplorerAccessRestriction", true) == 0)
                            {
                                try
                                {
                                    // Stored in the backing field; readers see it only while
                                    // Env.IsUsingEphemeralDrive is true.
                                    _initExplorerAccessRestriction = Convert.ToInt32( item.Value);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "OnetimeWorkspaceNotAvailable", true) == 0)
                            {
                                try
                                {
                                    InitOnetimeWorkspaceNotAvailable = Convert.ToInt32( item.Value);
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }
                    
                    // 取得件数ありの時上書き（[Plate])
                    if( Plate.Count > 0)
                    {
                        foreach( var item in Plate)
                        {
                            // [Plate]
                            if( string.Compare( item.Key, "Show", true) == 0)
                            {
                                try
                                {
                                    if( string.Compare( item.Value, "0", true) == 0 || string.Compare( item.Value, "False", true) == 0)
                                    {
                                        PlateShow = false;
                                    }
                                    else if( string.Compare( item.Value, "1", true) == 0 || string.Compare( item.Value, "True", true) == 0)
                                    {
                                        PlateShow = true;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "ItemMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    // In [Plate], ItemMaxDisplay, ViewInterval,
                                    // LicenseAuthInterval, WorkspaceMaxDisplay and
                                    // FileExistsCheckInterval require a value above 0, while
                                    // WorkspaceInterval and UpdateMessageInterval also accept 0.
                                    int count = Convert.ToInt32( item.Value.Trim());
                                    if( count > 0)
                                    {
                                        PlateItemMaxDisplay = count;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "ViewInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval > 0)
                                    {
                                        PlateViewInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "WorkspaceInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        PlateWorkspaceInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "LicenseAuthInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval > 0)
                                    {
                                        PlateLicenseAuthInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "WorkspaceMaxDisplay", true) == 0)
                            {
                                try
                                {
                                    int count = Convert.ToInt32( item.Value.Trim());
                                    if( count > 0)
                                    {
                                        PlateWorkspaceMaxDisplay = count;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "Font", true) == 0)
                            {
                                try
                                {
                                    // Same rule as InitFont: text after trimming becomes the font,
                                    // and empty text becomes null.
                                    var font = item.Value.Trim();
                                    if( font.Length > 0)
                                    {
                                        PlateFont = font;
                                    }
                                    else
                                    {
                                        PlateFont = null;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "FileExistsCheckInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval > 0)
                                    {
                                        PlateFileExistsCheckInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                            else if( string.Compare( item.Key, "UpdateMessageInterval", true) == 0)
                            {
                                try
                                {
                                    int interval = Convert.ToInt32( item.Value.Trim());
                                    if( interval >= 0)
                                    {
                                        PlateUpdateMessageInterval = interval;
                                    }
                                }
                                catch( Exception e)
                                {
                                    Log.WriteException( e.HResult, e);
                                }
                            }
                        }
                    }

                    // 取得した時は上書き（[AdminUserList]、重複の削除・空白の削除はしない）
                    if( AdminUserList != null)
                    {
                        // The count check means an empty or absent section keeps the default
                        // installer entry instead of leaving the list empty.
                        if( AdminUserList.Count > 0)
                        {
                            // A new list is built, so the property is replaced rather than the
                            // default list being changed in place.
                            Settings.AdminUserList = new List<string>();
                            foreach( var item in AdminUserList)
                            {
                                Settings.AdminUserList.Add( item);
                            }
                        }
                    }

                    // 取得した時は上書き（[OneDriveAllowTenantList]）
                    if( Settings.OneDrivePolicyAllowTenantListEnabled.HasValue && 
                        Settings.OneDrivePolicyAllowTenantListEnabled == true)
                    {
                        // Entries in [OneDriveAllowTenantList] are used only when
                        // AllowTenantListEnabled parsed to true above. Otherwise the property
                        // stays null even if the section has lines.
                        if( OneDriveAllowTenantList != null)
                        {
                            if( OneDriveAllowTenantList.Count > 0)
                            {
                                Settings.OneDriveAllowTenantList = new List<string>();
                                foreach( var item in OneDriveAllowTenantList)
                                {
                                    Settings.OneDriveAllowTenantList.Add( item);
                                }
                            }
                        }
                    }

                    // 取得した時は上書き（[OneDriveBlockTenantList]）
                    if( Settings.OneDrivePolicyBlockTenantListEnabled.HasValue && 
                        Settings.OneDrivePolicyBlockTenantListEnabled == true &&
                        (( Settings.OneDrivePolicyAllowTenantListEnabled.HasValue == false) ||
                         ( Settings.OneDrivePolicyAllowTenantListEnabled == false)))
                    {
                        // The block list applies when BlockTenantListEnabled is true and
                        // AllowTenantListEnabled is null or false. A file that enables both
                        // therefore gets only the allow list.
                        if( OneDriveBlockTenantList != null)
                        {
                            if( OneDriveBlockTenantList.Count > 0)
                            {
                                Settings.OneDriveBlockTenantList = new List<string>();
                                foreach( var item in OneDriveBlockTenantList)
                                {
                                    Settings.OneDriveBlockTenantList.Add( item);
                                }
                            }
                        }
                    }
                    
                    // 取得した時は追記（[WritableDirList]、重複の削除・空白の削除はしない）
                    if( WritableDirList != null)
                    {
                        if( WritableDirList.Count > 0)
                        {
                            // The null guard covers a SetDefault that threw before it created the
                            // list.
                            if( Settings.WritableDirList == null)
                            {
                                Settings.WritableDirList = new List<XDir>();
                            }
                            foreach( var item in WritableDirList)
                            {
                                // Only drive-letter paths pass. 'D:\Shared' and 'd:\x' are added,
                                // while '\\server\share', 'C' and '1:\x' are dropped silently; the
                                // first character is upper-cased before the A to Z range check.
                                if( item.Length >= 2 && item[1] == ':')
                                {
                                    if( 'A' <= item.ToUpper()[0] && item.ToUpper()[0] <= 'Z')
                                    {
                                        // Entries are appended after the three defaults. An
                                        // exception from XDir here leaves the loop and ends the
                                        // load through the outer catch, so entries after it are
                                        // not added.
                                        Settings.WritableDirList.Add( new XDir( item));
                                    }
                                }
                            }
                        }
                    }
                }
                catch( Exception e)
                {
                    Log.WriteException( e.HResult, e);
                    // Properties already applied before the exception keep their new values; only
                    // the steps after the failure point are skipped.
                    result = PsgdErr.Exception_SettingFileLoad;
                }
            }
            
            // コードで設定している項目を上書き
            if( OverwriteLogLevel.HasValue)
            {
                // The registry override runs even when the file was missing or failed to load, and
                // it wins over the file's LogLevel. Each HasValue or Value access reads the
                // registry again.
                SystemLogLevel = OverwriteLogLevel.Value;
            }
            
            // Success only when the file existed and was read without an exception; individual bad
            // values do not change the code.
            return result;
        }
        // 設定を再読み込みさせる（UIスレッドから呼び出される）
        public static void Reload()
        {
            // Same sequence as the static constructor, repeated on demand. InitStatus is set back
            // to true first, so an earlier failure does not persist after a successful reload.
            InitStatus = true;
            Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
            try
            {
                // SetDefault replaces the lists and re-enables the protect flags, so values
                // removed from the file do not survive the reload.
                if (SetDefault() != PsgdErr.Success)
                {
                    // デフォルト値のセットに失敗
                    InitStatus = false;
                }
                else
                {
                    if (InitStatus)
                    {
                        if (Load() != PsgdErr.Success)
                        {
                            // 設定ファイルから値を取得するのに失敗
                            InitStatus = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException( e.HResult, e);
                InitStatus = false;
            }
            Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
        }

        // 設定値の取得（システムレジストリからの一時的な上書き）
        private static void SetterOverwriteLogLevel( LogLevels? level)
        {
            RegistryKey regkey = null;
            try
            {
                // Only a process whose Env.User.IsSystem is true may write. For any other process
                // the call returns without touching the registry, so the override silently stays
                // as it was.
                if( Env.User.IsSystem == false)
                {
                    return;
                }
                string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive";
                // CreateSubKey with writable true opens the key and creates it if it is absent, so
                // the first override does not need a prepared key.
                regkey = Registry.LocalMachine.CreateSubKey( keyString, true);
                if( regkey != null)
                {
                    if( level.HasValue == false)
                    {
                        // With throwOnMissingValue false, deleting an absent value does nothing
                        // instead of throwing.
                        regkey.DeleteValue( "LogLevel", false);
                    }
                    else
                    {
                        // A level equal to SystemLogLevel is not written. In that case any
                        // different value already stored is left unchanged.
                        if( level != SystemLogLevel)
                        {
                            // Stored as the enum's integer value in a DWORD, the form
                            // GetterOverwriteLogLevel reads back.
                            regkey.SetValue( "LogLevel", (int)level.Value, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch( Exception e)
            {
                Log.WriteException( e.HResult, e);
            }
            // Close runs after the catch, so the key is released on both the success and the
            // exception paths; the early return happens while regkey is still null.
            if(regkey != null)
            {
                regkey.Close();
            }
        }
        // 設定値の取得（システムレジストリからの一時的な上書き）
        private static LogLevels? GetterOverwriteLogLevel()
        {
            LogLevels? result = null;
            RegistryKey regkey = null;
            try
            {
                string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive";
                // The key is opened read-only, and a missing key leaves the result null.
                regkey = Registry.LocalMachine.OpenSubKey( keyString);
                if( regkey != null)
                {
                    // GetValue returns the -1 default when LogLevel is absent, and the boxed
                    // integer is unboxed into LogLevels. A stored value that is not an integer
                    // makes the cast throw, and result stays null through the catch.
                    result = (LogLevels)regkey.GetValue( "LogLevel", -1);
                    // Values below LogLevels.None are reported as null. The -1 default for an
                    // absent value is tested by this same comparison.
                    if( result < LogLevels.None)
                    {
                        result = null;
                    }
                }
            }
            catch( Exception e)
            {
                Log.WriteException( e.HResult, e);
            }
            if( regkey != null)
            {
                regkey.Close();
            }
            return result;
        }

        // modules.ini/settings.ini からバージョンを取得
        public static int GetVersions( string filePath, ref string modulesVersion, ref string settingsVersion)
        {
            // trimの拡張
            //----------------------------------------------
            string trim( string value)
            {
                // Same quote-stripping trim as in Load: outer whitespace goes, then one enclosing
                // pair of double quotes.
                string trimed = value.Trim();
                if( trimed.StartsWith( "\"") && trimed.EndsWith("\""))
                {
                    if( trimed.Length >= 3)
                    {
                        trimed = trimed.Substring( 1, trimed.Length - 2);
                    }
                    else
                    {
                        trimed = "";
                    }
                }
                return trimed;
            }

            // Result codes: 0 success, 1 file not found, 2 existence check threw, 3 reading threw,
            // 4 Modules missing or empty, 5 Settings missing or empty. Each later check runs only
            // while the code is still 0, so the first failure decides the result.
            var result = 0;
            Log.Write( LogLevels.DeepDebug, LogTypes.Enter, result, "", "GetVersions");

            // 取得結果
            string modules_version = null;
            string settings_version = null;
            
            // 設定ファイルの存在チェック
            try
            {
                if( File.Exists( filePath) == false)
                {
                    // ファイルが無い
                    result = 1;
                }
            }
            catch( Exception e)
            {
                Log.WriteException( e.HResult, e);
                // 設定ファイル取得に失敗
                result = 2;
            }
            
            // 設定ファイルの読み込み
            if( result == 0)
            try
            {
                // セクション
                // 1=Version
                int section = 0;
                
                // 読み込み開始
                using ( var sr = new StreamReader( filePath))
                {
                    while( sr.EndOfStream == false)
                    {
                        // 1行読み込み
                        var data = sr.ReadLine();
                        if( data == null)
                        {
                            break;
                        }
                        // Trim は無制限
                        data = data.Trim();
                        // Blank lines and the same three comment prefixes as in Load are skipped
                        // before any header or key handling.
                        if( data.Length > 0)
                        {
                            if( data.StartsWith( "#"))
                            {
                                // コメントはスキップ
                            }
                            else if( data.StartsWith( "//"))
                            {
                                // コメントはスキップ
                            }
                            else if( data.StartsWith( "'"))
                            {
                                // コメントはスキップ
                            }
                            else if( data.StartsWith( "[") && data.EndsWith( "]"))
                            {
                                // セクション
                                // 1=Version
                                if( string.Compare( "[Version]", data, true) == 0)
                                {
                                    section = 1;
                                }
                            }
                            else
                            {
                                if( 1 <= section)
                                {
                                    if( section <= 1)
                                    {
                                        string key = null;
                                        string value = null;
                                        
                                        // key = value
                                        if( section == 1)
                                        {
                                            // Uses the same first-'=' split as Load. Unlike Load,
                                            // a repeated key simply overwrites the earlier value
                                            // instead of throwing, so the last occurrence wins.
                                            string[] items = data.Split( new char[] { '='}, 2);
                                            if( items.Length == 2)
                                            {
                                                key = trim( items[ 0]);
                                                value = trim( items[ 1]);
                                            }
                                        }
                                        if(( key != null) && ( value != null))
                                        {
                                            // ※ [Version]
                                            if( string.Compare( key, "modules", true) == 0)
                                            {
                                                modules_version = value;
                                            }
                                            else if( string.Compare( key, "settings", true) == 0)
                                            {
                                                settings_version = value;
                                            }
                                        }
                                    }
                                }
                                // Reading stops as soon as both strings are non-empty, so the rest
                                // of the file is never read.
                                if( modules_version != null && modules_version.Length > 0 &&
                                    settings_version != null && settings_version.Length > 0)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch( Exception e)
            {
                Log.WriteException( e.HResult, e);
                // 設定ファイル取得に失敗
                result = 3;
            }
            // modules のチェック
            if( result == 0)
            {
                // A key present with an empty value counts as missing, because the quote-stripping
                // trim can turn '""' into empty text.
                if( modules_version == null || modules_version.Length <= 0)
                {
                    // modules 取得に失敗
                    result = 4;
                }
            }
            // settings のチェック
            if( result == 0)
            {
                if( settings_version == null || settings_version.Length <= 0)
                {
                    // settings 取得に失敗
                    result = 5;
                }
            }
            
            // 取得結果をセット
            modulesVersion = null;
            // Both ref arguments are cleared first, so on any failure the caller gets two nulls
            // even if one string was found.
            settingsVersion = null;
            if( result == 0)
            {
                modulesVersion = modules_version;
                // Versions are returned as raw strings; nothing here checks that they parse as
                // System.Version.
                settingsVersion = settings_version;
            }
            
            Log.Write( LogLevels.DeepDebug, LogTypes.Exit, result, "", "GetVersions");
            return result;
        }

        /// <summary>
        /// ServerName, ShareName, GroupName and IsUpdating are not cached: each get and set goes to
        /// the registry under the WindowsFileServer subkey. The four folder properties are derived
        /// from the first three by SetDirs.
        /// </summary>
        public static class WindowsFileServer
        {
            // 情報
            //--------------------------------------------------
            public static string ServerName
            {
                // Null when the registry value is missing or empty; assigning null deletes the
                // value.
                get{ return GetterString( "ServerName");}
                set{ SetterString( "ServerName", value);}
            }
            public static string ShareName
            {
                get{ return GetterString( "ShareName");}
                set{ SetterString( "ShareName", value);}
            }
            public static string GroupName
            {
                get{ return GetterString( "GroupName");}
                set{ SetterString( "GroupName", value);}
            }
            public static bool? IsUpdating
            {
                // GetterBool returns a plain bool, so this property never reads as null, even
                // though assigning null deletes the value.
                get{ return GetterBool( "IsUpdating");}
                set{ SetterBool( "IsUpdating", value);}
            }
            public static XDir ClientsDir
            {
                // ClientsDir has a public setter, but SetDirs overwrites it whenever the static
                // constructor or a string setter runs.
                get; set;
            }
            public static XDir GroupDir
            {
                get; private set;
            }
            public static XDir LogDir
            {
                get; private set;
            }
            public static XDir CacheLogDir
            {
                get; private set;
            }

            // static の処理（ファイルサーバー共通処理用フォルダを取得）
            static WindowsFileServer()
            {
                Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
                // The folders are computed once here from the registry. Registry changes made
                // elsewhere are not reflected until a string property of this class is set.
                SetDirs();
                Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
            }
            
            // レジストリの設定値から データ設置の場所を取得
            private static void SetDirs()
            {
                // Builds UNC paths from three registry reads. ServerName fs01, ShareName share and
                // GroupName grp give ClientsDir \\fs01\share\Clients and GroupDir
                // \\fs01\share\grp; a null name is concatenated as empty text.
                ClientsDir = new XDir( @"\\" + ServerName + @"\" + ShareName + @"\Clients");
                GroupDir = new XDir( @"\\" + ServerName + @"\" + ShareName + @"\" + GroupName);
                // LogDir and CacheLogDir sit under GroupDir, for example \\fs01\share\grp\Log and
                // \\fs01\share\grp\CacheLog, so they must be built after GroupDir.
                LogDir = new XDir( GroupDir.ExpandPathWithoutBackslash + @"\Log");
                CacheLogDir = new XDir( GroupDir.ExpandPathWithoutBackslash + @"\CacheLog");
            }
            
            // 設定値を取得（システムレジストリ）
            private static string GetterString( string valueName)
            {
                Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
                string result = null;
                try
                {
                    string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer";
                    // The outer catch handles failures when opening the key. The inner one handles
                    // failures when reading the value, such as an InvalidCastException when the
                    // value is not a string.
                    using ( var regkey = Registry.LocalMachine.OpenSubKey( keyString))
                    {
                        try
                        {
                            if( regkey != null)
                            {
                                // The empty default turns an absent value into empty text, which
                                // the next check converts to null.
                                result = (string)regkey.GetValue( valueName, "");
                                if( result.Length <= 0)
                                {
                                    result = null;
                                }
                            }
                        }
                        catch( Exception e)
                        {
                            Log.WriteException( e.HResult, e);
                            result = null;
                        }
                    }
                }
                catch( Exception e)
                {
                    Log.WriteException( e.HResult, e);
                    result = null;
                }
                Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
                return result;
            }
            
            // 設定値を設定（システムレジストリ）
            private static void SetterString( string valueName, string value)
            {
                Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
                try
                {
                    string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer";
                    // OpenSubKey does not create the key. When the key is missing, the setter
                    // writes nothing and SetDirs is not called.
                    using ( var regkey = Registry.LocalMachine.OpenSubKey( keyString, true))
                    {
                        try
                        {
                            if( regkey != null)
                            {
                                if( value != null)
                                {
                                    regkey.SetValue( valueName, value, RegistryValueKind.String);
                                }
                                else
                                {
                                    regkey.DeleteValue( valueName, false);
                                }
                                // Folders are recomputed after every string write or delete, so
                                // GroupDir, LogDir and CacheLogDir follow the new names.
                                SetDirs();
                            }
                        }
                        catch( Exception e)
                        {
                            Log.WriteException( e.HResult, e);
                        }
                    }
                }
                catch( Exception e)
                {
                    Log.WriteException( e.HResult, e);
                }
                Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
                return;
            }
            
            // 設定値を取得（システムレジストリ）
            private static bool GetterBool( string valueName)
            {
                Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
                bool result = false;
                try
                {
                    string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer";
                    using ( var regkey = Registry.LocalMachine.OpenSubKey( keyString))
                    {
                        try
                        {
                            if( regkey != null)
                            {
                                // Values greater than 0 read as true. Zero, negatives, an absent
                                // value and a non-integer value (whose cast throws) all read as
                                // false.
                                if( (int)regkey.GetValue( valueName, 0) > 0)
                                {
                                    result = true;
                                }
                            }
                        }
                        catch( Exception e)
                        {
                            Log.WriteException( e.HResult, e);
                            result = false;
                        }
                    }
                }
                catch( Exception e)
                {
                    Log.WriteException( e.HResult, e);
                    result = false;
                }
                Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
                return result;
            }
            
            // 設定値を設定（システムレジストリ）
            private static void SetterBool( string valueName, bool? value)
            {
                Log.Write( LogLevels.DeepDebug, LogTypes.Enter);
                try
                {
                    string keyString = @"Software\ZENTAVIK\Flex Work Place\PassageDrive\WindowsFileServer";
                    using ( var regkey = Registry.LocalMachine.OpenSubKey( keyString, true))
                    {
                        try
                        {
                            if( regkey != null)
                            {
                                // true and false are stored as DWORD 1 and 0, and null deletes the
                                // value. Unlike SetterString, this does not call SetDirs, because
                                // the folders depend only on the three string values.
                                if( value.HasValue)
                                {
                                    if( value == true)
                                    {
                                        regkey.SetValue( valueName,  1, RegistryValueKind.DWord);
                                    }
                                    else
                                    {
                                        regkey.SetValue( valueName, 0, RegistryValueKind.DWord);
                                    }
                                }
                                else
                                {
                                    regkey.DeleteValue( valueName, false);
                                }
                            }
                        }
                        catch( Exception e)
                        {
                            Log.WriteException( e.HResult, e);
                        }
                    }
                }
                catch( Exception e)
                {
                    Log.WriteException( e.HResult, e);
                }
                Log.Write( LogLevels.DeepDebug, LogTypes.Exit);
                return;
            }
        }
    }
}
