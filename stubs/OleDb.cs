/*
 * Stand-in for the OLE DB members that DordaVio.Storage calls. The Jet provider that the storage
 * names is Windows-only, so these classes hand the work on to SQLite through Mono.Data.Sqlite:
 * the connection opens the Data Source file of a Jet connection string, the command binds named
 * parameters and turns Jet's "SELECT TOP n" into SQLite's LIMIT, and the reader gives values the
 * way Jet's typed columns do. Compiled into the service's assembly, so Storage binds to them.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		public string ConnectionString;
		internal SqliteConnection m_vConnection;

		public void Open()
		{
			Match vMatch = Regex.Match(ConnectionString, "Data Source=\"?([^\";]*)\"?");
			string strFile = vMatch.Groups[1].Value.Replace('\\', '/');
			m_vConnection = new SqliteConnection("Data Source=" + strFile + ";Default Timeout=30");
			m_vConnection.Open();
		}

		public void Close()
		{
			if (m_vConnection != null)
				m_vConnection.Close();
		}
	}

	public class OleDbParameter
	{
		public string m_strName;
		public object m_objValue;

		public OleDbParameter(string strName, object objValue)
		{
			m_strName = strName;
			m_objValue = objValue;
		}
	}

	public class OleDbParameterCollection
	{
		internal ArrayList m_listParameters = new ArrayList();

		public void Add(OleDbParameter vParameter)
		{
			m_listParameters.Add(vParameter);
		}

		public void Clear()
		{
			m_listParameters.Clear();
		}
	}

	public class OleDbCommand
	{
		public OleDbConnection Connection;
		public string CommandText;
		public OleDbParameterCollection Parameters = new OleDbParameterCollection();

		private SqliteCommand CreateCommand()
		{
			SqliteCommand vCommand = Connection.m_vConnection.CreateCommand();
			vCommand.CommandText = Regex.Replace(CommandText, "^SELECT TOP (\\d+) (.*)$", "SELECT $2 LIMIT $1");
			Hashtable vBound = new Hashtable();
			// A name added twice is one parameter, as in Jet; the last value added wins
			foreach (OleDbParameter vParameter in Parameters.m_listParameters)
				vBound[vParameter.m_strName] = vParameter.m_objValue;
			foreach (DictionaryEntry vEntry in vBound)
				vCommand.Parameters.Add(new SqliteParameter((string)vEntry.Key, vEntry.Value ?? DBNull.Value));
			return vCommand;
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(CreateCommand().ExecuteReader());
		}

		public int ExecuteNonQuery()
		{
			using (SqliteCommand vCommand = CreateCommand())
				return vCommand.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			using (SqliteCommand vCommand = CreateCommand())
				return vCommand.ExecuteScalar();
		}
	}

	public class OleDbDataReader
	{
		private SqliteDataReader m_vReader;

		internal OleDbDataReader(SqliteDataReader vReader)
		{
			m_vReader = vReader;
		}

		public bool Read()
		{
			return m_vReader.Read();
		}

		public void Close()
		{
			m_vReader.Close();
		}

		public int GetInt32(int iColumn)
		{
			return Convert.ToInt32(m_vReader.GetValue(iColumn));
		}

		public string GetString(int iColumn)
		{
			return Convert.ToString(m_vReader.GetValue(iColumn));
		}

		public bool GetBoolean(int iColumn)
		{
			return Convert.ToInt64(m_vReader.GetValue(iColumn)) != 0;
		}

		public decimal GetDecimal(int iColumn)
		{
			return Convert.ToDecimal(m_vReader.GetValue(iColumn));
		}

		public DateTime GetDateTime(int iColumn)
		{
			return Convert.ToDateTime(m_vReader.GetValue(iColumn));
		}
	}
}
