namespace DordaVio
{
	/// <summary>
	/// Log entry class
	/// </summary>
	public class LogEntry
	{
		// Entry time
		public long m_lTime;

		// User
		public string m_strUser;

		// Text
		public string m_strText;

		public LogEntry()
		{
		}
	}

	/// <summary>
	/// Log class
	/// </summary>
	public class Log
	{
		// List of log entries
		public System.Collections.ArrayList m_listEntries;

		// Current time
		public long m_lCurrent;

		public Log()
		{
		}
	}
}
