/*
 * Tests the admin side of ServiceMain against the shared storage: the admin check, account
 * listing, users, groups, membership, folders, group calendars, access rules and the log. Each
 * test makes its own uniquely named objects through Fixture and reads the state back through the
 * service's Load calls, which the small Find helpers scan linearly. Lists come back as ArrayLists
 * in m_objResult, and the tests cast their elements to the expected types.
 */
using System;
using System.Collections;
using DordaVio;
using ODSCommon;
using ODSTransactionTranslator;
using Xunit;
using static ODSWS.Tests.Fixture;

namespace ODSWS.Tests
{
	public class AdminTests
	{
		/// <summary>
		/// Returns null when no user has that login, which is how the rename and delete checks
		/// prove a login is gone.
		/// </summary>
		private static User FindUser(string strLogin)
		{
			Result vResult = Service().LoadUsers(ADMIN, PASS);
			OK(vResult);
			foreach (User vUser in (ArrayList)vResult.m_objResult)
				if (vUser.m_strLogin == strLogin)
					return vUser;
			return null;
		}

		private static ArrayList GroupUsers(string strGroup)
		{
			Result vResult = Service().GetGroupUsers(ADMIN, PASS, strGroup);
			OK(vResult);
			return (ArrayList)vResult.m_objResult;
		}

		private static ArrayList Folders(string strOwner)
		{
			Result vResult = Service().LoadFolders(ADMIN, PASS, strOwner);
			OK(vResult);
			return (ArrayList)vResult.m_objResult;
		}

		/// <summary>
		/// Returns null when the id is absent, so the caller's next member access fails the test.
		/// </summary>
		private static FolderInfo FindFolder(ArrayList listFolders, string strID)
		{
			foreach (FolderInfo vFolder in listFolders)
				if (vFolder.m_idFolder == strID)
					return vFolder;
			return null;
		}

