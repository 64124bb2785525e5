// Replacement of the maker's framework library (Elderel.Library2), written for this project:
// the data set base classes and the list, insert, update and detail flows that the host pages run.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Resources;
using System.Web;
using Elderel.Library2.Config;
using Elderel.Library2.Right;
using Elderel.Library2.Utility;
using Npgsql;

namespace Elderel.Library2.Data
{
	public class BaseDataSet : DataSet
	{
		private IDbConnection fConnection;

		/// <summary>The connection to the database named by the setting; opened only while it is used.</summary>
		public IDbConnection DbConnection
		{
			get { return fConnection ?? (fConnection = new NpgsqlConnection(ConfigSetting.ConnectionString)); }
		}
	}

	public class XmlDataSet : BaseDataSet
	{
		public const int PAGE_SIZE = 20;
		private ResourceManager fRcManager;
		private NameValueCollection fSearch = new NameValueCollection();

		public XmlDataSet()
		{
			Constraints = new ConstraintList(this);
			TableInfo = new SQLTableInfo("*", null, null, this);
			TableInfoCollection.Add(TableInfo);
			BrowseInfo = new SQLTableInfo { ResolveDataSet = this };
		}

		public string TableName { get { return TableInfo.TableName; } set { TableInfo.TableName = value; } }
		public string KeyFields { get { return TableInfo.KeyFields; } set { TableInfo.KeyFields = value; } }
		public string Fields { get { return TableInfo.Fields; } set { TableInfo.Fields = value; } }
		public string DefaultOrder { get; set; } = "ASC";
		public bool SupportData { get; set; }
		public bool SupportCache { get; set; }
		public bool SupportFunction { get; set; }
		public string FunctionKey { get; set; }
		public string ResourceFile { get; set; }
		public string ResourceName { get; set; }

		/// <summary>The resource named by ResourceName in the concrete data set's assembly.</summary>
		public ResourceManager RcManager
		{
			get { return fRcManager ?? (fRcManager = new ResourceManager(ResourceName, GetType().Assembly)); }
		}

		public SQLTableInfo TableInfo { get; }
		public SQLTableInfo BrowseInfo { get; }
		public SQLTableInfo ViewInfo { get; set; }
		public SQLTableInfoCollection TableInfoCollection { get; } = new SQLTableInfoCollection();
		public SQLTableInfoCollection OtherInfos { get; } = new SQLTableInfoCollection();
		public MidSearchFields MidSearchFields { get; } = new MidSearchFields();
		public StringCollection MidSearches { get; } = new StringCollection();
		public ConstraintList Constraints { get; }
		public List<BaseErrorObject> ErrorObjects { get; } = new List<BaseErrorObject>();
		public UserInfo Info { get; set; }
		public DataSet PostDataSet { get; private set; }
		public HttpRequest Request { get { return HttpContext.Current.Request; } }
		public FunctionRight FunctionRight { get { return new FunctionRight(this); } }

		public DataSetAttribute CustomAttribute
		{
			get { return (DataSetAttribute)Attribute.GetCustomAttribute(GetType(), typeof(DataSetAttribute), false); }
		}

		public virtual string CharOrderFieldName { get { return KeyFields; } }
		public virtual string GetOrderFieldName(int index) { return CharOrderFieldName; }
		public virtual string GetXslFile(PageStyle style, bool isIe) { return ""; }

		public virtual string GetDefaultPage(PageStyle style, bool isPost)
		{
			return "../Library/WebListPage.aspx?Source=" + CustomAttribute.AliasName;
		}

		protected virtual void AddCodeTable(StringCollection codeTables) { }
		protected virtual void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode) { }
		protected virtual void OnUpdating(UpdatingEventArgs e) { }
		protected virtual void SettingConstraints(UpdateKind status) { }
		protected virtual void SetRightProperties(DataRightEventArgs e) { }
		/// <summary>Runs after the rows are written, inside the same transaction.</summary>
		protected virtual void ApplyDatas(IDbTransaction transaction) { }

		internal void RaiseUpdating(UpdatingEventArgs e)
		{
			OnUpdating(e);
		}

