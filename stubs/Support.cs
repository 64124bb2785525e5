// Replacement of the maker's framework library (Elderel.Library2), written for this project:
// the setting, exceptions, rights and utilities the data sets call.
using System;
using System.Configuration;
using System.Data;
using System.Text;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;

namespace Elderel.Library2.Config
{
	/// <summary>The application settings, read once.</summary>
	public static class ConfigSetting
	{
		/// <summary>The database connection.</summary>
		public static readonly string ConnectionString = ConfigurationManager.AppSettings["ConnectionString"];
		/// <summary>The assemblies whose data sets and pages are found by alias, comma-separated.</summary>
		public static readonly string DataAssemblies = ConfigurationManager.AppSettings["DataAssemblies"] ?? "";
	}
}

namespace Elderel.Library2.Exceptions
{
	/// <summary>Shown to the user as an error page; ErrorBody may hold &lt;br&gt;.</summary>
	public class ErrorPageException : Exception
	{
		public string ErrorTitle { get; set; }
		public string ErrorBody { get; set; }
		public override string Message { get { return ErrorTitle + ": " + ErrorBody; } }
	}
}

namespace Elderel.Library2.Right
{
	public class DataRightEventArgs : EventArgs
	{
		public DataRightEventArgs(string tableName) { TableName = tableName; }
		public string TableName { get; }
		/// <summary>"com": OwnerField is limited to the user's organisation and those below it.</summary>
		public string RightType { get; set; }
		public string OwnerField { get; set; }
		/// <summary>True: no limit.</summary>
		public bool Checked { get; set; }
	}

	public class FunctionRight
	{
		private readonly XmlDataSet fDataSet;

		public FunctionRight(XmlDataSet dataSet) { fDataSet = dataSet; }

		/// <summary>Throws unless one of the user's parts holds the sub-function of the function.</summary>
		public void CheckSubFunction(string subFunction, string function)
		{
			object count = Db.Scalar(fDataSet.DbConnection, null,
				"SELECT COUNT(*) FROM UR_USERS_PART JOIN UR_PART_RIGHT ON PR_PART_ID = UP_PART_ID " +
				"WHERE UP_USER_ID = @p0 AND PR_FUNCTION_ID = @p1 AND PR_SUB_FUNCTION = @p2",
				fDataSet.Info == null ? 0 : fDataSet.Info.UserID, function, subFunction);
			if (Convert.ToInt32(count) == 0)
				throw new ErrorPageException { ErrorTitle = "权限不足", ErrorBody = "您没有此功能(" + function + "-" + subFunction + ")的权限。" };
		}
	}
}

namespace Elderel.Library2.Utility
{
	public static class StringUtil
	{
		/// <summary>sqlCon AND condition; an empty part adds nothing.</summary>
		public static string GetSqlCon(string sqlCon, string condition)
		{
			if (string.IsNullOrEmpty(condition)) return sqlCon ?? "";
			if (string.IsNullOrEmpty(sqlCon)) return condition;
			return "(" + sqlCon + ") AND (" + condition + ")";
		}
	}

	public static class DataSetUtil
	{
		/// <summary>The first value of the query's first row; DBNull.Value when there is none.</summary>
		public static object ExecuteScalar(string sql, IDbConnection conn)
		{
			return Db.Scalar(conn, null, sql);
		}

		public static object ExecuteScalar(string sql, IDbConnection conn, IDbTransaction transaction)
		{
			return Db.Scalar(conn, transaction, sql);
		}

		/// <summary>Copies the columns that both rows have.</summary>
		public static void CopyRowByName(DataRow source, DataRow target)
		{
			foreach (DataColumn column in target.Table.Columns)
				if (source.Table.Columns.Contains(column.ColumnName))
					target[column] = source[column.ColumnName];
		}

		public static DataTable CreateDataTable(string tableName, params string[] columns)
		{
			DataTable table = new DataTable(tableName);
			foreach (string column in columns) table.Columns.Add(column);
			return table;
		}

		/// <summary>The field of every row, each in quote and joined by separator: 'a','b'.</summary>
		public static string CopyFieldToString(DataTable table, string field, char separator, char quote)
		{
			StringBuilder text = new StringBuilder();
			foreach (DataRow row in table.Rows)
			{
				if (text.Length > 0) text.Append(separator);
				text.Append(quote).Append(row[field].ToString().Replace(quote.ToString(), new string(quote, 2))).Append(quote);
			}
			return text.ToString();
		}
	}
}
