using System.Collections;
using ODSCommon;
using Xunit;
using static ODSWS.Tests.Fixture;

namespace ODSWS.Tests
{
	public class AdminTests
	{
		[Fact]
		public void CheckAdminAcceptsAdminAndRefusesWrongPasswordAndNonAdmin()
		{
			OK(Service().CheckAdmin(ADMIN, PASS));
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().CheckAdmin(ADMIN, "wrong").m_eErrorCode);
			string strUser = Unique("plain");
			OK(AddUser(strUser));
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().CheckAdmin(strUser, "pw").m_eErrorCode);
		}
	}
}