		/// <summary>One page of the list table, filtered by the search values, the data right and sqlCon.</summary>
		protected virtual void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
			List<object> args = new List<object>();
			DataTable search = DataSetUtil.CreateDataTable("SEARCH_FIELD", "FIELD", "DISPLAY_NAME", "KIND", "VALUE", "VALUE_TO");
			foreach (MidSearchField field in MidSearchFields)
			{
				if (field.TableName != viewInfo.TableName || search.Select("FIELD='" + field.FieldName + "'").Length > 0) continue;
				string value = fSearch[field.FieldName];
				search.Rows.Add(field.FieldName, field.DisplayName, field.Kind, value);
				if (string.IsNullOrEmpty(value)) continue;
				sqlCon = StringUtil.GetSqlCon(sqlCon, "CAST(" + field.FieldName + " AS text) = @p" + args.Count);
				args.Add(value);
			}
			foreach (string field in MidSearches)
			{
				string from = fSearch[field + "_FROM"], to = fSearch[field + "_TO"];
				search.Rows.Add(field, field, "DATE", from, to);
				if (DateTime.TryParse(from, out DateTime day))
				{
					sqlCon = StringUtil.GetSqlCon(sqlCon, field + " >= @p" + args.Count);
					args.Add(day);
				}
				if (DateTime.TryParse(to, out day))
				{
					sqlCon = StringUtil.GetSqlCon(sqlCon, field + " < @p" + args.Count);
					args.Add(day.AddDays(1));
				}
			}
			sqlCon = StringUtil.GetSqlCon(sqlCon, RightCondition(viewInfo.TableName, args));
			string from_ = " FROM " + viewInfo.TableName + (sqlCon.Length > 0 ? " WHERE " + sqlCon : "");
			int total = Convert.ToInt32(Db.Scalar(DbConnection, null, "SELECT COUNT(*)" + from_, args.ToArray()));
			Db.Fill(this, viewInfo.TableName, DbConnection, "SELECT " + viewInfo.Fields + from_ + " ORDER BY " + order +
				" LIMIT " + pageSize + " OFFSET " + (pageNumber - 1) * pageSize, args.ToArray());
			Tables.Add(search);
			SetPageInfo("LIST_TABLE", viewInfo.TableName);
			SetPageInfo("PAGE", pageNumber);
			SetPageInfo("PAGE_COUNT", (total + pageSize - 1) / pageSize);
			SetPageInfo("TOTAL", total);
			MidSearchFields.FillDataSet(this);
		}

		/// <summary>
		/// When SupportData, the data right on the rows read into tableName: with RightType "com", its OwnerField
		/// is the user's organisation or one below it. "" when there is none; its value is added to args.
		/// </summary>
		internal string RightCondition(string tableName, List<object> args)
		{
			if (!SupportData) return "";
			DataRightEventArgs e = new DataRightEventArgs(tableName);
			SetRightProperties(e);
			if (e.Checked || e.RightType != "com") return "";
			args.Add(Info.RoleID);
			return e.OwnerField + " IN (WITH RECURSIVE O(ID) AS (SELECT @p" + (args.Count - 1) +
				" UNION ALL SELECT ORG_ID FROM SYS_ORGANIZATION JOIN O ON ORG_PARENT_ID = O.ID) SELECT ID FROM O)";
		}

		/// <summary>The empty tables of TableInfoCollection and a new main row, which takes the posted main row's values.</summary>
		protected virtual void FillInsertTables(bool isPost)
		{
			foreach (SQLTableInfo info in TableInfoCollection)
				info.FillData(this, DbConnection, "WHERE 0=1");
			DataRow row = Tables[TableName].NewRow();
			if (isPost && PostDataSet.Tables[TableName] != null)
				CopyPosted(PostDataSet.Tables[TableName].Rows[0], row);
			Tables[TableName].Rows.Add(row);
		}

		protected virtual void FillUpdateTables(object key, PageStyle style)
		{
			TableInfo.SetKeyValueAndFill(DbConnection, key, this);
		}

		protected virtual void FillUpdateTables(DataSet postDataSet)
		{
			TableInfo.SetKeyValueAndFill(DbConnection, postDataSet.Tables[TableName].Rows[0][TableInfo.Keys[0]], this);
		}

		/// <summary>Writes TableInfoCollection, then OtherInfos, then ApplyDatas, on one transaction.</summary>
		public void CommitData()
		{
			bool opened = DbConnection.State != ConnectionState.Open;
			if (opened) DbConnection.Open();
			IDbTransaction transaction = DbConnection.BeginTransaction();
			try
			{
				TableInfoCollection.SetTransaction(transaction);
				TableInfoCollection.Update(this);
				OtherInfos.SetTransaction(transaction);
				OtherInfos.Update(this);
				ApplyDatas(transaction);
				transaction.Commit();
			}
			catch
			{
				transaction.Rollback();
				throw;
			}
			finally
			{
				if (opened) DbConnection.Close();
			}
		}

		/// <summary>A value of the one-row PAGE_INFO table that the views read.</summary>
		public void SetPageInfo(string name, object value)
		{
			DataTable info = Tables["PAGE_INFO"] ?? Tables.Add("PAGE_INFO");
			if (info.Rows.Count == 0) info.Rows.Add(info.NewRow());
			if (!info.Columns.Contains(name)) info.Columns.Add(name);
			info.Rows[0][name] = value;
		}

		private void LoadCodeTables()
		{
			StringCollection codeTables = new StringCollection();
			AddCodeTable(codeTables);
			foreach (string name in codeTables)
				if (!Tables.Contains(name))
					Db.Fill(this, name, DbConnection, "SELECT CODE_VALUE, CODE_NAME FROM " + name + " ORDER BY CODE_VALUE");
		}

		/// <summary>The list page: search values, page number (Page) and order (OrderBy) come from query.</summary>
		public void FillList(NameValueCollection query)
		{
			fSearch = query;
			if (!int.TryParse(query["Page"], out int page) || page < 1) page = 1;
			string order = int.TryParse(query["OrderBy"], out int index) ? GetOrderFieldName(index) : CharOrderFieldName;
			FillListTables(ViewInfo ?? TableInfo, "", order + " " + DefaultOrder, page, PAGE_SIZE, false);
			LoadCodeTables();
		}

		/// <summary>The insert form (key null), or the update or detail page of one row.</summary>
		public void FillEdit(PageStyle style, string key)
		{
			if (style == PageStyle.Insert)
				FillInsertTables(false);
			else
				FillUpdateTables(key, style);
			LoadCodeTables();
		}

		/// <summary>
		/// Saves a posted insert or update form: loads, checks every constraint, merges the posted rows
		/// into the loaded tables and commits. False when error objects stop the save; the tables then
		/// hold the posted rows and ERROR_OBJECT the errors.
		/// </summary>
		public bool Post(PageStyle style, NameValueCollection form)
		{
			PostDataSet = BuildPostDataSet(form);
			UpdateKind kind = style == PageStyle.Insert ? UpdateKind.Insert : UpdateKind.Update;
			if (kind == UpdateKind.Insert)
				FillInsertTables(true);
			else
				FillUpdateTables(PostDataSet);
			SettingConstraints(kind);
			foreach (BaseConstraint constraint in Constraints)
			{
				DataTable posted = PostDataSet.Tables[constraint.TableName];
				if (posted == null || !posted.Columns.Contains(constraint.FieldName)) continue;
				for (int i = 0; i < posted.Rows.Count; i++)
					if (!constraint.CheckError(posted.Rows[i][constraint.FieldName].ToString(), i))
						ErrorObjects.Add(constraint.NewErrorObject(i));
			}
			if (ErrorObjects.Count > 0)
			{
				ShowPosted(style);
				return false;
			}
			foreach (SQLTableInfo info in TableInfoCollection)
			{
				UpdateMode mode = UpdateMode.Save;
				SetUpdateMode(info, ref mode);
				if (mode == UpdateMode.Save)
					info.SetCommands(AdapterCommand.Browse, DbConnection);
				if (mode == UpdateMode.Update)
					info.SetCommands(AdapterCommand.Update, DbConnection);
				if (mode != UpdateMode.Predefined)
					info.SetCommands(AdapterCommand.Insert, DbConnection);
				Merge(info, mode);
			}
			CommitData();
			return true;
		}

		/// <summary>Posted fields named TABLE.COLUMN.ROW become text rows of their tables; a row the data set deletes is gone.</summary>
		public static DataSet BuildPostDataSet(NameValueCollection form)
		{
			DataSet post = new DataSet();
			Dictionary<string, DataRow> rows = new Dictionary<string, DataRow>();
			foreach (string name in form.AllKeys)
			{
				string[] parts = name == null ? new string[0] : name.Split('.');
				if (parts.Length != 3) continue;
				DataTable table = post.Tables[parts[0]] ?? post.Tables.Add(parts[0]);
				if (!table.Columns.Contains(parts[1])) table.Columns.Add(parts[1]);
				if (!rows.TryGetValue(parts[0] + "." + parts[2], out DataRow row))
				{
					row = table.Rows.Add();
					rows.Add(parts[0] + "." + parts[2], row);
				}
				row[parts[1]] = form[name];
			}
			return post;
		}

		/// <summary>Posted rows update the loaded rows with their key, or are added; Save deletes the loaded rows the post no longer holds.</summary>
		private void Merge(SQLTableInfo info, UpdateMode mode)
		{
			DataTable posted = PostDataSet.Tables[info.TableName], table = Tables[info.TableName];
			if (posted == null || table == null) return;
			List<DataRow> kept = new List<DataRow>();
			foreach (DataRow postRow in posted.Rows)
			{
				DataRow row = RowWithKeys(table, info.Keys, postRow);
				if (row == null)
				{
					row = table.NewRow();
					CopyPosted(postRow, row);
					table.Rows.Add(row);
				}
				else if (mode != UpdateMode.InsertOnly)
					CopyPosted(postRow, row);
				kept.Add(row);
			}
			if (mode == UpdateMode.Save)
				foreach (DataRow row in table.Select("", "", DataViewRowState.Unchanged | DataViewRowState.ModifiedCurrent))
					if (!kept.Contains(row)) row.Delete();
		}

		/// <summary>The first live row of table whose key fields hold the posted row's values.</summary>
		private static DataRow RowWithKeys(DataTable table, string[] keys, DataRow postRow)
		{
			return table.Rows.Cast<DataRow>().FirstOrDefault(candidate => candidate.RowState != DataRowState.Deleted &&
				keys.All(k => postRow.Table.Columns.Contains(k) && table.Columns.Contains(k) && candidate[k].ToString() == postRow[k].ToString()));
		}

		private static void CopyPosted(DataRow postRow, DataRow row)
		{
			foreach (DataColumn column in postRow.Table.Columns)
				if (row.Table.Columns.Contains(column.ColumnName))
				{
					string value = postRow[column].ToString();
					row[column.ColumnName] = value.Length == 0 ? (object)DBNull.Value : value;
				}
		}

		/// <summary>
		/// After a refused post: the form as its GET page shows it, each posted row laid over its row (the one with
		/// its key, else the new row at its place, else a new one), with the posted fields the tables lack.
		/// </summary>
		private void ShowPosted(PageStyle style)
		{
			XmlDataSet shown = (XmlDataSet)Activator.CreateInstance(GetType());
			shown.Info = Info;
			shown.FillEdit(style, style == PageStyle.Insert ? null : PostDataSet.Tables[TableName].Rows[0][TableInfo.Keys[0]].ToString());
			foreach (DataTable table in Tables.Cast<DataTable>().ToList())
				if (table.TableName != "PAGE_INFO") Tables.Remove(table);
			foreach (DataTable table in shown.Tables.Cast<DataTable>().ToList())
			{
				shown.Tables.Remove(table);
				Tables.Add(table);
			}
			foreach (DataTable posted in PostDataSet.Tables)
			{
				DataTable table = Tables[posted.TableName];
				if (table == null) continue;
				string[] keys = new string[0];
				foreach (SQLTableInfo info in TableInfoCollection)
					if (info.TableName == posted.TableName) keys = info.Keys;
				foreach (DataColumn column in posted.Columns)
					if (!table.Columns.Contains(column.ColumnName)) table.Columns.Add(column.ColumnName);
				for (int i = 0; i < posted.Rows.Count; i++)
				{
					DataRow postRow = posted.Rows[i], row = keys.Length > 0 ? RowWithKeys(table, keys, postRow) : null;
					if (row == null && i < table.Rows.Count && keys.All(k => !table.Columns.Contains(k) || table.Rows[i][k].ToString() == ""))
						row = table.Rows[i];
					if (row == null) table.Rows.Add(row = table.NewRow());
					foreach (DataColumn column in posted.Columns)
					{
						string value = postRow[column].ToString();
						try { row[column.ColumnName] = value.Length == 0 ? (object)DBNull.Value : value; } catch (ArgumentException) { }
					}
				}
			}
			DataTable errors = DataSetUtil.CreateDataTable("ERROR_OBJECT", "TABLE_NAME", "FIELD_NAME", "ERROR_MESSAGE", "POSITION");
			foreach (BaseErrorObject error in ErrorObjects)
				errors.Rows.Add(error.TableName, error.FieldName, error.ErrorMessage, error.Position);
			Tables.Add(errors);
		}
	}

	public class SelectItemsBaseDataSet : XmlDataSet
	{
		/// <summary>Fills the look-up's tables for condition.</summary>
		public virtual void SetData(string condition) { }
	}
}
