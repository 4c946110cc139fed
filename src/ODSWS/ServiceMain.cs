/*
 * Exposes storage, admin and sync operations as SOAP web methods, each a thin adapter over the
 * translator that Global shares. Most methods wrap the caller's login and password in a
 * TransactionAuth, copy the other parameters into a translator info object or pass them straight
 * on, and return the translator's Result as is. An exception thrown inside a try becomes an ERROR
 * Result that carries the exception message, so the client gets a Result instead of a SOAP fault.
 * Time values arrive as long integers and are converted to DateTime before the translator call,
 * though not all methods use the same unit.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Web.Services;
using System.Xml.Serialization;
using ODSCommon;

namespace ODSWS
{
	/// <summary>
	/// Carries one account found by GetADUsers. XmlSerializer writes its public fields, and the
	/// XmlInclude on GetADUsers lets it travel inside the ArrayList placed in Result.m_objResult.
	/// </summary>
	public class ADUser
	{
		// Name
		public string m_strName;

		// Domain
		public string m_strDomain;

		// Full name
		public string m_strFullName;
	}
	/// <summary>
	/// Main service class
	/// </summary>
	public class ServiceMain : System.Web.Services.WebService
	{
		public ServiceMain()
		{
			InitializeComponent();
		}
		
		#region Component Designer generated code
		
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Inititalize the service
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Освободить все используемые ресурсы.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// InitializeComponent assigns nothing, so components stays null and only the base
			// disposal runs.
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		
		#endregion

		/// <summary>
		/// XmlInclude names the concrete types that may sit inside the untyped ArrayList and
		/// Result.m_objResult, so XmlSerializer can write and read them.
		/// </summary>
		[XmlInclude(typeof(ODSTransactionTranslator.FolderInfo))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[WebMethod]
		public Result SyncFoldersOld(string login, string password, System.Collections.ArrayList listFolders)
		{
			// Created before the try so the catch always has an object to mark, even when the
			// translator call never returns one.
			Result result = new Result();

			try
			{
				// Create folder info
				ODSTransactionTranslator.FolderSyncInfo info = new ODSTransactionTranslator.FolderSyncInfo();

				// Copy data
				info.m_listFolders = listFolders;
				// Unlike the newer SyncFolders, the credentials travel inside the FolderSyncInfo
				// rather than a TransactionAuth, and the one-argument translator overload is
				// called.
				info.m_strUserLogin = login;
				info.m_strPassword = password;

				// Call
				result = Global.m_Translator.SyncFolders(info);
			}
			catch(Exception e)
			{
				// Reached when the translator throws. result is still the fresh Result from the
				// start, so the client gets code ERROR, the exception's message and a null
				// m_objResult.
				result.Error(e.Message);
			}

			return result;
		}

		#region Admin methods
		/// <summary>
		/// Takes two credential pairs: login and password are only used for the TransactionAuth,
		/// while strLogin and strPassword go into the new account's UserInfo.
		/// </summary>
		[WebMethod]
		public Result AddUser(
			string login, 
			string password,
			string strLogin, 
			string strPassword,
			string strEmail,
			string strFirstName,
			string strLastName,
			string strDetails,
			bool bIsAdmin,
			string strADUserName,
			string strADUserDomain,
			string strADUserFullName
			)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.UserInfo u = new ODSTransactionTranslator.UserInfo();
				// The signature puts strEmail before the first and last names, so clients must
				// send the fields in that order even though they are copied here in a different
				// order.
				u.m_strLogin = strLogin;
				u.m_strPassword = strPassword;
				u.m_strFirstName = strFirstName;
				u.m_strLastName = strLastName;
				u.m_strEmail = strEmail;
				u.m_strDetails = strDetails;
				u.m_bIsAdmin = bIsAdmin;
				u.m_strADUserName = strADUserName;
				u.m_strADUserDomain = strADUserDomain;
				u.m_strADUserFullName = strADUserFullName;

				// Call the method
				result = Global.m_Translator.AddUser(a, u);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;

		}

		/// <summary>
		/// strUser is passed to the translator separately from the UserInfo, and the info's
		/// m_strLogin is filled from strLogin, not from strUser.
		/// </summary>
		[WebMethod]
		public Result UpdateUser(
			string login, 
			string password,
			string strUser,
			string strLogin, 
			string strPassword,
			string strEmail,
			string strFirstName,
			string strLastName,
			string strDetails,
			bool bIsAdmin,
			string strADUserName,
			string strADUserDomain,
			string strADUserFullName)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.UserInfo u = new ODSTransactionTranslator.UserInfo();
				u.m_strLogin = strLogin;
				u.m_strPassword = strPassword;
				u.m_strFirstName = strFirstName;
				u.m_strLastName = strLastName;
				u.m_strEmail = strEmail;
				u.m_strDetails = strDetails;
				u.m_bIsAdmin = bIsAdmin;
				u.m_strADUserName = strADUserName;
				u.m_strADUserDomain = strADUserDomain;
				u.m_strADUserFullName = strADUserFullName;

				// Call the method
				result = Global.m_Translator.UpdateUser(a, strUser, u);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// strLogin names the account to delete; login and password are only used for the caller's
		/// TransactionAuth.
		/// </summary>
		[WebMethod]
		public Result DeleteUser(string login, string password, string strLogin)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.DeleteUser(a, strLogin);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Only a name is sent; no group ID is taken from the caller.
		/// </summary>
		[WebMethod]
		public Result AddGroup(string login, string password, string strName)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.AddGroup(a, strName);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// strGroup and strName both go to the translator as plain strings, in that order, beside
		/// the caller's credentials.
		/// </summary>
		[WebMethod]
		public Result UpdateGroup(string login, string password, string strGroup, string strName)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.UpdateGroup(a, strGroup, strName);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		[WebMethod]
		public Result DeleteGroup(string login, string password, string strGroup)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.DeleteGroup(a, strGroup);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The folder ID comes from the caller rather than being generated here, and iType goes on
		/// as a raw int with no check.
		/// </summary>
		[WebMethod]
		public Result AddFolder(string login, string password, string strFolderID, string strName, 
			int iType, string strParentID, string strOwnerUserID, bool bInheritParentAccess)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.FolderInfo f = new ODSTransactionTranslator.FolderInfo();
				f.m_idFolder = strFolderID;
				f.m_strFolderName = strName;
				f.m_iType = iType;
				f.m_strOwnerUserID = strOwnerUserID;
				// The signature order is ID, name, type, parent, owner, inherit flag, so
				// strParentID is the sixth argument.
				f.m_idParent = strParentID;
				f.m_bInheritParentAccess = bInheritParentAccess;

				// Call the method
				result = Global.m_Translator.AddFolder(a, f);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The ArrayList that the SOAP layer built is stored by reference in the info object and
		/// handed on without any check of its elements.
		/// </summary>
		[WebMethod]
		public Result AddGroupCalendar(string login, string password, string strFolderID, 
			string strName, System.Collections.ArrayList listFolderIDs)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.GroupCalendarInfo gc = new ODSTransactionTranslator.GroupCalendarInfo();
				gc.m_idFolder = strFolderID;
				gc.m_strName = strName;
				gc.m_listIDs = listFolderIDs;

				// Call the method
				result = Global.m_Translator.AddGroupCalendar(a, gc);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Builds the same GroupCalendarInfo as AddGroupCalendar; only the translator method called
		/// differs.
		/// </summary>
		[WebMethod]
		public Result UpdateGroupCalendar(string login, string password, string strFolderID, 
			string strName, System.Collections.ArrayList listFolderIDs)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.GroupCalendarInfo gc = new ODSTransactionTranslator.GroupCalendarInfo();
				gc.m_idFolder = strFolderID;
				gc.m_strName = strName;
				gc.m_listIDs = listFolderIDs;

				// Call the method
				result = Global.m_Translator.UpdateGroupCalendar(a, gc);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Only the folder ID is sent beside the credentials.
		/// </summary>
		[WebMethod]
		public Result DeleteGroupCalendar(string login, string password, string strFolderID)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.DeleteGroupCalendar(a, strFolderID);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// XmlInclude names ArrayList and GroupCalendarInfo so that values of those types placed in
		/// m_objResult can be serialized.
		/// </summary>
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(ODSTransactionTranslator.GroupCalendarInfo))]
		[WebMethod]
		public Result LoadGroupCalendars(string login, string password)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadGroupCalendars(a);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Takes no owner parameter, unlike AddFolder.
		/// </summary>
		[WebMethod]
		public Result UpdateFolder(string login, string password, string strFolderID, string strName, 
			int iType, string strParentID, bool bInheritParentAccess)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Translate data
				ODSTransactionTranslator.FolderInfo f = new ODSTransactionTranslator.FolderInfo();
				f.m_idFolder = strFolderID;
				f.m_strFolderName = strName;
				f.m_iType = iType;
				// An empty owner ID is always sent, whatever the folder's current owner is.
				f.m_strOwnerUserID = "";
				f.m_idParent = strParentID;
				f.m_bInheritParentAccess = bInheritParentAccess;

				// Call the method
				result = Global.m_Translator.UpdateFolder(a, f);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Only the folder ID is sent beside the credentials.
		/// </summary>
		[WebMethod]
		public Result DeleteFolder(string login, string password, string strFolderID)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.DeleteFolder(a, strFolderID);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// bAdd is passed through unchanged with strGroup before strUser, in the translator's
		/// argument order.
		/// </summary>
		[WebMethod]
		public Result AssignGroup(string login, string password, string strGroup, string strUser, bool bAdd)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.AssignGroup(a, strGroup, strUser, bAdd);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Passes the group name straight through; any user list comes back in the translator's
		/// Result.
		/// </summary>
		[WebMethod]
		public Result GetGroupUsers(string login, string password, string strGroup)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.GetGroupUsers(a, strGroup);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The three ints are cast to Storage.ACCESS_OBJECT and ACCESS_LEVEL without a range check:
		/// a C# enum cast accepts any int, so an iLevel of 99 reaches the translator as
		/// (ACCESS_LEVEL)99 instead of failing here.
		/// </summary>
		[WebMethod]
		public Result SetAccessLevel(string login, string password, int iSrcType, string strSrc, 
			int iDestType, string strDest, int iLevel)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.SetAccessLevel(a, 
					(DordaVio.Storage.ACCESS_OBJECT)iSrcType, strSrc, (DordaVio.Storage.ACCESS_OBJECT)iDestType, 
					strDest, (DordaVio.Storage.ACCESS_LEVEL)iLevel);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Uses the same unchecked casts as SetAccessLevel, and a level is passed even though this
		/// call removes an entry.
		/// </summary>
		[WebMethod]
		public Result RemoveAccessLevel(string login, string password, int iSrcType, string strSrc, int iDestType, 
			string strDest, int iLevel)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.RemoveAccessLevel(a, 
					(DordaVio.Storage.ACCESS_OBJECT)iSrcType, strSrc, (DordaVio.Storage.ACCESS_OBJECT)iDestType, 
					strDest, (DordaVio.Storage.ACCESS_LEVEL)iLevel);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// XmlInclude names User, ArrayList and Result so that values of those types in m_objResult
		/// can be written.
		/// </summary>
		[XmlInclude(typeof(DordaVio.User))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(ODSCommon.Result))]
		[WebMethod]
		public Result LoadUsers(string login, string password)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadUsers(a);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// XmlInclude names Group and ArrayList for the same serialization reason.
		/// </summary>
		[XmlInclude(typeof(DordaVio.Group))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[WebMethod]
		public Result LoadGroups(string login, string password)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadGroups(a);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// strOwnerUser is passed straight through to the translator beside the caller's
		/// credentials.
		/// </summary>
		[XmlInclude(typeof(ODSTransactionTranslator.FolderInfo))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[WebMethod]
		public Result LoadFolders(string login, string password, string strOwnerUser)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadFolders(a, strOwnerUser);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// lLastUpdate is read as DateTime ticks through new DateTime(long), not as a file time
		/// like the sync methods. A value of 0 gives DateTime.MinValue, and a negative or too-large
		/// value throws ArgumentOutOfRangeException, which the catch turns into ERROR.
		/// </summary>
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(DordaVio.LogEntry))]
		[XmlInclude(typeof(DordaVio.Log))]
		[WebMethod]
		public Result LoadLog(string login, string password, long lLastUpdate)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadLog(a, new DateTime(lLastUpdate));
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// XmlInclude names ArrayList, ACLInfo and LogEntry so that values of those types in
		/// m_objResult can be written.
		/// </summary>
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(ODSTransactionTranslator.ACLInfo))]
		[XmlInclude(typeof(DordaVio.LogEntry))]
		[WebMethod]
		public Result LoadACLList(string login, string password)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.LoadACLList(a);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The translator's CheckAdmin takes the credentials as plain strings, not as a
		/// TransactionAuth. GetADUsers makes the same call as its gate.
		/// </summary>
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(DordaVio.Group))]
		[WebMethod]
		public Result CheckAdmin(string strLogin, string strPassword)
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.CheckAdmin(strLogin, strPassword);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		[XmlInclude(typeof(ODSWS.ADUser))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[WebMethod]
		public Result GetADUsers(string login, string password)
		{
			Result result = new Result();

			// Created before the try so it can still be attached when enumeration throws; a
			// failure partway through leaves the accounts found so far in the list.
			System.Collections.ArrayList list = new System.Collections.ArrayList();

			try
			{
				// Only an admin may list the accounts
				result = Global.m_Translator.CheckAdmin(login, password);
				// When the admin check fails, the translator's Result is returned as is and
				// m_objResult is not replaced by the list.
				if(!result.IsOK())
					return result;

				// Get all domains
				using(System.DirectoryServices.DirectoryEntry deRoot = new System.DirectoryServices.DirectoryEntry("WinNT:"))
				{
					// The children of the WinNT: root are the domains the provider sees, and each
					// domain's children mix several object kinds, so SchemaClassName picks out the
					// accounts.
					System.DirectoryServices.DirectoryEntries degDomains = deRoot.Children;
				
					// For each
					foreach(System.DirectoryServices.DirectoryEntry deDomain in degDomains)
					{
						// Get all users
						foreach (System.DirectoryServices.DirectoryEntry deUser in deDomain.Children)
						{
							// Check if it's user
							if( deUser.SchemaClassName == "User" )
							{
								ADUser user = new ADUser();
								user.m_strName = deUser.Name;
								user.m_strDomain = deDomain.Name;
								// Value is null when the account has no FullName, and the cast
								// then leaves m_strFullName null.
								user.m_strFullName = (string)deUser.Properties["FullName"].Value;

								// Add to list
								list.Add(user);
							}

						}
					}
				}
			}
			catch(Exception e)
			{
				// Here result is the object that CheckAdmin returned, so its code switches to
				// ERROR and its text becomes the exception message.
				result.Error(e.Message);
			}

			// Runs after both success and error past the admin check, replacing whatever
			// CheckAdmin put in m_objResult.
			result.m_objResult = list;

			return result;
		}
		#endregion

		#region Admin and rest methods
		/// <summary>
		/// Takes no credentials and passes none to the translator.
		/// </summary>
		[WebMethod]
		public Result GetAttachQuota()
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.GetAttachQuota();
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// iAttachQuota is passed unchecked, so any int, including zero or a negative value,
		/// reaches the translator.
		/// </summary>
		[WebMethod]
		public Result SetAttachQuota(string login, string password, int iAttachQuota)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.SetAttachQuota(a, iAttachQuota);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Gives the current UTC time as a file-time long, the unit that ProcessModifiedItem and
		/// ProcessFolder turn back with FromFileTimeUtc, so this value round-trips through those
		/// calls.
		/// </summary>
		[WebMethod]
		public Result GetServerTime()
		{
			Result result = new Result();

			try
			{
				result.m_objResult = DateTime.UtcNow.ToFileTimeUtc();
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// strCode and strEmail go to SetSerialNumber; no login is taken.
		/// </summary>
		[WebMethod]
		public Result Register(string strCode, string strEmail)
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.SetSerialNumber(strCode, strEmail);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Takes no credentials; the registration state comes back in the translator's Result.
		/// </summary>
		[WebMethod]
		public Result CheckRegistration()
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.CheckRegistration();
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Takes no credentials and passes none to the translator.
		/// </summary>
		[WebMethod]
		public Result ClearRegistrationInfo()
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.ClearRegistrationInfo();
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Takes no credentials; the ID is whatever the translator puts in its Result.
		/// </summary>
		[WebMethod]
		public Result GetStorageID()
		{
			Result result = new Result();

			try
			{
				// Call the method
				result = Global.m_Translator.GetStorageID();
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}
		#endregion

		#region Sync methods
		/// <summary>
		/// modifyTime is a Windows file time converted with FromFileTimeUtc.
		/// FromFileTimeUtc(ToFileTimeUtc(t)) gives t back, and a negative value throws
		/// ArgumentOutOfRangeException, which the catch turns into ERROR.
		/// </summary>
		[WebMethod]
		public Result ProcessModifiedItem(string login, string password, string itemId, string parentId, long modifyTime)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.ProcessModifiedItem(a, itemId, parentId, 
					DateTime.FromFileTimeUtc(modifyTime));

			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The item body arrives as one string and goes to the translator's SetItemData under a
		/// different name.
		/// </summary>
		[WebMethod]
		public Result UploadItem(string login, string password, string itemId, string parentId, string data)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.SetItemData(a, itemId, parentId, data);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// Maps to the translator's GetItemData; any item body comes back in the returned Result.
		/// </summary>
		[WebMethod]
		public Result DownloadItem(string login, string password, string itemId, string parentId)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.GetItemData(a, itemId, parentId);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// The newer sync entry point: credentials go into a TransactionAuth and the folder list
		/// goes separately to the two-argument overload. XmlInclude names OutlookFolder and
		/// SharedFolder so they can appear inside the lists.
		/// </summary>
		[XmlInclude(typeof(ODSTransactionTranslator.OutlookFolder))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(ODSTransactionTranslator.SharedFolder))]
		[WebMethod]
		public Result SyncFolders(string login, string password, System.Collections.ArrayList folders)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.SyncFolders(a, folders);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}

		/// <summary>
		/// syncTime is a file time in the same unit GetServerTime returns. deletedItems is passed
		/// on as received, and XmlInclude covers ItemId, ItemCmd and ProcessFolderResult values
		/// inside the lists and m_objResult.
		/// </summary>
		[XmlInclude(typeof(ODSTransactionTranslator.ProcessFolderResult))]
		[XmlInclude(typeof(System.Collections.ArrayList))]
		[XmlInclude(typeof(ODSTransactionTranslator.ItemId))]
		[XmlInclude(typeof(ODSTransactionTranslator.ItemCmd))]
		[WebMethod]
		public Result ProcessFolder(string login, string password, string id, long syncTime, 
			System.Collections.ArrayList deletedItems)
		{
			Result result = new Result();

			try
			{
				// Translate credentials
				ODSTransactionTranslator.TransactionAuth a = new ODSTransactionTranslator.TransactionAuth();
				a.m_strLogin = login;
				a.m_strPassword = password;

				// Call the method
				result = Global.m_Translator.ProcessFolder(a, id, DateTime.FromFileTimeUtc(syncTime), deletedItems);
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}
		#endregion

		#region Test methods
		/// <summary>
		/// Reads the static path set in Application_Start; while m_strPath is null, concatenation
		/// yields just "Path: ".
		/// </summary>
		[WebMethod]
		public Result GetProjectRoot()
		{
			Result result = new Result();

			try
			{
				result.m_objResult = "Path: " + ODSWS.Global.m_strPath;
			}
			catch(Exception e)
			{
				result.Error(e.Message);
			}

			return result;
		}
		#endregion

	}
}
