/*
 * Holds one Box Drive account's identity and its folder layout: the user folder, the cache folder
 * and the unsynced folder, each with an original and a current copy. It moves that layout onto a
 * per-user folder of the ephemeral drive. The intended sequence starts with
 * ChangeCustomBoxLocation, which builds the drive-letter\SID folder and publishes it as the
 * machine-wide CustomBoxLocation. ExecuteRedirectBoxCache then refreshes CacheDir and UnsyncdDir
 * through UpdateAppData and registers redirects from the original folders in one framework
 * transaction. The private IsChangeBoxLocation and IsRedirectCache flags carry state between those
 * steps and GetRedirectPath. ChangeRemoteStoragePath checks Box's per-user sync path against
 * BoxLocation and falls back to RestoreRemoteStoragePath on any failure, while Reset and
 * DeleteUserFolder stop Box and clear the folders it wrote.
 */
using FWPFramework.Interface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
	/// <summary>
	/// Box.com Account information class
	/// </summary>
	[Serializable]
	public class BoxDriveAccount : IRemoteStorageAccount
	{
		/// <summary>
		/// Application id handed to the framework when ExecuteRedirectBoxCache opens a dataless
		/// transaction.
		/// </summary>
		private static readonly uint FwpfAppId = 10000;
		/// <summary>
		/// Priority passed with the redirect list registered by ExecuteRedirectBoxCache.
		/// </summary>
		private static readonly uint RedirectPriority = 100;
		public string Id
		{
			get;
			set;
		}

		public string Cid
		{
			get;
			set;
		}

		public string ConfiguredTenantId
		{
			get;
			set;
		}

		public string DisplayName
		{
			get;
			set;
		}

		public string UserEmail
		{
			get;
			set;
		}

		/// <summary>
		/// Backing field for UserFolder; it is written only through the setter, so
		/// IsChangedUserFolder stays in step with it.
		/// </summary>
		private XDir _userFolder;
		public XDir UserFolder
		{
			get => _userFolder;
			set
			{
				// Skips the assignment when the new path equals the current one ignoring case, so
				// setting the same folder again leaves IsChangedUserFolder untouched; the first
				// assignment always goes through because the field starts null.
				if (_userFolder == null || string.Compare(_userFolder.ExpandPath, value.ExpandPath, true) != 0)
				{
					_userFolder = value;
					if (string.IsNullOrEmpty(OriginalUserFolder) ||
					    string.Compare(OriginalUserFolder.ExpandPathWithoutBackslash,
						    _userFolder.ExpandPathWithoutBackslash, true) == 0)
					{
						IsChangedUserFolder = false;
					}
					else
					{
						IsChangedUserFolder = true;
					}
				}
			}
		}

		/// <summary>
		/// Location recorded before any move; ChangeRemoteStoragePath takes its last path segment
		/// as the folder name on the ephemeral drive, and DeleteUserFolder clears this folder's
		/// contents.
		/// </summary>
		public XDir OriginalUserFolder
		{
			get;
			set;
		}

		public bool EnabledOnDemand
		{
			get;
			set;
		}

		public bool IsChangedUserFolder
		{
			get;
			set;
		}

		public bool IsAdminUser
		{
			get;
			set;
		}

		public List<WorkspaceInfo> Workspaces
		{
			get;
			set;
		}

		/// <summary>
		/// Folder Box uses before any redirect; UpdateAppData copies it back into CacheDir when no
		/// ephemeral drive is in use, and Reset clears its files.
		/// </summary>
		public XDir OriginalCacheDir
		{
			get;
			set;
		}

		public XDir OriginalUnsyncdDir
		{
			get;
			set;
		}

		/// <summary>
		/// Current cache folder; UpdateAppData points it at the ephemeral drive, and
		/// ExecuteRedirectBoxCache registers a redirect from OriginalCacheDir when the two paths
		/// differ.
		/// </summary>
		public XDir CacheDir
		{
			get;
			set;
		}

		public XDir UnsyncdDir
		{
			get;
			set;
		}

		/// <summary>
		/// Per-user root on the ephemeral drive, set by ChangeCustomBoxLocation;
		/// ChangeRemoteStoragePath requires it, and RestoreRemoteStoragePath acts only when the
		/// user folder lies under it.
		/// </summary>
		public XDir BoxLocation
		{
			get;
			set;
		}

		/// <summary>
		/// Set only after ExecuteRedirectBoxCache commits its redirect transaction; GetRedirectPath
		/// returns null while it is false.
		/// </summary>
		private bool IsRedirectCache
		{
			get;
			set;
		}

		/// <summary>
		/// Outcome of the last ChangeCustomBoxLocation run on an ephemeral drive;
		/// ExecuteRedirectBoxCache does nothing unless it is true.
		/// </summary>
		private bool IsChangeBoxLocation
		{
			get;
			set;
		}

		/// <summary>
		/// Folder names created under drive letter\SID by UpdateAppData, e.g.
		/// E:\S-1-5-21-1\BoxDriveCache.
		/// </summary>
		public static string WORKSPACE_ROOT_BOXDRIVE_CACHEDIR => "BoxDriveCache";
		public static string WORKSPACE_ROOT_BOXDRIVE_UNSYNCDIR => "BoxDriveUnsynced";

		/// <summary>
		/// Produces a single comma-separated line for logs, including the private redirect and
		/// location flags that no other member exposes.
		/// </summary>
		public override string ToString()
		{
			return "Id:" + Id + ",Cid:" + Cid + ",ConfiguredTenantId:" + ConfiguredTenantId + ",UserEmail:" +
			       UserEmail + ",DisplayName:" + DisplayName + "," +
			       $"UserFolder:{UserFolder}," +
			       $"OriginalUserFolder:{OriginalUserFolder}," +
			       $"IsChangedUserFolder:{IsChangedUserFolder}," +
			       $"EnabledOnDemand:{EnabledOnDemand}," +
			       $"IsAdminUser:{IsAdminUser}," +
			       $"BoxLocation:{BoxLocation}," +
			       $"IsChangeBoxLocation:{IsChangeBoxLocation}," +
			       $"CacheDir:{CacheDir}," +
			       $"OriginalCacheDir:{OriginalCacheDir}," +
			       $"UnsyncdDir:{UnsyncdDir}," +
			       $"OriginalUnsyncdDir:{OriginalUnsyncdDir}," +
			       $"IsRedirectCache:{IsRedirectCache}";
		}

		/// <summary>
		/// Adds the column set that GetAccountInfo fills, so it must run on the table before rows
		/// from that method are added; calling it twice on one table throws because the column
		/// names already exist.
		/// </summary>
		public void GetAccountInfoHeader(DataTable dt)
		{
			dt.Columns.Add("Id", typeof(string));
			dt.Columns.Add("Cid", typeof(string));
			dt.Columns.Add("ConfiguredTenantId", typeof(string));
			dt.Columns.Add("DisplayName", typeof(string));
			dt.Columns.Add("UserEmail", typeof(string));
			dt.Columns.Add("UserFolder", typeof(string));
			dt.Columns.Add("EnabledOnDemand", typeof(bool));
		}

		/// <summary>
		/// Writes one account into a row of a table prepared by GetAccountInfoHeader; UserFolder
		/// must be set, since its ExpandPath is read directly.
		/// </summary>
		public void GetAccountInfo(DataRow dr)
		{
			dr["Id"] = Id;
			dr["Cid"] = Cid;
			dr["ConfiguredTenantId"] = ConfiguredTenantId;
			dr["DisplayName"] = DisplayName;
			dr["UserEmail"] = UserEmail;
			dr["UserFolder"] = UserFolder.ExpandPath;
			dr["EnabledOnDemand"] = EnabledOnDemand;
		}

		/// <summary>
		/// Lets an account be used where a string is expected, yielding only its DisplayName; a
		/// null account throws NullReferenceException.
		/// </summary>
		public static implicit operator string(BoxDriveAccount o)
		{
			return o.DisplayName;
		}

		public BoxDriveAccount()
		{
		}

		/// <summary>
		/// Does the reset only when running as the system account, killing Box after a 5000 ms
		/// grace period; for any other user it returns Success without touching anything.
		/// </summary>
		public PsgdErr Reset()
		{
			PsgdErr err = PsgdErr.Success;
			if (Env.User.IsSystem)
			{
				const bool killApp = true;
				const int wait = 5000;
				err = Reset(killApp, wait);
			}

			return err;
		}

		public PsgdErr Reset(bool killApp, int wait)
		{
			PsgdErr err = PsgdErr.Success;
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "Reset");
			try
			{
				// A missing cache folder or email marks the run as failed, so the folder clearing
				// below is skipped, but Box is still waited for and stopped.
				if (CacheDir == null || UserEmail == null)
				{
					err = PsgdErr.PropertyFileNotExist;
				}

				// With more than one file still in the unsynced folder, Box gets extra time to
				// finish: the wait is 5000 ms per file, so three files allow 15000 ms for the
				// first Box process to exit.
				var di = new DirectoryInfo(UnsyncdDir.ExpandPathWithoutBackslash);
				if (di.Exists && di.GetFiles().Length > 1)
				{
					try
					{
						var processes = Process.GetProcessesByName("Box");
						if (processes.Length != 0)
						{
							processes[0].WaitForExit(di.GetFiles().Length * 5000);
						}
						else
						{
							Log.Write(LogLevels.Normal, LogTypes.Information, 0, "Sync isn't complete, but I can't find box.exe", "Reset");
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, "Reset");
					}

					// Files still left are only logged, leaving out names that start with
					// desktop_; nothing is deleted here.
					foreach (var file in di.GetFiles())
					{
						if (!file.Name.StartsWith("desktop_"))
						{
							Log.Write(LogLevels.Normal, LogTypes.Information, 0, "unsync file:" + file.Name, "Reset");
						}
					}
				}

				// Asks each Box process to close its main window first and kills it only if it has
				// not exited within wait milliseconds.
				if (killApp)
				{
					// Stop action Box.Exe
					try
					{
						var processes = Process.GetProcessesByName("Box");
						foreach (var process in processes)
						{
							Log.Write(LogLevels.Debug, LogTypes.Error, 0, "Request Box.exe termination.", "Reset");
							process.CloseMainWindow();
							if (!process.WaitForExit(wait))
							{
								Log.Write(LogLevels.Debug, LogTypes.Error, 0, "Force Box.exe kill.", "Reset");
								process.Kill();
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, "Reset");
					}
				}

				// Folder clearing runs only when the checks above succeeded; each file is deleted
				// on its own so one locked file does not stop the rest, and subfolders are left
				// alone.
				if (err == PsgdErr.Success)
				{
					// Clear Cache OriginalCacheDir folder item

					try
					{
						var dir = new DirectoryInfo(OriginalCacheDir.ExpandPathWithoutBackslash);
						foreach (var file in dir.GetFiles())
						{
							try
							{
								File.Delete(file.FullName);
							}
							catch
							{
								// Logging is not necessary.
							}
						}
					}
					catch
					{
						// Logging is not necessary.
					}

					// Clear Cache CacheDir folder item

					if (string.Equals(OriginalCacheDir.ExpandPathWithoutBackslash, CacheDir.ExpandPathWithoutBackslash))
					{
					}
					else
					{
						// Reached only when CacheDir differs from OriginalCacheDir by an ordinal,
						// case-sensitive comparison, so the same folder is not scanned twice;
						// paths that differ only in case are both cleared.
						try
						{
							var dir = new DirectoryInfo(CacheDir.ExpandPathWithoutBackslash);
							foreach (var file in dir.GetFiles())
							{
								try
								{
									File.Delete(file.FullName);
								}
								catch
								{
									// Logging is not necessary.
								}
							}
						}
						catch
						{
							// Logging is not necessary.
						}
					}

					// Clear Unsynced OriginalUnsyncdDir folder item

					try
					{
						var dir = new DirectoryInfo(OriginalUnsyncdDir.ExpandPathWithoutBackslash);
						foreach (var file in dir.GetFiles())
						{
							try
							{
								File.Delete(file.FullName);
							}
							catch
							{
								// Logging is not necessary.
							}
						}
					}
					catch
					{
						// Logging is not necessary.
					}

					// Clear Unsynced UnsyncdDir folder item

					if (string.Equals(OriginalUnsyncdDir.ExpandPathWithoutBackslash,
						    UnsyncdDir.ExpandPathWithoutBackslash))
					{
					}
					else
					{
						// Same rule for the unsynced folder: skipped when it matches
						// OriginalUnsyncdDir exactly.
						try
						{
							var dir = new DirectoryInfo(UnsyncdDir.ExpandPathWithoutBackslash);
							foreach (var file in dir.GetFiles())
							{
								try
								{
									File.Delete(file.FullName);
								}
								catch
								{
									// Logging is not necessary.
								}
							}
						}
						catch
						{
							// Logging is not necessary.
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception not caught by the inner blocks, such as a null UnsyncdDir, ends
				// the reset with Exception_SyncAppReset instead of err.
				Log.WriteException(ex.HResult, ex, "Reset");
				return PsgdErr.Exception_SyncAppReset;
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, null, "Reset");
			return err;
		}

		/// <summary>
		/// Change cacheDir and createUserFolder path into user volume
		/// </summary>
		/// <param name="user">if current user is admin, user parameter is destination user(not admin)</param>
		/// <returns></returns>
		public PsgdErr ChangeRemoteStoragePath(UserInfo user)
		{
			PsgdErr err = PsgdErr.Success;

			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "ChangeRemoteStoragePath");
			try
			{
				// Without an ephemeral drive nothing is moved and the user folder is marked
				// unchanged; the error code tells the caller no move took place.
				if (!Env.IsUsingEphemeralDrive)
				{
					err = PsgdErr.PropertyFileNotExist;
					IsChangedUserFolder = false;
				}
				else if (UserFolder == null)
				{
					err = PsgdErr.UserFolderNotFound;
				}
				else if (BoxLocation == null)
				{
					err = PsgdErr.SyncAppLocationInvalid;
				}
				else
				{
					XDir destFolder = new XDir(EphemeralDrive.DriveLetter + @"\" + user.Sid + @"\" +
					                           Path.GetFileName(OriginalUserFolder.ExpandPathWithoutBackslash));
					if (!destFolder.Exists)
					{
						if (destFolder.Create() != 0)
						{
							err = PsgdErr.UserFolderForDestinationNotExist;
						}
					}

					if (err == PsgdErr.Success)
					{
						try
						{
							// Box's per-user preferences must already name a sync path containing
							// BoxLocation.Path as a substring; if the preferences key is missing,
							// no check is made and err stays Success.
							using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Box\Box\preferences", true))
							{
								if (key != null)
								{
									string syncFolderPath = key.GetValue("sync_directory_path", null)?.ToString();
									if (string.IsNullOrEmpty(syncFolderPath))
									{
										err = PsgdErr.SyncAppDirectoryPath;
									}
									else if (syncFolderPath.Contains(BoxLocation?.Path))
									{
										err = PsgdErr.Success;
									}
									else
									{
										err = PsgdErr.SyncAppLocationInvalid;
									}
								}
							}
						}
						catch (Exception ex)
						{
							Log.WriteException(ex.HResult, ex, "ChangeRemoteStoragePath");
							err = PsgdErr.UserFolderRegistry;
						}
					}

					// Only a fully successful check moves UserFolder, which also sets
					// IsChangedUserFolder through the setter; otherwise RestoreRemoteStoragePath
					// runs with no SID, so it works on the current user's hive.
					if (err == PsgdErr.Success)
					{
						UserFolder = destFolder;
					}
					else
					{
						RestoreRemoteStoragePath();
					}
				}
			}
			catch (Exception ex)
			{
				// Unexpected exceptions, including a null OriginalUserFolder or user, map to
				// UserFolderCreateAndChange.
				Log.WriteException(ex.HResult, ex, "ChangeRemoteStoragePath");
				err = PsgdErr.UserFolderCreateAndChange;
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, null, "ChangeRemoteStoragePath");
			return err;
		}

		/// <summary>
		/// Restore userFolder path from volume into $userprofile
		/// </summary>
		/// <returns></returns>
		public int RestoreRemoteStoragePath(string userSid = "")
		{
			// Stays 0 when there is nothing to restore; otherwise it holds the service's result
			// for removing CustomBoxLocation, while the per-user registry step only logs its
			// errors.
			int retVal = 0;
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "RestoreRemoteStoragePath");
			Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "BoxLocation:" + BoxLocation?.ExpandPath + ", UserFolder:" + UserFolder?.ExpandPath, "RestoreRemoteStoragePath");
			if (!string.IsNullOrEmpty(BoxLocation?.ExpandPath) && UserFolder.ExpandPath.Contains(BoxLocation.ExpandPath))
			{
				RegistryKey userKey = null;
				try
				{
					// Under the system account HKEY_CURRENT_USER is not the target user's hive, so
					// a given SID opens that user's hive under HKEY_USERS; an empty SID falls back
					// to the current user.
					if (Env.User.IsSystem && userSid.Length > 0)
					{
						userKey = Registry.Users.OpenSubKey(userSid, true);
					}
					else
					{
						userKey = Registry.CurrentUser;
					}
					if (userKey != null)
					{
						using (var key = userKey.OpenSubKey(@"Software\Box\Box\preferences", true))
						{
							if (key != null)
							{
								// Passing false means a value that is already gone raises no
								// exception.
								key.DeleteValue(@"sync_directory_path", false);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex, "RestoreRemoteStoragePath");
				}
				if (userKey != null)
				{
					userKey.Close();
				}
				// The machine-wide value is removed through Env.ServiceRequest, the same channel
				// ChangeCustomBoxLocation uses to write it.
				retVal = Env.ServiceRequest.RegistryDeleteValue(@"LocalMachine", @"Software\Box\Box", "CustomBoxLocation");
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, retVal, null, "RestoreRemoteStoragePath");
			return retVal;
		}

		/// <summary>
		/// Returns 0 without deleting when the workspace location is NotSpecific or when original
		/// is true; otherwise the contents of OriginalUserFolder are removed while the folder
		/// itself is kept.
		/// </summary>
		public int DeleteUserFolder(bool original = false)
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "DeleteUserFolder");
			int ret = 0;

			if (Env.WorkspaceLocation == WorkspaceLocationType.NotSpecific)
			{
				return ret;
			}

			if (original)
			{
				return 0;
			}
			else
			{
				try
				{
					// 壊れたWorkspaceXMLファイルをリネームして、フォルダに触った時にError出ないようにしておく、事故防止
					var di = new DirectoryInfo(OriginalUserFolder.ExpandPathWithoutBackslash);
					// Each match is renamed by appending a GUID in D format, with hyphens, and its
					// attributes are reset to Normal; a failed rename is logged and the loop goes
					// on.
					foreach (var file in di.GetFiles("workspace-*.xml"))
					{
						var backupFileName = file.FullName + Guid.NewGuid()
							.ToString("D");
						try
						{
							File.Move(file.FullName, backupFileName);
							File.SetAttributes(backupFileName, FileAttributes.Normal);
						}
						catch (Exception ex)
						{
							Log.WriteException(ex.HResult, ex, "DeleteUserFolder");
						}
					}
					
					// root=true keeps OriginalUserFolder itself and returns DeleteDirTree's code;
					// an exception outside that call, such as the folder not existing, gives 3.
					ret = DeleteDirTree(OriginalUserFolder.ExpandPathWithoutBackslash, true);
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex, "DeleteUserFolder");
					ret = 3;
				}
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, ret, null, "DeleteUserFolder");
			return ret;
		}

		/// <summary>
		/// 指定フォルダ（サブフォルダも含む）を削除する
		/// </summary>
		/// <returns>0:成功 1:ファイル削除でエラー発生 3:フォルダ走査でエラー発生 4:フォルダの削除でエラー発生</returns>
		private int DeleteDirTree(string dirPath, bool root)
		{
			Log.Write(LogLevels.Debug, LogTypes.Enter, 0, null, "DeleteDirTree");
			// Holds the last error seen, so a later code overwrites an earlier one: a file failure
			// (1) followed by a failed folder scan (3) returns 3.
			int res = 0;

			try
			{
				// フォルダ内ファイル削除
				foreach (string filePath in Directory.GetFiles(dirPath))
				{
					try
					{
						// Read-only and other attributes are cleared first, since File.Delete
						// fails on a read-only file.
						File.SetAttributes(filePath, FileAttributes.Normal);
						File.Delete(filePath);
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, "DeleteDirTree");
						res = 1;
					}
				}

				// フォルダ内フォルダ削除
				foreach (string subDirPath in Directory.GetDirectories(dirPath))
				{
					// A later success does not hide an earlier failure.
					int subRes = DeleteDirTree(subDirPath, false);
					if (subRes != 0)
					{
						res = subRes;
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteDirTree");
				res = 3;
			}

			try
			{
				// The root call only empties its folder; nested calls remove their own folder with
				// a recursive Directory.Delete, which also tries again on anything earlier file
				// deletes left behind.
				if (!root)
				{
					// Clears folder attributes such as read-only before the delete.
					File.SetAttributes(dirPath, FileAttributes.Directory | FileAttributes.Normal);
					Directory.Delete(dirPath, true);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "DeleteDirTree");
				res = 4;
			}

			Log.Write(LogLevels.Debug, LogTypes.Exit, res, "", "DeleteDirTree");
			return res;
		}

		/// <summary>
		/// Collects the user, cache and unsynced folder paths, skipping empty ones; if one of those
		/// properties is null, the exception is logged and the paths gathered before it are still
		/// returned, so the order UserFolder, CacheDir, UnsyncdDir matters.
		/// </summary>
		public List<string> GetPermitPath()
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetPermitPath");
			List<string> permitPaths = new List<string>();

			try
			{
				string userFolderPath = UserFolder.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(userFolderPath))
				{
					permitPaths.Add(userFolderPath);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(UserFolder): " + userFolderPath, "GetPermitPath");
				}

				string cachePath = CacheDir.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(cachePath))
				{
					permitPaths.Add(cachePath);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(cachePath): " + cachePath, "GetPermitPath");
				}

				string unsyncdDir = UnsyncdDir.ExpandPathWithoutBackslash;
				if (!string.IsNullOrEmpty(unsyncdDir))
				{
					permitPaths.Add(unsyncdDir);
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "SetPermitPath(unsyncdDir): " + unsyncdDir, "GetPermitPath");
				}
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.HResult, ex, "GetPermitPath");
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetPermitPath");
			return permitPaths;
		}

		/// <summary>
		/// On an ephemeral drive CacheDir and UnsyncdDir become drive\SID\BoxDriveCache and
		/// drive\SID\BoxDriveUnsynced; otherwise they are reset to the very same XDir instances as
		/// the originals, which GetRedirectPath relies on.
		/// </summary>
		public PsgdErr UpdateAppData(UserInfo user)
		{
			PsgdErr err = PsgdErr.Success;
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "UpdateAppData");
			if (Env.IsUsingEphemeralDrive)
			{
				// A missing user or drive letter leaves both folders as they were and reports
				// AbnormalCondition.
				if (user == null || string.IsNullOrEmpty(EphemeralDrive.DriveLetter))
				{
					err = PsgdErr.AbnormalCondition;
				}
				else
				{
					CacheDir = new XDir(EphemeralDrive.DriveLetter + @"\" + user.Sid + @"\" + WORKSPACE_ROOT_BOXDRIVE_CACHEDIR);
					UnsyncdDir = new XDir(EphemeralDrive.DriveLetter + @"\" + user.Sid + @"\" + WORKSPACE_ROOT_BOXDRIVE_UNSYNCDIR);
				}
			}
			else
			{
				CacheDir = OriginalCacheDir;
				UnsyncdDir = OriginalUnsyncdDir;
			}

			// Reads Path on both folders outside any try block, so a null folder throws out of
			// this method rather than returning an error code.
			Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "CacheDir:" + CacheDir.Path + ", UnsyncdDir:" + UnsyncdDir.Path, "UpdateAppData");

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, "", "UpdateAppData");
			return err;
		}

		/// <summary>
		/// Returns null unless an ephemeral drive is in use and ExecuteRedirectBoxCache has
		/// committed its redirects, and an empty list when neither pair differs.
		/// </summary>
		public List<MigrateUserShellFolder> GetRedirectPath()
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "GetRedirectPath");

			List<MigrateUserShellFolder> redirectFolders = null;

			// APPDATA移行が有効な場合
			if (Env.IsUsingEphemeralDrive && IsRedirectCache)
			{
				// ユーザプロファイルをチェックして、相違があればリダイレクト
				redirectFolders = new List<MigrateUserShellFolder>();
				try
				{
					// Compares object identity, not path text: UpdateAppData's non-ephemeral
					// branch reuses the original instances while its ephemeral branch creates new
					// ones, so a new XDir counts as a redirect even if its path matches.
					if (!ReferenceEquals(OriginalCacheDir, CacheDir))
					{
						redirectFolders.Add(new MigrateUserShellFolder()
						{
							From = OriginalCacheDir,
							To = CacheDir,
						});
					}

					if (!ReferenceEquals(OriginalUnsyncdDir, UnsyncdDir))
					{
						redirectFolders.Add(new MigrateUserShellFolder()
						{
							From = OriginalUnsyncdDir,
							To = UnsyncdDir,
						});
					}
				}
				catch (Exception ex)
				{
					Log.WriteException(ex.HResult, ex, "GetRedirectPath");
				}
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, null, "GetRedirectPath");
			return redirectFolders;
		}

		/// <summary>
		/// Without an ephemeral drive it returns Success and leaves IsChangeBoxLocation and
		/// BoxLocation as they were.
		/// </summary>
		public PsgdErr ChangeCustomBoxLocation(UserInfo user)
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "ChangeCustomBoxLocation");

			PsgdErr err = PsgdErr.Success;
			if (Env.IsUsingEphemeralDrive)
			{
				if (Env.ServiceRequest == null)
				{
					err = PsgdErr.AbnormalCondition;
				}
				else if (string.IsNullOrEmpty(EphemeralDrive.DriveLetter))
				{
					err = PsgdErr.EphemeralDriveNotFound;
				}
				else
				{
					try
					{
						// BoxLocation becomes drive\SID, e.g. E:\S-1-5-21-1, and is assigned
						// before the folder exists, so it keeps that value even when the steps
						// below fail.
						BoxLocation = new XDir(EphemeralDrive.DriveLetter + @"\" + user.Sid);
						
						var di = new DirectoryInfo(BoxLocation.ExpandPathWithoutBackslash);
						// Tries up to 10 times to create the folder, sleeping one second after
						// each failed attempt, so the wait is about 10 seconds at most before
						// SyncAppPathChange is returned.
						for (int i = 0; i < 10; i++)
						{
							if (Directory.Exists(di.FullName))
							{
								break;
							}
							try
							{
								di.Create();
							}
							catch (Exception ex)
							{
								Log.WriteException(ex.HResult, ex, "ChangeCustomBoxLocation");
							}
							
							if (Directory.Exists(di.FullName))
							{
								break;
							}
							System.Threading.Thread.Sleep(1000);
						}

						if (!Directory.Exists(di.FullName))
						{
							err = PsgdErr.SyncAppPathChange;
							Log.Write(LogLevels.Normal, LogTypes.Error, 0, "BoxLocation not exist. " + di.FullName, "ChangeCustomBoxLocation");
						}
						else
						{
							// The machine-wide CustomBoxLocation value is written through
							// Env.ServiceRequest; a nonzero result counts as failure.
							if (Env.ServiceRequest.RegistrySetValue(@"LocalMachine", @"Software\Box\Box", "CustomBoxLocation", BoxLocation.Path, RegistryValueKind.String) != 0)
							{
								err = PsgdErr.SyncAppNotPrepare;
							}
						}
					}
					catch (Exception ex)
					{
						Log.WriteException(ex.HResult, ex, "ChangeCustomBoxLocation");
						err = PsgdErr.SyncAppNotPrepare;
					}
				}

				// ExecuteRedirectBoxCache checks this flag before doing anything.
				if (err == PsgdErr.Success)
				{
					Log.Write(LogLevels.Debug, LogTypes.Information, 0, "CustomBoxLocation:" + BoxLocation.Path, "ChangeCustomBoxLocation");
					IsChangeBoxLocation = true;
				}
				else
				{
					IsChangeBoxLocation = false;
				}
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, null, "ChangeCustomBoxLocation");
			return err;
		}

		/// <summary>
		/// cacheをリダイレクトする設定を行う
		/// </summary>
		/// <param name="user"></param>
		/// <returns></returns>
		public PsgdErr ExecuteRedirectBoxCache(UserInfo user)
		{
			Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, null, "ExecuteRedirectBoxCache");

			PsgdErr err = PsgdErr.Success;
			int transactionId = 0;
			
			// The shared lock object must exist because the framework control calls below run
			// inside it; without it the method returns AbnormalCondition at once.
			if (FWPFUtil.Lockfwpfctrl == null)
			{
				return PsgdErr.AbnormalCondition;
			}

			// Nothing is redirected, and Success is returned, unless ChangeCustomBoxLocation
			// succeeded earlier.
			if (IsChangeBoxLocation)
			{
				// appDataをセット
				err = UpdateAppData(user);
				if (err == PsgdErr.Success)
				{
					// fwpfctrlセット
					var list = new List<RedirectSettingData>();
					Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "src: " + OriginalCacheDir.ExpandPath + ", dest: " + CacheDir.ExpandPath, "ExecuteRedirectBoxCache");
					// Only folders whose expanded path text differs, compared case-sensitively,
					// are redirected, and each destination is created before it is registered.
					if (string.Compare(OriginalCacheDir.ExpandPath, CacheDir.ExpandPath) != 0)
					{
						Directory.CreateDirectory(CacheDir.ExpandPathWithoutBackslash);
						list.Add(new RedirectSettingData(OriginalCacheDir.ExpandPath, CacheDir.ExpandPath, 0, 100));
					}

					Log.Write(LogLevels.DeepDebug, LogTypes.Information, 0, "src: " + OriginalUnsyncdDir.ExpandPath + ", dest: " + UnsyncdDir.ExpandPath, "ExecuteRedirectBoxCache");
					if (string.Compare(OriginalUnsyncdDir.ExpandPath, UnsyncdDir.ExpandPath) != 0)
					{
						Directory.CreateDirectory(UnsyncdDir.ExpandPathWithoutBackslash);
						list.Add(new RedirectSettingData(OriginalUnsyncdDir.ExpandPath, UnsyncdDir.ExpandPath, 0, 100));
					}

					// An empty list leaves IsRedirectCache unchanged and opens no transaction.
					if (list.Count > 0)
					{
						FWPFramework.InterProcess.FWPFControl control = null;
						// Holding the lock keeps this transaction from overlapping other code that
						// takes FWPFUtil.Lockfwpfctrl.
						lock (FWPFUtil.Lockfwpfctrl)
						{
							try
							{
								FWPFramework.Interface.IDatalessCtrl datalessCtrl = null;
								(control, datalessCtrl, transactionId) = FWPFUtil.GetDatalessTransatcion(FwpfAppId);
								try
								{
									// add new settings.
									datalessCtrl.SetUserProfileRedirect(list, RedirectPriority);
									// IsRedirectCache is set only after the commit succeeds; any
									// failure while setting or committing aborts the transaction
									// and reports SyncAppNotPrepare.
									datalessCtrl.TransactionCommit(transactionId);
									IsRedirectCache = true;
								}
								catch (Exception ex)
								{
									Log.WriteException(ex.HResult, ex, "ExecuteRedirectBoxCache");
									err = PsgdErr.SyncAppNotPrepare;
									datalessCtrl?.TransactionAbort(transactionId);
								}
							}
							catch (Exception ex)
							{
								Log.WriteException(ex.HResult, ex, "ExecuteRedirectBoxCache");
								err = PsgdErr.SyncAppNotPrepare;
							}

							try
							{
								// The control is closed whether or not the transaction went
								// through; close errors are only logged and do not change err.
								control?.Close();
							}
							catch (Exception ex)
							{
								Log.WriteException(ex.HResult, ex, "ExecuteRedirectBoxCache");
							}
						}
					}
				}
			}

			Log.Write(LogLevels.DeepDebug, LogTypes.Exit, (int)err, "", "ExecuteRedirectBoxCache");
			return err;
		}
	}
}
