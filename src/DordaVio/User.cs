using System;
using ODSCommon;

namespace DordaVio
{
	/// <summary>
	/// Base class for storage data classes
	/// </summary>
	public class DBObject
	{
		public DBObject()
		{
		}

		// Save the object
		public virtual Result Save()
		{
			Result result = new Result();

			return result;
		}
	}

	/// <summary>
	/// User class
	/// </summary>
	public class User : DBObject
	{
		public int m_ID;

		// Login
		public string m_strLogin;

		// Password
		public string m_strPassword;

		// Last sync time
		public DateTime m_dtLastSyncTime;

		// First name
		public string m_strFirstName;

		// Last name
		public string m_strLastName;

		// Email
		public string m_strEmail;

		// Detailed info
		public string m_strDetails;

		// Is administrator
		public bool m_bIsAdmin;

		// Assign Windows user or not
		public bool m_bAssignADUser;

		// Windows user name
		public string m_strADUserName;

		// AD domain
		public string m_strADUserDomain;

		// AD user's full name
		public string m_strADUserFullName;

		public User()
		{
		}

		// Save changes
		public override Result Save()
		{
			Result result = ODSWS.Global.m_Storage.SaveUser(this);

			return result;
		}
	}
}
