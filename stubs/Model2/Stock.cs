// Replacement of the maker's model library (Elderel.Model2), written for this project:
// stock on hand and reserved, stock bills, money limits, bill numbers, part constraints and workflow records.
using System;
using System.Data;
using Elderel.Library2.Data;

namespace Elderel.Model2.Stock2
{
	public static class StockUtil
	{
		private static double Sum(string table, string shop, string part, IDbConnection conn)
		{
			return Convert.ToDouble(Db.Scalar(conn, null, "SELECT COALESCE(SUM(ST_NUM),0) FROM " + table +
				" WHERE CAST(ST_SHOP_ID AS text) = @p0 AND ST_INVOICE_NO = @p1", shop, part));
		}

		/// <summary>Stock on hand of the part at the shop.</summary>
		public static double GetInvoiceNum(string shop, string part, string trackTable, IDbConnection conn)
		{
			return Sum(trackTable, shop, part, conn);
		}

		/// <summary>Stock on hand less what is reserved.</summary>
		public static double GetInvoiceNum(string shop, string part, string trackTable, string tempTrackTable, IDbConnection conn)
		{
			return Sum(trackTable, shop, part, conn) - Sum(tempTrackTable, shop, part, conn);
		}

		/// <summary>The organisation's credit limit; 0 when it has none.</summary>
		public static double GetLimit(string shop, IDbConnection conn)
		{
			object limit = Db.Scalar(conn, null, "SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE CAST(ML_SHOP_ID AS text) = @p0", shop);
			return limit == DBNull.Value ? 0 : Convert.ToDouble(limit);
		}
	}

	public static class BillUtil
	{
		/// <summary>prefix, company code, year and the id padded to six digits: SQZGS2026000123.</summary>
		public static string GetYearShopOrderID(string prefix, string comCode, string id)
		{
			return prefix + comCode + DateTime.Now.Year + id.PadLeft(6, '0');
		}

		public static string GetComCode(string shop, IDbConnection conn)
		{
			return Db.Scalar(conn, null, "SELECT ORG_CODE FROM SYS_ORGANIZATION WHERE CAST(ORG_ID AS text) = @p0", shop).ToString();
		}
	}

	/// <summary>Moves of one organisation's stock: TRACK is on hand, TEMP is reserved, per (ST_SHOP_ID, ST_INVOICE_NO).</summary>
	public class Stock
	{
		private readonly XmlDataSet fDataSet;
		private readonly string fBillTable, fDetailTable, fTrackTable, fTempTrackTable;

		public Stock(XmlDataSet dataSet, string billTable, string detailTable, string trackTable)
			: this(dataSet, billTable, detailTable, trackTable, null)
		{
		}

		public Stock(XmlDataSet dataSet, string billTable, string detailTable, string trackTable, string tempTrackTable)
		{
			fDataSet = dataSet; fBillTable = billTable; fDetailTable = detailTable; fTrackTable = trackTable; fTempTrackTable = tempTrackTable;
		}

		/// <summary>Reserves numField of each part (ABD_INVOICE_NO) of detail at shop.</summary>
		public SQLTableInfoCollection Stock2Temp(DataTable detail, string numField, string shop, IDbTransaction transaction)
		{
			return Change(fTempTrackTable, detail, numField, shop, 1);
		}

		/// <summary>Releases what Stock2Temp reserved.</summary>
		public SQLTableInfoCollection Temp2Stock(DataTable detail, string numField, string shop, IDbTransaction transaction)
		{
			return Change(fTempTrackTable, detail, numField, shop, -1);
		}

		public SQLTableInfoCollection StockOut(DataRow billRow, string shopField, DataTable detail, string numField, string type, IDbTransaction transaction)
		{
			return Bill(billRow[shopField].ToString(), detail, numField, type, -1);
		}

		public SQLTableInfoCollection StockIn(DataRow billRow, string shopField, DataTable detail, string numField, string type, IDbTransaction transaction)
		{
			return Bill(billRow[shopField].ToString(), detail, numField, type, 1);
		}

