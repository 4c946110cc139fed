/*
 * Tests the service calls that need no folder data: the attachment quota, the server time, the
 * storage ID and the registration state in the current user's registry. The registration test
 * copies every value under its key first. In finally it deletes the whole subtree and writes the
 * copied values back, so what it plants does not remain.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using ODSCommon;
using Xunit;
using static ODSWS.Tests.Fixture;

namespace ODSWS.Tests
{
	public class RestTests
	{
		private const string KEY = @"Software\NorroFen";

		[Fact]
		public void AttachQuotaIsMinusOneUntilSet()
		{
			Result vResult = Service().GetAttachQuota();
			OK(vResult);
			// The quota reads as -1 while no value has been set.
			Assert.Equal(-1, vResult.m_objResult);
			OK(Service().SetAttachQuota(ADMIN, PASS, 2048));
			Assert.Equal(2048, Service().GetAttachQuota().m_objResult);
			string strUser = Unique("plain");
			OK(AddUser(strUser));
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().SetAttachQuota(strUser, "pw", 1).m_eErrorCode);
			// The refused call leaves the earlier quota in place.
			Assert.Equal(2048, Service().GetAttachQuota().m_objResult);
		}

		[Fact]
		public void ServerTimeIsNowAsUtcFileTime()
		{
			Result vResult = Service().GetServerTime();
			OK(vResult);
			// The time comes back as a UTC file time; a minute's slack allows for clock and call
			// delay.
			TimeSpan ts = DateTime.UtcNow - DateTime.FromFileTimeUtc((long)vResult.m_objResult);
			Assert.True(Math.Abs(ts.TotalSeconds) < 60);
		}

		[Fact]
		public void StorageIDIsTheSameOnEveryCall()
		{
			Result vResult = Service().GetStorageID();
			OK(vResult);
			Assert.Equal(vResult.m_objResult, Service().GetStorageID().m_objResult);
		}

		// The registration lives in the user's registry: what a test changes there it puts back,
		// so the trial goes on as it was.
		[Fact]
		public void RegistrationRefusesAWrongKeyAndCountsTheTrialDown()
		{
			Hashtable vSaved = new Hashtable();
			RegistryKey vKey = Registry.CurrentUser.CreateSubKey(KEY);
			foreach (string strName in vKey.GetValueNames())
				vSaved[strName] = vKey.GetValue(strName);
			vKey.Close();
			try
			{
				// The key is refused, and the trial then still reports the days it has left.
				Assert.Equal(Result.ERROR_CODE.INVALID_KEY, Service().Register("00000000-5", "someone@example.com").m_eErrorCode);
				Result vResult = Service().CheckRegistration();
				Assert.Equal(Result.ERROR_CODE.TRIAL, vResult.m_eErrorCode);
				Assert.EndsWith("days left.", vResult.m_strErrorString);

				OK(Service().ClearRegistrationInfo());
				// Clearing removes the whole registry key, not just its values.
				Assert.Null(Registry.CurrentUser.OpenSubKey(KEY));

				vKey = Registry.CurrentUser.CreateSubKey(KEY);
				// A first-use time 16 days back puts the trial past its end.
				vKey.SetValue("timeFirst", DateTime.UtcNow.AddDays(-16).Ticks.ToString());
				vKey.Close();
				Assert.Equal(Result.ERROR_CODE.TRIAL_EXPIRED, Service().CheckRegistration().m_eErrorCode);
				// Once the trial has expired, even the admin with the right password is refused
				// with the trial code.
				Assert.Equal(Result.ERROR_CODE.TRIAL_EXPIRED, Service().CheckAdmin(ADMIN, PASS).m_eErrorCode);
			}
			finally
			{
				// The false argument means no exception when the key is already missing.
				Registry.CurrentUser.DeleteSubKeyTree(KEY, false);
				vKey = Registry.CurrentUser.CreateSubKey(KEY);
				foreach (DictionaryEntry vEntry in vSaved)
					vKey.SetValue((string)vEntry.Key, vEntry.Value);
				vKey.Close();
			}
		}
	}
}
