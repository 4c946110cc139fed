/*
 * Shared setup for the service tests. The static constructor builds a new database file in a fresh
 * temp directory from the schema script, then points Storage at it before any test reaches the
 * service. Parallel runs are turned off for the assembly because every test shares that one file.
 * The helpers wrap ServiceMain calls with the admin credentials, give names that are distinct
 * within the run, and turn a failed Result into an assertion that shows its code and message.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using ODSCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ODSWS.Tests
{
	// One storage for the whole run, made from the shipped schema: Storage keeps pooled
	// connections, so the file is not switched under it.
	public static class Fixture
	{
		public const string ADMIN = "admin";
		public const string PASS = "admin";
		private static int m_iCounter;

		static Fixture()
		{
			string strDir = Path.Combine(Path.GetTempPath(), "odsws-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strDir);
			string strFile = Path.Combine(strDir, "Storage.mdb");
			// The path climbs five directories from the test output folder to the top of the
			// source tree.
			string strSchema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/ODSWS/Storage/Storage.sql");
			using (SqliteConnection vConnection = new SqliteConnection("Data Source=" + strFile))
			{
				vConnection.Open();
				using (SqliteCommand vCommand = vConnection.CreateCommand())
				{
					vCommand.CommandText = File.ReadAllText(strSchema);
					// The whole schema script runs as one command on the new file.
					vCommand.ExecuteNonQuery();
				}
			}
			DordaVio.Storage.m_strStorageName = strFile;
		}

		public static ServiceMain Service()
		{
			return new ServiceMain();
		}

		// A name no other test uses
		public static string Unique(string strPrefix)
		{
			// The counter is shared by all tests, so Unique("user") returns user7 if six names
			// were made before it.
			return strPrefix + System.Threading.Interlocked.Increment(ref m_iCounter);
		}

		public static Result AddUser(string strLogin, bool bIsAdmin = false)
		{
			// Every user made here has the password "pw", which the other tests log on with.
			return Service().AddUser(ADMIN, PASS, strLogin, "pw", "", "", "", "", bIsAdmin, "", "", "");
		}

		public static Result AddFolder(string strID, string strOwner, string strParent = "", bool bInherit = false)
		{
			// The folder id is also used as its display name, and every folder made here is a
			// calendar.
			return Service().AddFolder(ADMIN, PASS, strID, strID, (int)DordaVio.Folder.TYPE.CALENDAR, strParent, strOwner, bInherit);
		}

		public static Result SetAccess(DordaVio.Storage.ACCESS_OBJECT eSrc, string strSrc, DordaVio.Storage.ACCESS_OBJECT eDest, string strDest, DordaVio.Storage.ACCESS_LEVEL eLevel)
		{
			return Service().SetAccessLevel(ADMIN, PASS, (int)eSrc, strSrc, (int)eDest, strDest, (int)eLevel);
		}

		public static void OK(Result vResult)
		{
			// The message carries the error code and text, so a failure shows why the call was
			// refused.
			Assert.True(vResult.IsOK(), vResult.m_eErrorCode + ": " + vResult.m_strErrorString);
		}
	}
}