		private SQLTableInfoCollection Change(string table, DataTable detail, string numField, string shop, int sign)
		{
			IDbConnection conn = fDataSet.DbConnection;
			SQLTableInfo info = new SQLTableInfo("*", "ST_SHOP_ID,ST_INVOICE_NO", table, fDataSet);
			info.FillData(fDataSet, conn, "WHERE 0=1");
			DataTable track = fDataSet.Tables[table];
			foreach (DataRow line in detail.Rows)
			{
				string part = line["ABD_INVOICE_NO"].ToString();
				DataRow row = null;
				foreach (DataRow candidate in track.Rows)
					if (candidate["ST_SHOP_ID"].ToString() == shop && candidate["ST_INVOICE_NO"].ToString() == part) row = candidate;
				if (row == null)
					row = info.FillData(fDataSet, conn, "WHERE CAST(ST_SHOP_ID AS text) = @p0 AND ST_INVOICE_NO = @p1", shop, part);
				if (row == null)
				{
					row = track.NewRow();
					row["ST_SHOP_ID"] = shop;
					row["ST_INVOICE_NO"] = part;
					row["ST_NUM"] = 0;
					track.Rows.Add(row);
				}
				row["ST_NUM"] = Convert.ToDouble(row["ST_NUM"]) + sign * Convert.ToDouble(line[numField]);
			}
			info.SetCommands(AdapterCommand.Browse, conn);
			SQLTableInfoCollection infos = new SQLTableInfoCollection();
			infos.Add(info);
			return infos;
		}

		/// <summary>A stock bill with its lines, and the change of stock on hand.</summary>
		private SQLTableInfoCollection Bill(string shop, DataTable detail, string numField, string type, int sign)
		{
			IDbConnection conn = fDataSet.DbConnection;
			SQLTableInfo billInfo = new SQLTableInfo("*", "SB_ID", fBillTable, fDataSet);
			SQLTableInfo detailInfo = new SQLTableInfo("*", "SBD_ID", fDetailTable, fDataSet);
			billInfo.FillData(fDataSet, conn, "WHERE 0=1");
			detailInfo.FillData(fDataSet, conn, "WHERE 0=1");
			DataRow bill = fDataSet.Tables[fBillTable].NewRow();
			bill["SB_ID"] = UniIdProc.Execute(conn, fBillTable);
			bill["SB_SHOP_ID"] = shop;
			bill["SB_TYPE"] = type;
			bill["SB_SIGN"] = sign;
			bill["SB_CREATE_ID"] = fDataSet.Info.UserID;
			bill["SB_CREATE_DATE"] = DateTime.Now;
			fDataSet.Tables[fBillTable].Rows.Add(bill);
			foreach (DataRow line in detail.Rows)
			{
				DataRow row = fDataSet.Tables[fDetailTable].NewRow();
				row["SBD_ID"] = UniIdProc.Execute(conn, fDetailTable);
				row["SBD_SB_ID"] = bill["SB_ID"];
				row["SBD_INVOICE_NO"] = line["ABD_INVOICE_NO"];
				row["SBD_NUM"] = line[numField];
				if (detail.Columns.Contains("ABD_PRICE")) row["SBD_PRICE"] = line["ABD_PRICE"];
				fDataSet.Tables[fDetailTable].Rows.Add(row);
			}
			billInfo.SetCommands(AdapterCommand.Insert, conn);
			detailInfo.SetCommands(AdapterCommand.Insert, conn);
			SQLTableInfoCollection infos = new SQLTableInfoCollection();
			infos.Add(billInfo);
			infos.Add(detailInfo);
			infos.AddRange(Change(fTrackTable, detail, numField, shop, sign));
			return infos;
		}
	}

	/// <summary>Credit limits (ML_SHOP_ID, ML_LIMIT) and the money bills that change them.</summary>
	public class MoneyLimit
	{
		private readonly XmlDataSet fDataSet;
		private readonly SQLTableInfo fLimitInfo, fBillInfo;
		private readonly SQLTableInfoCollection fInfos = new SQLTableInfoCollection();

		public MoneyLimit(string limitTable, string billTable, XmlDataSet dataSet)
		{
			fDataSet = dataSet;
			fLimitInfo = new SQLTableInfo("*", "ML_SHOP_ID", limitTable, dataSet);
			fBillInfo = new SQLTableInfo("*", "MB_ID", billTable, dataSet);
			fLimitInfo.FillData(dataSet, dataSet.DbConnection, "WHERE 0=1");
			fBillInfo.FillData(dataSet, dataSet.DbConnection, "WHERE 0=1");
			fLimitInfo.SetCommands(AdapterCommand.Browse, dataSet.DbConnection);
			fBillInfo.SetCommands(AdapterCommand.Insert, dataSet.DbConnection);
			fInfos.Add(fLimitInfo);
			fInfos.Add(fBillInfo);
		}

