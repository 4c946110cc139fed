using System;

namespace ODSCommon
{
	/// <summary>
	/// Universal data class for returning results
	/// </summary>
	public class Result
	{
		// Error code
		public ERROR_CODE m_eErrorCode = ERROR_CODE.OK;

		public enum ERROR_CODE
		{
			// All ok
			OK = 0,

			// Default error
			ERROR,

			// Something not found
			NOT_FOUND,

			// Access denied
			ACCESS_DENIED,

			// Trial version, not expired
			TRIAL,

			// Trial period expired
			TRIAL_EXPIRED,

			// Invalid registration key
			INVALID_KEY,

			// Users limit exceeded
			USERS_LIMIT,

			// Deleted
			DELETED
		}

		// Error text
		public string m_strErrorString = "";
	
		// Result
		public System.Object m_objResult;

		public Result()
		{
			
		}

		// Check OK
		public bool IsOK()
		{
			return m_eErrorCode == ERROR_CODE.OK;
		}

		// Check error
		public bool IsError()
		{
			return m_eErrorCode == ERROR_CODE.ERROR;
		}

		// Check not found
		public bool IsNotFound()
		{
			return m_eErrorCode == ERROR_CODE.NOT_FOUND;
		}

		// Check if Access denied
		public bool IsAccessDenied()
		{
			return (m_eErrorCode == ERROR_CODE.ACCESS_DENIED);
		}

		// Check if trial
		public bool IsTrial()
		{
			return (m_eErrorCode == ERROR_CODE.TRIAL);
		}

		// Deleted
		public bool IsDeleted()
		{
			return (m_eErrorCode == ERROR_CODE.DELETED);
		}

		// Return OK
		public void OK()
		{
			m_eErrorCode = ERROR_CODE.OK;
			m_strErrorString = "";
		}

		// Return ok with description
		public void OK(string strDescr)
		{
			m_eErrorCode = ERROR_CODE.OK;
			m_strErrorString = strDescr;
		}

		// Return error
		public void Error()
		{
			m_eErrorCode = ERROR_CODE.ERROR;
			m_strErrorString = "Error.";
		}

		// Return error with description
		public void Error(string strError)
		{
			m_eErrorCode = ERROR_CODE.ERROR;
			m_strErrorString = strError;
		}

		// Return error with error code and description
		public void Error(ERROR_CODE eErrorCode, string strError)
		{
			m_eErrorCode = eErrorCode;
			m_strErrorString = strError;
		}

		// Return not found
		public void NotFound()
		{
			m_eErrorCode = ERROR_CODE.NOT_FOUND;
			m_strErrorString = "Not found.";
		}

		// Return not found
		public void NotFound(string strError)
		{
			m_eErrorCode = ERROR_CODE.NOT_FOUND;
			m_strErrorString = strError;
		}

		// Return access denied
		public void AccessDenied()
		{
			m_eErrorCode = ERROR_CODE.ACCESS_DENIED;
			m_strErrorString = "Access denied.";
		}

		// Return access denied
		public void AccessDenied(string strError)
		{
			m_eErrorCode = ERROR_CODE.ACCESS_DENIED;
			m_strErrorString = strError;
		}

		// Return trial
		public void Trial(int iDays)
		{
			m_eErrorCode = ERROR_CODE.TRIAL;
			m_strErrorString = String.Format("Trial version. {0} days left.", iDays);
		}

		// Return trial expired
		public void TrialExpired()
		{
			m_eErrorCode = ERROR_CODE.TRIAL_EXPIRED;
			m_strErrorString = "Trial period expired.";
		}

		// Invalid registration key
		public void InvalidKey()
		{
			m_eErrorCode = ERROR_CODE.INVALID_KEY;
			m_strErrorString = "Invalid registration key";
		}

		// Users limit exceeded
		public void UsersLimit()
		{
			m_eErrorCode = ERROR_CODE.USERS_LIMIT;
			m_strErrorString = "Users limit exceeded.";
		}

		// Deleted
		public void Deleted()
		{
			m_eErrorCode = ERROR_CODE.DELETED;
			m_strErrorString = "Deleted.";
		}

	}
}
