/*
 * Stores per-user settings in "usersettings.ini" under the current user's data directory, in the
 * "Settings" section, using profile-string read and write calls. Every accessor first checks
 * Env.User.IsSystem; for the system account, reads return null and writes do nothing. Boolean and
 * pair properties are built on the string helpers: booleans are parsed from a small accepted set,
 * and pairs are stored as "(a,b)" text. UserId is created on first read and written back to the
 * file.
 */
using System;
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class UserSettings
    {
        public static string UserId { get { return GetUserId() ; } }
        
        // プレート表示のオン・オフ
        public static bool? ShowPlate
        {
            get { return GetBool("ShowPlate") ; }
            set { SetBool("ShowPlate", value) ; }
        }

        // プレートサイズ
        // (width, height)タプルを"(width,height)"形式で保存
        public static (int,int)? PlateSize
        {
            get { return GetTuple2("PlateSize") ; }
            set { SetTuple2("PlateSize", value) ; }
        }

        // プレートの画面表示位置
        // (offsetTop, offsetRight)タプルを"(offsetTop,offsetRight)"形式で保存
        public static (int,int)? PlateLocation
        {
            get { return GetTuple2("PlateLocation") ; }
            set { SetTuple2("PlateLocation", value) ; }
        }

        /// <summary>
        /// Returns null when the entry is missing, blank or holds anything other than 0, 1, False
        /// or True (ignoring case). Callers therefore see three states: true, false or not set.
        /// </summary>
        private static bool? GetBool(string paramName)
        {
            bool? result = null;
            string iniFile = null ;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini" ;

                    StringBuilder buff = new StringBuilder(1024) ;
                    Utility.GetPrivateProfileString("Settings", paramName, "", buff, (uint)buff.Capacity, iniFile) ;
                    if (buff.ToString().Trim().Length > 0)
                    {
                        //0, 1 (backward compatibility), False, Trueのみ許可
                        string s = buff.ToString().Trim() ;
                        if (string.Compare(s, "0", true) == 0 || string.Compare(s, "False", true) == 0)
                        {
                            result = false ;
                        }
                        else if (string.Compare(s, "1", true) == 0 || string.Compare(s, "True", true) == 0)
                        {
                            result = true ;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetBool") ;
                    result = null ;
                }
            }
            return result ;
        }

        private static void SetBool(string paramName, bool? paramValue)
        {
            string iniFile = null ;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini" ;
                    string val = "" ;
                    // Nullable bool ToString gives "True" or "False", which GetBool accepts. A
                    // null value writes an empty string, which GetBool reads back as null.
                    if (paramValue != null) val = paramValue.ToString() ;
                    Utility.WritePrivateProfileString("Settings", paramName, val, iniFile) ;
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetBool") ;
                }
            }
        }

        private static string GetString(string paramName)
        {
            string result = null;
            string iniFile = null ;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini" ;

                    StringBuilder buff = new StringBuilder(1024) ;
                    Utility.GetPrivateProfileString("Settings", paramName, "", buff, (uint)buff.Capacity, iniFile) ;
                    if (buff.ToString().Trim().Length > 0)
                    {
                        // The blank check trims, but the stored text is returned untrimmed, so
                        // leading or trailing spaces reach GetTuple2.
                        result = buff.ToString() ;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetString") ;
                    result = null ;
                }
            }
            return result ;
        }

        private static void SetString(string paramName, string paramValue)
        {
            string iniFile = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini";

                    Utility.WritePrivateProfileString("Settings", paramName, paramValue, iniFile);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetString");
                }
            }
        }

        /// <summary>
        /// Reading the property can write to the file: when no id is stored, a new lowercase GUID
        /// is generated and saved. If saving fails, null is returned, and the next read generates a
        /// different GUID.
        /// </summary>
        private static string GetUserId()
        {
            string result = null;
            string iniFile = null;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini" ;

                    StringBuilder buff = new StringBuilder(1024) ;
                    Utility.GetPrivateProfileString("Settings", "UserId", "", buff, (uint)buff.Capacity, iniFile) ;
                    if (buff.ToString().Trim().Length > 0)
                    {
                        result = buff.ToString() ;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetUserId") ;
                    result = null ;
                }

                if (result == null || result.Trim().Length <= 0)    // ユーザーIDが未登録の場合(初期化)
                {
                    result = System.Guid.NewGuid().ToString("D").ToLower() ;
                    // SetUserId returns 0 only on success; 2 means the profile write returned
                    // false, and 1 means it threw.
                    if (SetUserId(result) != 0)
                    {
                        result = null ;      // ユーザーID登録に失敗した場合
                    }
                }
            }

            return result ;
        }

        private static int SetUserId(string userId)
        {
            int result = 0 ;
            string iniFile = null ;

            if (!Env.User.IsSystem)
            {
                try
                {
                    iniFile = Env.CurrentUserDataDir.ExpandPathWithoutBackslash + "\\usersettings.ini" ;
                    if (Utility.WritePrivateProfileString("Settings", "UserId", userId, iniFile) == false)
                    {
                        result = 2 ;    // File Error.
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "SetUserId") ;
                    result = 1 ;        // Exception.
                }
            }

            return result ;
        }

        /// <summary>
        /// Parses text such as "(120,45)": the outer parentheses are trimmed, the rest is split on
        /// commas to give "120" and "45", and the result is (120, 45). A value without exactly two
        /// parts, or with a part that is not an integer, gives null.
        /// </summary>
        private static (int,int)? GetTuple2(string paramName)
        {
            (int, int)? result = null;
            string value = GetString(paramName);
            if (value != null)
            {
                try
                {
                    value = value.TrimStart('(').TrimEnd(')');
                    string[] parts = value.Split(',');
                    if (parts != null && parts.Length == 2) 
                    {
                        // Convert.ToInt32 allows surrounding whitespace, so "( 120 , 45 )" still
                        // parses; text such as "12a" throws, and the catch leaves the result null.
                        int x = Convert.ToInt32(parts[0]);
                        int y = Convert.ToInt32(parts[1]);
                        result = (x, y);
                    }
                }
                catch(Exception ex)
                {
                    Log.WriteException(ex.HResult, ex, "GetTuple2");
                }
            }

            return result;
        }

        private static void SetTuple2(string paramName, (int,int)? paramValue)
        {
            // A null value writes nothing, so assigning null to PlateSize or PlateLocation keeps
            // the previously stored pair.
            if (paramValue.HasValue) 
            {
                string value = "(" + paramValue?.Item1 + "," + paramValue?.Item2 + ")";
                SetString(paramName, value);
            }
        }
    }
}