		/// <summary>Changes the shop's limit by sign * amount with a money bill; returns the one collection that writes every charge.</summary>
		public SQLTableInfoCollection AddMoneyLimit(string shop, string type, string description, double amount, int sign, string orderId, string note)
		{
			IDbConnection conn = fDataSet.DbConnection;
			DataTable limits = fDataSet.Tables[fLimitInfo.TableName];
			DataRow limit = null;
			foreach (DataRow row in limits.Rows)
				if (row["ML_SHOP_ID"].ToString() == shop) limit = row;
			if (limit == null)
				limit = fLimitInfo.FillData(fDataSet, conn, "WHERE CAST(ML_SHOP_ID AS text) = @p0", shop);
			if (limit == null)
			{
				limit = limits.NewRow();
				limit["ML_SHOP_ID"] = shop;
				limit["ML_LIMIT"] = 0;
				limits.Rows.Add(limit);
			}
			limit["ML_LIMIT"] = Convert.ToDouble(limit["ML_LIMIT"]) + sign * amount;
			DataRow bill = fDataSet.Tables[fBillInfo.TableName].NewRow();
			bill["MB_ID"] = UniIdProc.Execute(conn, fBillInfo.TableName);
			bill["MB_SHOP_ID"] = shop;
			bill["MB_TYPE"] = type;
			bill["MB_DESCRIPTION"] = description;
			bill["MB_MONEY"] = amount;
			bill["MB_SIGN"] = sign;
			bill["MB_ORDER_ID"] = orderId;
			bill["MB_NOTE"] = note;
			bill["MB_CREATE_DATE"] = DateTime.Now;
			fDataSet.Tables[fBillInfo.TableName].Rows.Add(bill);
			return fInfos;
		}
	}

	/// <summary>A part may appear once among the posted lines.</summary>
	public class DupInvoiceConstraint : BaseConstraint
	{
		public DupInvoiceConstraint(string tableName, string fieldName, string displayName) : base(tableName, fieldName, displayName) { }

		public override bool CheckError(string value, int position)
		{
			DataTable lines = PostDataSet.Tables[TableName];
			for (int i = 0; i < lines.Rows.Count; i++)
				if (i != position && value.Trim().Length > 0
					&& lines.Rows[i][FieldName].ToString().Trim() == value.Trim())
					return false;
			return true;
		}

		protected override string Message { get { return DisplayName + "重复"; } }
	}

	/// <summary>A part that another part has replaced outright (SYS_FITTINGS.FT_REPLACE_ID) may not be applied for.</summary>
	public class AbsoluteReplaceInvoiceConstraint : BaseConstraint
	{
		private string fPart, fNewPart;

		public AbsoluteReplaceInvoiceConstraint(string tableName, string fieldName, string displayName) : base(tableName, fieldName, displayName) { }

		public override bool CheckError(string value, int position)
		{
			fPart = value;
			fNewPart = Db.Scalar(DataSet.DbConnection, null, "SELECT FT_REPLACE_ID FROM SYS_FITTINGS WHERE FT_ID = @p0", value.Trim()).ToString();
			return fNewPart.Length == 0;
		}

		protected override string Message { get { return string.Format("{0}{1}已被{2}绝对替换，请申请{2}", DisplayName, fPart, fNewPart); } }
	}
}

namespace Elderel.Model2.WorkFlow
{
	public static class WorkFlowCreator
	{
		/// <summary>Records a workflow instance of the model for the bill.</summary>
		public static void CreateWorkFlow(int model, string name, XmlDataSet dataSet, string id, string note)
		{
			IDbConnection conn = dataSet.DbConnection;
			Db.Execute(conn, null, "INSERT INTO WF_INSTANCE (WF_ID, WF_MODEL_ID, WF_NAME, WF_BILL_ID, WF_CREATE_ID, WF_CREATE_DATE, WF_NOTE) " +
				"VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
				new object[] { int.Parse(UniIdProc.Execute(conn, "WF_INSTANCE")), model, name, id, dataSet.Info.UserID, DateTime.Now, note });
		}
	}
}
