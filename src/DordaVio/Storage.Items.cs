/*
 * Reads rows of the items table into Item objects. GetItem looks up one id through a bound
 * parameter and marks the result deleted or not found; SelectItems runs a query its caller builds
 * and collects every row it returns. Both read columns by position through ReadItem, so each query
 * must list id, owner folder id, modify time and flags first, in that order. Each takes a
 * connection from CreateConnection and passes it to FreeConnection in finally, after closing its
 * reader, even when the query throws.
 */
using System;
using System.Data.OleDb;
using System.Collections;

namespace DordaVio
{
	public partial class Storage
	{
		private static Item ReadItem(OleDbDataReader vReader)
		{
			Item vItem = new Item();

			vItem.m_idItem = vReader.GetString(0);
			vItem.m_idOwnerFolder = vReader.GetString(1);
			// modify_time holds DateTime ticks as a number, so a stored 630822816000000000 comes
			// back as 1 January 2000, 00:00.
			vItem.m_modifyTime = new DateTime((long)(vReader.GetDecimal(2)));
			vItem.m_eFlags = (Item.ItemFlags)vReader.GetInt32(3);
			return vItem;
		}

		public ODSCommon.Result GetItem(string idItem)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = "SELECT id, owner_folder_id, modify_time, flags, deleted FROM items WHERE id = @idItem";
				OleDbParameter param = new OleDbParameter("@idItem", idItem);
				vCommand.Parameters.Add(param);
				vReader = vCommand.ExecuteReader();

				if (vReader.Read())
				{
					vResult.m_objResult = ReadItem(vReader);
					// Column 4 is read only here, so a deleted item still comes back in
					// m_objResult, and the deleted mark is set on the result.
					if (vReader.GetBoolean(4))
						vResult.Deleted();
				}
				else
				{
					vResult.NotFound("Item not found.");
				}
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			return vResult;
		}

		private ODSCommon.Result SelectItems(string strQuery)
		{
			ODSCommon.Result	vResult = new ODSCommon.Result();
			OleDbDataReader		vReader = null;
			OleDbCommand		vCommand = new OleDbCommand();
			ArrayList			aItems = new ArrayList();

			try
			{
				vCommand.Connection = CreateConnection();
				vCommand.CommandText = strQuery;
				vReader = vCommand.ExecuteReader();

				while (vReader.Read())
					aItems.Add(ReadItem(vReader));
			}
			catch (Exception exptn)
			{
				vResult.Error(exptn.Message);
				// On failure the list is emptied but still set as the result, so a caller gets an
				// empty ArrayList with the error instead of the rows read before the throw.
				aItems.Clear();
			}
			finally
			{
				if (vReader != null)
					vReader.Close();

				FreeConnection(vCommand.Connection);
			}

			vResult.m_objResult = aItems;

			return vResult;
		}
	}
}
