/*
 * Stores users, groups, folder trees, access-control entries, items, a capped activity log and a
 * few settings in a file database reached through OLE DB. Most methods take an open connection
 * from a shared stack, run one or more SQL statements on a single command object, and put the
 * connection back on the stack in their finally block. A background thread closes the idle stacked
 * connections every five minutes. Results travel back through ODSCommon.Result: exceptions become
 * Error results, lookups that match nothing usually become NotFound, and the payload sits in
 * m_objResult. Many methods call others here, such as GetUser, GetGroup, GenerateID and
 * DeleteFolder, and each of those draws its own connection, so one call can hold several
 * connections at once.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Threading;

namespace DordaVio
{
	public partial class Storage
	{
		/// <summary>
		/// Arguments for LogonUser: AuthUser passes this default provider together with the network
		/// logon type declared below.
		/// </summary>
		private const int LOGON32_PROVIDER_DEFAULT = 0;
	
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_LOGON_NETWORK = 3;

		private const int SecurityImpersonation = 2;
	
		/// <summary>
		/// Win32 LogonUser import. SetLastError lets AuthUser read the failure code through
		/// Marshal.GetLastWin32Error right after a failed call, and a returned token is written
		/// into phToken.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError=true)]
		public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, 
			int dwLogonProvider, ref IntPtr phToken);

		/// <summary>
		/// Database file path shared by every Storage instance. CreateConnection reads it only when
		/// it has to open a new connection, so it must be set before the first call. Changing it
		/// later affects only connections opened afterwards; connections already on the stack stay
		/// bound to the old file.
		/// </summary>
		public static string m_strStorageName;

		/// <summary>
		/// Kinds of object an ACL row can name. The integer values are what the SRCTYPE and
		/// DESTTYPE columns hold, so renumbering them changes the meaning of stored rows. SaveACL
		/// and RemoveACL accept only USER or GROUP as a source; FOLDER is valid only as a
		/// destination.
		/// </summary>
		public enum ACCESS_OBJECT
		{
			NONE		= 0,
			USER		= 1,
			GROUP		= 2,
			FOLDER		= 3
		}
	
		/// <summary>
		/// Access levels stored as integers in the ACL table. Their numeric order matters:
		/// GetAccessLevel keeps the largest level it finds across group entries, and it gives
		/// folder owners DELETE, the top value.
		/// </summary>
		public enum ACCESS_LEVEL
		{
			NONE		= 0,
			READ		= 1,
			CREATE		= 2,
			EDIT		= 3,
			DELETE		= 4
		}

		/// <summary>
		/// Closes and discards every idle connection on the stack. Connections currently handed out
		/// by CreateConnection are not on the stack, so they are untouched and return to the stack
		/// when their caller frees them. The lock on SyncRoot stops this sweep from racing with
		/// CreateConnection and FreeConnection, which run on other threads.
		/// </summary>
		public void CloseUnusedConnections()
		{
			lock (m_stackConnections.SyncRoot)
			{
				foreach (OleDbConnection vConnection in m_stackConnections)
					vConnection.Close();
				m_stackConnections.Clear();
			}
		}

		/// <summary>
		/// Pool of open, idle connections. CreateConnection pops from it and FreeConnection pushes
		/// back, both under the SyncRoot lock, so the most recently freed connection is the first
		/// one reused.
		/// </summary>
		private Stack		m_stackConnections = new Stack();
		/// <summary>
		/// Background thread running ConnectionCleaner; the constructor starts it.
		/// </summary>
		private Thread		g_vConnectionCleanerThread = null;
		/// <summary>
		/// Set by the finalizer to end the cleaner loop. Until then, each five-minute wait times
		/// out and triggers one sweep.
		/// </summary>
		private ManualResetEvent g_vStopEvent = new ManualResetEvent(false);

		/// <summary>
		/// Hands out a connection: it reuses the top of the idle stack if there is one, otherwise
		/// it opens a new one to m_strStorageName. Opening happens inside the lock, so a slow open
		/// blocks other callers. If Open throws, the exception reaches the caller's catch and the
		/// command's Connection stays null, which FreeConnection ignores. A nested call such as
		/// GenerateID inside CreateUser gets a second connection, because the first is off the
		/// stack while in use.
		/// </summary>
		private OleDbConnection CreateConnection()
		{
			OleDbConnection		vConnection = null;

			lock (m_stackConnections.SyncRoot)
			{
				if (m_stackConnections.Count == 0)
				{
					vConnection = new OleDbConnection();
					// The path is wrapped in double quotes so that a path containing a semicolon
					// is read as a single Data Source value.
					vConnection.ConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"" + m_strStorageName + "\"";
					vConnection.Open();
				}
				else
					vConnection = (OleDbConnection)(m_stackConnections.Pop());
			}
			return vConnection;
		}

		/// <summary>
		/// Returns a connection to the idle stack without closing it, so the next CreateConnection
		/// can reuse it. A null argument is ignored; callers pass null when CreateConnection never
		/// ran or threw. A connection must be freed only once, because pushing it twice would let
		/// two callers use it at the same time.
		/// </summary>
		private void FreeConnection(OleDbConnection vConnection)
		{
			if (vConnection == null)
				return;
			lock (m_stackConnections.SyncRoot)
			{
				m_stackConnections.Push(vConnection);
			}
		}
		
		/// <summary>
		/// WaitOne returns false when 300000 ms (five minutes) pass without a signal, which starts
		/// a sweep. Once g_vStopEvent is set, WaitOne returns true and the thread ends.
		/// </summary>
		private void ConnectionCleaner()
		{
			while (!g_vStopEvent.WaitOne(300000, false))
				CloseUnusedConnections();
		}

		/// <summary>
		/// The cleaner runs as a background thread, so it does not keep the process alive at exit.
		/// </summary>
		public Storage()
		{
			g_vConnectionCleanerThread = new Thread(new ThreadStart(ConnectionCleaner));
			g_vConnectionCleanerThread.IsBackground = true;
			g_vConnectionCleanerThread.Start();
		}

		/// <summary>
		/// Only signals the cleaner thread to stop; connections still on the stack are not closed
		/// here.
		/// </summary>
		~Storage()
		{
			g_vStopEvent.Set();
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a quoted SQL literal; for example
		/// a'b becomes a''b. Null passes through unchanged, and string concatenation then renders
		/// it as an empty literal.
		/// </summary>
		private static string EscapeSqlString(string strValue)
		{
			if (strValue == null)
				return strValue;
			return strValue.Replace("'", "''");
		}
		
		/// <summary>
		/// Hands out the next number of a named counter kept in LastIDs. It reads the stored value,
		/// returns it in m_objResult, and writes back that value plus one, so the stored number is
		/// the next one to hand out. Example: a stored 41 for "User" returns 41 and leaves 42. A
		/// counter with no row returns 1 and has 2 inserted. Any exception turns into an Error
		/// result.
		/// </summary>
		protected ODSCommon.Result GenerateID(string strWhichID)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			int					iLastID = 0;

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT LastID FROM LastIDs WHERE Type = @strWhichID";
				OleDbParameter param = new OleDbParameter("@strWhichID", strWhichID);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if (vReader.Read())
				{
					vResult.m_objResult = vReader.GetInt32(0);
					// The reader is closed before the same command runs the UPDATE, because a
					// command cannot execute while its reader is still open.
					vReader.Close();
					iLastID = (int)vResult.m_objResult + 1;
					vCommand.CommandText = "UPDATE LastIDs SET LastID = '" + iLastID.ToString() + "' WHERE Type = @strWhichID";
					param = new OleDbParameter("@strWhichID", strWhichID);
					vCommand.Parameters.Add(param);
					vCommand.ExecuteNonQuery();
				}
				else
				{
					vReader.Close();
					// This is the first use of the counter: this call gets 1, and 2 is stored for
					// the next call.
					vResult.m_objResult = 1;
					iLastID = (int)vResult.m_objResult + 1;
					vCommand.CommandText = "INSERT INTO LastIDs VALUES(@strWhichID, '" + iLastID.ToString() + "')";
					param = new OleDbParameter("@strWhichID", strWhichID);
					vCommand.Parameters.Add(param);
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				// Covers paths where an exception left the reader open; closing a reader that is
				// already closed has no effect.
				if (vReader != null)
					vReader.Close();

				// The connection goes back to the stack on every path, including errors. It is
				// null only when CreateConnection threw.
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Looks up a user by login and maps the row by column position: ID, login, password, last
		/// sync time, first name, last name, email, details, admin flag, domain login and domain
		/// full name. The Users column order must therefore match. Returns NotFound when no row
		/// matches. A NULL in any of these columns makes the typed getter throw, which becomes an
		/// Error result.
		/// </summary>
		public ODSCommon.Result GetUser(string strUser)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Users WHERE LOGIN = @strID";
				OleDbParameter param = new OleDbParameter("@strID", strUser);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					User vUser = new User();

					vUser.m_ID = vReader.GetInt32(0);
					vUser.m_strLogin = vReader.GetString(1);
					vUser.m_strPassword = vReader.GetString(2);
					vUser.m_dtLastSyncTime = vReader.GetDateTime(3);
					vUser.m_strFirstName = vReader.GetString(4);
					vUser.m_strLastName = vReader.GetString(5);
					vUser.m_strEmail = vReader.GetString(6);
					vUser.m_strDetails = vReader.GetString(7);
					vUser.m_bIsAdmin = vReader.GetBoolean(8);
					string strADUserLogin = vReader.GetString(9);
					// The stored domain login has the form domain\name and is split at the first
					// backslash; for example CORP\jdoe gives domain CORP and name jdoe. Without a
					// backslash, both parts are empty. A value that starts with the backslash
					// passes this test and gives an empty domain, whereas GetUserByID and GetUsers
					// treat the same value as having no domain login.
					if (strADUserLogin.Length == 0 || strADUserLogin.IndexOf("\\") < 0)
					{
						vUser.m_strADUserName = "";
						vUser.m_strADUserDomain = "";
					}
					else
					{
						vUser.m_strADUserDomain = strADUserLogin.Substring(0, strADUserLogin.IndexOf("\\"));
						vUser.m_strADUserName = strADUserLogin.Substring(strADUserLogin.IndexOf("\\") + 1);
					}
					vUser.m_strADUserFullName = vReader.GetString(10);
					vResult.m_objResult = vUser;
				}
				else
				{
					vResult.NotFound("User not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Same row mapping as GetUser, but keyed on the numeric ID passed as a string. GetACLList
		/// uses it to turn stored IDs back into logins. A domain login that starts with a backslash
		/// counts here as no domain login.
		/// </summary>
		public ODSCommon.Result GetUserByID(string idUser)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Users WHERE ID = @strID";
				OleDbParameter param = new OleDbParameter("@strID", idUser);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					User vUser = new User();

					vUser.m_ID = vReader.GetInt32(0);
					vUser.m_strLogin = vReader.GetString(1);
					vUser.m_strPassword = vReader.GetString(2);
					vUser.m_dtLastSyncTime = vReader.GetDateTime(3);
					vUser.m_strFirstName = vReader.GetString(4);
					vUser.m_strLastName = vReader.GetString(5);
					vUser.m_strEmail = vReader.GetString(6);
					vUser.m_strDetails = vReader.GetString(7);
					vUser.m_bIsAdmin = vReader.GetBoolean(8);
					string strADUserLogin = vReader.GetString(9);
					if (strADUserLogin.Length == 0 || strADUserLogin.IndexOf("\\") <= 0)
					{
						vUser.m_strADUserName = "";
						vUser.m_strADUserDomain = "";
					}
					else
					{
						vUser.m_strADUserDomain = strADUserLogin.Substring(0, strADUserLogin.IndexOf("\\"));
						vUser.m_strADUserName = strADUserLogin.Substring(strADUserLogin.IndexOf("\\") + 1);
					}
					vUser.m_strADUserFullName = vReader.GetString(10);
					vResult.m_objResult = vUser;
				}
				else
				{
					vResult.NotFound("User not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Finds a group by name and maps its ID and name columns, returning NotFound when there is
		/// none. SaveACL and RemoveACL use it to turn a group name into the numeric ID stored in
		/// ACL rows.
		/// </summary>
		public ODSCommon.Result GetGroup(string strGroup)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Groups WHERE NAME = @strGroup";
				OleDbParameter param = new OleDbParameter("@strGroup", strGroup);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					Group vGroup = new Group();

					vGroup.m_ID = vReader.GetInt32(0);
					vGroup.m_strName = vReader.GetString(1);
					vResult.m_objResult = vGroup;
				}
				else
				{
				   	vResult.NotFound("Group not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Same as GetGroup, but keyed on the ID. GetACLList uses it to show group names instead of
		/// stored IDs.
		/// </summary>
		public ODSCommon.Result GetGroupByID(string idGroup)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Groups WHERE ID = @idGroup";
				OleDbParameter param = new OleDbParameter("@idGroup", idGroup);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					Group vGroup = new Group();

					vGroup.m_ID = vReader.GetInt32(0);
					vGroup.m_strName = vReader.GetString(1);
					vResult.m_objResult = vGroup;
				}
				else
				{
				   	vResult.NotFound("Group not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}


		/// <summary>
		/// Loads one folder by its string ID and maps the columns by position: ID, name, parent ID,
		/// type, owner user ID and the inherit-parent-access flag. GetFolders, GetFoldersByOwner
		/// and GetFoldersByType repeat the same mapping, so a change to the columns touches all
		/// four methods.
		/// </summary>
		public ODSCommon.Result GetFolder(string idFolder)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Folders WHERE ID = @idFolder";
				OleDbParameter param = new OleDbParameter("@idFolder", idFolder);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					Folder vFolder = new Folder();

					vFolder.m_ID = vReader.GetString(0);
					vFolder.m_strName = vReader.GetString(1);
					vFolder.m_idParent = vReader.GetString(2);
					vFolder.m_eType = (Folder.TYPE)vReader.GetInt32(3);
					vFolder.m_idOwnerUser = vReader.GetString(4);
					vFolder.m_bInheritParentAccess = vReader.GetBoolean(5);
					vResult.m_objResult = vFolder;
				}
				else
				{
					vResult.NotFound("Folder not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Adds a user row that has only its ID and login filled in. An empty login is rejected
		/// before any connection is taken; a null login throws at Length and becomes an Error. The
		/// ID comes from the "User" counter through GenerateID, which draws its own connection
		/// while this one is held. On success m_objResult is the new User; if GenerateID fails, its
		/// result is returned and no row is written.
		/// </summary>
		public ODSCommon.Result CreateUser(string strUser)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				if (strUser.Length == 0)
				{
					vResult.Error("Username cannot be empty.");
				}
				else
				{
					vCommand.Connection = CreateConnection();
					vCommand.CommandText = "SELECT * FROM Users WHERE LOGIN = @strUser";
					OleDbParameter param = new OleDbParameter("@strUser", strUser);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();

					// The login is already taken. Returning here leaves the reader open, and the
					// finally block closes it and frees the connection.
					if(vReader.Read())
					{
				    	vResult.Error("User already exists.");
						return vResult;
					}

					vReader.Close();

					User vUser = new User();

					vResult = GenerateID("User");
					if (vResult.IsOK())
					{
						vUser.m_ID = (int)vResult.m_objResult;
						vUser.m_strLogin = strUser;
						vResult.m_objResult = vUser;

						// The new row gets empty strings for the password and profile fields, the
						// current UTC time as last sync time, and 0 for the admin flag. The time
						// is inserted through DateTime's string form, so its text follows the
						// current culture.
						vCommand.CommandText = "INSERT INTO Users VALUES(" + vUser.m_ID.ToString() + ", @strUserLogin, '', '" + System.DateTime.UtcNow + "', '', '', '', '', 0, '', '')";

						param = new OleDbParameter("@strUserLogin", vUser.m_strLogin);
						vCommand.Parameters.Add(param);

						vCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Group counterpart of CreateUser: it rejects empty names and duplicates, takes the ID
		/// from the "Group" counter, inserts the row and returns the new Group.
		/// </summary>
		public ODSCommon.Result CreateGroup(string strGroup)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				if (strGroup.Length == 0)
				{
					vResult.Error("Groupname cannot be empty.");
				}
				else
				{
					vCommand.Connection = CreateConnection();
					vCommand.CommandText = "SELECT * FROM Groups WHERE NAME = @strGroup";
					OleDbParameter param = new OleDbParameter("@strGroup", strGroup);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();
					if(vReader.Read())
					{
				    	vResult.Error("Group already exists.");
						return vResult;
					}

					vReader.Close();

					Group vGroup = new Group();

					vResult = GenerateID("Group");
					if (vResult.IsOK())
					{
						vGroup.m_ID = (int)vResult.m_objResult;
						vGroup.m_strName = strGroup;
						vResult.m_objResult = vGroup;

						vCommand.CommandText = "INSERT INTO Groups VALUES('" + vGroup.m_ID.ToString() + "', @strGroupName)";

						param = new OleDbParameter("@strGroupName", vGroup.m_strName);
						vCommand.Parameters.Add(param);

						vCommand.ExecuteNonQuery();
					}
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Creates a folder row whose ID the caller supplies rather than a generated one. Name,
		/// parent and owner start empty, type is 0 and inheritance is off. These fields are filled
		/// in later through SaveFolder, which refuses folders that do not exist yet, so this call
		/// must come first.
		/// </summary>
		public ODSCommon.Result CreateFolder(string idFolder)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				if (idFolder.Length == 0)
				{
					vResult.Error("idFolder cannot be empty.");
				}
				else
				{
					vCommand.Connection = CreateConnection();
					vCommand.CommandText = "SELECT * FROM Folders WHERE ID = @idFolder";
					OleDbParameter param = new OleDbParameter("@idFolder", idFolder);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();
					if(vReader.Read())
					{
				    	vResult.Error("Folder already exists.");
						return vResult;
					}

					vReader.Close();

					Folder vFolder = new Folder();

					vFolder.m_ID = idFolder;
					vResult.m_objResult = vFolder;

					vCommand.CommandText = "INSERT INTO Folders VALUES(@idFolder, '', '', 0, '', 0)";

					param = new OleDbParameter("@idFolder", vFolder.m_ID);
					vCommand.Parameters.Add(param);

					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Removes a user by login, together with the rows that refer to its ID. Group memberships
		/// go first, then ACL entries that name the user as source or destination, and finally the
		/// user row. An unknown login gives an Error result, not NotFound. Each statement takes
		/// effect on its own, so a failure partway through leaves the earlier deletions in place.
		/// </summary>
		public ODSCommon.Result DeleteUser(string strUser)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT ID FROM Users WHERE LOGIN = @strUser";
				OleDbParameter param = new OleDbParameter("@strUser", strUser);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("User not found.");
					return vResult;
				}
				int iID = vReader.GetInt32(0);
				vReader.Close();

				vCommand.CommandText = "DELETE FROM Group_Links WHERE USERID = " + iID.ToString();
				vCommand.ExecuteNonQuery();

				// IDs are compared as quoted strings and types as numbers. For user 7 the
				// condition reads (SRCID='7' AND SRCTYPE=1) OR (DESTID='7' AND DESTTYPE=1), so
				// entries for a group or folder that shares the number 7 are kept.
				vCommand.CommandText = "DELETE FROM ACL WHERE (SRCID = '" + iID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + ") OR (DESTID = '" + iID.ToString() + "'  AND DESTTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + ")";
				vCommand.ExecuteNonQuery();

				vCommand.CommandText = "DELETE FROM Users WHERE LOGIN = @strUser";
				param = new OleDbParameter("@strUser", strUser);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Group counterpart of DeleteUser: it removes the group's memberships, then the ACL
		/// entries that name it as source or destination, then the group row.
		/// </summary>
		public ODSCommon.Result DeleteGroup(string strGroup)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT ID FROM Groups WHERE NAME = @strGroup";
				OleDbParameter param = new OleDbParameter("@strGroup", strGroup);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("Group not found.");
					return vResult;
				}

				int iID = vReader.GetInt32(0);
				vReader.Close();

				vCommand.CommandText = "DELETE FROM Group_Links WHERE GROUPID = " + iID.ToString() + "";
				vCommand.ExecuteNonQuery();

				vCommand.CommandText = "DELETE FROM ACL WHERE (SRCID = '" + iID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.GROUP).ToString() + ") OR (DESTID = '" + iID.ToString() + "'  AND DESTTYPE = " + ((int)ACCESS_OBJECT.GROUP).ToString() + ")";
				vCommand.ExecuteNonQuery();

				vCommand.CommandText = "DELETE FROM Groups WHERE NAME = @strGroup";
				param = new OleDbParameter("@strGroup", strGroup);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Deletes a folder tree depth first. It gathers the child IDs into a list, closes the
		/// reader, recurses into each child, then deletes the folder's items and finally its own
		/// row. Each recursive call takes its own connection, so a deep tree holds one connection
		/// per level. If a child fails, its result is returned at once, and this folder's items and
		/// row remain. A folder ID that has no row still has its children and items removed, and
		/// the call returns OK.
		/// </summary>
		public ODSCommon.Result DeleteFolder(string idFolder)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT ID FROM Folders WHERE PARENT_ID = @idFolder";
				vCommand.Parameters.Clear();
				OleDbParameter param = new OleDbParameter("@idFolder", idFolder);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				// Child IDs are buffered because the reader must be closed before the recursive
				// calls and the later statements can run on this command.
				ArrayList aSubFolders = new ArrayList();
				while (vReader.Read())
				{
					aSubFolders.Add(vReader.GetString(0));
				}
				vReader.Close();

				IEnumerator subFoldersIterator = aSubFolders.GetEnumerator();
				subFoldersIterator.Reset();
				while (subFoldersIterator.MoveNext())
				{
					vResult = DeleteFolder((string)subFoldersIterator.Current);
					if (!vResult.IsOK())
						return vResult;
				}

				// Items are removed outright here rather than marked deleted as DeleteItem does,
				// so they will not appear in GetDeletedItems.
				vCommand.CommandText = "DELETE FROM Items WHERE OWNER_FOLDER_ID = @idFolder";
				vCommand.Parameters.Clear();
				param = new OleDbParameter("@idFolder", idFolder);
				vCommand.Parameters.Add(param);
				vCommand.ExecuteNonQuery();

				vCommand.CommandText = "DELETE FROM Folders WHERE ID = @idFolder";
				vCommand.Parameters.Clear();
				param = new OleDbParameter("@idFolder", idFolder);
				vCommand.Parameters.Add(param);
				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Adds (bAdd true) or removes the membership of a user in a group, both given by name. An
		/// unknown user or group gives NotFound. Adding a link that already exists, or removing one
		/// that does not, gives Error. A new link takes its ID from the "GroupLink" counter and is
		/// stored as link ID, group ID, user ID, in that column order.
		/// </summary>
		public ODSCommon.Result AssignGroup(string strGroup, string strUser, bool bAdd)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT ID FROM Users WHERE LOGIN = @strUser";
				OleDbParameter param = new OleDbParameter("@strUser", strUser);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if(!vReader.Read())
				{
					vResult.NotFound("User not found.");
					return vResult;
				}
				int	iUserID = vReader.GetInt32(0);
				vReader.Close();

				vCommand.CommandText = "SELECT ID FROM Groups WHERE NAME = @strGroup";
				// Cleared so the login parameter from the previous query does not remain in front
				// of the group name.
				vCommand.Parameters.Clear();
				param = new OleDbParameter("@strGroup", strGroup);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if(!vReader.Read())
				{
					vResult.NotFound("Group not found.");
					return vResult;
				}
				int	iGroupID = vReader.GetInt32(0);
				vReader.Close();

				// Looks for an existing link between the two IDs; the branch below then uses it to
				// test for a duplicate or for a missing link.
				vCommand.CommandText = "SELECT * FROM Group_Links WHERE USERID = " + iUserID.ToString() + " AND GROUPID = " + iGroupID.ToString() + "";
				vReader = vCommand.ExecuteReader();
				if (bAdd)
				{
					if (vReader.Read())
					{
						vResult.Error("User already assigned to this group.");
						return vResult;
					}
					vReader.Close();

					vResult = GenerateID("GroupLink");
					if (vResult.IsOK())
					{
						vCommand.CommandText = "INSERT INTO Group_Links VALUES('" + vResult.m_objResult.ToString() + "', '" + iGroupID.ToString() + "', '" + iUserID.ToString() + "')";
						vCommand.ExecuteNonQuery();
					}
				}
				else
				{
					if (!vReader.Read())
					{
						vResult.Error("User not assigned to this group.");
						return vResult;
					}
					vReader.Close();

					vCommand.CommandText = "DELETE FROM Group_Links WHERE USERID = " + iUserID.ToString() + " AND GROUPID = " + iGroupID.ToString() + "";
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Gives the ACL a fresh ID from the "ACL" counter and leaves the storing to the ACL
		/// object's own Save. If ID generation fails, that result is returned and nothing is saved.
		/// </summary>
		public ODSCommon.Result SetAccessLevel(ACL vACL)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();

			try
			{
				vResult = GenerateID("ACL");
				if (vResult.IsOK())
				{
					vACL.m_ID = (int)vResult.m_objResult;
					vResult = vACL.Save();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}

			return vResult;
		}

		/// <summary>
		/// Returns OK when the login belongs to a user whose admin flag is set, and AccessDenied
		/// otherwise. If the lookup fails, GetUser's NotFound or Error result is returned
		/// unchanged. The status is first set to AccessDenied and raised to OK only by the flag
		/// check. m_objResult is cleared so the user record does not go back to the caller.
		/// </summary>
		public ODSCommon.Result CheckAdminPermission(string strLogin)
		{
			ODSCommon.Result vResult = new ODSCommon.Result();

			try
			{
				vResult = GetUser(strLogin);
				if (!vResult.IsOK())
					return vResult;

				vResult.AccessDenied("Access denied.");
				DordaVio.User vUser = (DordaVio.User)vResult.m_objResult;
				vResult.m_objResult = null;
				if (vUser.m_bIsAdmin)
					vResult.OK();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}

			return vResult;
		}
		
		/// <summary>
		/// Checks a login and password. For a user without a domain login, the given password is
		/// compared with the stored one as a plain string. For a user with a domain login, Windows
		/// is asked to log that domain account on with the given password. An unknown login gives
		/// AccessDenied and a lookup error is returned unchanged. Success keeps the OK status from
		/// GetUser, with m_objResult cleared.
		/// </summary>
		public ODSCommon.Result AuthUser(User vUser)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();

			try
			{
				vResult = GetUser(vUser.m_strLogin);

				if (vResult.IsError())
					return vResult;
				
				if(vResult.IsNotFound())
				{
					vResult.AccessDenied("User not found.");
					return vResult;
				}

				DordaVio.User	vStoredUser = (DordaVio.User)vResult.m_objResult;
				vResult.m_objResult = null;

				if (vStoredUser.m_strADUserName.Length == 0)
				{
					if (vStoredUser.m_strPassword != vUser.m_strPassword)
					{
						vResult.AccessDenied("Wrong password.");
						return vResult;
					}
				}
				else
				{
					IntPtr ptrToken = IntPtr.Zero;
				
					// The network logon type checks the credentials. On failure, the Win32 error
					// code is placed in the AccessDenied message.
					if(!(LogonUser(vStoredUser.m_strADUserName,vStoredUser.m_strADUserDomain, vUser.m_strPassword,
						LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, ref ptrToken) == true))
					{		 
						string strError = string.Format("LogonUser failed with error code : {0}." ,System.Runtime.InteropServices.Marshal.GetLastWin32Error());
						vResult.AccessDenied(strError);
					}
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}

			return vResult;
		}
		
		/// <summary>
		/// Returns every folder as a list of Folder objects. On error the status is Error, but
		/// m_objResult is still a list, emptied, so callers can iterate it without a null check.
		/// </summary>
		public ODSCommon.Result GetFolders()
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM Folders";
			ArrayList			aFolders = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;

				vReader = vCommand.ExecuteReader();

				while(vReader.Read())
				{
					Folder vFolder = new Folder();

					vFolder.m_ID = vReader.GetString(0);
					vFolder.m_strName = vReader.GetString(1);
					vFolder.m_idParent = vReader.GetString(2);
					vFolder.m_eType = (Folder.TYPE)vReader.GetInt32(3);
					vFolder.m_idOwnerUser = vReader.GetString(4);
					vFolder.m_bInheritParentAccess = vReader.GetBoolean(5);

					aFolders.Add(vFolder);
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aFolders.Clear();
			}
			finally
			{

				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aFolders;

			return vResult;
		}

		
		/// <summary>
		/// Same as GetFolders, filtered to folders whose owner column equals the given user ID
		/// string.
		/// </summary>
		public ODSCommon.Result GetFoldersByOwner(string idOwnerUser)
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			OleDbParameter		param;
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM Folders WHERE OWNER_USER_ID = @idOwnerUser";
			ArrayList			aFolders = new ArrayList();

			try
			{
				param = new OleDbParameter("@idOwnerUser", idOwnerUser);
				vCommand.Parameters.Add(param);

				vCommand.CommandText = strQuery;
				vCommand.Connection = CreateConnection();

				vReader = vCommand.ExecuteReader();

				while(vReader.Read())
				{
					Folder vFolder = new Folder();

					vFolder.m_ID = vReader.GetString(0);
					vFolder.m_strName = vReader.GetString(1);
					vFolder.m_idParent = vReader.GetString(2);
					vFolder.m_eType = (Folder.TYPE)vReader.GetInt32(3);
					vFolder.m_idOwnerUser = vReader.GetString(4);
					vFolder.m_bInheritParentAccess = vReader.GetBoolean(5);

					aFolders.Add(vFolder);
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aFolders.Clear();
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aFolders;

			return vResult;
		}

		/// <summary>
		/// Same as GetFolders, filtered by folder type; the enum is written into the query as its
		/// integer value.
		/// </summary>
		public ODSCommon.Result GetFoldersByType(Folder.TYPE eType)
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM Folders WHERE TYPE = " + ((int)eType).ToString();
			ArrayList			aFolders = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;

				vReader = vCommand.ExecuteReader();

				while(vReader.Read())
				{
					Folder vFolder = new Folder();

					vFolder.m_ID = vReader.GetString(0);
					vFolder.m_strName = vReader.GetString(1);
					vFolder.m_idParent = vReader.GetString(2);
					vFolder.m_eType = (Folder.TYPE)vReader.GetInt32(3);
					vFolder.m_idOwnerUser = vReader.GetString(4);
					vFolder.m_bInheritParentAccess = vReader.GetBoolean(5);

					aFolders.Add(vFolder);
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aFolders.Clear();
			}
			finally
			{

				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aFolders;

			return vResult;
		}

		/// <summary>
		/// Returns every ACL row with its source and destination IDs replaced by readable names:
		/// user IDs become logins and group IDs become group names, while folder destinations keep
		/// their folder ID. If a lookup fails, the raw ID stays in place. All rows are read and the
		/// reader closed before the lookups start, and each lookup takes its own connection. The
		/// lookups overwrite vResult, so the OK() at the end resets the status, and one failed
		/// lookup does not fail the whole call.
		/// </summary>
		public ODSCommon.Result GetACLList()
		{
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM ACL";
			ArrayList			aACLs = new ArrayList();

			try
			{
				vCommand.CommandText = strQuery;
				vCommand.Connection = CreateConnection();

				OleDbDataReader vReader = vCommand.ExecuteReader();

				while(vReader.Read())
				{
					ACL vACL = new ACL();

					// Columns by position: ID, source type, source ID, destination type,
					// destination ID, access level.
					vACL.m_ID = vReader.GetInt32(0);
					vACL.m_eSrcType = (ACCESS_OBJECT)vReader.GetInt32(1);
					vACL.m_strSrc = vReader.GetString(2);
					vACL.m_eDestType = (ACCESS_OBJECT)vReader.GetInt32(3);
					vACL.m_strDest = vReader.GetString(4);
					vACL.m_eLevel = (ACCESS_LEVEL)vReader.GetInt32(5);

					aACLs.Add(vACL);
				}
				vReader.Close();

				IEnumerator aACLsIterator = aACLs.GetEnumerator();
				aACLsIterator.Reset();
				while(aACLsIterator.MoveNext())
				{
					ACL vACL = (ACL)(aACLsIterator.Current);
					if (vACL.m_eSrcType == ACCESS_OBJECT.USER)
					{
						vResult = GetUserByID(vACL.m_strSrc);
						if (vResult.IsOK())
						{
							DordaVio.User	vUser = (DordaVio.User)(vResult.m_objResult);
							vACL.m_strSrc = vUser.m_strLogin;
						}
					}
					else if (vACL.m_eSrcType == ACCESS_OBJECT.GROUP)
					{
						vResult = GetGroupByID(vACL.m_strSrc);
						if (vResult.IsOK())
						{
							DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);
							vACL.m_strSrc = vGroup.m_strName;
						}
					} 
					if (vACL.m_eDestType == ACCESS_OBJECT.USER)
					{
						vResult = GetUserByID(vACL.m_strDest);
						if (vResult.IsOK())
						{
							DordaVio.User vUser = (DordaVio.User)(vResult.m_objResult);
							vACL.m_strDest = vUser.m_strLogin;
						}
					}
					else if (vACL.m_eDestType == ACCESS_OBJECT.GROUP)
					{
						vResult = GetGroupByID(vACL.m_strDest);
						if (vResult.IsOK())
						{
							DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);
							vACL.m_strDest = vGroup.m_strName;
						}
					} 
				}
				vResult.OK();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aACLs.Clear();
			}
			finally
			{
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aACLs;

			return vResult;
		}

		/// <summary>
		/// Overwrites every column of an existing user row, found by numeric ID, with the fields of
		/// vUser; a missing row gives Error. The login can change here, because rows are matched on
		/// ID. The domain login is stored as domain\name only when a domain user name is set, which
		/// matches how GetUser splits it when reading; otherwise it is stored as an empty string.
		/// </summary>
		public ODSCommon.Result SaveUser(User vUser)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Users WHERE ID = " + (vUser.m_ID);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("User does not exist.");
					return vResult;
				}
				vReader.Close();
				
				string	strUserAndDomain = "";
				if (vUser.m_strADUserName.Length != 0)
					strUserAndDomain = vUser.m_strADUserDomain + "\\" + vUser.m_strADUserName;

				// Last sync time and the admin flag (1 or 0) are written into the text. All other
				// values are parameters, added below in the same order as their placeholders
				// appear, so reordering the SET list means reordering the Add calls too.
				vCommand.CommandText = "UPDATE Users SET LOGIN = @strLogin, PASS = @strPassword, LAST_SYNC_TIME = '" +
					vUser.m_dtLastSyncTime + "', FIRSTNAME = @strFirstName, LASTNAME = @strLastName, EMAIL = @strEmail, DETAILS = @strDetails, ISADMIN = " +
					(vUser.m_bIsAdmin? "1" : "0") +
					", ADUSERLOGIN = @strADUserLogin" +
					", ADUSERFULLNAME = @strADUserFullName" +
					" WHERE ID = " + vUser.m_ID;
				OleDbParameter param = new OleDbParameter("@strLogin", vUser.m_strLogin);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strPassword", vUser.m_strPassword);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strFirstName", vUser.m_strFirstName);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strLastName", vUser.m_strLastName);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strEmail", vUser.m_strEmail);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strDetails", vUser.m_strDetails);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strADUserLogin", strUserAndDomain);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strADUserFullName", vUser.m_strADUserFullName);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Renames an existing group found by ID; a missing row gives Error.
		/// </summary>
		public ODSCommon.Result SaveGroup(Group vGroup)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Groups WHERE ID = " + (vGroup.m_ID);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("Group does not exist.");
					return vResult;
				}
				vReader.Close();

				vCommand.CommandText = "UPDATE Groups SET NAME = @strName WHERE ID = " + vGroup.m_ID;
				OleDbParameter param = new OleDbParameter("@strName", vGroup.m_strName);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Stores one ACL entry whose ends are given by name. The source must be a user or group,
		/// and the destination a user, group or folder. Each end is resolved to its stored ID, and
		/// a failed lookup is returned as it is. If an entry already exists for the same source and
		/// destination with a different level, only the level is updated; with the same level the
		/// result is Error. Otherwise a row is inserted with vACL.m_ID, which SetAccessLevel
		/// assigns. Example: storing EDIT where READ is stored updates the level to 3.
		/// </summary>
		public ODSCommon.Result SaveACL(ACL vACL)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbCommand			vCommand = new OleDbCommand();
			OleDbDataReader			vReader = null;

			try
			{
				vCommand.Connection = CreateConnection();

				string strSrcID;
				string strDestID;

				// Checking for the ID's existence first.
				
				if (vACL.m_eSrcType == ACCESS_OBJECT.USER)
				{
					// Each lookup takes and frees its own connection while this method holds one.
					vResult = GetUser(vACL.m_strSrc);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.User vUser = (DordaVio.User)(vResult.m_objResult);

					strSrcID = vUser.m_ID.ToString();
				}
				else if (vACL.m_eSrcType == ACCESS_OBJECT.GROUP)
				{
					vResult = GetGroup(vACL.m_strSrc);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);

					strSrcID = vGroup.m_ID.ToString();
				}
				else
				{
					vResult.Error("Invalid source type.");
					return vResult;
				}
				if (vACL.m_eDestType == ACCESS_OBJECT.USER)
				{
					vResult = GetUser(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.User vUser = (DordaVio.User)(vResult.m_objResult);

					strDestID = vUser.m_ID.ToString();
				}
				else if (vACL.m_eDestType == ACCESS_OBJECT.GROUP)
				{
					vResult = GetGroup(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);

					strDestID = vGroup.m_ID.ToString();
				}
				else if (vACL.m_eDestType == ACCESS_OBJECT.FOLDER)
				{
					vResult = GetFolder(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Folder vFolder = (DordaVio.Folder)(vResult.m_objResult);

					strDestID = vFolder.m_ID;
				}
				else
				{
					vResult.Error("Invalid destination type.");
					return vResult;
				}
				// Cleared so the user, group or folder found by the last lookup is not returned;
				// the OK status from that lookup carries through.
				vResult.m_objResult = null;

				// Types are numbers written into the text, while the two IDs are bound as
				// parameters in placeholder order.
				vCommand.CommandText = "SELECT ACCESSLEVEL FROM ACL WHERE SRCTYPE = " + (int)(vACL.m_eSrcType) + " AND SRCID = @idSrc AND DESTTYPE = " + (int)(vACL.m_eDestType) + " AND DESTID = @idDest";
				OleDbParameter param = new OleDbParameter("@idSrc", strSrcID);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@idDest", strDestID);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if(vReader.Read())
				{
					ACCESS_LEVEL eAccessLevel = (ACCESS_LEVEL)vReader.GetInt32(0);
					vReader.Close();
					if (vACL.m_eLevel != eAccessLevel)
					{
						vCommand.CommandText = "UPDATE ACL SET ACCESSLEVEL = " + (int)(vACL.m_eLevel) + " WHERE SRCTYPE = " + (int)(vACL.m_eSrcType) + " AND SRCID = @idSrc AND DESTTYPE = " + (int)(vACL.m_eDestType) + " AND DESTID = @idDest";
						vCommand.Parameters.Clear();
						param = new OleDbParameter("@idSrc", strSrcID);
						vCommand.Parameters.Add(param);
						param = new OleDbParameter("@idDest", strDestID);
						vCommand.Parameters.Add(param);
						vCommand.ExecuteNonQuery();
					}
					else
						vResult.Error("ACL already exists.");
				}
				else
				{
					vReader.Close();

					// Column order: ID, source type, source ID, destination type, destination ID,
					// level.
					vCommand.CommandText = "INSERT INTO ACL VALUES('" + (vACL.m_ID) + "', '" + (((int)(vACL.m_eSrcType)).ToString()) + "', @idSrc, '" + (((int)(vACL.m_eDestType)).ToString()) + "', @idDest, '" + (((int)(vACL.m_eLevel))) + "')";
					vCommand.Parameters.Clear();
					param = new OleDbParameter("@idSrc", strSrcID);
					vCommand.Parameters.Add(param);
					param = new OleDbParameter("@idDest", strDestID);
					vCommand.Parameters.Add(param);
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Removes the ACL entry for a source and destination given by name, resolving them the
		/// same way SaveACL does. The DELETE returns OK even when no row matched; only unknown
		/// names or types give a result other than OK.
		/// </summary>
		public ODSCommon.Result RemoveACL(ACL vACL)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();

				string strSrcID;
				string strDestID;
				
				// Checking for the ID's existence first.
				
				if (vACL.m_eSrcType == ACCESS_OBJECT.USER)
				{
					vResult = GetUser(vACL.m_strSrc);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.User vUser = (DordaVio.User)(vResult.m_objResult);

					strSrcID = vUser.m_ID.ToString();
				}
				else if (vACL.m_eSrcType == ACCESS_OBJECT.GROUP)
				{
					vResult = GetGroup(vACL.m_strSrc);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);

					strSrcID = vGroup.m_ID.ToString();
				}
				else
				{
					vResult.Error("Invalid source type.");
					return vResult;
				}
				if (vACL.m_eDestType == ACCESS_OBJECT.USER)
				{
					vResult = GetUser(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.User vUser = (DordaVio.User)(vResult.m_objResult);

					strDestID = vUser.m_ID.ToString();
				}
				else if (vACL.m_eDestType == ACCESS_OBJECT.GROUP)
				{
					vResult = GetGroup(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Group vGroup = (DordaVio.Group)(vResult.m_objResult);

					strDestID = vGroup.m_ID.ToString();
				}
				else if (vACL.m_eDestType == ACCESS_OBJECT.FOLDER)
				{
					vResult = GetFolder(vACL.m_strDest);
					if (!vResult.IsOK())
						return vResult;

					DordaVio.Folder vFolder = (DordaVio.Folder)(vResult.m_objResult);

					strDestID = vFolder.m_ID;
				}
				else
				{
					vResult.Error("Invalid destination type.");
					return vResult;
				}
				vResult.m_objResult = null;

				// Types are written into the text as numbers and the resolved IDs are bound as
				// parameters, as in SaveACL.
				vCommand.CommandText = "DELETE FROM ACL WHERE SRCTYPE = " + (int)(vACL.m_eSrcType) + " AND SRCID = @idSrc AND DESTTYPE = " + (int)(vACL.m_eDestType) + " AND DESTID = @idDest";
				OleDbParameter param = new OleDbParameter("@idSrc", strSrcID);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@idDest", strDestID);
				vCommand.Parameters.Add(param);
				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Writes the name, parent, type, owner and inherit flag of an existing folder, looked up
		/// by its ID; a missing folder gives Error. The type and the inherit flag (1 or 0) are
		/// written into the text as quoted numbers, and the remaining values are parameters.
		/// </summary>
		public ODSCommon.Result SaveFolder(Folder vFolder)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();
 
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Folders WHERE ID = @idFolder";
				OleDbParameter param = new OleDbParameter("@idFolder", vFolder.m_ID);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("Folder does not exist.");
					return vResult;
				}
				vReader.Close();

				vCommand.CommandText = "UPDATE Folders SET ID = @idFolder, NAME = @strName, PARENT_ID = @idParent, TYPE = '" +
							((int)vFolder.m_eType) + "', OWNER_USER_ID = @idOwnerUser, INHERIT_PARENT_ACCESS = '" + (vFolder.m_bInheritParentAccess?"1":"0") + "'" +
							"  WHERE ID = @idFolder";
				vCommand.Parameters.Clear();
				param = new OleDbParameter("@idFolder", vFolder.m_ID);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strName", vFolder.m_strName);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@idParent", vFolder.m_idParent);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@idOwnerUser", vFolder.m_idOwnerUser);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Returns every user as a list, mapped as in GetUser; as in GetUserByID, a domain login
		/// that starts with a backslash counts as none. On error the list is emptied but still
		/// returned.
		/// </summary>
		public ODSCommon.Result GetUsers()
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM Users";
			ArrayList			aUsers = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;

				vReader = vCommand.ExecuteReader();

				while (vReader.Read())
				{
					User vUser = new User();

					vUser.m_ID = vReader.GetInt32(0);
					vUser.m_strLogin = vReader.GetString(1);
					vUser.m_strPassword = vReader.GetString(2);
					vUser.m_dtLastSyncTime = vReader.GetDateTime(3);
					vUser.m_strFirstName = vReader.GetString(4);
					vUser.m_strLastName = vReader.GetString(5);
					vUser.m_strEmail = vReader.GetString(6);
					vUser.m_strDetails = vReader.GetString(7);
					vUser.m_bIsAdmin = vReader.GetBoolean(8);
					string strADUserLogin = vReader.GetString(9);
					if (strADUserLogin.Length == 0 ||
						strADUserLogin.IndexOf("\\") <= 0)
					{
						vUser.m_strADUserName = "";
						vUser.m_strADUserDomain = "";
					}
					else
					{
						vUser.m_strADUserDomain = strADUserLogin.Substring(0, strADUserLogin.IndexOf("\\"));
						vUser.m_strADUserName = strADUserLogin.Substring(strADUserLogin.IndexOf("\\") + 1);
					}
					vUser.m_strADUserFullName = vReader.GetString(10);

					aUsers.Add(vUser);
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aUsers.Clear();
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aUsers;

			return vResult;
		}
		
		/// <summary>
		/// Counts user rows. On error, m_objResult is 0 and the status is Error.
		/// </summary>
		public ODSCommon.Result GetUsersCount()
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			int					iUsersCount = 0;

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT COUNT(*) FROM Users";

				vReader = vCommand.ExecuteReader();

				if (vReader.Read())
					iUsersCount = vReader.GetInt32(0);

				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = iUsersCount;

			return vResult;
		}
		
		/// <summary>
		/// Returns every group as a list of Group objects; the list is emptied on error.
		/// </summary>
		public ODSCommon.Result GetGroups()
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM Groups";
			ArrayList			aGroups = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;

				vReader = vCommand.ExecuteReader();

				while (vReader.Read())
				{
					Group vGroup = new Group();
					vGroup.m_ID = vReader.GetInt32(0);
					vGroup.m_strName = vReader.GetString(1);

					aGroups.Add(vGroup);
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aGroups.Clear();
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aGroups;

			return vResult;
		}
		
		/// <summary>
		/// Returns the logins of a group's members as a list of strings. It finds the group ID,
		/// reads the member user IDs from Group_Links, then builds one query with an OR for each
		/// ID: members 3 and 7 give SELECT LOGIN FROM Users WHERE (ID = 3 OR ID = 7). A group with
		/// no members returns an empty list with OK status. An unknown group gives Error.
		/// </summary>
		public ODSCommon.Result GetGroupUsers(string strGroup)
		{
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			ArrayList			aUsers = new ArrayList();
			int					iID;
			string				strQuery;

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT * FROM Groups WHERE NAME = @strGroup";
				OleDbParameter param = new OleDbParameter("@strGroup", strGroup);
				vCommand.Parameters.Add(param);

				vReader = vCommand.ExecuteReader();

				if (!vReader.Read())
				{
					vResult.Error("Group not found");
					return vResult;
				}
				iID = vReader.GetInt32(0);
				vReader.Close();

				vCommand.CommandText = "SELECT USERID FROM Group_Links WHERE GROUPID = " + iID.ToString() + "";

				vReader = vCommand.ExecuteReader();

				strQuery = "SELECT LOGIN FROM Users WHERE (";
				// The first ID is written without OR so the condition is well formed. When the
				// group has no member rows, the second query is not run, because the condition
				// would otherwise be left as an empty parenthesis.
				if (vReader.Read())
				{
					iID = vReader.GetInt32(0);
					strQuery += "ID = " + iID.ToString();
					while (vReader.Read())
					{
						iID = vReader.GetInt32(0);
						strQuery += " OR ID = " + iID.ToString();
					}
					strQuery += ")";
					vReader.Close();

					vCommand.CommandText = strQuery;

					vReader = vCommand.ExecuteReader();

					while (vReader.Read())
						aUsers.Add(vReader.GetString(0));
				}

			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aUsers.Clear();
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aUsers;

			return vResult;
		}

		/// <summary>
		/// Appends a log entry and keeps the Log table at about 500 rows. With 500 or more rows
		/// already present, it reads the timestamps of the oldest count-500+1 entries and deletes
		/// every entry up to the last of them. Example: with 502 rows, the oldest 3 are removed,
		/// leaving 499, and the insert brings the count back to 500. Entries that share that last
		/// timestamp are deleted too. dtTime is stored as its tick count, exactly as given.
		/// </summary>
		public ODSCommon.Result AddLog(string strUser, System.DateTime dtTime, string strText)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT COUNT(*) FROM Log";
				vReader = vCommand.ExecuteReader();
				if (vReader.Read())
				{
					int iCount = vReader.GetInt32(0);
					vReader.Close();
					if (iCount >= 500)
					{
						long lLastToDelete = 0;
						vCommand.CommandText = "SELECT TOP " + (iCount - 500 + 1).ToString() + " MYDATETIME FROM Log ORDER BY MYDATETIME ASC";
						vReader = vCommand.ExecuteReader();
						while (vReader.Read())
							lLastToDelete = (long)(vReader.GetDecimal(0));
						vReader.Close();
						vCommand.CommandText = "DELETE FROM Log WHERE MYDATETIME <= " + lLastToDelete.ToString();
						vCommand.ExecuteNonQuery();
					}
				}
				vReader.Close();

				vCommand.CommandText = "INSERT INTO Log VALUES(" + (dtTime.Ticks).ToString() + ", @strUser, @strText)";
				vCommand.Parameters.Clear();
				OleDbParameter param = new OleDbParameter("@strUser", strUser);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strText", strText);
				vCommand.Parameters.Add(param);
				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Returns a Log that holds every entry with a timestamp strictly after dtStart's tick
		/// count, and sets m_lCurrent to the current UTC ticks once reading has finished. On error
		/// the Log is still returned, with whatever entries were read before the failure.
		/// </summary>
		public ODSCommon.Result LoadLog(System.DateTime dtStart)
		{
			OleDbDataReader		vReader = null;
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbCommand		vCommand = new OleDbCommand();
			string				strQuery = "SELECT * FROM Log WHERE MYDATETIME > " + dtStart.Ticks.ToString();
			Log					vLog = new Log();

			vLog.m_listEntries = new ArrayList();

			try
			{
				vCommand.CommandText = strQuery;
				vCommand.Connection = CreateConnection();
				vReader = vCommand.ExecuteReader();
				LogEntry vEntry;
				while (vReader.Read())
				{
					vEntry = new LogEntry();
					vEntry.m_lTime = (long)(vReader.GetDecimal(0));
					vEntry.m_strUser = vReader.GetString(1);
					vEntry.m_strText = vReader.GetString(2);
					vLog.m_listEntries.Add(vEntry);
				};
				vLog.m_lCurrent = System.DateTime.UtcNow.Ticks;
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = vLog;

			return vResult;
		}

		/// <summary>
		/// Works out how much access a login has to a folder and returns the ACCESS_LEVEL in
		/// m_objResult. The checks stop at the first one that applies: the folder's owner gets
		/// DELETE; otherwise a direct user-to-folder ACL; otherwise a user-to-owner ACL; otherwise
		/// the highest level among the ACLs of the user's groups for the folder or its owner;
		/// otherwise, if the folder inherits, the result for its parent. An unknown user returns
		/// GetUser's result as it is, and an unknown folder gives NotFound.
		/// </summary>
		public ODSCommon.Result GetAccessLevel(string strFromUser, string idToFolder)
		{
			ACCESS_LEVEL		eAccessLevel;
			OleDbDataReader		vReader = null;
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbCommand		vCommand = new OleDbCommand();

			try
			{
				vResult = this.GetUser(strFromUser);
				if (vResult.IsOK())
				{
					DordaVio.User vUser = (DordaVio.User)vResult.m_objResult;
					vCommand.Connection = CreateConnection();
					vCommand.CommandText = "SELECT OWNER_USER_ID, PARENT_ID, INHERIT_PARENT_ACCESS FROM Folders WHERE (ID = @idToFolder)";
					OleDbParameter param = new OleDbParameter("@idToFolder", idToFolder);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();
					string strParentFolderID = "";
					string strOwnerUserID = "";
					bool bInheritParentAccess = false;
					if (vReader.Read())
					{
						strOwnerUserID  = vReader.GetString(0);
						strParentFolderID = vReader.GetString(1);
						bInheritParentAccess = vReader.GetBoolean(2);
					}
					else
					{
						vResult.NotFound("Folder owner not found.");
						return vResult;
					}
					vReader.Close();

					// Owner IDs are stored as strings, so the user's numeric ID is compared in its
					// string form.
					if (strOwnerUserID == vUser.m_ID.ToString())
					{
						eAccessLevel = ACCESS_LEVEL.DELETE;
					}
					else
					{
						vReader.Close();

						vCommand.CommandText = "SELECT AccessLevel FROM ACL WHERE (SRCID = '" + vUser.m_ID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + " AND DESTID = @idToFolder AND DESTTYPE = " + ((int)ACCESS_OBJECT.FOLDER).ToString() + ")";
						vCommand.Parameters.Clear();
						param = new OleDbParameter("@idToFolder", idToFolder);
						vCommand.Parameters.Add(param);
						vReader = vCommand.ExecuteReader();
						// A direct entry wins even if it grants NONE and even if a group would
						// grant more.
						if (vReader.Read())
						{
							eAccessLevel = (ACCESS_LEVEL)vReader.GetInt32(0);
						}
						else
						{
							vReader.Close();

							vCommand.CommandText = "SELECT AccessLevel FROM ACL WHERE (SRCID = '" + vUser.m_ID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + " AND DESTID = @idOwnerUser AND DESTTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + ")";
							vCommand.Parameters.Clear();
							param = new OleDbParameter("@idOwnerUser", strOwnerUserID);
							vCommand.Parameters.Add(param);
							vReader = vCommand.ExecuteReader();
                            
							if (vReader.Read())
							{
								eAccessLevel = (ACCESS_LEVEL)vReader.GetInt32(0);
							}
							else
							{
								vReader.Close();

								// The group search starts from NONE and only ever raises the
								// level; the numeric order of ACCESS_LEVEL makes the > comparison
								// keep the stronger level. Example: groups granting READ (1) and
								// EDIT (3) give EDIT.
								eAccessLevel = ACCESS_LEVEL.NONE;

								ArrayList	arGroupIDs = new ArrayList();
								vCommand.CommandText = "SELECT GroupID FROM Group_Links WHERE UserID = " + vUser.m_ID.ToString();
								vReader = vCommand.ExecuteReader();
								while (vReader.Read())
									arGroupIDs.Add(vReader.GetInt32(0));
								vReader.Close();
                                
								ACCESS_LEVEL	eGroupAccessLevel;
                                
								bool bAccessFound = false;
                                
								// For each group, an entry on the folder itself and an entry on
								// the folder's owner both count toward the maximum.
								foreach(int iGroupID in arGroupIDs)
								{
									vCommand.CommandText = "SELECT AccessLevel FROM ACL WHERE (SRCID = '" + iGroupID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.GROUP).ToString() + " AND DESTID = @idToFolder AND DESTTYPE = " + ((int)ACCESS_OBJECT.FOLDER).ToString() + ")";
									vCommand.Parameters.Clear();
									param = new OleDbParameter("@idToFolder", idToFolder);
									vCommand.Parameters.Add(param);
									vReader = vCommand.ExecuteReader();
									if (vReader.Read())
									{
										eGroupAccessLevel = (ACCESS_LEVEL)vReader.GetInt32(0);
										if (eGroupAccessLevel > eAccessLevel)
											eAccessLevel = eGroupAccessLevel;
                                        
										vReader.Close();
										bAccessFound = true;
									}
									vReader.Close();

									vCommand.CommandText = "SELECT AccessLevel FROM ACL WHERE (SRCID = '" + iGroupID.ToString() + "'  AND SRCTYPE = " + ((int)ACCESS_OBJECT.GROUP).ToString() + " AND DESTID = @idOwnerUser AND DESTTYPE = " + ((int)ACCESS_OBJECT.USER).ToString() + ")";
									vCommand.Parameters.Clear();
									param = new OleDbParameter("@idOwnerUser", strOwnerUserID);
									vCommand.Parameters.Add(param);
									vReader = vCommand.ExecuteReader();
									if (vReader.Read())
									{
										eGroupAccessLevel = (ACCESS_LEVEL)vReader.GetInt32(0);
										if (eGroupAccessLevel > eAccessLevel)
											eAccessLevel = eGroupAccessLevel;
                                        
										vReader.Close();
										bAccessFound = true;
									}
									vReader.Close();
								}

								// Inheritance is checked only when no group entry at all was
								// found. The recursion climbs one parent at a time, with its own
								// connection at each level. Reaching a parent ID that has no row,
								// such as the empty parent ID of a top-level folder, returns
								// NotFound; that is turned into OK, and the level stays NONE.
								if (bInheritParentAccess && !bAccessFound)
								{
									vReader.Close();
									vResult = this.GetAccessLevel(strFromUser, strParentFolderID);
									if (vResult.IsOK())
										eAccessLevel = (ACCESS_LEVEL)vResult.m_objResult;
									else if (vResult.IsNotFound())
										vResult.OK();
								}
							}
						}
					}
					vResult.m_objResult = eAccessLevel;
				}
			}
			catch (Exception exptn)
			{
				// Cleared so that a level computed before the failure is not mistaken for a
				// result.
				vResult.m_objResult = null;
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Returns an item's metadata text. The result starts as NotFound and becomes OK only when
		/// a row exists that is not marked deleted, so soft-deleted items read as not found.
		/// </summary>
		public ODSCommon.Result GetItemMetadata(string idItem)
		{
			OleDbDataReader		vReader = null;
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbCommand		vCommand = new OleDbCommand();

			vResult.NotFound("Item not found.");
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT metadata FROM items WHERE id = @idItem AND deleted=False";
				OleDbParameter param = new OleDbParameter("@idItem", idItem);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if(vReader.Read())
				{
					vResult.m_objResult = vReader.GetString(0);
					vResult.OK();
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Replaces the metadata of an item by ID, whether or not it is marked deleted. It returns
		/// OK even when no row matched, because the number of updated rows is not checked.
		/// ExecuteScalar runs the statement, and its return value is discarded.
		/// </summary>
		public ODSCommon.Result SetItemMetadata(string idItem, string strMetadata)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbCommand		vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "UPDATE Items SET ID=@strID, METADATA=@strMetadata WHERE ID=@strID";
				vCommand.Parameters.Add(new OleDbParameter("@strID", idItem));
				vCommand.Parameters.Add(new OleDbParameter("@strMetadata", strMetadata));
				vCommand.ExecuteScalar();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Selects id, owner folder, modify time and flags of the items not marked deleted. The
		/// four query builders here differ only in their WHERE clause.
		/// </summary>
		public ODSCommon.Result GetItems()
		{
			return SelectItems("SELECT id, owner_folder_id, modify_time, flags FROM items WHERE deleted=False");
		}

		/// <summary>
		/// Returns the live items of one folder changed after sinceTime. Times are compared as tick
		/// counts with a strict greater-than. The folder ID is quote-escaped because it is written
		/// into the text.
		/// </summary>
		public ODSCommon.Result GetModifiedItems(string parentId, DateTime sinceTime)
		{
			return SelectItems("SELECT id, owner_folder_id, modify_time, flags FROM items WHERE owner_folder_id='" + EscapeSqlString(parentId) + "' AND deleted=False AND modify_time>" + sinceTime.Ticks);
		}

		/// <summary>
		/// Returns the items of one folder marked deleted after sinceTime. DeleteItem stamps
		/// modify_time with the current UTC ticks, which is what makes a deletion appear here.
		/// </summary>
		public ODSCommon.Result GetDeletedItems(string parentId, DateTime sinceTime)
		{
			return SelectItems("SELECT id, owner_folder_id, modify_time, flags FROM items WHERE owner_folder_id='" + EscapeSqlString(parentId) + "' AND deleted=True AND modify_time>" + sinceTime.Ticks);
		}

		/// <summary>
		/// Returns all live items of one folder, with no time filter.
		/// </summary>
		public ODSCommon.Result GetFolderItems(string parentId)
		{
			return SelectItems("SELECT id, owner_folder_id, modify_time, flags FROM items WHERE owner_folder_id='" + EscapeSqlString(parentId) + "' AND deleted=False");
		}
		
		/// <summary>
		/// Updates the owner folder, modify time (as ticks) and flags of an existing item; a
		/// missing item gives Error. The existence check has no deleted filter, so items marked
		/// deleted can also be saved.
		/// </summary>
		public ODSCommon.Result SaveItem(Item vItem)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();
 
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT ID FROM Items WHERE ID = @strID";
				OleDbParameter param = new OleDbParameter("@strID", vItem.m_idItem);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				if (!vReader.Read())
				{
					vResult.Error("Item does not exist.");
					return vResult;
				}
				vReader.Close();

				vCommand.CommandText = "UPDATE Items SET ID = @strID, OWNER_FOLDER_ID = @strOwnerFolderID, MODIFY_TIME = " +
									vItem.m_modifyTime.Ticks + ", FLAGS =  " + ((int)vItem.m_eFlags) + " WHERE ID = @strID";
				vCommand.Parameters.Clear();
				param = new OleDbParameter("@strID", vItem.m_idItem);
				vCommand.Parameters.Add(param);
				param = new OleDbParameter("@strOwnerFolderID", vItem.m_idOwnerFolder);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteScalar();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Inserts a new live item with the given ID and empty defaults, and returns the Item. Only
		/// items not marked deleted count as duplicates here. An empty ID is rejected before any
		/// connection is taken.
		/// </summary>
		public ODSCommon.Result CreateItem(string idItem)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				if (idItem.Length == 0)
				{
					vResult.Error("ItemID cannot be empty.");
				}
				else
				{
					vCommand.Connection = CreateConnection();
					vCommand.CommandText = "SELECT id FROM items WHERE id = @strID AND deleted=False";
					OleDbParameter param = new OleDbParameter("@strID", idItem);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();
					if(vReader.Read())
					{
				    	vResult.Error("Item already exists.");
						return vResult;
					}

					vReader.Close();

					Item vItem = new Item();

					vItem.m_idItem = idItem;
					vResult.m_objResult = vItem;

					// The last value, False, is the deleted flag that the item queries filter on.
					vCommand.CommandText = "INSERT INTO items VALUES(@strID, '', '', 0, 0, False)";

					param = new OleDbParameter("@strID", idItem);
					vCommand.Parameters.Add(param);

					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}
		
		/// <summary>
		/// Soft delete: marks the item deleted and stamps modify_time with the current UTC ticks so
		/// GetDeletedItems can report it. An unknown ID matches no row and still gives OK.
		/// </summary>
		public ODSCommon.Result DeleteItem(string idItem)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "UPDATE items SET deleted=True, modify_time=" + DateTime.UtcNow.Ticks + " WHERE id=@id";
				OleDbParameter param = new OleDbParameter("@id", idItem);
				vCommand.Parameters.Add(param);

				vCommand.ExecuteNonQuery();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Replaces the set of IDs linked to a group calendar folder. All GroupCalendars rows for
		/// the folder are deleted, then one row is inserted per entry of listIDs, as folder ID,
		/// linked ID, 0. The statements run through ExecuteReader, and each reader is closed at
		/// once. An entry that is not a string throws on the foreach cast and becomes an Error,
		/// leaving the rows inserted up to that point.
		/// </summary>
		public ODSCommon.Result UpdateGroupCalendarFolders(string idFolder, ArrayList listIDs)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "DELETE FROM GroupCalendars WHERE ID = @strID";
				OleDbParameter param = new OleDbParameter("@strID", idFolder);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				vReader.Close();

				foreach(string vID in listIDs)
				{
					vCommand.CommandText = "INSERT INTO GroupCalendars VALUES(@strFolderID, @strID, 0)";
					vCommand.Parameters.Clear();
					param = new OleDbParameter("@strFolderID", idFolder);
					vCommand.Parameters.Add(param);
					param = new OleDbParameter("@strID", vID);
					vCommand.Parameters.Add(param);
					vReader = vCommand.ExecuteReader();
					vReader.Close();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Removes a group calendar's link rows, then removes the folder tree itself through
		/// DeleteFolder, whose result is returned.
		/// </summary>
		public ODSCommon.Result DeleteGroupCalendar(string idFolder)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			
			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "DELETE FROM GroupCalendars WHERE ID = @strID";
				OleDbParameter param = new OleDbParameter("@strID", idFolder);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();
				vReader.Close();

				vResult = this.DeleteFolder(idFolder);
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Lists the IDs linked to a group calendar folder: rows are matched on their first column
		/// and the second column is returned, which matches the order UpdateGroupCalendarFolders
		/// inserts them in.
		/// </summary>
		public ODSCommon.Result GetGroupCalendarIDs(string strID)
		{
			OleDbCommand		vCommand = new OleDbCommand();
			ODSCommon.Result	vResult = new ODSCommon.Result();
			string				strQuery = "SELECT * FROM GroupCalendars WHERE ID = @strID";
			ArrayList			aIDs = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;
				OleDbParameter param = new OleDbParameter("@strID", strID);
				vCommand.Parameters.Add(param);

				OleDbDataReader vReader = vCommand.ExecuteReader();

				while(vReader.Read())
				{
					aIDs.Add(vReader.GetString(1));
				}
				vReader.Close();
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				aIDs.Clear();
			}
			finally
			{
				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aIDs;

			return vResult;
		}

		/// <summary>
		/// Stores the attachment quota in LastIDs under the key AttachQuota, updating the row if it
		/// exists and inserting it otherwise. LastIDs thus also serves as a key-value store, so
		/// AttachQuota and StorageID must not be used as GenerateID counter names.
		/// </summary>
		public ODSCommon.Result SetAttachQuota(int iAttachQuota)
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT LastID FROM LastIDs WHERE Type = 'AttachQuota'";
				vReader = vCommand.ExecuteReader();
				if (vReader.Read())
				{
					vReader.Close();
					vCommand.CommandText = "UPDATE LastIDs SET LastID = " + iAttachQuota.ToString() + " WHERE Type = 'AttachQuota'";
					vCommand.ExecuteNonQuery();
				}
				else
				{
					vReader.Close();
					vCommand.CommandText = "INSERT INTO LastIDs VALUES('AttachQuota', " + iAttachQuota.ToString() + ")";
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Reads the attachment quota; when no row exists yet, it stores -1 and returns it.
		/// </summary>
		public ODSCommon.Result GetAttachQuota()
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT LastID FROM LastIDs WHERE Type = 'AttachQuota'";
				vReader = vCommand.ExecuteReader();
				if (vReader.Read())
				{
					vResult.m_objResult = vReader.GetInt32(0);
					vReader.Close();
				}
				else
				{
					vReader.Close();
					vResult.m_objResult = -1;
					vCommand.CommandText = "INSERT INTO LastIDs VALUES('AttachQuota', " + ((int)vResult.m_objResult).ToString() + ")";
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		/// <summary>
		/// Returns a number that identifies this database. On the first call it creates the number
		/// as a non-negative int from Random.Next and stores it, so later calls return the same
		/// value.
		/// </summary>
		public ODSCommon.Result GetStorageID()
		{
			ODSCommon.Result		vResult = new ODSCommon.Result();
			OleDbDataReader			vReader = null;
			OleDbCommand			vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT LastID FROM LastIDs WHERE Type = 'StorageID'";
				vReader = vCommand.ExecuteReader();
				if (vReader.Read())
				{
					vResult.m_objResult = vReader.GetInt32(0);
					vReader.Close();
				}
				else
				{
					vReader.Close();
					Random r = new Random();
					vResult.m_objResult = r.Next();
					vCommand.CommandText = "INSERT INTO LastIDs VALUES('StorageID', " + ((int)vResult.m_objResult).ToString() + ")";
					vCommand.ExecuteNonQuery();
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();
				
				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

	}


}
