/*
 * Holds one folder record as public fields (its ID, name, kind, owning user and parent ID) and
 * persists it by passing the whole object to the shared storage's folder save, returning that
 * call's Result.
 */
using System.Net.Mail;

using ODSCommon;
using DordaVio;
using ODSWS;

namespace DordaVio {
	//--------------------------------------------------------------
	public class Folder : DBObject {
		//----------------------------------------------------------
		public enum TYPE {
			CONTACTS,
			CALENDAR,
			NOTES,
			TASKS,
			JOURNALS,
			MAIL,
			GROUP_CALENDAR
		}
		//----------------------------------------------------------
		public string m_ID;
		public string m_strName;
		public TYPE m_eType;
		public string m_idOwnerUser;
		public string m_idParent;
		public bool m_bInheritParentAccess;
		//----------------------------------------------------------
		public override Result Save() {
			// Nothing is checked here, so any field values set by the caller go to storage as they
			// are.
			return Global.m_Storage.SaveFolder(this);
		}
		//----------------------------------------------------------
	}
	//--------------------------------------------------------------
}
