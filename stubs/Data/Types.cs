// Replacement of the maker's framework library (Elderel.Library2), written for this project:
// the page styles, update modes, attributes and event arguments the data sets use.
using System;
using System.Data;

namespace Elderel.Library2.Data
{
	/// <summary>Index into a data set's six-entry stylesheet array.</summary>
	public enum PageStyle { Insert = 1, Update = 2, AdvanceSearch = 3, Detail = 4, List = 5 }

	public enum UpdateMode { Save, Update, InsertOnly, Predefined }

	public enum UpdateKind { Insert, Update }

	public enum AdapterCommand { Browse, Insert, Update, Delete, SelectInsert }

	/// <summary>Names a data set by its alias.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class DataSetAttribute : Attribute
	{
		public DataSetAttribute(string aliasName) { AliasName = aliasName; }
		public string AliasName { get; }
		public string Description { get; set; }
		public string Author { get; set; }
		public string CreateDate { get; set; }
	}

	public class UpdatingEventArgs : EventArgs
	{
		public UpdatingEventArgs(string tableName, UpdateKind status, DataRow row)
		{
			TableName = tableName; Status = status; Row = row;
		}
		public string TableName { get; }
		public UpdateKind Status { get; }
		public DataRow Row { get; }
	}

	/// <summary>The signed-in user: RoleID is the user's organisation.</summary>
	public class UserInfo
	{
		public UserInfo(int userID, int roleID) { UserID = userID; RoleID = roleID; }
		public int UserID { get; }
		public int RoleID { get; }
	}
}
