/*
 * Describes a workspace: a generated identity, the computer and user that created it, a display
 * and folder name, and whether it is the one-time kind. The constructor stamps the identity and
 * creator from Env and UserSettings. CreateWorkspace then builds the redirected folder set for a
 * UserInfo whose To paths were already filled by its SelectEnv. CreateOnetime produces the special
 * one-time instance, and Compare treats two workspaces as equal only by Id.
 */
using System;
using System.Management;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    [Serializable()]
    public class WorkspaceInfo
    {
        public DateTime RecordDate { get; set; }
        public string Id { get; set; }
        public string CreateComputerSid { get; set; }
        public string CreateComputerDomainName { get; set; }
        public string CreateComputerName { get; set; }
        public string CreateUserSid { get; set; }
        public string CreateUserDomainName { get; set; }
        public string CreateUserName { get; set; }
        public string CreateUserDisplayName { get; set; }
        public string DisplayName { get; set; }
        public string FolderName { get; set; }
        public string Description { get; set; }
        public string UserId { get; set; }
        public string FileName { get; set; }
        /* ONETIME workspace attributes */
        public bool IsOnetime { get; set; }

        /// <summary>
        /// Any null argument skips all assignments, leaving every property at its default (Id null,
        /// IsOnetime false); CreateOnetime relies on this by passing three nulls.
        /// </summary>
        public WorkspaceInfo(string displayName, string folderName, string description)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", ".ctor");
            do
            {
                if((displayName == null) || (folderName == null) || (description == null))
                {
                    break;
                }
                RecordDate = DateTime.Now;
                // Format "D" gives the 36-character hyphenated GUID form, lowercased here.
                Id = Guid.NewGuid().ToString("D").ToLower();

                CreateComputerSid = Env.Computer.Sid;
                CreateComputerDomainName = Env.Computer.DomainName;
                CreateComputerName = Env.Computer.Name;

                CreateUserSid = Env.User.Sid;
                CreateUserDomainName = Env.User.DomainName;
                CreateUserName = Env.User.Name;
                CreateUserDisplayName = Env.User.DisplayName;

                DisplayName = displayName;
                FolderName = folderName;
                Description = description;
                IsOnetime = false;

                UserId = UserSettings.UserId;
            } while(false);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", ".ctor");
        }
        /// <summary>
        /// Only Id is compared; a null info throws on access, which is caught and yields false.
        /// </summary>
        public bool Compare(WorkspaceInfo info)
        {
            bool result = true;
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            try
            {
                if(Id != info.Id)
                {
                    result = false;
                }
            }
            catch(Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                result = false;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// For each entry of userInfo.MigrateUserShellFolders, creates the To folder, copies
        /// desktop.ini from the From folder when present, and marks the To folder read-only. A
        /// failure on one folder, for example a null To before SelectEnv ran or a null From, is
        /// logged and skipped, so the result stays Success. Only a failure outside the loop, such
        /// as a null userInfo or dictionary, returns Exception_WorkspaceCreate.
        /// </summary>
        public PsgdErr CreateWorkspace(UserInfo userInfo)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            PsgdErr result = PsgdErr.Success;
            string fileName = "desktop.ini";        // Use common file name regardless OneDrive and driectory type.
            do
            {
                try
                {
                    XFile src = null;
                    foreach (var v in userInfo.MigrateUserShellFolders)
                    {
                        try
                        {
                            if (v.Value.To.Exists == false)
                            {
                                v.Value.To.Create();
                            }
                            src = new XFile(v.Value.From.ExpandPathWithoutBackslash + "\\" + fileName);
                            if (src.Exists == true)
                            {
                                File.Copy(src.ExpandPath, v.Value.To.ExpandPathWithoutBackslash + "\\" + fileName, true);
                            }
                            // Read-only is OR-ed into the folder's existing attributes rather than
                            // replacing them.
                            Win32API.FileAttributes attr = Win32API.GetFileAttributes(v.Value.To.ExpandPathWithoutBackslash);
                            attr |= Win32API.FileAttributes.ReadOnly;
                            Win32API.SetFileAttributes(v.Value.To.ExpandPathWithoutBackslash, attr);
                        }
                        catch (Exception e)
                        {
                            Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                            Log.Write(LogLevels.Debug, LogTypes.Error, (int)result, "Failed to create ShellFolder " + v.Value.To?.ExpandPathWithoutBackslash + ". " + e.Message + " ", MethodBase.GetCurrentMethod().Name);
                        }
                    }
                }
                catch(Exception e)
                {
                    Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                    result = PsgdErr.Exception_WorkspaceCreate;
                    break;
                }
            } while(false);
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)result, "", MethodBase.GetCurrentMethod().Name);
            return result;
        }
        /// <summary>
        /// Converts to DisplayName, which is null for the one-time instance; a null WorkspaceInfo
        /// throws.
        /// </summary>
        public static implicit operator string(WorkspaceInfo w)
        {
            return w.DisplayName;
        }

        /* One-time methods */
        public static WorkspaceInfo CreateOnetime()
        {
            // Builds the one-time workspace from the all-null constructor, so only Id ("ONETIME")
            // and IsOnetime are set and FolderName stays null; UserInfo.SelectEnv checks IsOnetime
            // on such an instance.
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", MethodBase.GetCurrentMethod().Name);
            WorkspaceInfo onetimeWorkspace = null;            
            try
            {
                onetimeWorkspace = new WorkspaceInfo(null, null, null);
                onetimeWorkspace.Id = "ONETIME";
                onetimeWorkspace.IsOnetime = true;
            }
            catch (Exception e)
            {
                Log.WriteException(e.HResult, e, MethodBase.GetCurrentMethod().Name);
                onetimeWorkspace = null;
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", MethodBase.GetCurrentMethod().Name);
            return onetimeWorkspace;
        }
    }
}
