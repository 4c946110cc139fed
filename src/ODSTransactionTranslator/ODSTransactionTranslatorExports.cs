/*
 * Declares plain data classes that the web service takes in and returns from its methods.
 * Serialization works from their public fields, so renaming or retyping a field changes the
 * exchanged format. Credentials travel in TransactionAuth, UserInfo or FolderSyncInfo. Folder and
 * item classes carry string ids and numeric type codes. ProcessFolderResult pairs a server time
 * with a list of commands, and ACLInfo links a source to a destination at an access level.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.Services;
using System.DirectoryServices;
using System.Web.Security;
using System.Resources;

namespace ODSTransactionTranslator
{
	public class TransactionAuth
	{
		public string m_strLogin;
		public string m_strPassword;
	};

	//Outlook-specific

	public class OutlookFolder
	{
		public string		id;
		public string		parentId;
		public string		name;
		public long			type;
	};

	public class ItemId
	{
		public string id;
	}

	public class ProcessFolderResult
	{
		//time at the server for syncing purposes
		public long syncTime;
		public ArrayList cmds;
	}

	//contains command states for an item in a folder
	public class ItemCmd
	{
		public string id;
		public long cmd;

		/// <summary>
		/// This empty constructor is needed because XML serialization requires a public
		/// parameterless constructor once another constructor is declared.
		/// </summary>
		public ItemCmd()
		{}

		public ItemCmd(string _id, OutlookItemCommand _cmd)
		{
			this.id = _id;
			// Stores the enum's underlying numeric value, so a command is carried as a number
			// rather than a name.
			this.cmd = Convert.ToInt64(_cmd);
		}
	};

	public class SharedFolder
	{
		public string id;
		public string parentId;
		public string name;
		public string owner;
		//0 is OL_FOLDER
		public long type = 0;
		//see Outlook doc: permission levels
		public long accessLevel = 0;
	};

	public class UserInfo
	{
		public string			m_strLogin;

		public string			m_strPassword;

		public string			m_strFirstName;
		
		public string			m_strLastName;

		public string			m_strEmail;

		public string			m_strDetails;

		public bool				m_bIsAdmin;

		public string			m_strADUserName;

		public string			m_strADUserDomain;

		public string			m_strADUserFullName;
	};

	public class ItemInfo
	{
		public string m_ID;//gen by server on add, must be provided in other methods

		public string m_idOwnerFolder;

		public string m_vMetaData;

		public long m_lTimeModify;//gen by server

		public int m_iFlags;
	};

	public class ItemCommand
	{
				public string m_ID;//gen by server on add, must be provided in other methods

				public string m_MetaData;

				public string m_idOwnerUser;

				public long m_Type;

		/// <summary>
		/// The members are numbered explicitly, so ADD stays 0 and DELETE stays 3 even if the
		/// members are reordered.
		/// </summary>
		public enum ITEM_COMMAND_TYPE{ ADD = 0, CHANGE=1, UPLOAD=2, DELETE=3 }
	};


	public class FolderInfo
	{
		/// <summary>
		/// Both values set here equal the field defaults, and m_iAccessLevel is left at 0.
		/// </summary>
		public FolderInfo()
		{
			m_iType = 0;
			m_bInheritParentAccess = false;
		}

		public string m_idFolder;//gen by server

		public string m_idParent;

		public string m_strFolderName;

		public int m_iType;

		public int m_iAccessLevel;

		//additional fields can be set by admin
		public string m_strOwnerUserID;
		public string m_strOwnerUserName;
		public string m_strOwnerUserEmail;
		public bool m_bInheritParentAccess;
	};

	public class GroupCalendarInfo
	{
		public string m_idFolder;

		public string m_strName;

		public ArrayList m_listIDs;					

	};


	public class ACLInfo
	{
		public int m_iSrcType;
		//1 - user's id
		//2 - user's access level (for users)

		public string m_strSrc;

		public int m_iDestType;
		//1 - user/folder's id (i.e., folder-based access)
				//2 - folder's access level (i.e., access level-based access)

		public string m_strDest;


		//the actual access
		public int m_iLevel;
	};

	//user is sent and verified on every method
	public class FolderSyncInfo
	{
		public ArrayList m_listFolders;

		public string m_strUserLogin;
		public string m_strPassword;
	};
}
