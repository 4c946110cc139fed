/*
 * Stand-in for the System.DirectoryServices members that ServiceMain.GetADUsers calls. There is no
 * WinNT provider off Windows, so "WinNT:" lists the stand-in account store instead: one child per
 * domain, each with one child per account (SchemaClassName "User", property FullName). The store
 * is the file named by ODSWS_ACCOUNTS, else accounts.txt beside the service's assembly; lines
 * "domain:name:full name:password". Compiled into the service's assembly, so ServiceMain binds to it.
 */
using System;
using System.Collections;
using System.IO;

namespace System.DirectoryServices
{
	public class DirectoryEntry : IDisposable
	{
		public string Name;
		public string SchemaClassName;
		public DirectoryEntries Children = new DirectoryEntries();
		public PropertyCollection Properties = new PropertyCollection();

		private DirectoryEntry(string strName, string strSchemaClassName)
		{
			Name = strName;
			SchemaClassName = strSchemaClassName;
		}

		public DirectoryEntry(string strPath)
		{
			if (strPath != "WinNT:")
				throw new NotSupportedException("Only WinNT: is served by the stand-in.");
			Name = strPath;
			string strStore = Environment.GetEnvironmentVariable("ODSWS_ACCOUNTS");
			if (strStore == null)
				strStore = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DirectoryEntry).Assembly.CodeBase).LocalPath), "accounts.txt");
			Hashtable vDomains = new Hashtable();
			foreach (string strLine in File.ReadAllLines(strStore))
			{
				string[] aFields = strLine.Split(new char[] { ':' }, 4);
				if (strLine.StartsWith("#") || aFields.Length < 4)
					continue;
				DirectoryEntry vDomain = (DirectoryEntry)vDomains[aFields[0]];
				if (vDomain == null)
				{
					vDomain = new DirectoryEntry(aFields[0], "Domain");
					vDomains[aFields[0]] = vDomain;
					Children.m_listEntries.Add(vDomain);
				}
				DirectoryEntry vUser = new DirectoryEntry(aFields[1], "User");
				vUser.Properties.m_vValues["FullName"] = new PropertyValueCollection(aFields[2]);
				vDomain.Children.m_listEntries.Add(vUser);
			}
		}

		public void Dispose()
		{
		}
	}

	public class DirectoryEntries : IEnumerable
	{
		internal ArrayList m_listEntries = new ArrayList();

		public IEnumerator GetEnumerator()
		{
			return m_listEntries.GetEnumerator();
		}
	}

	public class PropertyCollection
	{
		internal Hashtable m_vValues = new Hashtable();

		public PropertyValueCollection this[string strName]
		{
			get { return (PropertyValueCollection)m_vValues[strName]; }
		}
	}

	public class PropertyValueCollection
	{
		public object Value;

		internal PropertyValueCollection(object objValue)
		{
			Value = objValue;
		}
	}
}
