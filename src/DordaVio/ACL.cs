/*
 * Holds one access rule as public fields: a typed source, a typed destination, each with a string
 * key, and the level granted between them. Save passes the object to the shared storage's ACL
 * save.
 */
using ODSCommon;
using DordaVio;
using ODSWS;

namespace DordaVio {
	//--------------------------------------------------------------
	public class ACL : DBObject {
		//----------------------------------------------------------
		public int m_ID;
		public Storage.ACCESS_OBJECT m_eSrcType;
		public string m_strSrc;
		public Storage.ACCESS_OBJECT m_eDestType;
		public string m_strDest;
		public Storage.ACCESS_LEVEL m_eLevel;
		//----------------------------------------------------------
		public override Result Save() {
			return Global.m_Storage.SaveACL(this);
		}
		//----------------------------------------------------------
	}
	//--------------------------------------------------------------
}
