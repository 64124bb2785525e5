// Replacement of the maker's framework library (Elderel.Library2), written for this project:
// one table's reads and writes, and the database helpers behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Elderel.Library2.Data
{
	internal static class Db
	{
		private static readonly Dictionary<string, HashSet<string>> fColumns = new Dictionary<string, HashSet<string>>();

		/// <summary>Runs work on the connection, opening it only when closed and closing it only if opened here.</summary>
		internal static T Use<T>(IDbConnection conn, Func<T> work)
		{
			bool opened = conn.State != ConnectionState.Open;
			if (opened) conn.Open();
			try { return work(); }
			finally { if (opened) conn.Close(); }
		}

		internal static IDbCommand Command(IDbConnection conn, IDbTransaction tran, string sql, object[] args)
		{
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			if (tran != null) cmd.Transaction = tran;
			for (int i = 0; i < args.Length; i++)
				AddParameter(cmd, "p" + i, args[i], args[i] == null ? typeof(string) : args[i].GetType());
			return cmd;
		}

		internal static void AddParameter(IDbCommand cmd, string name, object value, Type type)
		{
			IDbDataParameter p = cmd.CreateParameter();
			p.ParameterName = name;
			p.DbType = type == typeof(int) ? DbType.Int32 : type == typeof(long) ? DbType.Int64 : type == typeof(double) ? DbType.Double
				: type == typeof(decimal) ? DbType.Decimal : type == typeof(DateTime) ? DbType.DateTime : type == typeof(bool) ? DbType.Boolean : DbType.String;
			p.Value = value ?? DBNull.Value;
			cmd.Parameters.Add(p);
		}

		internal static object Scalar(IDbConnection conn, IDbTransaction tran, string sql, params object[] args)
		{
			return Use(conn, () =>
			{
				using (IDbCommand cmd = Command(conn, tran, sql, args))
					return cmd.ExecuteScalar() ?? DBNull.Value;
			});
		}

		internal static int Execute(IDbConnection conn, IDbTransaction tran, string sql, object[] args)
		{
			return Use(conn, () =>
			{
				using (IDbCommand cmd = Command(conn, tran, sql, args))
					return cmd.ExecuteNonQuery();
			});
		}

		/// <summary>Appends the rows of a query to ds.Tables[tableName], column names upper-case; returns the first row added.</summary>
		internal static DataRow Fill(DataSet ds, string tableName, IDbConnection conn, string sql, params object[] args)
		{
			DataTable table = ds.Tables[tableName] ?? ds.Tables.Add(tableName);
			return Use(conn, () =>
			{
				DataRow first = null;
				using (IDbCommand cmd = Command(conn, null, sql, args))
				using (IDataReader reader = cmd.ExecuteReader())
				{
					string[] names = new string[reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
					{
						string name = reader.GetName(i).ToUpperInvariant();
						if (Array.IndexOf(names, name) >= 0) continue;
						names[i] = name;
						if (!table.Columns.Contains(name))
							table.Columns.Add(name, reader.GetFieldType(i));
					}
					while (reader.Read())
					{
						DataRow row = table.NewRow();
						for (int i = 0; i < names.Length; i++)
							if (names[i] != null) row[names[i]] = reader.GetValue(i);
						table.Rows.Add(row);
						row.AcceptChanges();
						if (first == null) first = row;
					}
				}
				return first;
			});
		}

		/// <summary>The columns the database table really has.</summary>
		internal static HashSet<string> Columns(IDbConnection conn, string tableName)
		{
			lock (fColumns)
			{
				if (!fColumns.TryGetValue(tableName, out HashSet<string> set))
				{
					DataSet schema = new DataSet();
					Fill(schema, "T", conn, "SELECT * FROM " + tableName + " WHERE 0=1");
					set = new HashSet<string>();
					foreach (DataColumn c in schema.Tables["T"].Columns) set.Add(c.ColumnName);
					fColumns[tableName] = set;
				}
				return set;
			}
		}
	}

	/// <summary>One table: its fields, key fields and the commands allowed when it is written.</summary>
	public class SQLTableInfo
	{
		private bool fInsert, fUpdate, fDelete;

		public SQLTableInfo()
		{
			Fields = "*";
		}

		public SQLTableInfo(string fields, string keyFields, string tableName, XmlDataSet owner)
		{
			Fields = fields; KeyFields = keyFields; TableName = tableName; ResolveDataSet = owner;
		}

		public string TableName { get; set; }
		public string KeyFields { get; set; }
		public string Fields { get; set; }
		public XmlDataSet ResolveDataSet { get; set; }

		internal string[] Keys
		{
			get { return KeyFields.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
		}

		/// <summary>Runs sql and appends its rows to dataSet.Tables[tableName], limited by the data set's data right on that table.</summary>
		public void ChangeSql(string sql, string tableName, IDbConnection conn, DataSet dataSet)
		{
			TableName = tableName;
			List<object> args = new List<object>();
			string right = dataSet is XmlDataSet owner ? owner.RightCondition(tableName, args) : "";
			Db.Fill(dataSet, tableName, conn, right == "" ? sql : "SELECT * FROM (" + sql + ") R WHERE " + right, args.ToArray());
		}

		/// <summary>Appends the rows of this table that match condition (a WHERE clause).</summary>
		public void FillData(DataSet dataSet, IDbConnection conn, string condition)
		{
			Db.Fill(dataSet, TableName, conn, "SELECT " + Fields + " FROM " + TableName + " " + condition);
		}

		public void FillData(IDbConnection conn, string condition)
		{
			FillData(ResolveDataSet, conn, condition);
		}

		internal DataRow FillData(DataSet dataSet, IDbConnection conn, string condition, params object[] args)
		{
			return Db.Fill(dataSet, TableName, conn, "SELECT " + Fields + " FROM " + TableName + " " + condition, args);
		}

		/// <summary>Appends the row with this key; null when there is none.</summary>
		public DataRow SetKeyValueAndFill(IDbConnection conn, object key, DataSet dataSet)
		{
			return FillData(dataSet, conn, "WHERE CAST(" + Keys[0] + " AS text) = @p0", Convert.ToString(key));
		}

		/// <summary>Adds a new empty row to this table, loading its columns first.</summary>
		public void InsertData(DataSet dataSet, IDbConnection conn)
		{
			FillData(dataSet, conn, "WHERE 0=1");
			dataSet.Tables[TableName].Rows.Add(dataSet.Tables[TableName].NewRow());
		}

		/// <summary>Allows a command when the table is written; each call adds to the ones set before.</summary>
		public void SetCommands(AdapterCommand command, IDbConnection conn)
		{
			fInsert |= command == AdapterCommand.Browse || command == AdapterCommand.Insert || command == AdapterCommand.SelectInsert;
			fUpdate |= command == AdapterCommand.Browse || command == AdapterCommand.Update;
			fDelete |= command == AdapterCommand.Browse || command == AdapterCommand.Delete;
		}

		/// <summary>Writes the added, changed and deleted rows of the owner's table with the allowed commands.</summary>
		internal void Update(XmlDataSet owner, IDbTransaction tran)
		{
			DataTable table = TableName == null ? null : owner.Tables[TableName];
			if (table == null) return;
			IDbConnection conn = owner.DbConnection;
			HashSet<string> columns = Db.Columns(conn, TableName);
			DataRow[] rows = new DataRow[table.Rows.Count];
			table.Rows.CopyTo(rows, 0);
			foreach (DataRow row in rows)
			{
				string sql = null;
				List<DataColumn> set = new List<DataColumn>();
				foreach (DataColumn c in table.Columns)
					if (columns.Contains(c.ColumnName)) set.Add(c);
				if (row.RowState == DataRowState.Added && fInsert)
				{
					owner.RaiseUpdating(new UpdatingEventArgs(TableName, UpdateKind.Insert, row));
					List<string> names = new List<string>(), values = new List<string>();
					foreach (DataColumn c in set) { names.Add(c.ColumnName); values.Add("@c" + c.Ordinal); }
					sql = "INSERT INTO " + TableName + " (" + string.Join(",", names) + ") VALUES (" + string.Join(",", values) + ")";
				}
				else if (row.RowState == DataRowState.Modified && fUpdate)
				{
					owner.RaiseUpdating(new UpdatingEventArgs(TableName, UpdateKind.Update, row));
					List<string> pairs = new List<string>();
					foreach (DataColumn c in set) pairs.Add(c.ColumnName + "=@c" + c.Ordinal);
					sql = "UPDATE " + TableName + " SET " + string.Join(",", pairs) + KeyCondition();
				}
				else if (row.RowState == DataRowState.Deleted && fDelete)
				{
					sql = "DELETE FROM " + TableName + KeyCondition();
					set.Clear();
				}
				if (sql == null) continue;
				using (IDbCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = sql;
					cmd.Transaction = tran;
					foreach (DataColumn c in set)
						Db.AddParameter(cmd, "c" + c.Ordinal, row[c], c.DataType);
					foreach (string key in Keys)
					{
						DataColumn c = table.Columns[key];
						object value = row.HasVersion(DataRowVersion.Original) ? row[c, DataRowVersion.Original] : row[c];
						Db.AddParameter(cmd, "k_" + key, value, c.DataType);
					}
					Db.Use(conn, () => cmd.ExecuteNonQuery());
				}
				row.AcceptChanges();
			}
		}

		private string KeyCondition()
		{
			List<string> parts = new List<string>();
			foreach (string key in Keys) parts.Add(key + "=@k_" + key);
			return " WHERE " + string.Join(" AND ", parts);
		}
	}

	/// <summary>Infos written together on one transaction.</summary>
	public class SQLTableInfoCollection : CollectionBase
	{
		private IDbTransaction fTransaction;

		public SQLTableInfo this[int index]
		{
			get { return (SQLTableInfo)List[index]; }
		}

		public void Add(SQLTableInfo info)
		{
			if (!List.Contains(info)) List.Add(info);
		}

		public void AddRange(SQLTableInfoCollection infos)
		{
			foreach (SQLTableInfo info in infos) Add(info);
		}

		public void SetTransaction(IDbTransaction transaction)
		{
			fTransaction = transaction;
		}

		public void Update(XmlDataSet dataSet)
		{
			foreach (SQLTableInfo info in this) info.Update(dataSet, fTransaction);
		}
	}
}
