/*
 * Handles a server's licence state and turns client requests into calls on the shared storage
 * object reached through ODSWS.Global.m_Storage. A licence key is derived from an e-mail and a
 * user count. It is kept under a registry subkey of the current user, together with a first-run
 * timestamp for the trial. CheckRegistration turns those values into an OK, trial or expired
 * status, and nearly every storage-facing method checks that status first. Administrative methods
 * then authenticate the caller, require admin permission, perform one storage change or query and
 * usually log the outcome. Client sync methods authenticate through CheckAuth and use per-folder
 * access levels to decide which folders to report and which item commands to send.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;
using System.Data;

using ODSCommon;
using DordaVio;

namespace ODSTransactionTranslator
{
	/// <summary>
	/// Methods report outcomes through ODSCommon.Result. Status is tested with IsOK, IsTrial,
	/// IsNotFound or IsDeleted, and the payload travels in m_objResult. Most methods reassign their
	/// Result after each storage call, so only the latest call's status reaches the caller unless a
	/// branch returns early.
	/// </summary>
	public class Translator
	{
        /// <summary>
        /// Whole days the unregistered trial stays usable. CheckRegistration compares TimeSpan.Days
        /// against it, so day 15 is still a trial with 0 days left and day 16 is expired.
        /// </summary>
        const int m_iTrialPeriod = 15/*days*/;
        /// <summary>
        /// User limit that GetUsersLimit reports whenever the registration status is not OK, which
        /// covers both a running trial and an expired one.
        /// </summary>
        const int m_iTrialUsersLimit = 99999;
        /// <summary>
        /// Only AcquireWriterLock is used on this lock, so it acts as a plain mutual-exclusion lock
        /// and storage-facing calls on one Translator instance run one at a time. Each acquisition
        /// is paired with ReleaseWriterLock in a finally block, so early returns and exceptions
        /// still release it.
        /// </summary>
        private ReaderWriterLock m_rwLock = new ReaderWriterLock();
		public Translator()
		{
		}
        /// <summary>
        /// The key is the 8-hex-digit hash of the e-mail, a fixed salt and the user count, then a
        /// dash and the count in decimal. For 25 users it looks like "XXXXXXXX-25". IsValidKey and
        /// GetUsersLimit parse this layout by skipping the first 9 characters.
        /// </summary>
        public string GenerateKey(string strEmail, int nUsers)
        {
            return GetHash(strEmail+"<KEY_SALT>"+nUsers) + "-" + nUsers;
        }
        /// <summary>
        /// Folds the string into a 32-bit value one character at a time. Each char is XORed into
        /// the low bits and the value is then rotated left by 8 bits, so the result depends on
        /// character order as well as content.
        /// </summary>
        protected string GetHash(string strSrc)
        {
            IEnumerator enumSrc = strSrc.GetEnumerator();
            uint lKey = 0x8295bc21; //crypto key
            while(enumSrc.MoveNext())
            {
                char ch = (char)enumSrc.Current;
                // ch is a UTF-16 code unit, so characters above 0xFF also change bits 8 to 15
                // before the rotation.
                lKey ^= ch;
                // d is the top byte: dividing by 2^24 keeps bits 24 to 31, e.g. 0x12345678 gives d
                // = 0x12.
                uint d = lKey / (uint)(1<<24);
                // The shift drops that top byte, e.g. 0x12345678 becomes 0x34567800.
                lKey <<= 8;
                // Adding the saved byte into the now-empty low byte completes a rotate-left by 8:
                // 0x34567800 + 0x12 = 0x34567812.
                lKey += d;
            }
            // X8 pads to exactly 8 uppercase hex digits, so a key's hash part plus its dash is
            // always 9 characters.
            return String.Format( "{0:X8}", lKey);
        }
        /// <summary>
        /// Recomputes the key from the e-mail and the user count embedded in strKey, and requires
        /// an exact string match. A count with a leading zero such as "-025" parses to 25,
        /// regenerates as "-25" and is rejected.
        /// </summary>
        public bool IsValidKey(string strKey, string strEmail)
        {
            // At least 10 characters means the 9-character hash-and-dash prefix plus at least one
            // digit of the count.
            if(strKey.Length < 10)
                return false;
            // Drops the hash and dash, leaving only the count text, e.g. "XXXXXXXX-25" becomes
            // "25".
            string strN = strKey.Remove(0, 9);
            // Int16.Parse throws FormatException for non-numeric text and OverflowException above
            // 32767. Neither is caught here, so both reach the caller.
            int nUsers = Int16.Parse(strN);
            string strNewKey = GenerateKey(strEmail, nUsers);
            // String equality is ordinal, so the hex part is case-sensitive: lowercase hex digits
            // in an otherwise correct key do not match.
            return strKey == strNewKey;
		}
		/// <summary>
		/// Stores the key and e-mail only after IsValidKey accepts them. An invalid key leaves the
		/// registry untouched and marks the Result with InvalidKey. Parsing and registry exceptions
		/// are not caught here.
		/// </summary>
		public ODSCommon.Result SetSerialNumber(string strValue, string strEmail)
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            if(IsValidKey(strValue, strEmail))
            {
                // set registry
                RegistryKey r = Registry.CurrentUser;
                // CreateSubKey opens the subkey if it exists and creates it otherwise, so the
                // first registration needs no separate setup.
                RegistryKey g = r.CreateSubKey(@"Software\NorroFen");
                g.SetValue("key", strValue);
                g.SetValue("email", strEmail);
                g.Close();
            }
            else
                Result.InvalidKey();
			return Result;
		}
		/// <summary>
		/// Reports OK when the stored key validates against the stored e-mail, and otherwise falls
		/// back to the trial clock. On the first unregistered call it also writes the trial start
		/// to the registry, so this check is not read-only.
		/// </summary>
		public ODSCommon.Result CheckRegistration()
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            RegistryKey r = Registry.CurrentUser;
            // Under HKEY_CURRENT_USER, so the licence and trial start belong to the account the
            // process runs as.
            RegistryKey g = r.CreateSubKey(@"Software\NorroFen");
            bool bReg= false;
            // A missing key, a missing e-mail or a pair that fails IsValidKey all leave bReg false
            // and fall through to the trial branch rather than producing an error.
            Object objValue = g.GetValue("key");
            if(objValue != null)
            {
                string strKey = (string)objValue;
                objValue = g.GetValue("email");
                if(objValue != null)
                {
                    string strEmail = (string)objValue;
                    if(IsValidKey(strKey, strEmail))
                    {
                        Result.OK("Registered version.");
                        bReg = true;
                    }
                }
            }
            // The trial clock starts at the first unregistered check, not when the key is first
            // written.
            if(!bReg)
            {
                long lTimeFirst;
                objValue = g.GetValue("timeFirst");
                if(objValue == null)
                {
                    // The start is recorded as ticks of the current UTC time, and the comparison
                    // below also uses UTC, so local time-zone changes do not shift the trial.
                    lTimeFirst = DateTime.UtcNow.Ticks;
                    // SetValue picks the registry kind from the object type and writes anything
                    // other than an int as a string. This long is therefore stored as text, which
                    // is why the read below casts to string before long.Parse.
                    g.SetValue("timeFirst", lTimeFirst);
                }
                else
                {
                    // long.Parse throws if the stored text is not a number; the exception is not
                    // caught here.
                    lTimeFirst = long.Parse((string)objValue);
                }
                DateTime dtFirst = new DateTime(lTimeFirst);
                TimeSpan ts = DateTime.UtcNow.Subtract(dtFirst);
                // TimeSpan.Days truncates, so 15 days and 23 hours still counts as 15 and reports
                // a trial with 0 days left. Example: 3 days after the first check gives Trial(12).
                if(ts.Days > m_iTrialPeriod)
                    Result.TrialExpired();
                else
                    Result.Trial(m_iTrialPeriod - ts.Days);
            }
            g.Close();
            return Result;
		}
		/// <summary>
		/// Deletes the whole subkey: key, e-mail and trial start together. DeleteSubKeyTree throws
		/// when the subkey does not exist, and that case, like any other failure, comes back as an
		/// Error result instead of an exception.
		/// </summary>
		public ODSCommon.Result ClearRegistrationInfo()
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            RegistryKey r = Registry.CurrentUser;
            try
            {
                r.DeleteSubKeyTree(@"Software\NorroFen");
            }
            catch(Exception e)
            {
                Result.Error(e.Message);
            }
            return Result;
        }
        /// <summary>
        /// Returns the count embedded in the stored key when registered, else m_iTrialUsersLimit.
        /// It calls CheckRegistration again, so AddUser reads the registry twice per call.
        /// </summary>
        public int GetUsersLimit()
		{
            ODSCommon.Result Result = new ODSCommon.Result();
            // The fresh Result is replaced at once; only CheckRegistration's status matters here.
            Result = CheckRegistration();
            if(Result.IsOK())
            {
                RegistryKey r = Registry.CurrentUser;
                RegistryKey g = r.CreateSubKey(@"Software\NorroFen");
                // IsOK means CheckRegistration found and validated a key, so this value is
                // present. Parsing repeats IsValidKey's layout: "XXXXXXXX-25" yields 25.
                String objValue = (string)g.GetValue("key");
                if(objValue.Length < 10)
                    return 0;
                string strN = objValue.Remove(0, 9);
                return Int16.Parse(strN);
            }//if registered
            else
            {
                // Trial and expired statuses both land here. AddUser, the caller in this class,
                // has already rejected an expired status before asking.
                return m_iTrialUsersLimit;
            }
        }//GetUsersLimit

		/// <summary>
		/// Mirrors one user's client folder list into storage, then returns the folders shared with
		/// that user. It makes three passes: create or update the client's folders, delete owned
		/// folders the client no longer lists, and reload to collect readable folders owned by
		/// others or by nobody. The password is compared directly against the stored user rather
		/// than through AuthUser.
		/// </summary>
		public ODSCommon.Result SyncFolders(FolderSyncInfo vSyncInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				// Any status other than OK or trial, such as an expired trial, is returned
				// unchanged.
				Result = CheckRegistration();
				if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				// Taken after the registration check, which touches only the registry, not
				// storage.
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					// A failed lookup, such as an unknown login, is returned as is. The finally
					// blocks still release the lock and close unused connections.
					Result = ODSWS.Global.m_Storage.GetUser(vSyncInfo.m_strUserLogin);
					if(!Result.IsOK())
						return Result;
					User User = (User)Result.m_objResult;
					if(vSyncInfo.m_strPassword != User.m_strPassword)
					{
						Result.AccessDenied("Wrong password.");
						return Result;
					}
					// Folders created in the first pass are not added to listAllFolders by this
					// method. The delete pass below walks this list.
					Result = ODSWS.Global.m_Storage.GetFolders();
					if(Result.IsOK())
					{
						ArrayList listAllFolders = (ArrayList)Result.m_objResult;
						// Matching is by ID only. A stored folder with the same ID but another
						// owner is neither updated nor recreated, because the branches below only
						// handle found-and-owned and not-found.
						foreach(FolderInfo FolderInfo in vSyncInfo.m_listFolders)
						{
							bool bFound=false;
							Folder FoundFolder = new Folder();
							foreach(Folder Folder in listAllFolders)
							{
								// When nothing matches, FoundFolder is left holding the last
								// folder scanned. It is only used when bFound is true, as the
								// check below ensures.
								FoundFolder = Folder;
								if(Folder.m_ID == FolderInfo.m_idFolder)
								{
									bFound = true;
									break;
								}
							}//foreach
							// Owners are stored as strings, so the numeric user ID is formatted
							// with ToString to compare with m_idOwnerUser.
							if(bFound && FoundFolder.m_idOwnerUser == User.m_ID.ToString())
							{
								FoundFolder.m_bInheritParentAccess = FolderInfo.m_bInheritParentAccess;
								FoundFolder.m_eType = (Folder.TYPE)FolderInfo.m_iType;
								FoundFolder.m_idOwnerUser = User.m_ID.ToString();
								FoundFolder.m_strName = FolderInfo.m_strFolderName;
								FoundFolder.m_idParent = FolderInfo.m_idParent;
								FoundFolder.Save();
							}
							else if(!bFound)
							{
								// CreateFolder takes the client's ID, so stored and client folders
								// share IDs. If creation fails the folder is skipped, and the
								// failed Result is overwritten by the reload further down.
								Result = ODSWS.Global.m_Storage.CreateFolder(FolderInfo.m_idFolder);
								if(Result.IsOK())
								{
									Folder Folder = (Folder)Result.m_objResult;
									Folder.m_bInheritParentAccess = FolderInfo.m_bInheritParentAccess;
									Folder.m_eType = (Folder.TYPE)FolderInfo.m_iType;
									Folder.m_idOwnerUser = User.m_ID.ToString();
									Folder.m_strName = FolderInfo.m_strFolderName;
									Folder.m_idParent = FolderInfo.m_idParent;
									Folder.Save();
								}
							}
						}//foreach
						//delete folders
						foreach(Folder Folder in listAllFolders)
						{
							// Second pass: for each stored folder, look for it in the client list.
							// Found-and-owned folders are written again from the client data,
							// repeating the first pass's update for them.
							bool bFound=false;
							FolderInfo FoundFolderInfo = new FolderInfo();
							foreach(FolderInfo FolderInfo in vSyncInfo.m_listFolders)
							{
								FoundFolderInfo = FolderInfo;
								if(FolderInfo.m_idFolder == Folder.m_ID)
								{
									bFound = true;
									break;
								}
							}//foreach
							if(bFound && Folder.m_idOwnerUser == User.m_ID.ToString())
							{
								Folder.m_bInheritParentAccess = FoundFolderInfo.m_bInheritParentAccess;
								Folder.m_eType = (Folder.TYPE)FoundFolderInfo.m_iType;
								Folder.m_idOwnerUser = User.m_ID.ToString();
								Folder.m_strName = FoundFolderInfo.m_strFolderName;
								Folder.m_idParent = FoundFolderInfo.m_idParent;
								Folder.Save();
							}
							else//exists user is owner
							{
                                // Reaching here means the folder is missing from the client list
                                // or belongs to someone else. Only the caller's own folders are
                                // deleted, and DeleteFolder's result is ignored.
                                if(Folder.m_idOwnerUser == User.m_ID.ToString())
									ODSWS.Global.m_Storage.DeleteFolder(Folder.m_ID);
							}
						}//foreach
						//select folders shared with user
						Result = ODSWS.Global.m_Storage.GetFolders();
						// The reload makes the shared list reflect the creations and deletions
						// just made.
						if(Result.IsOK())
						{
							ArrayList listRes = new ArrayList();
							ArrayList listSyncedFolders = (ArrayList)Result.m_objResult;
							foreach(Folder Folder in listSyncedFolders)
							{
									//check user access for folder
									Result = ODSWS.Global.m_Storage.GetAccessLevel(vSyncInfo.m_strUserLogin, Folder.m_ID);
									// Folders for which GetAccessLevel fails are skipped rather
									// than failing the whole sync.
									if(Result.IsOK())
									{
										Storage.ACCESS_LEVEL eAccess = (Storage.ACCESS_LEVEL)Result.m_objResult;
										// Relies on ACCESS_LEVEL values being ordered so that
										// higher values grant more. The >= and Math.Min
										// comparisons elsewhere in this class depend on the same
										// ordering.
										if(eAccess >= Storage.ACCESS_LEVEL.READ)
										{
											// An empty owner ID marks a folder without an owning
											// user, such as the group calendars AddGroupCalendar
											// creates. It is reported with empty owner fields.
											if(Folder.m_idOwnerUser.Length == 0)
											{
												FolderInfo SharedFolderInfo = new FolderInfo();
												SharedFolderInfo.m_bInheritParentAccess = Folder.m_bInheritParentAccess;
												SharedFolderInfo.m_idFolder = Folder.m_ID;
												SharedFolderInfo.m_idParent = Folder.m_idParent;
												SharedFolderInfo.m_iType = (int)Folder.m_eType;
												SharedFolderInfo.m_iAccessLevel = (int)eAccess;
												SharedFolderInfo.m_strFolderName = Folder.m_strName;
												SharedFolderInfo.m_strOwnerUserID = "";//no user id
												SharedFolderInfo.m_strOwnerUserName = "";
												SharedFolderInfo.m_strOwnerUserEmail = "";
												listRes.Add(SharedFolderInfo);
											}
											else
											{
												// If the owner lookup fails, the folder is left out
												// of the result.
												Result = ODSWS.Global.m_Storage.GetUserByID(Folder.m_idOwnerUser);
												if(Result.IsOK())
												{
													User OwnerUser = (User)Result.m_objResult;
													// Drops the caller's own folders, so only readable
													// folders owned by others are returned in this
													// branch.
													if(User.m_strLogin != OwnerUser.m_strLogin)
													{
														FolderInfo SharedFolderInfo = new FolderInfo();
														SharedFolderInfo.m_bInheritParentAccess = Folder.m_bInheritParentAccess;
														SharedFolderInfo.m_idFolder = Folder.m_ID;
														SharedFolderInfo.m_idParent = Folder.m_idParent;
														SharedFolderInfo.m_iType = (int)Folder.m_eType;
														SharedFolderInfo.m_iAccessLevel = (int)eAccess;
														SharedFolderInfo.m_strFolderName = Folder.m_strName;
														SharedFolderInfo.m_strOwnerUserID = OwnerUser.m_strLogin;
														SharedFolderInfo.m_strOwnerUserName = OwnerUser.m_strFirstName+" "+OwnerUser.m_strLastName;
														SharedFolderInfo.m_strOwnerUserEmail = OwnerUser.m_strEmail;
														listRes.Add(SharedFolderInfo);
													}
												}
											}
										}//if allowed
									}//if result ok
			                }//foreach
							// Clears a parent ID that points at a folder not in the returned list,
							// so the client places that folder at its top level. Example: a
							// readable folder whose parent is unreadable becomes a root. The
							// nested search is O(n²) in the number of returned folders.
							foreach(FolderInfo fi in listRes)
							{
								if(!HasParent(fi, listRes))
									fi.m_idParent = "";
							}
							// Result still holds the status of the last GetAccessLevel or
							// GetUserByID call in the loop, which may have failed, so it is
							// explicitly set to OK after the payload is stored.
							Result.m_objResult = listRes;
							Result.OK();
			            }//if result ok
			        }//if result ok
				}
				finally
				{
					// Released before the outer finally runs, so CloseUnusedConnections happens
					// outside the lock.
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			finally
			{
				// Runs on every exit path, including early returns and caught exceptions. No other
				// method in this class calls it.
				ODSWS.Global.m_Storage.CloseUnusedConnections();
			}
			return Result;
		}//SyncFolders

		/// <summary>
		/// Linear search of the result list for vFolderInfo's parent. An empty parent ID matches
		/// only an entry whose own ID is empty.
		/// </summary>
		private bool HasParent(FolderInfo vFolderInfo, ArrayList listResult)
		{
			foreach(FolderInfo fi in listResult)
			{
				if(fi.m_idFolder == vFolderInfo.m_idParent)
					return true;
			}
			return false;
		}//HasParent

		/// <summary>
		/// Creates a user for an authenticated admin, within the licensed user count. The order is
		/// fixed: registration check, writer lock, AuthUser with the admin's credentials,
		/// CheckAdminPermission, limit check, CreateUser, then field copy and Save. A log entry
		/// records the outcome only after admin permission is confirmed and the limit check has
		/// passed.
		/// </summary>
		public ODSCommon.Result AddUser(TransactionAuth vAuth, UserInfo vUserInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						// Checked for the login in vAuth. A non-admin gets the permission result
						// back, and nothing is logged.
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
                            //check users limit
                            Result = ODSWS.Global.m_Storage.GetUsersCount();
		                    // Returning here or at the limit check skips the log entry further
		                    // down.
		                    if(!Result.IsOK())
								return Result;
		                    int nUsers = (int)Result.m_objResult;
		                    // Compares against users that already exist. With a limit of 25, 24
		                    // existing users lets one more be added and 25 refuses, so at most 25
		                    // exist. GetUsersLimit runs inside the held lock and does not take it
		                    // again.
		                    if(GetUsersLimit() <= nUsers)
		                    {
		                    	Result.UsersLimit();
								return Result;
		                    }
							// CreateUser receives only the login; the other fields are set on the
							// returned object and persisted together by Save.
							Result = ODSWS.Global.m_Storage.CreateUser(vUserInfo.m_strLogin);
							if(Result.IsOK())
							{
								User = (User)Result.m_objResult;
								User.m_strPassword = vUserInfo.m_strPassword;
								User.m_strFirstName = vUserInfo.m_strFirstName;
								User.m_strLastName = vUserInfo.m_strLastName;
								User.m_strEmail = vUserInfo.m_strEmail;
								User.m_strDetails = vUserInfo.m_strDetails;
								// The last sync time starts at the creation moment in UTC.
								User.m_dtLastSyncTime = DateTime.UtcNow;
								User.m_bIsAdmin = vUserInfo.m_bIsAdmin;
								//AD data
								User.m_strADUserName = vUserInfo.m_strADUserName;
								User.m_strADUserDomain = vUserInfo.m_strADUserDomain;
								User.m_strADUserFullName = vUserInfo.m_strADUserFullName;
								Result = User.Save();
							}//if user created
							// Logged under the requested login even when creation failed; the
							// suffix carries the failing step's error code and text.
							string strLog = String.Format("Add user {0}", vUserInfo.m_strLogin);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							// AddLog's own result is ignored, so a logging failure does not change
							// what the caller sees.
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}//if admin
					}//if user authenticated
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//AddUser

		/// <summary>
		/// Loads the user named strUser and overwrites every editable field from vUserInfo,
		/// including the login itself, so a different m_strLogin renames the account.
		/// m_dtLastSyncTime is left as stored.
		/// </summary>
		public ODSCommon.Result UpdateUser(TransactionAuth vAuth, string strUser, UserInfo vUserInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.GetUser(strUser);
							if(Result.IsOK())
							{
								User = (User)Result.m_objResult;
								User.m_strLogin = vUserInfo.m_strLogin;
								User.m_strPassword = vUserInfo.m_strPassword;
								User.m_strFirstName = vUserInfo.m_strFirstName;
								User.m_strLastName = vUserInfo.m_strLastName;
								User.m_strEmail = vUserInfo.m_strEmail;
								User.m_strDetails = vUserInfo.m_strDetails;
								User.m_bIsAdmin = vUserInfo.m_bIsAdmin;
								//AD data
								User.m_strADUserName = vUserInfo.m_strADUserName;
								User.m_strADUserDomain = vUserInfo.m_strADUserDomain;
								User.m_strADUserFullName = vUserInfo.m_strADUserFullName;
								Result = User.Save();
							}//if user loaded
							// The log names the login from vUserInfo, so a renamed user is logged
							// under the new name.
							string strLog = String.Format("Update user {0}", vUserInfo.m_strLogin);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}//if admin
					}//if authenticated
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//UpdateUser

		/// <summary>
		/// Deletes a user after the admin checks. Unlike AddUser and UpdateUser, the log entry is
		/// written once authentication succeeds, so a non-admin's attempt is logged with the
		/// permission failure appended.
		/// </summary>
		public ODSCommon.Result DeleteUser(TransactionAuth vAuth, string strUser)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.DeleteUser(strUser);
						// Sits inside the authentication branch but outside the admin branch; see
						// the method note.
						string strLog = String.Format("Delete user {0}", strUser);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}//if admin
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//DeleteUser

		/// <summary>
		/// Creates a group named strGroup and saves it. The outcome, with any create or save error
		/// appended, is logged once admin permission is confirmed.
		/// </summary>
		public ODSCommon.Result AddGroup(TransactionAuth vAuth, string strGroup)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.CreateGroup(strGroup);
							if(Result.IsOK())
							{
								Group Group = (Group)Result.m_objResult;
								Result = Group.Save();
							}
							string strLog = String.Format("Add group {0}", strGroup);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//AddGroup

		/// <summary>
		/// Looks the group up by strGroup and renames it to strName. The log records strGroup, not
		/// the new name.
		/// </summary>
		public ODSCommon.Result UpdateGroup(TransactionAuth vAuth, string strGroup, string strName)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.GetGroup(strGroup);
							if(Result.IsOK())
							{
								Group Group = (Group)Result.m_objResult;
								Group.m_strName = strName;
								Result = Group.Save();
							}
							string strLog = String.Format("Update group {0}", strGroup);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//UpdateGroup
		/// <summary>
		/// Same shape as DeleteUser: any authenticated caller's attempt is logged, with the admin
		/// or deletion error appended.
		/// </summary>
		public ODSCommon.Result DeleteGroup(TransactionAuth vAuth, string strGroup)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.DeleteGroup(strGroup);
						string strLog = String.Format("Delete group {0}", strGroup);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//Delete Group

		/// <summary>
		/// Adds strUser to strGroup when bAdd is true and removes it when false, through one
		/// storage call. Any authenticated attempt is logged.
		/// </summary>
		public ODSCommon.Result AssignGroup(TransactionAuth vAuth, string strGroup, string strUser, bool bAdd)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.AssignGroup(strGroup, strUser, bAdd);
						// The log wording follows bAdd even when the admin check failed and no
						// assignment was made.
						string strLog;
						if(bAdd)
							strLog = String.Format("Assign user {0} to group {1}", strUser, strGroup);
						else
							strLog = String.Format("Remove user {0} from group {1}", strUser, strGroup);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//AssignGroup

		/// <summary>
		/// Creates a folder with the ID from vFolderInfo. A non-empty m_strOwnerUserID is resolved
		/// through GetUser, so it is a login, and the stored owner becomes that user's numeric ID
		/// as a string.
		/// </summary>
		public ODSCommon.Result AddFolder(TransactionAuth vAuth, 
			FolderInfo vFolderInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							// With no owner given, Result still holds the admin-check result, and
							// OwnerUser below is read from its payload. The null test on the owner
							// line then stores an empty owner.
							if(vFolderInfo.m_strOwnerUserID.Length != 0)
								Result = ODSWS.Global.m_Storage.GetUser(vFolderInfo.m_strOwnerUserID);
							if(Result.IsOK())
							{
								User OwnerUser = (User)Result.m_objResult;
								// A failed owner lookup skips creation, and that lookup's error is
								// what gets logged and returned.
								Result = ODSWS.Global.m_Storage.CreateFolder(vFolderInfo.m_idFolder);
								if(Result.IsOK())
								{
									Folder Folder = (Folder)Result.m_objResult;
									Folder.m_strName = 
										vFolderInfo.m_strFolderName;
									Folder.m_eType = 
										(Folder.TYPE)vFolderInfo.m_iType;
									Folder.m_idParent = 
										vFolderInfo.m_idParent;
									Folder.m_idOwnerUser = 
										OwnerUser==null ? "" : OwnerUser.m_ID.ToString();
									Folder.m_bInheritParentAccess = 
										vFolderInfo.m_bInheritParentAccess;
									Result = Folder.Save();
								}
							}
							string strLog = String.Format("Add Folder {0}({1})", 
								vFolderInfo.m_idFolder, vFolderInfo.m_strFolderName);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//AddFolder

		/// <summary>
		/// Same flow as AddFolder, but it loads the existing folder with GetFolder and overwrites
		/// name, type, parent and inherit flag from vFolderInfo.
		/// </summary>
		public ODSCommon.Result UpdateFolder(TransactionAuth vAuth, 
			FolderInfo vFolderInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							if(vFolderInfo.m_strOwnerUserID.Length != 0)
								Result = ODSWS.Global.m_Storage.GetUser(vFolderInfo.m_strOwnerUserID);
							if(Result.IsOK())
							{
								User OwnerUser = (User)Result.m_objResult;
								Result = ODSWS.Global.m_Storage.GetFolder(vFolderInfo.m_idFolder);
								if(Result.IsOK())
								{
									Folder Folder = (Folder)Result.m_objResult;
									Folder.m_strName = 
										vFolderInfo.m_strFolderName;
									Folder.m_eType = 
										(Folder.TYPE)vFolderInfo.m_iType;
									Folder.m_idParent = 
										vFolderInfo.m_idParent;
									// An update that supplies no owner login keeps the folder's
									// current owner.
									Folder.m_idOwnerUser = 
										OwnerUser==null ? Folder.m_idOwnerUser : OwnerUser.m_ID.ToString();
									Folder.m_bInheritParentAccess = 
										vFolderInfo.m_bInheritParentAccess;
									Result = Folder.Save();
								}
							}
							string strLog = String.Format("Update Folder {0}({1})", 
								vFolderInfo.m_idFolder, vFolderInfo.m_strFolderName);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//UpdateFolder
		/// <summary>
		/// Deletes by folder ID after the admin checks; any authenticated attempt is logged.
		/// </summary>
		public ODSCommon.Result DeleteFolder(TransactionAuth vAuth, 
			string idFolder)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.DeleteFolder(idFolder);
						string strLog = String.Format("Delete Folder {0}", idFolder);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//DeleteFolder

		/// <summary>
		/// Stores one ACL record that links a source of type eSrcType to a destination of type
		/// eDestType at level eLevel. Any authenticated attempt is logged, with the enum names
		/// rendered by ToString.
		/// </summary>
		public ODSCommon.Result SetAccessLevel(TransactionAuth vAuth, 
			DordaVio.Storage.ACCESS_OBJECT eSrcType, string strSrc, 
			DordaVio.Storage.ACCESS_OBJECT eDestType, string strDest, 
			DordaVio.Storage.ACCESS_LEVEL eLevel)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							ACL ACL = new ACL();
							ACL.m_eSrcType = eSrcType;
							ACL.m_strSrc = strSrc;
							ACL.m_eDestType = eDestType;
							ACL.m_strDest = strDest;
							ACL.m_eLevel = eLevel;
							Result = ODSWS.Global.m_Storage.SetAccessLevel(ACL);
						}
						string strLog = String.Format("Set access level({0}) from {1}({2}) to {3}({4})", 
							eLevel.ToString(), eSrcType.ToString(), strSrc, eDestType.ToString(), strDest);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//SetAccessLevel

		/// <summary>
		/// Builds the same record as SetAccessLevel and passes it to RemoveACL, so eLevel is part
		/// of what storage receives.
		/// </summary>
		public ODSCommon.Result RemoveAccessLevel(TransactionAuth vAuth, 
			DordaVio.Storage.ACCESS_OBJECT eSrcType, string strSrc, 
			DordaVio.Storage.ACCESS_OBJECT eDestType, string strDest, 
			DordaVio.Storage.ACCESS_LEVEL eLevel)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							ACL ACL = new ACL();
							ACL.m_eSrcType = eSrcType;
							ACL.m_strSrc = strSrc;
							ACL.m_eDestType = eDestType;
							ACL.m_strDest = strDest;
							ACL.m_eLevel = eLevel;
							Result = ODSWS.Global.m_Storage.RemoveACL(ACL);
						}
						string strLog = String.Format("Remove access level({0}) from {1}({2}) to {3}({4})", 
							eLevel.ToString(), eSrcType.ToString(), strSrc, eDestType.ToString(), strDest);
						if(!Result.IsOK())
							strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
						ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//RemoveAccessLevel

		/// <summary>
		/// Returns storage's user list for an admin. Here and in LoadGroups, LoadFolders,
		/// LoadACLList and GetGroupUsers, the log call sits outside the authentication branch, so
		/// failed logins are logged under the login the caller supplied.
		/// </summary>
		public ODSCommon.Result LoadUsers(TransactionAuth vAuth)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.GetUsers();
					}
					// String.Format with no arguments returns the text unchanged.
					string strLog = String.Format("Load users");
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadUsers
		/// <summary>
		/// Same flow as LoadUsers, returning GetGroups' payload unchanged.
		/// </summary>
		public ODSCommon.Result LoadGroups(TransactionAuth vAuth)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.GetGroups();
					}
					string strLog = String.Format("Load groups");
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadGroups
		/// <summary>
		/// Lists the folders owned by one user as FolderInfo records. strOwnerUserID is a login,
		/// resolved through GetUser to the numeric ID that storage filters by; an empty value
		/// passes an empty owner ID instead.
		/// </summary>
		public ODSCommon.Result LoadFolders(TransactionAuth vAuth, 
			string strOwnerUserID)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							// With an empty owner, Result is still the admin-check result, and the
							// branch below reads OwnerUser from its payload.
							if(strOwnerUserID.Length != 0)
								Result = ODSWS.Global.m_Storage.GetUser(strOwnerUserID);
							if(Result.IsOK())
							{
								User OwnerUser = (User)Result.m_objResult;
								if(OwnerUser != null)
									Result = ODSWS.Global.m_Storage.GetFoldersByOwner(OwnerUser.m_ID.ToString());
								else
									Result = ODSWS.Global.m_Storage.GetFoldersByOwner("");
								if(Result.IsOK())
								{
									ArrayList listRes = new ArrayList();
									ArrayList listFolders = (ArrayList)Result.m_objResult;
									IEnumerator enumFolders = listFolders.GetEnumerator();
									enumFolders.Reset();
									while(enumFolders.MoveNext())
									{
										Folder Folder = (Folder)enumFolders.Current;
										FolderInfo FolderInfo = new FolderInfo();
										FolderInfo.m_idFolder = Folder.m_ID;
										FolderInfo.m_strFolderName = Folder.m_strName;
										FolderInfo.m_iType = (int)Folder.m_eType;
										// The record carries the login the caller passed, not the
										// stored numeric owner ID. The access level and owner name
										// fields are not set here.
										FolderInfo.m_strOwnerUserID = strOwnerUserID;
										FolderInfo.m_idParent = Folder.m_idParent;
										FolderInfo.m_bInheritParentAccess = Folder.m_bInheritParentAccess;
										listRes.Add(FolderInfo);
									}
									Result.m_objResult = listRes;
								}
							}
						}
					}
					string strLog = String.Format("Load folders");
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadFolders

		/// <summary>
		/// Returns storage.LoadLog's entries for dtLastUpdate after the admin checks. It writes no
		/// log entry of its own.
		/// </summary>
		public ODSCommon.Result LoadLog(TransactionAuth vAuth, 
			System.DateTime dtLastUpdate)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.LoadLog(dtLastUpdate);
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadLog

		/// <summary>
		/// Converts each stored ACL into an ACLInfo, with the source type, destination type and
		/// level cast to int.
		/// </summary>
		public ODSCommon.Result LoadACLList(TransactionAuth vAuth)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.GetACLList();
							if(Result.IsOK())
							{
								ArrayList listRes = new ArrayList();
								ArrayList listACL = (ArrayList)Result.m_objResult;
								IEnumerator enumACL = listACL.GetEnumerator();
								enumACL.Reset();
								while(enumACL.MoveNext())
								{
									ACL ACL = (ACL)enumACL.Current;
									ACLInfo ACLInfo = new ACLInfo();
									ACLInfo.m_strSrc = ACL.m_strSrc;
									ACLInfo.m_iSrcType = (int)ACL.m_eSrcType;
									ACLInfo.m_strDest = ACL.m_strDest;
									ACLInfo.m_iDestType = (int)ACL.m_eDestType;
									ACLInfo.m_iLevel = (int)ACL.m_eLevel;
									listRes.Add(ACLInfo);
								}
								Result.m_objResult = listRes;
							}
						}
					}
					string strLog = String.Format("Load ACL list");
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadACLList

		/// <summary>
		/// Returns strGroup's members as storage reports them; the call is logged whether or not
		/// authentication passed.
		/// </summary>
		public ODSCommon.Result GetGroupUsers(TransactionAuth vAuth, 
			string strGroup)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
							Result = ODSWS.Global.m_Storage.GetGroupUsers(strGroup);
					}
					string strLog = String.Format("Get {0} group users", strGroup);
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//GetGroupUsers

		/// <summary>
		/// Checks raw credentials and admin permission without performing any action or writing a
		/// log; CheckAdminPermission's Result is the answer. It still requires an OK or trial
		/// registration.
		/// </summary>
		public ODSCommon.Result CheckAdmin(string strLogin, string strPassword)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = strLogin;
					User.m_strPassword = strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(strLogin);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//CheckAdmin

		/// <summary>
		/// Creates a group calendar: a folder of type GROUP_CALENDAR with no parent and no owner,
		/// whose member folder IDs are stored separately. The member list is written only after the
		/// folder saves successfully.
		/// </summary>
		public ODSCommon.Result AddGroupCalendar(TransactionAuth vAuth, 
			GroupCalendarInfo vGroupCalendarInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							// The calendar's folder ID comes from the caller, as in AddFolder.
							Result = ODSWS.Global.m_Storage.CreateFolder(vGroupCalendarInfo.m_idFolder);
							if(Result.IsOK())
							{
								Folder Folder = (Folder)Result.m_objResult;
								Folder.m_strName = vGroupCalendarInfo.m_strName;
								Folder.m_eType = Folder.TYPE.GROUP_CALENDAR;
								Folder.m_idParent = "";
								// The empty owner makes SyncFolders report this folder as shared
								// to any user with read access on it.
								Folder.m_idOwnerUser = "";
								Result = Folder.Save();
								if(Result.IsOK())
									Result = ODSWS.Global.m_Storage.UpdateGroupCalendarFolders(vGroupCalendarInfo.m_idFolder, vGroupCalendarInfo.m_listIDs);
							}
							string strLog = String.Format("Add GroupCalendar {0}({1})", 
								vGroupCalendarInfo.m_idFolder, vGroupCalendarInfo.m_strName);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//AddGroupCalendar

		/// <summary>
		/// Renames the calendar folder and replaces its member IDs with m_listIDs; type, parent and
		/// owner stay as stored. This method does not check that the folder is of type
		/// GROUP_CALENDAR.
		/// </summary>
		public ODSCommon.Result UpdateGroupCalendar(TransactionAuth vAuth, 
			GroupCalendarInfo vGroupCalendarInfo)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.GetFolder(vGroupCalendarInfo.m_idFolder);
							if(Result.IsOK())
							{
								Folder Folder = (Folder)Result.m_objResult;
								Folder.m_strName = vGroupCalendarInfo.m_strName;
								Result = Folder.Save();
								if(Result.IsOK())
									Result = ODSWS.Global.m_Storage.UpdateGroupCalendarFolders(vGroupCalendarInfo.m_idFolder, vGroupCalendarInfo.m_listIDs);
							}
							string strLog = String.Format("Update GroupCalendar {0}({1})", 
								vGroupCalendarInfo.m_idFolder, vGroupCalendarInfo.m_strName);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//UpdateGroupCalendar

		/// <summary>
		/// Delegates removal to storage.DeleteGroupCalendar. Unlike the other delete methods, the
		/// log entry is written only once admin permission is confirmed.
		/// </summary>
		public ODSCommon.Result DeleteGroupCalendar(TransactionAuth vAuth, 
			string strID)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							Result = ODSWS.Global.m_Storage.DeleteGroupCalendar(strID);
							string strLog = String.Format("Delete GroupCalendar {0}", strID);
							if(!Result.IsOK())
								strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
							ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
						}
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//DeleteGroupCalendar

		/// <summary>
		/// Returns a GroupCalendarInfo for each folder of type GROUP_CALENDAR, each carrying its
		/// member folder IDs.
		/// </summary>
		public ODSCommon.Result LoadGroupCalendars(TransactionAuth vAuth)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
						if(Result.IsOK())
						{
							ArrayList listRes = new ArrayList();
							Result = ODSWS.Global.m_Storage.GetFoldersByType(Folder.TYPE.GROUP_CALENDAR);
							if(Result.IsOK())
							{
								ArrayList listFolders = (ArrayList)Result.m_objResult;
								IEnumerator enumFolders = listFolders.GetEnumerator();
								while(enumFolders.MoveNext())
								{
									Folder Folder = (Folder)enumFolders.Current;
									// A calendar whose member lookup fails is left out of the
									// result rather than failing the call.
									Result = ODSWS.Global.m_Storage.GetGroupCalendarIDs(Folder.m_ID);
									if(Result.IsOK())
									{
										GroupCalendarInfo GroupCalendarInfo = new GroupCalendarInfo();
										GroupCalendarInfo.m_idFolder = Folder.m_ID;
										GroupCalendarInfo.m_strName = Folder.m_strName;
										GroupCalendarInfo.m_listIDs = (ArrayList)Result.m_objResult;
										listRes.Add(GroupCalendarInfo);
									}
								}
								// Replaces any failed status left by the last member lookup, so
								// the list built so far is returned as OK.
								Result.OK();
							}
							// Assigned outside the success branch: if GetFoldersByType failed, the
							// caller gets that error status with an empty list as payload.
							Result.m_objResult = listRes;
						}
					}
					string strLog = String.Format("Load group calendars");
					if(!Result.IsOK())
						strLog += String.Format("({0}: {1})", Result.m_eErrorCode, Result.m_strErrorString);
					ODSWS.Global.m_Storage.AddLog(vAuth.m_strLogin, DateTime.UtcNow, strLog);
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//LoadGroupCalendars

        /// <summary>
        /// Sets the attachment quota after the usual admin checks. No log entry is written.
        /// </summary>
        public ODSCommon.Result SetAttachQuota(TransactionAuth vAuth, int iAttachQuota)
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
                m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					User User = new User();
					User.m_strLogin = vAuth.m_strLogin;
					User.m_strPassword = vAuth.m_strPassword;
					Result = ODSWS.Global.m_Storage.AuthUser(User);
					if(Result.IsOK())
						Result = ODSWS.Global.m_Storage.CheckAdminPermission(vAuth.m_strLogin);
					// This test sits outside the authentication branch but still gates correctly,
					// because a failed AuthUser leaves Result not OK.
					if(Result.IsOK())
						Result = ODSWS.Global.m_Storage.SetAttachQuota(iAttachQuota);
                }
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
        }//SetAttachQuota
        /// <summary>
        /// Needs only an OK or trial registration; no credentials are checked.
        /// </summary>
        public ODSCommon.Result GetAttachQuota()
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            try
			{
				Result = CheckRegistration();
                if(!Result.IsOK() && !Result.IsTrial())
					return Result;
                m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
                    Result = ODSWS.Global.m_Storage.GetAttachQuota();
                }
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
        }//GetAttachQuota
        /// <summary>
        /// Checks neither registration nor credentials; it only runs under the lock.
        /// </summary>
        public ODSCommon.Result GetStorageID()
        {
            ODSCommon.Result Result = new ODSCommon.Result();
            try
			{
                m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
                    Result = ODSWS.Global.m_Storage.GetStorageID();
                }
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
        }//GetStorageID

		//////////////////////////////////////////////////////////////////////////////
		// Outlook
		//////////////////////////////////////////////////////////////////////////////
		private ODSCommon.Result CheckAuth(TransactionAuth auth)
		{
			// Discards the user ID for callers that only need the status.
			int nUserId = 0;
			return CheckAuth(auth, out nUserId);
		}
		/// <summary>
		/// Authenticates a client after the registration check by comparing the given password with
		/// the stored one. It takes no lock itself; every caller in this class holds the writer
		/// lock around it.
		/// </summary>
		private ODSCommon.Result CheckAuth(TransactionAuth auth, out int userId)
		{
			// Stays -1 when the registration check fails or the login is not found.
			userId = -1;
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				Result = CheckRegistration();
				// During a trial, the trial status is replaced by GetUser's result, so callers
				// that test IsOK pass. An expired status is returned unchanged and fails their
				// check.
				if(Result.IsOK() || Result.IsTrial())
				{
					Result = ODSWS.Global.m_Storage.GetUser(auth.m_strLogin);
					if(Result.IsOK())
					{
						User User = (User)Result.m_objResult;
						// Set before the password check, so a wrong password still reports the
						// user's ID alongside the AccessDenied status.
						userId = User.m_ID;
						if(auth.m_strPassword != User.m_strPassword)
						{
							Result.AccessDenied("Wrong password.");
						}
					}
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}

		/// <summary>
		/// Tells a client what to do with one item in folder parentId, given the client's modify
		/// time, and returns the command as a long in m_objResult. Read access on the parent is
		/// required, and edit access decides whether client changes may be uploaded.
		/// </summary>
		public ODSCommon.Result ProcessModifiedItem(TransactionAuth auth, 
			string itemId, string parentId, System.DateTime modifyTime)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				// The lock is taken before CheckAuth because authentication itself reads storage.
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					Result = CheckAuth(auth);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, parentId);
						if(Result.IsOK())
						{
							Storage.ACCESS_LEVEL eAccess = (Storage.ACCESS_LEVEL)Result.m_objResult;
							// With less than read access, the else branch below tells the client
							// to delete its copy, and Result keeps GetAccessLevel's OK status.
							if(eAccess >= Storage.ACCESS_LEVEL.READ)
							{
								Result = ODSWS.Global.m_Storage.GetItem(itemId);
								if(Result.IsOK())
								{
									// Read-only users are always sent Download, so their copy
									// follows storage.
									if(eAccess >= Storage.ACCESS_LEVEL.EDIT)
									{
										Item Item = (Item)Result.m_objResult;
										// Example: storage at 10:00 and client at 10:05 gives
										// Upload; storage at 10:05 and client at 10:00 gives
										// Download; equal times give Keep. SetItemData records
										// server UTC time, so client times are compared against
										// that clock.
										if(Item.m_modifyTime < modifyTime)
											Result.m_objResult = (long)OutlookItemCommand.Upload;
										else if(Item.m_modifyTime > modifyTime)
											Result.m_objResult = (long)OutlookItemCommand.Download;
										else
											Result.m_objResult = (long)OutlookItemCommand.Keep;
									}
									else//if no write access download
										Result.m_objResult = (long)OutlookItemCommand.Download;
								}
								else//if item not exists
								{
									// A deleted item is removed from the client even for editors.
									// Any other GetItem failure is treated as a missing item:
									// uploaded if the user can edit, otherwise removed from the
									// client.
									if(Result.IsDeleted())
										Result.m_objResult = (long)OutlookItemCommand.Delete;
									else if(eAccess >= Storage.ACCESS_LEVEL.EDIT)
										Result.m_objResult = (long)OutlookItemCommand.Upload;
									else//no write
										Result.m_objResult = (long)OutlookItemCommand.Delete;
								}
								// A failed GetItem has been turned into a command, so the status
								// is reset to OK.
								Result.OK();
							}
							else 
								Result.m_objResult = (long)OutlookItemCommand.Delete;//denied;
						}//if acl found
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
				// Cleared so a partly set command is not read as an answer.
				Result.m_objResult = null;
			}
			return Result;
		}//ProcessModifiedItem
		/// <summary>
		/// Returns the item's metadata string after two access checks: read access on parentId,
		/// then ItemAccess, which can lower the level when the item is stored elsewhere.
		/// </summary>
		public ODSCommon.Result GetItemData(TransactionAuth auth, 
			string itemId, string parentId)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					Result = CheckAuth(auth);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, parentId);
						if(Result.IsOK())
						{
							Storage.ACCESS_LEVEL eAccess = (Storage.ACCESS_LEVEL)Result.m_objResult;
							if(eAccess >= Storage.ACCESS_LEVEL.READ)
							{
								Result = ODSWS.Global.m_Storage.GetItem(itemId);
								// A failed GetItem skips ItemAccess and reaches the else branch
								// below, keeping its own error status with a null payload.
								if(Result.IsOK() && ItemAccess(auth, (Item)Result.m_objResult, parentId, eAccess) < Storage.ACCESS_LEVEL.READ)
									Result.AccessDenied();
								if(Result.IsOK())
								{
									Item Item = (Item)Result.m_objResult;
									Result.m_objResult = Item.MetaData;
								}
								else
									Result.m_objResult = null;
							}
							else 
								Result.AccessDenied();
						}//if acl found
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//GetItemData

		/// <summary>
		/// Writes data into item itemId under folder parentId, creating the item if storage reports
		/// it not found. An existing item needs edit access after ItemAccess lowers it; a new item
		/// needs edit access on parentId.
		/// </summary>
		public ODSCommon.Result SetItemData(TransactionAuth auth, 
			string itemId, string parentId, string data)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					Result = CheckAuth(auth);
					if(Result.IsOK())
					{
						Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, parentId);
						if(Result.IsOK())
						{
							Storage.ACCESS_LEVEL eAccess = (Storage.ACCESS_LEVEL)Result.m_objResult;
							Result = ODSWS.Global.m_Storage.GetItem(itemId);
							if(Result.IsOK())
								eAccess = ItemAccess(auth, (Item)Result.m_objResult, parentId, eAccess);
							// Only a not-found status leads to creation. Any other GetItem failure
							// passes both branches and is returned with a null payload.
							if(Result.IsNotFound())//if not set access to edit and create
							{
								if(eAccess >= Storage.ACCESS_LEVEL.EDIT)
								{
									Result = ODSWS.Global.m_Storage.CreateItem(itemId);
									// A new item will live in parentId, so the parent's edit right
									// applies and ItemAccess is not consulted.
									eAccess = Storage.ACCESS_LEVEL.EDIT;
								}
								else
									Result.AccessDenied();
							}
							if(Result.IsOK())//if created
							{
								if(eAccess >= Storage.ACCESS_LEVEL.EDIT)
								{
									Item Item = (Item)Result.m_objResult;
									// Saving sets the owner folder to parentId, so an item reached
									// through a group calendar or another folder ends up stored in
									// parentId after this write.
									Item.m_idOwnerFolder = parentId;
									Item.MetaData = data;
									// The stored time comes from the server's UTC clock, not the
									// client's; ProcessModifiedItem later compares client times
									// against it.
									Item.m_modifyTime = System.DateTime.UtcNow;
									Result = Item.Save();
								}
								else
									Result.AccessDenied();
							}
							// The caller only gets a status; the saved item is not returned.
							Result.m_objResult = null;
						}//if acl found
					}
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
			}
			return Result;
		}//SetItemData

		//access to an item reached through parentId: the item must lie there or in a member folder of
		//that group calendar, else the caller's access to its own folder bounds eAccess
		private Storage.ACCESS_LEVEL ItemAccess(TransactionAuth auth, Item Item, string parentId, Storage.ACCESS_LEVEL eAccess)
		{
			// Example: an item whose m_idOwnerFolder equals parentId keeps eAccess with no further
			// storage calls.
			if(Item.m_idOwnerFolder == parentId)
				return eAccess;
			// For an ordinary folder the member lookup may return an empty list or fail, and the
			// check falls through to the item's own folder.
			ODSCommon.Result Result = ODSWS.Global.m_Storage.GetGroupCalendarIDs(parentId);
			if(Result.IsOK() && ((ArrayList)Result.m_objResult).Contains(Item.m_idOwnerFolder))
				return eAccess;
			Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, Item.m_idOwnerFolder);
			if(!Result.IsOK())
				return Storage.ACCESS_LEVEL.NONE;
			// Example: EDIT reached through parentId but only READ on the item's own folder gives
			// READ, the lower of the two by enum value.
			return (Storage.ACCESS_LEVEL)Math.Min((int)eAccess, (int)(Storage.ACCESS_LEVEL)Result.m_objResult);
		}//ItemAccess

		/// <summary>
		/// Linear search by ID that returns null when absent. Callers use null both for "not stored
		/// yet" and for "parent unknown".
		/// </summary>
		private DordaVio.Folder FindFolder(string id, ArrayList folders)
		{
			IEnumerator i = folders.GetEnumerator();
			while(i.MoveNext())
			{
				DordaVio.Folder folder = (DordaVio.Folder)i.Current;
				if(folder.m_ID == id)
					return folder;
			}
			return null;
		}//FindFolder

		/// <summary>
		/// The same linear search over the client's folder entries, matching on their id field.
		/// </summary>
		private OutlookFolder FindOutlookFolder(string id, ArrayList folders)
		{
			IEnumerator i = folders.GetEnumerator();
			while(i.MoveNext())
			{
				OutlookFolder folder = (OutlookFolder)i.Current;
				if(folder.id == id)
					return folder;
			}
			return null;
		}//FindOutlookFolder
		/// <summary>
		/// Reconciles the client's folder entries for the authenticated user and returns the
		/// folders shared with them as SharedFolder entries; registration is checked inside
		/// CheckAuth. A folder is created only if its parent ID is empty or the parent is already
		/// stored. New folders join listAllFolders, so a parent listed earlier can serve a child
		/// listed later, while a child listed before its parent is skipped.
		/// </summary>
		public ODSCommon.Result SyncFolders(TransactionAuth auth, ArrayList folders)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					int nUser = 0;
					// nUser is the caller's numeric ID; folder ownership is compared against its
					// string form throughout.
					Result = CheckAuth(auth, out nUser);
					if(!Result.IsOK())
						return Result;
					Result = ODSWS.Global.m_Storage.GetFolders();
					if(Result.IsOK())
					{
						ArrayList listRes = new ArrayList();
						IEnumerator i = null;
						ArrayList listAllFolders = (ArrayList)Result.m_objResult;
						//update modified folders
						i = folders.GetEnumerator();
						while(i.MoveNext())
						{
							OutlookFolder OutlookFolder = (OutlookFolder)i.Current;
							// An empty parent ID means a root, so FindFolder's result matters only
							// for non-empty parent IDs.
							DordaVio.Folder FolderParent = FindFolder(OutlookFolder.parentId, listAllFolders);
							DordaVio.Folder Folder = FindFolder(OutlookFolder.id, listAllFolders);
							if((OutlookFolder.parentId.Length == 0 || (FolderParent != null)) &&
									Folder == null)//create new folder
							{
								Result = ODSWS.Global.m_Storage.CreateFolder(OutlookFolder.id);
								if(Result.IsOK())
								{
									DordaVio.Folder NewFolder = (DordaVio.Folder)Result.m_objResult;
									NewFolder.m_eType = (DordaVio.Folder.TYPE)OutlookFolder.type;
									NewFolder.m_idOwnerUser = nUser.ToString();
									NewFolder.m_strName = OutlookFolder.name;
									NewFolder.m_idParent = OutlookFolder.parentId;
									Result = NewFolder.Save();
									// Added so later client entries can find this folder as their
									// parent, and so the delete pass below finds it in the client
									// list and keeps it.
									if(Result.IsOK())
										listAllFolders.Add(NewFolder);
								}//if created ok
							}
							else if((OutlookFolder.parentId.Length == 0 || (FolderParent != null)) &&
									Folder != null)
							{
								//if its user folder update it
                                if(Folder.m_idOwnerUser == nUser.ToString())
								{
									// Only the caller's own folders are updated; a listed folder
									// owned by someone else is left as is. Unlike the other
									// SyncFolders, the inherit flag is not touched and Save's
									// result is ignored.
									Folder.m_eType = (DordaVio.Folder.TYPE)OutlookFolder.type;
									Folder.m_idOwnerUser = nUser.ToString();
									Folder.m_strName = OutlookFolder.name;
									Folder.m_idParent = OutlookFolder.parentId;
									Folder.Save();
								}
							}
						}//while
						// Second pass over the stored folders, including those just created.
						i = listAllFolders.GetEnumerator();
						while(i.MoveNext())
						{
							DordaVio.Folder Folder = (DordaVio.Folder)i.Current;
							// Every folder not owned by the caller, including folders with an
							// empty owner, is a candidate shared folder.
							if(Folder.m_idOwnerUser != nUser.ToString())
							{
								Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, Folder.m_ID);
								if(Result.IsOK())
								{
									Storage.ACCESS_LEVEL eAccessLevel = (Storage.ACCESS_LEVEL)Result.m_objResult;
									if(eAccessLevel >= Storage.ACCESS_LEVEL.READ)
									{
										string strOwnerUser = null;
										// If the owner lookup fails, owner stays null in the
										// reply.
										Result = ODSWS.Global.m_Storage.GetUserByID(Folder.m_idOwnerUser);
										if(Result.IsOK())
										{
											User User = (User)Result.m_objResult;
											strOwnerUser = User.m_strLogin;
										}
										SharedFolder SharedFolder = new SharedFolder();
										SharedFolder.id = Folder.m_ID;
										SharedFolder.parentId = Folder.m_idParent;
										SharedFolder.name = Folder.m_strName;
										SharedFolder.type = (int)Folder.m_eType;
										SharedFolder.accessLevel = (int)eAccessLevel; //read, write, delete, modify
										SharedFolder.owner = strOwnerUser;
										listRes.Add(SharedFolder);
									}//if access allowed
								}//if access granted
							}//if shared with user
							else//user's folder
							{
								// Owned folders missing from the client list are deleted from
								// storage, and DeleteFolder's result is ignored.
								OutlookFolder OutlookFolder = FindOutlookFolder(Folder.m_ID, folders);
								if(OutlookFolder == null)//not found in sended list
									ODSWS.Global.m_Storage.DeleteFolder(Folder.m_ID);//delete it(deleted by user)
							}
						}//while
						//correct parents ids
						foreach(SharedFolder parent in listRes)
						{
							// Clears parents the same way as HasParent in the other SyncFolders: a
							// shared folder whose parent is not also returned becomes a root. Only
							// parentId fields change, not the list, so both enumerations stay
							// valid.
							bool bHasParentInList = false;
							foreach(SharedFolder child in listRes)
							{
								if(child.id == parent.parentId)
								{
									bHasParentInList = true;
									break;
								}
							}
							if(bHasParentInList == false)
								parent.parentId = "";
						}
						Result.m_objResult = listRes;
						// Resets whatever status the last storage call in the loops left behind.
						Result.OK();
					}//if storage loaded
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
				Result.m_objResult = null;
			}
			return Result;
		}//SyncFolders

		/// <summary>
		/// Adds a Download command for each item changed since syncTime in each listed folder. Only
		/// the last folder's query status is returned; with an empty folder list the freshly
		/// constructed Result comes back.
		/// </summary>
		private ODSCommon.Result GetModifiedItems(ArrayList folders, System.DateTime syncTime, ref ArrayList cmds)
		{
			ODSCommon.Result result = new ODSCommon.Result();

			foreach (string strIdFolder in folders)
			{
				result = ODSWS.Global.m_Storage.GetModifiedItems(strIdFolder, syncTime);
				if(result.IsOK())
				{
					ArrayList items = (ArrayList)result.m_objResult;
					foreach(Item item in items)
					{
						cmds.Add(new ItemCmd(item.m_idItem, OutlookItemCommand.Download));
					}
				}
			}

			return result;
		}//GetModifiedItems
		/// <summary>
		/// Same as GetModifiedItems, but adds a Delete command for each item deleted since
		/// syncTime, into the same shared command list.
		/// </summary>
		private ODSCommon.Result GetDeletedItems(ArrayList folders, System.DateTime syncTime, ref ArrayList cmds)
		{
			ODSCommon.Result result = new ODSCommon.Result();

			foreach (string strIdFolder in folders)
			{
				result = ODSWS.Global.m_Storage.GetDeletedItems(strIdFolder, syncTime);
				if(result.IsOK())
				{
					ArrayList items = (ArrayList)result.m_objResult;
					foreach(Item item in items)
					{
						cmds.Add(new ItemCmd(item.m_idItem, OutlookItemCommand.Delete));
					}
				}
			}

			return result;
		}//GetDeletedItems
		/// <summary>
		/// Builds the command list for one client folder since syncTime and applies the client's
		/// deletions. When id is a group calendar, its member folders are scanned instead of id
		/// itself. The reply is a ProcessFolderResult with the commands and a new sync time, set
		/// only when the final status is OK.
		/// </summary>
		public ODSCommon.Result ProcessFolder(
			TransactionAuth auth, string id, System.DateTime syncTime, ArrayList deletedItems)
		{
			ODSCommon.Result Result = new ODSCommon.Result();
			try
			{
				m_rwLock.AcquireWriterLock(Timeout.Infinite);
				try
				{
					int nUser;
					Result = CheckAuth(auth, out nUser);
					if(Result.IsOK())
					{
						ArrayList cmds = new ArrayList();
						ArrayList arrFolders = new ArrayList();
						// For an ordinary folder the member list is empty, so id itself is used.
						// If the lookup fails, arrFolders stays empty and no changes are
						// collected.
						Result = ODSWS.Global.m_Storage.GetGroupCalendarIDs(id);
						if(Result.IsOK())
						{
							arrFolders = (ArrayList)Result.m_objResult;
							if(arrFolders.Count == 0)
								arrFolders.Add(id);
						}
						//get modified items
						Result = GetModifiedItems(arrFolders, syncTime, ref cmds);
						if(Result.IsOK())
						{
							//get deleted items
							Result = GetDeletedItems(arrFolders, syncTime, ref cmds);
							if(Result.IsOK())
							{
								Result = ODSWS.Global.m_Storage.GetAccessLevel(auth.m_strLogin, id);
								if(Result.IsOK())
								{
									Storage.ACCESS_LEVEL eAccess = (Storage.ACCESS_LEVEL)Result.m_objResult;
									// With delete rights, each item the client deleted is removed
									// from storage. Without them, each such item that still exists
									// gets a Download command so the client restores it.
									if(eAccess >= Storage.ACCESS_LEVEL.DELETE)
									{
										//delete items from storage
										foreach(ItemId item in deletedItems)
										{
											//only items stored in this folder can be deleted through it
											Result = ODSWS.Global.m_Storage.GetItem(item.id);
											if(Result.IsOK())
											{
												Item Item = (Item)Result.m_objResult;
												// An existing item stored outside id and its member
												// folders is refused and skipped. An item that
												// GetItem cannot find still goes on to DeleteItem.
												if(Item.m_idOwnerFolder != id && !arrFolders.Contains(Item.m_idOwnerFolder))
												{
													Result.AccessDenied();
													continue;
												}
											}
											//remove delete command for this item
											for(int i=0; i<cmds.Count;)
											{
												// Removes every pending command for this item, so
												// the reply does not ask the client to restore or
												// re-delete what it just deleted. The index advances
												// only when nothing was removed: for [A Download, A
												// Delete, B] and item A, both A entries go and B
												// stays.
												ItemCmd cmd = cmds[i] as ItemCmd;
												if(cmd!=null && cmd.id == item.id)
													cmds.RemoveAt(i);
												else
													i++;
											}
											// Each item's status overwrites the previous one, so
											// the final status comes from the last item processed.
											Result = ODSWS.Global.m_Storage.DeleteItem(item.id);
										}
									}
									else//download this items
									{
										foreach(ItemId item in deletedItems)
										{
											Result = ODSWS.Global.m_Storage.GetItem(item.id);
											if(Result.IsOK())
												cmds.Add(new ItemCmd(item.id, OutlookItemCommand.Download));
										}
										// Replaces a failed GetItem status left by the last item,
										// since missing items need no command.
										Result.OK();
									}//if no access to delete
								}//if acis found
							}//if deleted items found
						}
						// Without an OK status, m_objResult keeps whatever the last storage call
						// left in it.
						if(Result.IsOK())
						{
							ProcessFolderResult pfr = new ProcessFolderResult();
							pfr.cmds = cmds;
							// Windows FILETIME: 100-nanosecond intervals in UTC, taken when the
							// reply is built, after the lookups above have run.
							pfr.syncTime = System.DateTime.UtcNow.ToFileTimeUtc();
							Result.m_objResult = pfr;
						}
					}//if auth ok
				}
				finally
				{
					m_rwLock.ReleaseWriterLock();
				}
			}
			catch(Exception exc)
			{
				Result.Error(exc.Message);
				Result.m_objResult = null;
			}
			return Result;
		}//ProcessFolder	
	}//class
}//namespace