		[Fact]
		public void CheckAdminAcceptsOnlyAnAdminWithItsPassword()
		{
			OK(Service().CheckAdmin(ADMIN, PASS));
			Result vWrong = Service().CheckAdmin(ADMIN, "wrong");
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, vWrong.m_eErrorCode);
			Assert.Equal("Wrong password.", vWrong.m_strErrorString);
			Result vUnknown = Service().CheckAdmin(Unique("nobody"), PASS);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, vUnknown.m_eErrorCode);
			Assert.Equal("User not found.", vUnknown.m_strErrorString);
			string strUser = Unique("plain");
			OK(AddUser(strUser));
			// A non-admin user is refused even with its own correct password.
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().CheckAdmin(strUser, "pw").m_eErrorCode);
			// Every admin method passes the same check
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().AddGroup(strUser, "pw", Unique("group")).m_eErrorCode);
		}

		[Fact]
		public void WindowsAccountsAreListedAndALinkedAdminLogsOnWithTheAccountsPassword()
		{
			string strPlain = Unique("plain");
			OK(AddUser(strPlain));
			// Listing the directory accounts is itself an admin call, so a plain user is refused.
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().GetADUsers(strPlain, "pw").m_eErrorCode);
			Result vResult = Service().GetADUsers(ADMIN, PASS);
			OK(vResult);
			ADUser vAccount = null;
			// If the account is missing, vAccount stays null and the next assertion fails with a
			// null reference instead of an assertion message.
			foreach (ADUser vUser in (ArrayList)vResult.m_objResult)
				if (vUser.m_strName == "mjones")
					vAccount = vUser;
			Assert.Equal("OFFICE", vAccount.m_strDomain);
			Assert.Equal("Mary Jones", vAccount.m_strFullName);

			string strLinked = Unique("linked");
			// The true flag makes the user an admin linked to a directory account, so the password
			// passed here is not the one CheckAdmin checks afterwards.
			OK(Service().AddUser(ADMIN, PASS, strLinked, "unused", "", "", "", "", true, "mjones", "OFFICE", "Mary Jones"));
			// The password that works is the linked account's password from the account store.
			OK(Service().CheckAdmin(strLinked, "Winter2026"));
			Result vWrong = Service().CheckAdmin(strLinked, "unused");
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, vWrong.m_eErrorCode);
			// The stored password is refused, and the refusal text carries the logon error code.
			Assert.Equal("LogonUser failed with error code : 1326.", vWrong.m_strErrorString);
		}

		[Fact]
		public void UsersAreStoredChangedListedAndRemovedWithTheirLinksAndRules()
		{
			string strUser = Unique("user");
			string strRenamed = Unique("renamed");
			string strGroup = Unique("group");
			OK(AddUser(strUser));
			Assert.Equal("User already exists.", AddUser(strUser).m_strErrorString);
			// UpdateUser finds the user by its old login and stores every field it is given,
			// including the new login and password.
			OK(Service().UpdateUser(ADMIN, PASS, strUser, strRenamed, "pw2", "a@b.c", "Ann", "Lee", "", false, "", "", ""));
			Assert.Null(FindUser(strUser));
			User vUser = FindUser(strRenamed);
			Assert.Equal("a@b.c", vUser.m_strEmail);
			Assert.Equal("pw2", vUser.m_strPassword);

			OK(Service().AddGroup(ADMIN, PASS, strGroup));
			OK(Service().AssignGroup(ADMIN, PASS, strGroup, strRenamed, true));
			OK(SetAccess(Storage.ACCESS_OBJECT.USER, strRenamed, Storage.ACCESS_OBJECT.USER, ADMIN, Storage.ACCESS_LEVEL.READ));
			// Deleting the user also removes its group membership and the access rule that has the
			// user as its source.
			OK(Service().DeleteUser(ADMIN, PASS, strRenamed));
			Assert.Null(FindUser(strRenamed));
			Assert.Empty(GroupUsers(strGroup));
			// No rule may still name the deleted user's numeric ID as its source.
			foreach (ACLInfo vACL in (ArrayList)Service().LoadACLList(ADMIN, PASS).m_objResult)
				Assert.NotEqual(vUser.m_ID.ToString(), vACL.m_strSrc);
		}

		[Fact]
		public void GroupsAreStoredRenamedListedAndRemoved()
		{
			string strGroup = Unique("group");
			string strRenamed = Unique("renamed");
			OK(Service().AddGroup(ADMIN, PASS, strGroup));
			Assert.Equal("Group already exists.", Service().AddGroup(ADMIN, PASS, strGroup).m_strErrorString);
			OK(Service().UpdateGroup(ADMIN, PASS, strGroup, strRenamed));
			Result vResult = Service().LoadGroups(ADMIN, PASS);
			OK(vResult);
			var listNames = new System.Collections.Generic.List<string>();
			foreach (Group vGroup in (ArrayList)vResult.m_objResult)
				listNames.Add(vGroup.m_strName);
			Assert.Contains(strRenamed, listNames);
			Assert.DoesNotContain(strGroup, listNames);
			OK(Service().DeleteGroup(ADMIN, PASS, strRenamed));
			// A second delete of the same group reports it as missing, which shows the first
			// delete removed it.
			Assert.Equal("Group not found.", Service().DeleteGroup(ADMIN, PASS, strRenamed).m_strErrorString);
		}

		[Fact]
		public void GroupMembersAreAddedListedAndRemoved()
		{
			string strUser = Unique("member");
			string strGroup = Unique("group");
			OK(AddUser(strUser));
			OK(Service().AddGroup(ADMIN, PASS, strGroup));
			OK(Service().AssignGroup(ADMIN, PASS, strGroup, strUser, true));
			// Only the single member's login is listed for the group.
			Assert.Equal(new ArrayList { strUser }, GroupUsers(strGroup));
			Assert.Equal("User already assigned to this group.", Service().AssignGroup(ADMIN, PASS, strGroup, strUser, true).m_strErrorString);
			OK(Service().AssignGroup(ADMIN, PASS, strGroup, strUser, false));
			Assert.Empty(GroupUsers(strGroup));
		}

		[Fact]
		public void FoldersAreStoredListedByOwnerAndDeletedWithSubfoldersAndItems()
		{
			string strOwner = Unique("owner");
			string strParent = Unique("parent");
			string strChild = Unique("child");
			string strItem = Unique("item");
			OK(AddUser(strOwner));
			OK(AddFolder(strParent, strOwner));
			OK(AddFolder(strChild, strOwner, strParent, true));
			OK(Service().UploadItem(strOwner, "pw", strItem, strChild, "data"));
			ArrayList listFolders = Folders(strOwner);
			// Only the two folders of this owner are listed, whatever other tests have stored.
			Assert.Equal(2, listFolders.Count);
			FolderInfo vChild = FindFolder(listFolders, strChild);
			Assert.Equal(strParent, vChild.m_idParent);
			Assert.Equal((int)Folder.TYPE.CALENDAR, vChild.m_iType);
			Assert.True(vChild.m_bInheritParentAccess);
			// An admin's update keeps the folder's owner
			OK(Service().UpdateFolder(ADMIN, PASS, strChild, "Child", (int)Folder.TYPE.CALENDAR, strParent, true));
			Assert.Equal("Child", FindFolder(Folders(strOwner), strChild).m_strFolderName);

			// Deleting the parent also removes the inheriting child and the item stored in the
			// child: GetItem then reports not found instead of deleted.
			OK(Service().DeleteFolder(ADMIN, PASS, strParent));
			Assert.Empty(Folders(strOwner));
			Assert.True(Global.m_Storage.GetItem(strItem).IsNotFound());

			string strUnowned = Unique("unowned");
			// An empty owner stores a folder with no owner; Folders("") then lists those folders.
			OK(AddFolder(strUnowned, ""));
			OK(Service().UpdateFolder(ADMIN, PASS, strUnowned, "New name", (int)Folder.TYPE.NOTES, "", false));
			FolderInfo vUnowned = FindFolder(Folders(""), strUnowned);
			Assert.Equal("New name", vUnowned.m_strFolderName);
			Assert.Equal((int)Folder.TYPE.NOTES, vUnowned.m_iType);
		}

		[Fact]
		public void GroupCalendarsKeepTheirMemberFolders()
		{
			string strCalendar = Unique("calendar");
			// The member folder IDs are stored as given; they need not name existing folders.
			OK(Service().AddGroupCalendar(ADMIN, PASS, strCalendar, "Team", new ArrayList { "f1", "f2" }));
			Assert.Equal(new ArrayList { "f1", "f2" }, FindCalendar(strCalendar).m_listIDs);
			// The calendar itself is also stored as an unowned folder of the group calendar type.
			Assert.Equal((int)Folder.TYPE.GROUP_CALENDAR, FindFolder(Folders(""), strCalendar).m_iType);
			OK(Service().UpdateGroupCalendar(ADMIN, PASS, strCalendar, "Team 2", new ArrayList { "f3" }));
			GroupCalendarInfo vCalendar = FindCalendar(strCalendar);
			Assert.Equal("Team 2", vCalendar.m_strName);
			Assert.Equal(new ArrayList { "f3" }, vCalendar.m_listIDs);
			OK(Service().DeleteGroupCalendar(ADMIN, PASS, strCalendar));
			Assert.Null(FindCalendar(strCalendar));
		}

		private static GroupCalendarInfo FindCalendar(string strID)
		{
			Result vResult = Service().LoadGroupCalendars(ADMIN, PASS);
			OK(vResult);
			foreach (GroupCalendarInfo vCalendar in (ArrayList)vResult.m_objResult)
				if (vCalendar.m_idFolder == strID)
					return vCalendar;
			return null;
		}

		[Fact]
		public void AccessRulesAreSetListedByNameAndRemoved()
		{
			string strGroup = Unique("group");
			string strUser = Unique("user");
			OK(Service().AddGroup(ADMIN, PASS, strGroup));
			OK(AddUser(strUser));
			OK(SetAccess(Storage.ACCESS_OBJECT.GROUP, strGroup, Storage.ACCESS_OBJECT.USER, strUser, Storage.ACCESS_LEVEL.EDIT));
			Assert.Equal("ACL already exists.", SetAccess(Storage.ACCESS_OBJECT.GROUP, strGroup, Storage.ACCESS_OBJECT.USER, strUser, Storage.ACCESS_LEVEL.EDIT).m_strErrorString);
			Assert.Equal(1, CountRules(strGroup, strUser, Storage.ACCESS_LEVEL.EDIT));
			// The rule is removed by source and destination; the NONE level is passed here, yet
			// the EDIT rule is the one removed.
			OK(Service().RemoveAccessLevel(ADMIN, PASS, (int)Storage.ACCESS_OBJECT.GROUP, strGroup, (int)Storage.ACCESS_OBJECT.USER, strUser, (int)Storage.ACCESS_LEVEL.NONE));
			Assert.Equal(0, CountRules(strGroup, strUser, Storage.ACCESS_LEVEL.EDIT));
		}

		/// <summary>
		/// Counts the rules that match source, destination and level exactly, so a duplicate rule
		/// would give 2.
		/// </summary>
		private static int CountRules(string strSrc, string strDest, Storage.ACCESS_LEVEL eLevel)
		{
			int iCount = 0;
			Result vResult = Service().LoadACLList(ADMIN, PASS);
			OK(vResult);
			foreach (ACLInfo vACL in (ArrayList)vResult.m_objResult)
				if (vACL.m_strSrc == strSrc && vACL.m_strDest == strDest && vACL.m_iLevel == (int)eLevel)
					iCount++;
			return iCount;
		}

		[Fact]
		public void LogListsEntriesNewerThanATime()
		{
			// One tick earlier, so an entry written in the same tick as this line still counts as
			// newer.
			long lSince = DateTime.UtcNow.Ticks - 1;
			string strGroup = Unique("logged");
			OK(Service().AddGroup(ADMIN, PASS, strGroup));
			Result vResult = Service().LoadLog(ADMIN, PASS, lSince);
			OK(vResult);
			Log vLog = (Log)vResult.m_objResult;
			// The newest entry is expected last in the list.
			LogEntry vEntry = (LogEntry)vLog.m_listEntries[vLog.m_listEntries.Count - 1];
			Assert.Equal("Add group " + strGroup, vEntry.m_strText);
			Assert.Equal(ADMIN, vEntry.m_strUser);
			Assert.True(vEntry.m_lTime > lSince);
		}

		[Fact]
		public void LogKeepsAtMost500EntriesDroppingTheOldest()
		{
			DateTime dtOld = new DateTime(2000, 1, 1);
			// This writes 505 entries one minute apart, all dated in 2000, so they are the oldest
			// in the log and the first to be dropped.
			for (int i = 0; i < 505; i++)
				OK(Global.m_Storage.AddLog("old", dtOld.AddMinutes(i), "entry " + i));
			// A start time of 0 asks for the whole log.
			ArrayList listEntries = ((Log)Service().LoadLog(ADMIN, PASS, 0).m_objResult).m_listEntries;
			Assert.Equal(500, listEntries.Count);
			var listTexts = new System.Collections.Generic.List<string>();
			foreach (LogEntry vEntry in listEntries)
				listTexts.Add(vEntry.m_strText);
			// The log holds 500 entries in total; entry 0 is the oldest and is gone, and entry 504
			// is the newest of the batch and is kept.
			Assert.DoesNotContain("entry 0", listTexts);
			Assert.Contains("entry 504", listTexts);
		}

		[Fact]
		public void AnEmptyNameIsRefusedAndTheNextCallStillWorks()
		{
			// After each refused call, a following call on a new service object must still
			// succeed.
			Assert.Equal("Username cannot be empty.", AddUser("").m_strErrorString);
			OK(Service().LoadUsers(ADMIN, PASS));
			Assert.Equal("Groupname cannot be empty.", Service().AddGroup(ADMIN, PASS, "").m_strErrorString);
			OK(Service().LoadGroups(ADMIN, PASS));
		}
	}
}
