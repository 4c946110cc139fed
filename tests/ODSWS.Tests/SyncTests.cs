/*
 * Tests the Outlook sync calls of ServiceMain: folder sync in two forms, item-by-item time
 * comparison, item upload and download, folder processing with deletions made in the client, and
 * how Storage works out a user's access level. The helpers make a fresh user with password "pw"
 * and calendar folders, build client-side folder records, and read back folders, access levels and
 * item commands. Times go to the service as UTC file times, so each DateTime is converted with
 * ToFileTimeUtc before the call.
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
	public class SyncTests
	{
		private static string User()
		{
			string strLogin = Unique("syncer");
			OK(AddUser(strLogin));
			return strLogin;
		}

		private static string Folder(string strOwner, string strParent = "", bool bInherit = false)
		{
			string strID = Unique("folder");
			OK(AddFolder(strID, strOwner, strParent, bInherit));
			return strID;
		}

		private static OutlookFolder Outlook(string strID, string strParent, string strName)
		{
			OutlookFolder vFolder = new OutlookFolder();
			vFolder.id = strID;
			vFolder.parentId = strParent;
			vFolder.name = strName;
			vFolder.type = (long)DordaVio.Folder.TYPE.CALENDAR;
			return vFolder;
		}

		private static FolderInfo Info(string strID, string strName)
		{
			FolderInfo vFolder = new FolderInfo();
			vFolder.m_idFolder = strID;
			vFolder.m_idParent = "";
			vFolder.m_strFolderName = strName;
			vFolder.m_iType = (int)DordaVio.Folder.TYPE.CALENDAR;
			return vFolder;
		}

		/// <summary>
		/// Keys the owner's folders by id, so tests can look up one folder or count them.
		/// </summary>
		private static Hashtable FoldersOf(string strOwner)
		{
			Hashtable vFolders = new Hashtable();
			foreach (FolderInfo vFolder in (ArrayList)Service().LoadFolders(ADMIN, PASS, strOwner).m_objResult)
				vFolders[vFolder.m_idFolder] = vFolder;
			return vFolders;
		}

		private static void Share(string strUser, string strFolder, Storage.ACCESS_LEVEL eLevel)
		{
			OK(SetAccess(Storage.ACCESS_OBJECT.USER, strUser, Storage.ACCESS_OBJECT.FOLDER, strFolder, eLevel));
		}

		/// <summary>
		/// Asks Storage directly, so the level comes without the service's logon check.
		/// </summary>
		private static Storage.ACCESS_LEVEL Level(string strUser, string strFolder)
		{
			Result vResult = Global.m_Storage.GetAccessLevel(strUser, strFolder);
			OK(vResult);
			return (Storage.ACCESS_LEVEL)vResult.m_objResult;
		}

		private static OutlookItemCommand Command(string strUser, string strItem, string strFolder, DateTime dtModified)
		{
			Result vResult = Service().ProcessModifiedItem(strUser, "pw", strItem, strFolder, dtModified.ToFileTimeUtc());
			OK(vResult);
			// The command comes back as a boxed long, so it is unboxed as long before the cast to
			// the enum.
			return (OutlookItemCommand)(long)vResult.m_objResult;
		}

		private static Hashtable ProcessFolder(string strUser, string strFolder, DateTime dtSince, params string[] aDeleted)
		{
			ArrayList listDeleted = new ArrayList();
			foreach (string strID in aDeleted)
			{
				ItemId vItem = new ItemId();
				vItem.id = strID;
				listDeleted.Add(vItem);
			}
			// IDs listed in aDeleted are sent as items the client has deleted.
			Result vResult = Service().ProcessFolder(strUser, "pw", strFolder, dtSince.ToFileTimeUtc(), listDeleted);
			Hashtable vCommands = new Hashtable();
			// A refused call yields an empty table instead of failing, so callers can assert that
			// a command is absent.
			if (vResult.IsOK())
				foreach (ItemCmd vCmd in ((ProcessFolderResult)vResult.m_objResult).cmds)
					vCommands[vCmd.id] = (OutlookItemCommand)vCmd.cmd;
			return vCommands;
		}

		[Fact]
		public void SyncFoldersCreatesUpdatesAndDeletesTheCallersFoldersAndReturnsSharedOnes()
		{
			string strOwner = User();
			string strCaller = User();
			string strShared = Folder(strOwner);
			Share(strCaller, strShared, Storage.ACCESS_LEVEL.EDIT);
			string strTop = Unique("top");
			string strSub = Unique("sub");
			// The second folder names the first as its parent, so both are made in one call, in
			// the order of the list.
			Result vResult = Service().SyncFolders(strCaller, "pw", new ArrayList { Outlook(strTop, "", "Top"), Outlook(strSub, strTop, "Sub") });
			OK(vResult);
			Hashtable vFolders = FoldersOf(strCaller);
			Assert.Equal(strTop, ((FolderInfo)vFolders[strSub]).m_idParent);
			SharedFolder vShared = null;
			foreach (SharedFolder vFolder in (ArrayList)vResult.m_objResult)
				if (vFolder.id == strShared)
					vShared = vFolder;
			Assert.Equal(strOwner, vShared.owner);
			Assert.Equal((long)Storage.ACCESS_LEVEL.EDIT, vShared.accessLevel);

			// A list that no longer names the subfolder deletes it and renames the top folder.
			OK(Service().SyncFolders(strCaller, "pw", new ArrayList { Outlook(strTop, "", "Renamed") }));
			vFolders = FoldersOf(strCaller);
			Assert.Equal("Renamed", ((FolderInfo)vFolders[strTop]).m_strFolderName);
			Assert.False(vFolders.ContainsKey(strSub));
			// A wrong password is refused even with an empty list.
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().SyncFolders(strCaller, "wrong", new ArrayList()).m_eErrorCode);
		}

		[Fact]
		public void SyncFoldersOldCreatesAndDeletesTheCallersFoldersAndReturnsSharedOnes()
		{
			string strOwner = User();
			string strCaller = User();
			string strShared = Folder(strOwner);
			Share(strCaller, strShared, Storage.ACCESS_LEVEL.READ);
			string strKept = Unique("kept");
			string strDropped = Unique("dropped");
			OK(Service().SyncFoldersOld(strCaller, "pw", new ArrayList { Info(strKept, "Kept"), Info(strDropped, "Dropped") }));
			// Both listed folders are created for the caller.
			Assert.Equal(2, FoldersOf(strCaller).Count);
			// A folder of another user's in the list is left to its owner
			Result vResult = Service().SyncFoldersOld(strCaller, "pw", new ArrayList { Info(strKept, "Kept"), Info(strShared, "Taken") });
			OK(vResult);
			// The folder left out of the list is deleted, and the other user's folder is not taken
			// over.
			Assert.Equal(new ArrayList { strKept }, new ArrayList(FoldersOf(strCaller).Keys));
			// The owner's folder keeps its name, which is still its id.
			Assert.Equal(strShared, ((FolderInfo)FoldersOf(strOwner)[strShared]).m_strFolderName);
			FolderInfo vShared = null;
			foreach (FolderInfo vFolder in (ArrayList)vResult.m_objResult)
				if (vFolder.m_idFolder == strShared)
					vShared = vFolder;
			// Shared folders in the answer carry their owner and the caller's level.
			Assert.Equal(strOwner, vShared.m_strOwnerUserID);
			Assert.Equal((int)Storage.ACCESS_LEVEL.READ, vShared.m_iAccessLevel);

			// A shared folder whose owner is gone, listed last, leaves the answer OK
			string strGone = User();
			Share(strCaller, Folder(strGone), Storage.ACCESS_LEVEL.READ);
			OK(Service().DeleteUser(ADMIN, PASS, strGone));
			OK(Service().SyncFoldersOld(strCaller, "pw", new ArrayList { Info(strKept, "Kept") }));
		}

		[Fact]
		public void ProcessModifiedItemComparesTimesForTheOwner()
		{
			string strOwner = User();
			string strFolder = Folder(strOwner);
			string strItem = Unique("item");
			OK(Service().UploadItem(strOwner, "pw", strItem, strFolder, "v1"));
			DateTime dtStored = ((Item)Global.m_Storage.GetItem(strItem).m_objResult).m_modifyTime;
			// Equal times mean Keep, a newer client copy means Upload, an older one means
			// Download, and an item the server lacks is uploaded.
			Assert.Equal(OutlookItemCommand.Keep, Command(strOwner, strItem, strFolder, dtStored));
			Assert.Equal(OutlookItemCommand.Upload, Command(strOwner, strItem, strFolder, dtStored.AddSeconds(1)));
			Assert.Equal(OutlookItemCommand.Download, Command(strOwner, strItem, strFolder, dtStored.AddSeconds(-1)));
			Assert.Equal(OutlookItemCommand.Upload, Command(strOwner, Unique("new"), strFolder, dtStored));
			// Reporting the item as deleted marks it deleted on the server, after which the owner
			// is told to Delete it.
			ProcessFolder(strOwner, strFolder, dtStored, strItem);
			Assert.Equal(OutlookItemCommand.Delete, Command(strOwner, strItem, strFolder, dtStored));
		}

		[Fact]
		public void ProcessModifiedItemGivesReadersDownloadsAndDeletesOnly()
		{
			string strOwner = User();
			string strReader = User();
			string strStranger = User();
			string strFolder = Folder(strOwner);
			string strItem = Unique("item");
			Share(strReader, strFolder, Storage.ACCESS_LEVEL.READ);
			OK(Service().UploadItem(strOwner, "pw", strItem, strFolder, "v1"));
			// A reader gets Download even when the client copy is a day newer.
			Assert.Equal(OutlookItemCommand.Download, Command(strReader, strItem, strFolder, DateTime.UtcNow.AddDays(1)));
			// An item the server lacks is deleted from a reader's client, not uploaded.
			Assert.Equal(OutlookItemCommand.Delete, Command(strReader, Unique("new"), strFolder, DateTime.UtcNow));
			// A user with no access to the folder is told to Delete the item.
			Assert.Equal(OutlookItemCommand.Delete, Command(strStranger, strItem, strFolder, DateTime.UtcNow));
		}

		[Fact]
		public void ItemsAreUploadedAndDownloadedWithinTheCallersAccess()
		{
			string strOwner = User();
			string strReader = User();
			string strStranger = User();
			string strFolder = Folder(strOwner);
			string strItem = Unique("item");
			Share(strReader, strFolder, Storage.ACCESS_LEVEL.READ);
			OK(Service().UploadItem(strOwner, "pw", strItem, strFolder, "<item>one</item>"));
			// The second upload replaces the content of the first.
			OK(Service().UploadItem(strOwner, "pw", strItem, strFolder, "<item>two</item>"));
			// Named through a folder of the caller's own, the item is still out of reach
			string strStrangers = Folder(strStranger);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().DownloadItem(strStranger, "pw", strItem, strStrangers).m_eErrorCode);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().UploadItem(strStranger, "pw", strItem, strStrangers, "x").m_eErrorCode);
			Result vResult = Service().DownloadItem(strReader, "pw", strItem, strFolder);
			OK(vResult);
			// The reader gets the content of the last upload.
			Assert.Equal("<item>two</item>", vResult.m_objResult);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().UploadItem(strReader, "pw", strItem, strFolder, "x").m_eErrorCode);
			// Read access allows neither changing an item nor adding one.
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().UploadItem(strReader, "pw", Unique("new"), strFolder, "x").m_eErrorCode);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().DownloadItem(strStranger, "pw", strItem, strFolder).m_eErrorCode);
			Assert.Equal(Result.ERROR_CODE.ACCESS_DENIED, Service().DownloadItem(strOwner, "wrong", strItem, strFolder).m_eErrorCode);
			// The owner moves it to another folder of the owner's
			OK(Service().UploadItem(strOwner, "pw", strItem, Folder(strOwner), "<item>three</item>"));
		}

		[Fact]
		public void ProcessFolderSendsChangesSinceATimeAndDeletesTheClientsDeletedItems()
		{
			string strOwner = User();
			string strFolder = Folder(strOwner);
			// One second back, so both uploads below count as changes since this time.
			DateTime dtSince = DateTime.UtcNow.AddSeconds(-1);
			string strChanged = Unique("changed");
			string strRemoved = Unique("removed");
			OK(Service().UploadItem(strOwner, "pw", strChanged, strFolder, "a"));
			OK(Service().UploadItem(strOwner, "pw", strRemoved, strFolder, "b"));
			Hashtable vCommands = ProcessFolder(strOwner, strFolder, dtSince, strRemoved);
			Assert.Equal(OutlookItemCommand.Download, vCommands[strChanged]);
			// The item the client reported as deleted is not sent back to it.
			Assert.False(vCommands.ContainsKey(strRemoved));
			// The item is marked deleted, not removed.
			Assert.True(Global.m_Storage.GetItem(strRemoved).IsDeleted());
			// A later call that names no deletions tells the client to Delete it.
			Assert.Equal(OutlookItemCommand.Delete, ProcessFolder(strOwner, strFolder, dtSince)[strRemoved]);

			// A group calendar sends the changes of its member folders
			string strCalendar = Unique("calendar");
			OK(Service().AddGroupCalendar(ADMIN, PASS, strCalendar, "Team", new ArrayList { strFolder }));
			Assert.Equal(OutlookItemCommand.Download, ProcessFolder(strOwner, strCalendar, dtSince)[strChanged]);
			// and a reader of the calendar downloads them through it
			string strReader = User();
			Share(strReader, strCalendar, Storage.ACCESS_LEVEL.READ);
			// The reader gets the content through the calendar id instead of the item's own
			// folder.
			Assert.Equal("a", Service().DownloadItem(strReader, "pw", strChanged, strCalendar).m_objResult);
		}

		[Fact]
		public void ProcessFolderDeletesOnlyItemsOfItsOwnFoldersAndOnlyForThoseWhoMayDelete()
		{
			string strOwner = User();
			string strReader = User();
			string strFolder = Folder(strOwner);
			string strOther = Folder(strOwner);
			string strForeign = Unique("foreign");
			string strItem = Unique("item");
			OK(Service().UploadItem(strOwner, "pw", strForeign, strOther, "a"));
			OK(Service().UploadItem(strOwner, "pw", strItem, strFolder, "b"));
			// The item named here belongs to another folder, so processing this folder leaves it
			// alone.
			ProcessFolder(strOwner, strFolder, DateTime.UtcNow, strForeign);
			OK(Global.m_Storage.GetItem(strForeign));

			Share(strReader, strFolder, Storage.ACCESS_LEVEL.EDIT);
			// An EDIT user's report of a deletion is not carried out; the item is sent back for
			// download and stays stored.
			Hashtable vCommands = ProcessFolder(strReader, strFolder, DateTime.UtcNow, strItem);
			Assert.Equal(OutlookItemCommand.Download, vCommands[strItem]);
			OK(Global.m_Storage.GetItem(strItem));
		}

		[Fact]
		public void AccessLevelComesFromOwnershipRulesGroupsAndTheParent()
		{
			string strOwner = User();
			string strFolder = Folder(strOwner);
			string strOther = Folder(strOwner);
			string strInheriting = Folder(strOwner, strFolder, true);
			string strNotInheriting = Folder(strOwner, strFolder, false);
			// The owner gets the highest level, DELETE, on its own folder.
			Assert.Equal(Storage.ACCESS_LEVEL.DELETE, Level(strOwner, strFolder));

			// A rule on the folder goes before a rule on its owner
			string strUser = User();
			Share(strUser, strFolder, Storage.ACCESS_LEVEL.READ);
			OK(SetAccess(Storage.ACCESS_OBJECT.USER, strUser, Storage.ACCESS_OBJECT.USER, strOwner, Storage.ACCESS_LEVEL.EDIT));
			// The READ rule on the folder wins over the EDIT rule on its owner.
			Assert.Equal(Storage.ACCESS_LEVEL.READ, Level(strUser, strFolder));
			// A folder with no rule of its own falls back to the rule on its owner.
			Assert.Equal(Storage.ACCESS_LEVEL.EDIT, Level(strUser, strOther));

			// The highest of the member's group rules
			string strMember = User();
			string strReaders = Unique("readers");
			string strEditors = Unique("editors");
			OK(Service().AddGroup(ADMIN, PASS, strReaders));
			OK(Service().AddGroup(ADMIN, PASS, strEditors));
			OK(Service().AssignGroup(ADMIN, PASS, strReaders, strMember, true));
			OK(Service().AssignGroup(ADMIN, PASS, strEditors, strMember, true));
			OK(SetAccess(Storage.ACCESS_OBJECT.GROUP, strEditors, Storage.ACCESS_OBJECT.USER, strOwner, Storage.ACCESS_LEVEL.CREATE));
			OK(SetAccess(Storage.ACCESS_OBJECT.GROUP, strReaders, Storage.ACCESS_OBJECT.FOLDER, strFolder, Storage.ACCESS_LEVEL.READ));
			// Here the CREATE rule on the owner through one group wins over the READ rule on the
			// folder through the other group.
			Assert.Equal(Storage.ACCESS_LEVEL.CREATE, Level(strMember, strFolder));

			// A subfolder that inherits takes its parent's level when nothing else grants one
			string strReader = User();
			Share(strReader, strFolder, Storage.ACCESS_LEVEL.READ);
			Assert.Equal(Storage.ACCESS_LEVEL.READ, Level(strReader, strInheriting));
			// A subfolder that does not inherit gives the parent's reader no access at all.
			Assert.Equal(Storage.ACCESS_LEVEL.NONE, Level(strReader, strNotInheriting));
		}
	}
}
