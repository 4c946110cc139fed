/*
 * Holds a stored item's ID, owning folder, modify time and flags, and saves them through the
 * shared storage. Metadata is not a field: each get or set goes to storage keyed by m_idItem, so
 * that ID must be set first.
 */
using System;
using System.Net.Mail;

using ODSCommon;
using DordaVio;
using ODSWS;

namespace DordaVio {
	//--------------------------------------------------------------
	public class Item : DBObject {
		//----------------------------------------------------------
		public enum ItemFlags {
			IF_NONE = 0,
			IF_PRIVATE = 1
		}
		//----------------------------------------------------------
		public string m_idItem;
		public string m_idOwnerFolder;
		public DateTime m_modifyTime;
		public ItemFlags m_eFlags;
		//----------------------------------------------------------
		public override Result Save() {
			return Global.m_Storage.SaveItem(this);
		}
		//----------------------------------------------------------
		public string MetaData {
			get {
				Result res;
				res = Global.m_Storage.GetItemMetadata(m_idItem);
				// On a failed lookup the getter returns an empty string, so callers can't tell a
				// failure from empty metadata.
				if (!res.IsOK())
					return "";
				return (string)res.m_objResult;
			}
			set {
				Result res = Global.m_Storage.SetItemMetadata(m_idItem, value);
				// A setter returns nothing, so a failure goes to the caller as an exception.
				if (!res.IsOK())
					throw new Exception(res.m_strErrorString);
			}
		}
		//----------------------------------------------------------
	}
	//--------------------------------------------------------------
}
