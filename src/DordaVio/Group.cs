/*
 * Holds a group's ID and name; Save hands the group to Global's shared storage and returns its
 * Result.
 */
using ODSCommon;

namespace DordaVio
{
	/// <summary>
	/// Groups class
	/// </summary>
	public class Group : DBObject
	{
		public int m_ID;

		// Name
		public string m_strName;

		public Group()
		{
		}

		// Save
		public override Result Save()
		{
			Result result = ODSWS.Global.m_Storage.SaveGroup(this);

			return result;
		}
	}
}
