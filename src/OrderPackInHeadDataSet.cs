/*
 * Backs the headquarters pages that pack and ship issued order bills (ST_ORDER_BILL). The update
 * page lists each order line that still has quantity left and starts a new package row. On post,
 * FillUpdateTables(DataSet) turns the lines with a nonzero pack quantity into one send bill per
 * package number, with its detail lines, apply-log rows and money-limit entries. OnUpdating then
 * takes each packed quantity off the line's remaining quantity and stamps a new package.
 * ApplyDatas moves the order to the history tables once no line has quantity left.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Web.UI;
using Elderel.Library2.Utility;
using Elderel.Library2.Data;
using Elderel.Model2.Stock2;
using Elderel.Library2.Right;

namespace Elderel.AlviZo.Data
{
	[DataSet("OrderPackInHead",Description="总部打包发货",Author="dev",CreateDate="2004-08-19")]
	public class OrderPackInHeadDataSet : XmlDataSet
	{
		/// <summary>
		/// Table descriptors for the package, send bill and send bill detail tables; they are
		/// created in the constructor and filled only while an update page is built or posted.
		/// </summary>
		private SQLTableInfo packageInfo;
		private SQLTableInfo sendInfo;
		private SQLTableInfo sendDetailInfo;

		/// <summary>
		/// Sort columns for GetOrderFieldName; slot 0 is also the fallback for any index outside
		/// 1..4.
		/// </summary>
		private string[] fFieldNames = new string[5] { "AB_ID","AB_ORDER_ID","AB_RECEIVE_SHOP","AB_BGY", "AB_CREATE_DATE"};
		/// <summary>
		/// Stylesheet paths that GetXslFile picks by the PageStyle's integer value, so the array
		/// order has to follow that enum.
		/// </summary>
		private string[] IeXslFiles = new string[6] { "", "", "ApplySpares/OrderPackInHeadUpdate.xslt" ,
														"", "ApplySpares/OrderPackInHeadDetail.xslt",
														"ApplySpares/OrderPackInHeadList.xslt" };


		public OrderPackInHeadDataSet()
			:base()
		{
			TableName	= "ST_ORDER_BILL";
			KeyFields	= "AB_ID";
			Fields      = "*";
			TableInfo.ResolveDataSet = this;

			packageInfo = new SQLTableInfo("*","PK_PACKAGE_NO","ST_PACKAGE",this);
			sendInfo    = new SQLTableInfo("*","AB_ID","ST_SEND_BILL",this);
			sendDetailInfo = new SQLTableInfo("*","ABD_ID","ST_SEND_BILL_DETAIL",this);

			MidSearchFields.Add(TableName, "AB_FAFANG_ID", "发放人", "UR");
			MidSearchFields.Add(TableName, "AB_CREATE_ID", "创建人", "UR");
            // A packed quantity must be present and lie between 0 and Int32.MaxValue, and every
            // package needs a package number.
            Constraints.Add(new NotEmptyConstraint("ST_ORDER_BILL_DETAIL","ABD_SEND_NUM", "打包数量"));
			Constraints.Add(new IntRangeConstraint("ST_ORDER_BILL_DETAIL","ABD_SEND_NUM", "打包数量", 0, Int32.MaxValue));
			Constraints.Add(new NotEmptyConstraint("ST_PACKAGE","PK_PACKAGE_NO", "箱号"));

			SupportCache = false;

		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside a '...' literal in the SQL strings built
		/// below; a null value becomes an empty string through Convert.ToString.
		/// </summary>
		private static string SqlText(object value)
		{
			return Convert.ToString(value).Replace("'", "''");
		}

		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			codeTables.Add("CD_FITTINGS_POSITION");		
			codeTables.Add("CD_SEND_MODE");		
		

		}

		protected override void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
			// The list shows only orders whose AB_STATUS equals the fixed status literal, and this
			// is added to whatever condition the search supplies.
			sqlCon = StringUtil.GetSqlCon(sqlCon, "AB_STATUS='已发放'");
			base.FillListTables (viewInfo, sqlCon, order, pageNumber, pageSize,isPost);
		}

		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// Loads the order head for the key first; each of the two page styles below then
			// replaces the line query.
			TableInfo.SetKeyValueAndFill(DbConnection, key, this);
			// Detail view: every line of the order, joined to V_FITTINGS on both part ID and part
			// name, so a line whose name differs from the catalogue gets empty fitting columns.
			if(style==PageStyle.Detail)
				BrowseInfo.ChangeSql(string.Format("SELECT ST_ORDER_BILL_DETAIL.*, V_FITTINGS.* " + 
											"FROM ST_ORDER_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS " + 
																"ON ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME " + 
											"WHERE ABD_AB_ID = '{0}'" ,SqlText(key)),"ST_ORDER_BILL_DETAIL",
											DbConnection,
											this);
			if(style == PageStyle.Update)
			{
				// Update view: only lines with quantity left, plus the receiving organisation's
				// code, sorted by parent organisation, then receiver, then part number, so that
				// lines for the same receiver sit together.
				BrowseInfo.ChangeSql(string.Format("SELECT ST_ORDER_BILL_DETAIL.*, V_FITTINGS.*,ORG_CODE FROM ST_ORDER_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS "	+ 
														"ON ABD_INVOICE_NO = V_FITTINGS.FT_ID " + 
															"AND ABD_INVOICE_NAME=FT_NAME LEFT OUTER JOIN SYS_ORGANIZATION ON ORG_ID = ABD_RECEIVE_COM WHERE ABD_AB_ID = '{0}' AND ABD_LEAVE_NUM != 0  ORDER BY ORG_PARENT_ID,ABD_RECEIVE_COM,ABD_INVOICE_NO", SqlText(key)),"ST_ORDER_BILL_DETAIL",
													DbConnection,
													this);

			
				// After InsertData, today's date is written as yyyy/MM/dd text to the pack and
				// send dates of the first ST_PACKAGE row.
				packageInfo.InsertData(this,DbConnection);
				Tables["ST_PACKAGE"].Rows[0]["PK_PACKAGE_DATE"] = DateTime.Now.ToString("yyyy/MM/dd");
				Tables["ST_PACKAGE"].Rows[0]["PK_PKG_SEND_DATE"] = DateTime.Now.ToString("yyyy/MM/dd");
			
			}
			// This is registered for both styles, so the receiving-company column gets its lookup
			// data when FillDataSet runs.
			MidSearchFields.Add("ST_ORDER_BILL_DETAIL","ABD_RECEIVE_COM","","OG");
			MidSearchFields.FillDataSet(this);
		}



		protected override void FillUpdateTables(DataSet updateData)
		{
			base.FillUpdateTables (updateData);

			// The receiver is taken from the first line with a nonzero pack quantity; the code
			// assumes all packed lines in one box go to that same shop. If nothing was packed there
			// is no receiver, and the form comes back with an error.
			string receiveShop = null;
			foreach(DataRow row in updateData.Tables["ST_ORDER_BILL_DETAIL"].Rows)
				if(row["ABD_SEND_NUM"].ToString() != "0")
				{
					receiveShop = row["ABD_RECEIVE_COM"].ToString();
					break;
				}
			if(receiveShop == null)
			{
				ErrorObjects.Add(new BaseErrorObject("ST_ORDER_BILL_DETAIL", "ABD_SEND_NUM", "打包数量不能全部为0", 0));
				return;
			}
			
			// The order head loaded by the base call; its AB_ID keys the line reload below and
			// becomes the send bill's AB_AB_ID.
			DataRow order = Tables[TableName].Rows[0];
			// Reloads the order's lines that still have quantity left and saves them as updates,
			// so OnUpdating can take the packed amounts off them.
			SQLTableInfo detailInfo = new SQLTableInfo("*","ABD_ID","ST_ORDER_BILL_DETAIL",this);
			detailInfo.FillData(this,DbConnection,string.Format(" where ABD_AB_ID = '{0}' AND ABD_LEAVE_NUM != 0", SqlText(Tables[TableName].Rows[0]["AB_ID"])));
			detailInfo.SetCommands(AdapterCommand.Update, DbConnection);
			TableInfoCollection.Add(detailInfo);

			//保存填入数据
			packageInfo.FillData(this,DbConnection,string.Format(" where PK_PACKAGE_NO = '{0}'",SqlText(updateData.Tables["ST_PACKAGE"].Rows[0]["PK_PACKAGE_NO"])));
			// The package is looked up by the posted package number and saved in update mode (see
			// SetUpdateMode).
			TableInfoCollection.Add(packageInfo);

			//发运单，每箱子生成一张发运单
			sendInfo.FillData(this,DbConnection,string.Format(" where AB_PACKAGE_NO = '{0}'",SqlText(updateData.Tables["ST_PACKAGE"].Rows[0]["PK_PACKAGE_NO"])));
			
			// There is one send bill per package number: a new bill is built when none exists,
			// otherwise the existing bill is reused.
			DataRow send = null;
			if(Tables[sendInfo.TableName].Rows.Count==0)
			{
				send = Tables[sendInfo.TableName].NewRow();
				send.BeginEdit();
				// The new bill ID comes from UniIdProc, and BillUtil builds the order number from
				// the prefix FH, the receiver and that ID, so the ID must be set first.
				send["AB_ID"] = UniIdProc.Execute(DbConnection,"ST_SEND_BILL");
				send["AB_AB_ID"] = order["AB_ID"];
				send["AB_ORDER_ID"] = BillUtil.GetYearShopOrderID("FH",receiveShop,send["AB_ID"].ToString());
				send["AB_SEND_SHOP"] = 1;
				send["AB_WF_STATUS"] = "01";
				send["AB_RECEIVE_SHOP"] = receiveShop;
				send["AB_CREATE_ID"] = Info.UserID;
				send["AB_CREATE_DATE"] = DateTime.Now;

				// 发货短信需要用发货日期
				if(updateData.Tables["ST_PACKAGE"].Rows[0]["PK_PKG_SEND_DATE"].ToString() != "")
					send["AB_SEND_DATE"] = updateData.Tables["ST_PACKAGE"].Rows[0]["PK_PKG_SEND_DATE"].ToString();
				else
					send["AB_SEND_DATE"] = DateTime.Now;
				send["AB_PACKAGE_NO"] = updateData.Tables["ST_PACKAGE"].Rows[0]["PK_PACKAGE_NO"].ToString();
				send.EndEdit();
				Tables[sendInfo.TableName].Rows.Add(send);
				sendInfo.SetCommands(AdapterCommand.Insert, DbConnection);
				OtherInfos.Add(sendInfo);
			}
			else
			{
				// For an existing bill, the receiver and order number stay as stored and only
				// AB_SEND_DATE changes.
				send = Tables[sendInfo.TableName].Rows[0];
				send.BeginEdit();
				send["AB_SEND_DATE"] = DateTime.Now;
				send.EndEdit();
				sendInfo.SetCommands(AdapterCommand.Update,DbConnection);
				OtherInfos.Add(sendInfo);
			}

			// The where 0=1 filter loads no rows, only the table schema, so the send detail and
			// log tables hold just the rows the loop below adds; they are saved with insert
			// commands.
			sendDetailInfo.FillData(this,DbConnection,"where 0=1");
			sendDetailInfo.SetCommands(AdapterCommand.Insert,DbConnection);
			OtherInfos.Add(sendDetailInfo);

									
			SQLTableInfo logInfo = new SQLTableInfo("*","LOG_ID","ST_APPLY_DETAIL_LOG",this);
			logInfo.FillData(this,DbConnection,"where 0=1");
			logInfo.SetCommands(AdapterCommand.Insert,DbConnection);
			OtherInfos.Add(logInfo);

			//记录日志
			DataTable applys = Tables[detailInfo.TableName];


			#region 保存冰箱欠件后，不能将冰箱欠件刷出给其它单位

			DataRow detail = null;
			DataRow logRow  = null;
			
			// A primary key on ABD_ID lets Rows.Find fetch the reloaded line for each posted line.
			// Every posted packed line must be among the reloaded lines with quantity left,
			// because Find returns null for any other ID.
			applys.PrimaryKey = new DataColumn[] { Tables[detailInfo.TableName].Columns[ "ABD_ID"]};
			foreach(DataRow row in updateData.Tables["ST_ORDER_BILL_DETAIL"].Rows)
				if(row["ABD_SEND_NUM"].ToString() != "0")
				{
					detail = Tables[detailInfo.TableName].Rows.Find(row["ABD_ID"].ToString());

					DataRow send_Detail = Tables["ST_SEND_BILL_DETAIL"].NewRow();
					send_Detail.BeginEdit();
					send_Detail["ABD_ID"] = UniIdProc.Execute(DbConnection,"ST_SEND_BILL_DETAIL");
					// Every new line is attached to row 0 of ST_SEND_BILL, the single bill for
					// this package.
					send_Detail["ABD_AB_ID"] = Tables["ST_SEND_BILL"].Rows[0]["AB_ID"];
					
					send_Detail["ABD_APPLY_ID"] = detail["ABD_APPLY_ID"];
					send_Detail["ABD_INVOICE_NO"] = detail["ABD_INVOICE_NO"];
					send_Detail["ABD_INVOICE_NAME"] = detail["ABD_INVOICE_NAME"];
					send_Detail["ABD_PRICE"] = detail["ABD_PRICE"];
					send_Detail["ABD_NUM"] = row["ABD_SEND_NUM"];
					send_Detail["ABD_BAR_CODE1"] = detail["ABD_BAR_CODE1"];
					send_Detail["ABD_BAR_CODE2"] = detail["ABD_BAR_CODE2"];
					// The line amount is quantity times price; for example, 3 packed at 12.5 gives
					// 37.5.
					send_Detail["ABD_SUM"] = double.Parse(send_Detail["ABD_NUM"].ToString()) * double.Parse(send_Detail["ABD_PRICE"].ToString());
					send_Detail["ABD_RP_ID"] = detail["ABD_RP_ID"];
					send_Detail.EndEdit();
					Tables["ST_SEND_BILL_DETAIL"].Rows.Add(send_Detail);


					//生成日志
					logRow = Tables["ST_APPLY_DETAIL_LOG"].NewRow();
					logRow.BeginEdit();
					// One log row per packed line, keyed to the apply line (ABD_APPLY_ID) and
					// holding the packed quantity.
					logRow["LOG_ID"] = UniIdProc.Execute(DbConnection,"ST_APPLY_DETAIL_LOG");
					logRow["LOG_ABD_ID"] = detail["ABD_APPLY_ID"];
					logRow["LOG_OPR"] = "填箱号";
					logRow["LOG_NUM"] = row["ABD_SEND_NUM"];
					logRow["LOG_CREATE_ID"] = Info.UserID;
					logRow["LOG_CREATE_DATE"] = DateTime.Now;
					logRow.EndEdit();
					Tables["ST_APPLY_DETAIL_LOG"].Rows.Add(logRow);
				}
			#endregion


			//申请申请单金额限制
			MoneyLimit limit = new MoneyLimit("ST_MONEY_LIMIT", "ST_MONEY_BILL", this);
			// The receiver's ORG_LEVEL chooses the money-limit calls. Each call gets the sum of
			// ABD_SUM over the send detail table, which holds only this post's lines.
			string shopLevel = DataSetUtil.ExecuteScalar(
							string.Format("SELECT ORG_LEVEL FROM SYS_ORGANIZATION WHERE ORG_ID = '{0}'", 
											SqlText(receiveShop)),
							DbConnection).ToString();
			SQLTableInfoCollection otherInfos;
			// For a level 05 receiver, AddMoneyLimit is called with code 13 for the receiver and
			// then for its parent organisation, with the same total and send-bill number; any
			// other receiver gets one call with code 05.
			if(shopLevel == "05")
			{
				otherInfos = limit.AddMoneyLimit(
				receiveShop,
				"13",
				"维修站新料申请",
				double.Parse(Tables["ST_SEND_BILL_DETAIL"].Compute("SUM(ABD_SUM)", "").ToString()),
				-1,
				send["AB_ORDER_ID"].ToString(),
				"" );

				string parentShop = DataSetUtil.ExecuteScalar(
					string.Format("SELECT ORG_PARENT_ID FROM SYS_ORGANIZATION WHERE ORG_ID = '{0}'", 
					SqlText(receiveShop)),
					DbConnection).ToString();

				otherInfos = limit.AddMoneyLimit(
					parentShop,
					"13",
					"维修站新料申请",
					double.Parse(Tables["ST_SEND_BILL_DETAIL"].Compute("SUM(ABD_SUM)", "").ToString()),
					-1,
					send["AB_ORDER_ID"].ToString(),
					"" );
			}
			else
			{
				otherInfos = limit.AddMoneyLimit(
					receiveShop,
					"05",
					"维修中心新料申请",
					double.Parse(Tables["ST_SEND_BILL_DETAIL"].Compute("SUM(ABD_SUM)", "").ToString()),
					-1,
					send["AB_ORDER_ID"].ToString(),
					"");
			}
			OtherInfos.AddRange(otherInfos);
		}

		protected override void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode)
		{
			// The reloaded order lines and the package row are always written as updates; other
			// tables keep the mode they arrive with.
			if(info.TableName == "ST_ORDER_BILL_DETAIL")
				mode = UpdateMode.Update;
			if(info.TableName == "ST_PACKAGE")
				mode = UpdateMode.Update;
		}

		protected override void OnUpdating(UpdatingEventArgs e)
		{
			if(e.TableName == "ST_ORDER_BILL_DETAIL")
			{
				// Takes the packed amount off and clears it: a remaining 10 with 4 packed becomes
				// remaining 6, packed 0.
				e.Row["ABD_LEAVE_NUM"] = double.Parse(e.Row["ABD_LEAVE_NUM"].ToString()) -
											double.Parse(e.Row["ABD_SEND_NUM"].ToString());

				e.Row["ABD_SEND_NUM"] = 0;
			}
			// A package with no creator organisation is stamped on its first save. Its receiver is
			// copied from row 0 of ST_SEND_BILL, so FillUpdateTables(DataSet) must have built the
			// send bill before updating starts.
			if(e.TableName == "ST_PACKAGE" && e.Row["PK_CREATE_COM_ID"].ToString() == "")
			{
				e.Row["PK_CREATE_COM_ID"] = Info.RoleID;
				e.Row["PK_CREATE_ID"] = Info.UserID;
				e.Row["PK_CREATE_DATE"] = DateTime.Now;
				e.Row["PK_RECEIVE_COM"] = Tables["ST_SEND_BILL"].Rows[0]["AB_RECEIVE_SHOP"];
			}
		}

		protected override void ApplyDatas(IDbTransaction transaction)
		{
			// Runs inside the save transaction. The order counts as finished when every loaded
			// line's ABD_LEAVE_NUM reads "0" as text, or when there are no lines at all.
			bool haveFinished = true;
			foreach(DataRow row in Tables["ST_ORDER_BILL_DETAIL"].Rows)
				if(row["ABD_LEAVE_NUM"].ToString() != "0")
				{
					haveFinished = false;
					break;
				}
			
			if(haveFinished)
			{
				// Marks the order finished, copies head and lines into the history tables and only
				// then deletes them, all in one transaction; the copies have to run before the
				// deletes.
				DataSetUtil.ExecuteScalar(
					string.Format("UPDATE ST_ORDER_BILL SET AB_IS_FINISH=1,AB_FINISH_DATE=getdate(),AB_STATUS='结束' WHERE AB_ID='{0}'",SqlText(Tables[TableName].Rows[0]["AB_ID"])),DbConnection,transaction);
				DataSetUtil.ExecuteScalar(
					string.Format("INSERT INTO ST_ORDER_BILL_HISTORY SELECT * FROM ST_ORDER_BILL WHERE AB_ID = '{0}'",SqlText(Tables[TableName].Rows[0]["AB_ID"])),DbConnection,transaction);
				DataSetUtil.ExecuteScalar(
					string.Format("INSERT INTO ST_ORDER_BILL_DETAIL_HISTORY SELECT * FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = '{0}'",SqlText(Tables[TableName].Rows[0]["AB_ID"])),DbConnection,transaction);
				DataSetUtil.ExecuteScalar(
					string.Format("DELETE FROM ST_ORDER_BILL WHERE AB_ID = '{0}'",SqlText(Tables[TableName].Rows[0]["AB_ID"])),DbConnection,transaction);
				DataSetUtil.ExecuteScalar(
					string.Format("DELETE FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = '{0}'",SqlText(Tables[TableName].Rows[0]["AB_ID"])),DbConnection,transaction);
			}
		}

		public override string GetOrderFieldName(int index)
		{
			// Index 0 and any index outside 1..4 fall back to AB_ID; index 3, for example, sorts
			// by AB_BGY.
			if(index < 1 || index >= fFieldNames.Length)
				return fFieldNames[0];

			return fFieldNames[index];
		}

		/// <summary>
		/// A style value outside 0..5 throws IndexOutOfRangeException.
		/// </summary>
		public override string GetXslFile(PageStyle style, bool isIe) => IeXslFiles[(int)style];
	}
}
