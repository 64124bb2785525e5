/*
 * Manages headquarters' pending spare-part application bills (ST_APPLY_BILL with its
 * ST_APPLY_BILL_DETAIL lines): the list shows bills in two statuses, and editing loads only lines
 * with a remaining balance and records changed lines as inserts only. ConfirmCreateOrderBill turns
 * each line's quantity to issue into issue-bill lines, one issue bill per storage position, and
 * deducts headquarters stock for them in one database transaction. FinishBill cancels every
 * remaining balance and archives the bill into history tables when its issued and supplemented
 * counts match. Both operations share OrderBillInHeadDataSet's creating flag, taken first and
 * cleared in a finally block. The two page classes read ID from the query string, call one
 * operation and redirect to the list.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Xml.Serialization;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Elderel.Library2.Utility;
using Elderel.Library2.Web;
using Elderel.Model2.Stock2;
using Elderel.Model2.WorkFlow;

namespace Elderel.AlviZo.Data
{
	/// <summary>
	/// 申请单（总部出入库单/待处理）
	/// </summary>
	[DataSet("ApplyBillInHead",Description="待处理申请单",Author="author1",CreateDate="2004-08-16")]
    public class ApplySparesInHeadDataSet : XmlDataSet
    {
		/// <summary>
		/// 构造函数
		/// </summary>
		public ApplySparesInHeadDataSet()
		{
			// 有关的表和主键

			this.TableName = "ST_APPLY_BILL";
			this.KeyFields = "AB_ID";
			this.Fields = "*";
			this.TableInfo.ResolveDataSet = this;

			// 相关的查询关系

			this.MidSearchFields.Add(this.TableName, "AB_SEND_SHOP", "发货方", "OG");
			this.MidSearchFields.Add(this.TableName, "AB_RECEIVE_SHOP", "收货方", "OG");
			this.MidSearchFields.Add(this.TableName, "AB_SHOP_ID", "申请机构", "OG");
			this.MidSearchFields.Add(this.TableName, "AB_CREATE_ID", "创建人", "UR");
		}

		/// <summary>
		/// 增加相关的代码表
		/// </summary>
		/// <param name="codeTables"></param>
		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			// The bill type code table is loaded in addition to whatever the base class registers.
			codeTables.Add("CD_BILL_TYPE");
		}

		/// <summary>
		/// 填充列表记录集
		/// </summary>
		protected override void FillListTables(SQLTableInfo viewInfo,string sqlCon,string order,int pageNumber,int pageSize,bool isPost)
		{
			// Whatever condition the caller passes is merged with the status filter, so the list
			// never shows bills outside these two statuses.
			sqlCon = StringUtil.GetSqlCon(sqlCon, "(AB_STATUS='在总部' OR AB_STATUS='缺件')");
			base.FillListTables(viewInfo,sqlCon,order,pageNumber,pageSize,isPost);
		}

		/// <summary>
		/// 填充各个Tables的记录集
		/// </summary>
		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// Loads the master by key, then only detail lines with a non-zero balance (ABD_NUM4).
			// The left outer join keeps lines with no matching fitting, with empty fitting
			// columns, and the key is quote-escaped by SqlEscape.
			this.TableInfo.SetKeyValueAndFill(DbConnection, key, this);
			BrowseInfo.ChangeSql("SELECT ST_APPLY_BILL_DETAIL.*, V_FITTINGS.* FROM ST_APPLY_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS ON " +
				"ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME WHERE ABD_AB_ID = " + 
				"'" + SqlEscape(key) + "' AND ABD_NUM4 != 0","ST_APPLY_BILL_DETAIL",DbConnection, this);
			// Registered before FillDataSet so the FTCODE lookup also covers the detail table just
			// loaded.
			this.MidSearchFields.Add("ST_APPLY_BILL_DETAIL","ABD_INVOICE_NO", "", "FTCODE");
			this.MidSearchFields.FillDataSet(this);
            // ABD_NUM1 on each loaded line is overwritten with the stock figure that
            // StockUtil.GetInvoiceNum returns for the current role's ID from the center stock
            // tables.
            foreach (DataRow theRow in Tables["ST_APPLY_BILL_DETAIL"].Rows)
				theRow["ABD_NUM1"] = StockUtil.GetInvoiceNum(this.Info.RoleID.ToString(), theRow["ABD_INVOICE_NO"].ToString(),
					"ST_STOCK_TRACK_CENTER_NEW", "ST_TEMP_TRACK_CENTER_NEW", this.DbConnection);
		}

		/// <summary>
		/// 填充各个Tables的记录集
		/// </summary>
		protected override void FillUpdateTables(DataSet postDataSet)
		{
			// Loads the stored detail lines that still have a balance and registers their table
			// info so they take part in the update. The posted master table must hold at least one
			// row, since AB_ID is read from Rows[0].
			base.FillUpdateTables(postDataSet);
			SQLTableInfo info = new SQLTableInfo("*","ABD_ID","ST_APPLY_BILL_DETAIL",this); 
			info.FillData(this, DbConnection," where ABD_AB_ID = '" + SqlEscape(postDataSet.Tables[TableName].Rows[0]["AB_ID"].ToString())+ "' AND ABD_NUM4 != 0");
			TableInfoCollection.Add(info); 
			// fMasterID must be set here, before the update runs, because OnUpdating stamps it
			// onto every inserted detail line.
			fMasterID = postDataSet.Tables[TableName].Rows[0]["AB_ID"].ToString();
		}

		/// <summary>
		/// 返回字段名称
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public override string GetOrderFieldName(int index)
		{
			// Index 0 and any out-of-range index fall back to AB_ID. For example, 2 gives
			// AB_RECEIVE_SHOP, while 4 or -1 give AB_ID.
			return (index < 1 || index >= fFieldNames.Length) ? fFieldNames[0]: fFieldNames[index];
		}


		/// <summary>
		/// 设置更新方式
		/// </summary>
		protected override void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode)
		{
			//没有正在发放的概念，不能再修改，只能增加（补充和变更）
			if (info.TableName == "ST_APPLY_BILL_DETAIL") 
				mode = UpdateMode.InsertOnly;
		}

		/// <summary>
		/// 在更新某个表之前
		/// </summary>
		/// <param name="e">事件参数</param>
		protected override void OnUpdating(UpdatingEventArgs e)
		{
			// Master rows pass through untouched; only inserted detail lines are filled in.
			switch (e.TableName)
			{
				case "ST_APPLY_BILL":
					break;
				case "ST_APPLY_BILL_DETAIL":
					if (e.Status == UpdateKind.Insert)
					{
                        // Each new line gets its own ID and the posted master ID. It starts with
                        // nothing issued, nothing supplemented, and a balance and a quantity still
                        // to issue equal to the requested quantity, like an applicant's line.
                        e.Row["ABD_ID"] = UniIdProc.Execute(this.DbConnection, "ST_APPLY_BILL_DETAIL");
						e.Row["ABD_AB_ID"] = fMasterID; 
						e.Row["ABD_NUM2"] = e.Row["ABD_NUM"]; //待发数为申请数
						e.Row["ABD_NUM3"] = 0;//发放数为0
						e.Row["ABD_NUM4"] = e.Row["ABD_NUM"]; //结余数为申请数
						e.Row["ABD_NUM5"] = 0; //补充数为0
					}
					break;
			}
		}

		/// <summary>
		/// 确认生成发放单
		/// </summary>
		public void ConfirmCreateOrderBill(string id)
		{
			// This flag is a static field of OrderBillInHeadDataSet, so it is shared by every
			// request in the application domain. While it is set, issuing and force-closing
			// both refuse to start, and a refused call leaves it to its holder.
			OrderBillInHeadDataSet.TakeCreatingFlag();
			// Every path after the flag is taken runs inside this try, so the finally below always
			// clears it.
			try
			{
				//申请单记录集
				TableInfo.SetKeyValueAndFill(this.DbConnection, id, this);
				// If no bill has this ID, Rows[0] throws, and nothing has been written at that
				// point.
				DataRow drApply = this.Tables[this.TableName].Rows[0];
				//申请单明细记录集
				SQLTableInfo applyDetailInfo = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL", this);
				//发放单记录集
				SQLTableInfo orderInfo = new SQLTableInfo("*", "AB_ID", "ST_ORDER_BILL", this); 
				//发放单明细记录集
				SQLTableInfo orderDetailInfo = new SQLTableInfo("*", "ABD_ID", "ST_ORDER_BILL_DETAIL", this); 
				//申请单处理日志
				SQLTableInfo logInfo = new SQLTableInfo("*", "LOG_ID", "ST_APPLY_DETAIL_LOG", this); 

				// The storage position FT_POSITION is joined in to group issue bills, and the sort
				// order fixes the order in which headers and lines are created.
				applyDetailInfo.ChangeSql("SELECT ST_APPLY_BILL_DETAIL.*," +
					"SYS_FITTINGS.FT_POSITION FROM ST_APPLY_BILL_DETAIL LEFT OUTER JOIN " +
					"SYS_FITTINGS ON ABD_INVOICE_NO = FT_ID WHERE ABD_AB_ID ='" + SqlEscape(id) + "' ORDER BY FT_POSITION,ABD_INVOICE_NO,ABD_NUM", "ST_APPLY_BILL_DETAIL", DbConnection, this);

				//初始化发放单表相关记录集
				logInfo.FillData(this, DbConnection, "where 0=1");
				// The condition matches no rows, so only the schema is loaded and empty tables are
				// ready to receive new rows.
				orderInfo.FillData(this, DbConnection, "where 0=1");
				DataTable dtOrder = Tables[orderInfo.TableName];
				// Keying issue headers on AB_BGY lets Rows.Find locate the header already made for
				// a position. Lines in positions A, A and B give two headers.
				dtOrder.PrimaryKey = new DataColumn[]{Tables[orderInfo.TableName].Columns["AB_BGY"]};
				orderDetailInfo.FillData(this, DbConnection, "where 0=1");

				//为关联库存，使Hash加快速度
				Hashtable hash = new Hashtable();

				// Stays true only if every line ends the loop with a zero balance.
				bool isOrderFinished = true;				

				// Everything in this loop changes only in-memory rows, so any error thrown here
				// aborts the call before anything is saved.
				foreach (DataRow row in Tables["ST_APPLY_BILL_DETAIL"].Rows)
				{
					//备货无占用问题，即缺件不能发放
					if (row["ABD_NUM2"].ToString() == "0")
					{
						// A line with nothing to issue is skipped, but it still keeps the bill
						// open if a balance remains.
						if (row["ABD_NUM4"].ToString() != "0")
							isOrderFinished = false;
						continue;
					}
					//检查是否已经有库存查找并缓存过
					if (!hash.Contains(row["ABD_INVOICE_NO"].ToString()))
						hash.Add(row["ABD_INVOICE_NO"].ToString(), StockUtil.GetInvoiceNum("1", row["ABD_INVOICE_NO"].ToString(), "ST_STOCK_TRACK_HEAD", "ST_TEMP_TRACK_HEAD", DbConnection));
					
					//检查库存是否充足
					double stock = (double)hash[row["ABD_INVOICE_NO"].ToString()];
					// Stock is looked up once per part under role "1" and then reduced in memory,
					// so several lines for one part draw on a running total. With stock 10, lines
					// of 6 and 5 leave 4 after the first, and the second then fails.
					if (stock == 0)
					{
						ErrorPageException ep = new ErrorPageException();
						ep.ErrorTitle = "库存不足";
						ep.ErrorBody = "仓库中已无库存，不能生成发放单";
						throw ep;
					}
					// ABD_NUM2 holds the quantity to issue now.
					double printNum = double.Parse(row["ABD_NUM2"].ToString());
					if (printNum > stock)
					{
						ErrorPageException ep = new ErrorPageException();
						ep.ErrorTitle = "库存不足";
						ep.ErrorBody = "仓库中库存数量小于申请数量，不能生成发放单";
						throw ep;
					}

					//修改库存
					hash[row["ABD_INVOICE_NO"]] = stock - printNum;

					//修改申请单信息
					row["ABD_NUM4"] = double.Parse(row["ABD_NUM4"].ToString()) - double.Parse(row["ABD_NUM2"].ToString());//结余数
					// For example, balance 10 and quantity to issue 4 give balance 6, quantity to
					// issue 0 and issued count +4. A negative balance means more was to be issued
					// than remained.
					row["ABD_NUM2"] = 0;//备货数
					if (double.Parse(row["ABD_NUM4"].ToString()) < 0)
					{
						ErrorPageException ep = new ErrorPageException();
						ep.ErrorTitle = "并发冲突";
						ep.ErrorBody = "在您操作之前可能已经有其他人生成了发放单";
						throw ep;
					}
					if (row["ABD_NUM4"].ToString()  != "0")
						isOrderFinished = false;
					// An empty issued count is treated as 0 before adding.
					row["ABD_NUM3"] = (row["ABD_NUM3"].ToString() == "" ? 0 : double.Parse(row["ABD_NUM3"].ToString())) + printNum;

					//处理发放单头
					DataRow orderRow = Tables[orderInfo.TableName].Rows.Find(row["FT_POSITION"].ToString());
					// The first line for a storage position creates its header, sent from shop 1
					// with status "打印", with the order number derived from the new AB_ID.
					if (orderRow == null)
					{
						orderRow = Tables[orderInfo.TableName].NewRow();
						orderRow.BeginEdit();
                        orderRow["AB_ID"] = UniIdProc.Execute(this.DbConnection, "ST_ORDER_BILL");
						orderRow["AB_ORDER_ID"] = BillUtil.GetYearShopOrderID("FF", "ZGS", orderRow["AB_ID"].ToString());
						orderRow["AB_SEND_SHOP"] = 1;//总部库
						orderRow["AB_CREATE_DATE"] = DateTime.Now;
						orderRow["AB_CREATE_ID"] = this.Info.UserID;
						orderRow["AB_STATUS"] = "打印";
						orderRow["AB_BGY"] = row["FT_POSITION"].ToString();
						orderRow.EndEdit();
						Tables[orderInfo.TableName].Rows.Add(orderRow);
					}

					//处理发放单明细
					DataRow theRow = Tables[orderDetailInfo.TableName].NewRow();
					// Each issue line points to its header and back to the application line
					// through ABD_APPLY_ID. Its remaining quantity starts equal to the issued
					// quantity and its sent count at zero.
					theRow.BeginEdit();
                    theRow["ABD_ID"] = UniIdProc.Execute(this.DbConnection, "ST_ORDER_BILL_DETAIL");
					theRow["ABD_AB_ID"] = orderRow["AB_ID"];
					theRow["ABD_APPLY_ID"] = row["ABD_ID"];
					theRow["ABD_RECEIVE_COM"] = drApply["AB_RECEIVE_SHOP"];
					theRow["ABD_INVOICE_NO"] = row["ABD_INVOICE_NO"];
					theRow["ABD_INVOICE_NAME"] = row["ABD_INVOICE_NAME"];
					theRow["ABD_PRICE"] = row["ABD_PRICE"];
					theRow["ABD_PRINT_NUM"] = printNum;	
					theRow["ABD_NUM"] = printNum;
					theRow["ABD_BAR_CODE1"] = row["ABD_BAR_CODE1"];
					theRow["ABD_BAR_CODE2"] = row["ABD_BAR_CODE2"];
					theRow["ABD_LEAVE_NUM"] = theRow["ABD_NUM"];  //余数等于备货数量
					theRow["ABD_SEND_NUM"] = 0;
					// Records the cached stock before this line's deduction: with stock 10 and an
					// issue of 4, it stores 10.
					theRow["ABD_STOCK_NUM"] = stock;
					theRow["ABD_NOTE"] = row["ABD_NOTE"];
					theRow["ABD_RP_ID"] = row["ABD_RP_ID"];
					try
					{
						// An empty or non-numeric price makes double.Parse throw, and the line
						// total then becomes 0 instead of failing the call.
						theRow["ABD_SUM"] = double.Parse(theRow["ABD_PRICE"].ToString()) * double.Parse(theRow["ABD_NUM"].ToString());
					}
					catch
					{
						theRow["ABD_SUM"] = 0;
					}
					theRow.EndEdit();
					Tables[orderDetailInfo.TableName].Rows.Add(theRow);

					//处理申请单日志
					theRow = this.Tables[logInfo.TableName].NewRow();
					theRow.BeginEdit();
                    // One "打印" log row per issued line records the quantity issued.
                    theRow["LOG_ID"] = UniIdProc.Execute(this.DbConnection, "ST_APPLY_DETAIL_LOG");
					theRow["LOG_ABD_ID"] = row["ABD_ID"];
					theRow["LOG_OPR"] = "打印";
					theRow["LOG_NUM"] = printNum;
					theRow["LOG_CREATE_ID"] = this.Info.UserID;
					theRow["LOG_CREATE_DATE"] = DateTime.Now;
					theRow.EndEdit();
					this.Tables[logInfo.TableName].Rows.Add(theRow);
				}

				//修改申请单为已发放
				if (isOrderFinished)
					drApply["AB_STATUS"] = "已发放";

				//为使库存调用成功，存储过程只需要发放单的部分信息
				Tables[applyDetailInfo.TableName].Columns.Remove("FT_POSITION");

				// Sums issued quantities per part for the stock routine. Two lines of one part
				// with 3 and 2 become a single row of 5, and the bar code columns are left empty.
				DataTable dtStock = new DataTable("ST_ORDER_DETAIL");
				dtStock.Columns.Add("ABD_INVOICE_NO", typeof(string));
				dtStock.Columns.Add("ABD_NUM", typeof(double));
				dtStock.Columns.Add("ABD_BAR_CODE1", typeof(string));
				dtStock.Columns.Add("ABD_BAR_CODE2", typeof(string));
				dtStock.PrimaryKey = new DataColumn[]{dtStock.Columns["ABD_INVOICE_NO"]};

				foreach (DataRow row in Tables[orderDetailInfo.TableName].Rows)
				{
					DataRow nRow = dtStock.Rows.Find(row["ABD_INVOICE_NO"].ToString());
					if (nRow == null)
					{
						nRow = dtStock.NewRow();
						nRow.BeginEdit();
						nRow["ABD_INVOICE_NO"] = row["ABD_INVOICE_NO"];
						nRow["ABD_NUM"] = row["ABD_NUM"];
						nRow.EndEdit();
						dtStock.Rows.Add(nRow);
					}
					else
						nRow["ABD_NUM"] = double.Parse(nRow["ABD_NUM"].ToString()) + double.Parse(row["ABD_NUM"].ToString());
				}

				//增加相关的表到记录集合中，准备提交
				this.TableInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
				// The four table infos are registered in the collection so that
				// TableInfoCollection.Update below writes them along with the master.
				orderDetailInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);
				orderInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);
				applyDetailInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
				logInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);
				this.TableInfoCollection.Add(orderDetailInfo);
				this.TableInfoCollection.Add(orderInfo);
				this.TableInfoCollection.Add(applyDetailInfo);
				this.TableInfoCollection.Add(logInfo);

				//发布到记录集合中，修改申请单
				DbConnection.Open();
				// Stock deduction and all bill writes share one ReadCommitted transaction. A
				// failure in either rolls both back, and the connection is closed on every path.
				IDbTransaction tran = this.DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					//减库存
					Stock stock= new Stock(this, "ST_STOCK_BILL_HEAD","ST_STOCK_DETAIL_HEAD", "ST_STOCK_TRACK_HEAD","ST_TEMP_TRACK_HEAD");
					// Uses the same headquarters stock tables and role "1" as the lookup in the
					// loop. The returned infos are written before the bill tables.
					SQLTableInfoCollection infos = stock.Stock2Temp(dtStock, "ABD_NUM", "1", tran);
					infos.SetTransaction(tran);
					infos.Update(this);

					this.TableInfoCollection.SetTransaction(tran);
					this.TableInfoCollection.Update(this);
					tran.Commit();
				}
				catch (Exception e)
				{
					tran.Rollback();
					throw e;
				}
				finally
				{
					this.DbConnection.Close();
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				// The flag is cleared on every exit after it was taken, including every error thrown above.
				OrderBillInHeadDataSet.fIsCreating = false;
			}
		}

		/// <summary>
		/// 强行结束申请
		/// </summary>
		public void FinishBill(string id)
		{
			// Takes the same flag as ConfirmCreateOrderBill, so the two operations never overlap.
			OrderBillInHeadDataSet.TakeCreatingFlag();
			try
			{
				//申请单记录集
				TableInfo.SetKeyValueAndFill(this.DbConnection, id, this);
				// As with issuing, an unknown ID throws at Rows[0] and the flag is still cleared.
				DataRow drApply = Tables[this.TableName].Rows[0];
				//申请单明细记录集
				SQLTableInfo applyDetailInfo = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL", this); 
				//申请单处理日志
				SQLTableInfo logInfo = new SQLTableInfo("*", "LOG_ID", "ST_APPLY_DETAIL_LOG", this); 
				//申请单历史
				SQLTableInfo historyInfo = new SQLTableInfo("*", "AB_ID", "ST_APPLY_BILL_HISTORY", this);
				//申请单明细历史
				SQLTableInfo historyDetailInfo = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL_HISTORY", this);

				// All lines are loaded here, including those already at zero balance, unlike the
				// edit view.
				applyDetailInfo.ChangeSql("SELECT ST_APPLY_BILL_DETAIL.* FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID ='" + SqlEscape(id) + "'","ST_APPLY_BILL_DETAIL", DbConnection, this);

				//初始化处理日志
				logInfo.FillData(this, DbConnection, "where 0=1");

				this.TableInfoCollection.Add(applyDetailInfo);
				this.TableInfoCollection.Add(logInfo);
				applyDetailInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
				this.TableInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
				logInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);

				// The status is set even when the bill is not archived.
				drApply["AB_STATUS"] = "已发放";

				// The bill is archived only if every line's issued count (ABD_NUM3) and
				// supplemented count (ABD_NUM5) match as text.
				bool isFinished = true;

				foreach (DataRow row in Tables[applyDetailInfo.TableName].Rows)
				{
					//只有结余数不为零的明细才记入日志
					if (row["ABD_NUM4"].ToString() != "0")
					{
						// The cancelled quantity is the remaining balance: a balance of 3 logs 3
						// as "撤销", and the balance is then set to 0.
						DataRow theRow = this.Tables[logInfo.TableName].NewRow();
						theRow.BeginEdit();
                        theRow["LOG_ID"] = UniIdProc.Execute(this.DbConnection, "ST_APPLY_DETAIL_LOG");
						theRow["LOG_ABD_ID"] = row["ABD_ID"];
						theRow["LOG_OPR"] = "撤销";
						theRow["LOG_NUM"] = row["ABD_NUM4"];
						theRow["LOG_CREATE_ID"] = this.Info.UserID;
						theRow["LOG_CREATE_DATE"] = DateTime.Now;
						theRow.EndEdit();
						this.Tables[logInfo.TableName].Rows.Add(theRow);
					}

					//修改结余数
					row["ABD_NUM4"] = 0;

					//发放数和补充数不等，说明还有没有发放完的
					if (row["ABD_NUM3"].ToString() != row["ABD_NUM5"].ToString())
						isFinished = false;
				}

				//如果为发放完成，则记入历史
				if (isFinished)
				{
					// History tables are loaded empty, and the master and each line are copied
					// into them by column name.
					historyInfo.FillData(this, DbConnection, "where 0=1");
					historyDetailInfo.FillData(this, DbConnection, "where 0=1");

					DataRow theRow = Tables[historyInfo.TableName].NewRow();
					DataSetUtil.CopyRowByName(drApply, theRow);
					Tables[historyInfo.TableName].Rows.Add(theRow);
					drApply.Delete();

					// Walks the detail lines from last to first, copying each into history and
					// then deleting it.
					for (int i = Tables[applyDetailInfo.TableName].Rows.Count - 1; i >= 0; i--)
					{
						theRow = Tables[historyDetailInfo.TableName].NewRow();
						DataSetUtil.CopyRowByName(Tables[applyDetailInfo.TableName].Rows[i], theRow);
						Tables[historyDetailInfo.TableName].Rows.Add(theRow);
						Tables[applyDetailInfo.TableName].Rows[i].Delete();
					}
					// On this path the master and detail infos are switched to delete commands, so
					// the live rows are removed as their history copies are written.
					this.TableInfo.SetCommands(AdapterCommand.Delete, this.DbConnection);
					applyDetailInfo.SetCommands(AdapterCommand.Delete, this.DbConnection);
					historyInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);
					historyDetailInfo.SetCommands(AdapterCommand.Browse, this.DbConnection);
					this.TableInfoCollection.Add(historyInfo);
					this.TableInfoCollection.Add(historyDetailInfo);
				}
				// Unlike issuing, this write goes through CommitData, with no explicit transaction
				// in this method.
				this.CommitData();

			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				OrderBillInHeadDataSet.fIsCreating = false;
			}
		}

		/// <summary>
		/// 转义SQL字符串中的单引号
		/// </summary>
		private static string SqlEscape(object value)
		{
			// Doubles single quotes so the value stays one literal between quotes, for example a'b
			// becomes a''b. A null value yields an empty string.
			return Convert.ToString(value).Replace("'", "''");
		}

		#region 成员变量
		/// <summary>
		/// Set by FillUpdateTables(DataSet) and read by OnUpdating for inserted detail lines.
		/// </summary>
		private string fMasterID = "";//主表ID

		//对应字段的名称。
		private string[] fFieldNames= {"AB_ID", "AB_ORDER_ID", "AB_RECEIVE_SHOP", "AB_CREATE_DATE"};

		//XSL
		private string[] IeXslFiles = new string[]{"", "" ,"ApplySpares/ApplySparesInHeadUpdate.xslt", ""
													, "ApplySpares/ApplySparesInHeadDetail.xslt"
													, "ApplySpares/ApplySparesInHeadList.xslt"};
		#endregion
		#region 覆盖父类
		/// <summary>
		/// 获取浏览或更新时的XSLT文件名。
		/// 根据style区分浏览页面的风格。
		/// </summary>
		public override string GetXslFile(PageStyle style, bool isIe)
		{
			// isIe is ignored. The style's integer value indexes the six entries, so only 0 to 5
			// are in range, and only 2, 4 and 5 name a file.
			return IeXslFiles[(int) style];
		}
		#endregion
	}

	#region Web页面类

	/// <summary>
	/// 总部强行生成
	/// </summary>
	[WebPage("ConfirmCreateOrderBillPage",Description="总部强行生成发放单",Author="author1",CreateDate="2004-07-08")]
	public class ConfirmCreateOrderBillPage: WebBaseXmlPage
	{
		/// <summary>
		/// ConfirmCreateOrderBillPage页面类关键字
		/// </summary>
		public const string CLASS_ALIAS_NAME = "ConfirmCreateOrderBillPage";

		/// <summary>
		/// 构造器
		/// </summary>
		public ConfirmCreateOrderBillPage(System.Web.UI.Page webPage):base(webPage)
		{
			this.SupportLogin = true;
		}

		/// <summary>
		/// 初始化数据
		/// </summary>
		protected override void InitializeData()
		{
			base.InitializeData();
			// Each page request builds its own data set.
			this.Source = new ApplySparesInHeadDataSet();//数据
		}

		/// <summary>
		/// 设置数据
		/// </summary>
		protected override void SetData()
		{
			// A missing ID stops the request before the data set is touched. A present but empty
			// ID is passed through.
			string id = Request.QueryString["ID"];
			if (id == null)
			{
				ErrorPageException ep = new ErrorPageException();
				ep.ErrorTitle = "数据错误";
				ep.ErrorBody = "申请单ID为空";
				throw ep;
			}
			ApplySparesInHeadDataSet ds = this.Source as ApplySparesInHeadDataSet;
			if (ds != null)
				ds.ConfirmCreateOrderBill(id);
		}

		/// <summary>
		/// 处理页面
		/// </summary>
		protected override void ProcessPage()
		{
			// The redirect to the pending-bill list is reached only if SetData did not throw.
			SetData();
			Response.Redirect("../Library/WebListPage.aspx?Source=ApplyBillInHead");
		}
	}
	
	/// <summary>
	/// 总部强行结束申请
	/// </summary>
	[WebPage("FinishBillPage", Description="总部强行结束申请", Author="author1", CreateDate="2004-07-08")]
	public class FinishBillPage: WebBaseXmlPage
	{
		/// <summary>
		/// FinishBillPage页面类关键字
		/// </summary>
		public const string CLASS_ALIAS_NAME = "FinishBillPage";

		/// <summary>
		/// 构造器
		/// </summary>
		public FinishBillPage(System.Web.UI.Page webPage):base(webPage)
		{
			this.SupportLogin = true;
		}

		/// <summary>
		/// 初始化数据
		/// </summary>
		protected override void InitializeData()
		{
			base.InitializeData();
			this.Source = new ApplySparesInHeadDataSet();//数据
		}

		/// <summary>
		/// 设置数据
		/// </summary>
		protected override void SetData()
		{
			// As with the issuing page, a missing ID throws before FinishBill runs.
			string id = Request.QueryString["ID"];
			if (id == null)
			{
				ErrorPageException ep = new ErrorPageException();
				ep.ErrorTitle = "数据错误";
				ep.ErrorBody = "申请单ID为空";
				throw ep;
			}
			ApplySparesInHeadDataSet ds = this.Source as ApplySparesInHeadDataSet;
			if (ds != null)
				ds.FinishBill(id);
			
		}

		/// <summary>
		/// 处理页面
		/// </summary>
		protected override void ProcessPage()
		{
			// As with issuing, the redirect happens only after FinishBill completes without error.
			SetData();
			Response.Redirect("../Library/WebListPage.aspx?Source=ApplyBillInHead");
		}
	}
	#endregion
}
