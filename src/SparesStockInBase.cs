/*
 * Drives the receipt of a send bill (ST_SEND_BILL) and its detail lines, for subclasses that
 * supply the stock table names. Opening a bill loads it with its lines and its package. A post
 * reads the Type query string into fSaveType, and for CenterAccept, CenterSend or StockIn it edits
 * the bill's workflow fields and registers related package and apply-bill rows in OtherInfos.
 * ApplyDatas then saves, and for StockIn it books summed quantities into stock, closes and
 * archives fully received apply bills, and moves the send bill to history, all with the
 * transaction passed in. FillUpdateTables must run before ApplyDatas, because fSaveType carries
 * the choice between them.
 */
using System;
using System.Data;
using System.Web;
using System.Collections.Specialized;

using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Elderel.Library2.Right;
using Elderel.Library2.Utility;
using Elderel.Library2.Web;
using Elderel.Model2.WorkFlow;
using Elderel.Model2.Stock2;


namespace Elderel.AlviZo.Data
{
	/// <summary>
	/// 配件收货基类
	/// </summary>
	public class SparesStockInBase : XmlDataSet
	{
        private const string CHAR_ORDER_FIELD_NAME = "AB_ORDER_ID";
		#region 自定义变量定义
		/// <summary>
		/// 申请明细SQLTableInfo
		/// </summary>
		private SQLTableInfo fDetailInfo;
		#endregion
		#region 本地专用变量
		/// <summary>
		/// 单据类型
		/// </summary>
		private string fBillType="05";//发货单
		/// <summary>
		/// 单据表名称
		/// </summary>
		private string fTrackName;
		/// <summary>
		/// 库存单据表名称
		/// </summary>
		private string fStockName;
		/// <summary>
		/// 库存明细表名称
		/// </summary>
		private string fStockDetailName;
		/// <summary>
		/// Set from the Type query string on post and read by ApplyDatas; the empty default means
		/// ApplyDatas does only the base save.
		/// </summary>
		private string fSaveType = "";
		#endregion
		
		/// <summary>
		/// xsl文件名称
		/// </summary>
		private  string[] IeXslFiles = 
		{
		 "","","","",
			"SparesStockIn/SparesStockInDetail.xslt",
			"SparesStockIn/SparesStockInList.xslt",
		};
        /// <summary>
        /// 文本方式下排序字段
        /// </summary>
        private string[] fFieldNames = new string[] { "AB_ORDER_ID", "AB_ORDER_ID", "AB_PACKAGE_NO", "AB_SEND_DATE", "AB_WF_STATUS" };
		#region 数据集构造函数
		/// <summary>
		/// 构造函数
		/// </summary>
		public SparesStockInBase():base()
		{
			this.TableName = "ST_SEND_BILL";
			this.KeyFields = "AB_ID";
			this.Fields = "*";
			this.TableInfo.ResolveDataSet = this;
			// Detail lines of ST_SEND_BILL_DETAIL; FillUpdateTables later reloads them either
			// joined to V_FITTINGS for display or filtered by bill id for stock-in.
			this.fDetailInfo = new SQLTableInfo(
				"*",
				"ABD_ID",
				"ST_SEND_BILL_DETAIL",
				this);
			this.ResourceFile = "";
			this.ResourceName = "Resx.ApplyBill";
			this.SupportData = true;
            DateSpanSearch.Add(this.MidSearches, "AB_SEND_DATE");
		}
		#endregion
		#region 基类的数据权限相关

		/// <summary>
		/// 设置数据权限属性
		/// </summary>
		/// <param name="e"></param>
		protected override void SetRightProperties(DataRightEventArgs e)
		{
			// Only the bill table gets the company-type right on AB_RECEIVE_SHOP; every other
			// table (details, package, apply bills) is marked Checked.
			if(e.TableName == this.TableName)
			{
				e.RightType="com";
                e.OwnerField = "AB_RECEIVE_SHOP";				
			}
			else
			{
				e.Checked=true;
			}
		}

		#endregion
		#region 数据集结构相关
		/// <summary>
		/// 增加基础表
		/// </summary>
		/// <param name="codeTables"></param>
		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			codeTables.Add("CD_BILL_TYPE");	
			codeTables.Add("CD_SEND_BILL_STATUS");
			codeTables.Add("CD_SEND_MODE");
			this.AddConfigTable();
		}

		/// <summary>
		/// 添加配置表
		/// </summary>
		private void AddConfigTable()
		{
			DataTable config = DataSetUtil.CreateDataTable("EB_CONFIG",new string[]{"ST_SOURCE"});
			// Unlike SendPackageNoListDataSet, this EB_CONFIG row is always added, with the alias
			// in place of a query-string value.
			config.Rows.Add(new object[]{this.CustomAttribute.AliasName});
			this.Tables.Add(config);
		}
		#endregion
		#region 填充数据
		/// <summary>
		/// 填充要输出的表
		/// </summary>
		/// <param name="viewInfo"></param>
		/// <param name="sqlCon"></param>
		/// <param name="order"></param>
		/// <param name="pageNumber"></param>
		/// <param name="pageSize"></param>
		/// <param name="isPost"></param>
		protected override void FillListTables(SQLTableInfo viewInfo
			, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
            // Leaves out bills whose sender is the current role; e.g. RoleID S01 merges
            // AB_SEND_SHOP!='S01' into the caller's condition.
            sqlCon = StringUtil.GetSqlCon(sqlCon, string.Format("AB_SEND_SHOP!='{0}'", this.Info.RoleID));
			base.FillListTables(viewInfo,sqlCon,order,pageNumber,pageSize,isPost);
		}
		/// <summary>
		/// 填充修改的表
		/// </summary>
		/// <param name="key"></param>
		/// <param name="style"></param>
		protected override void FillUpdateTables(object key,PageStyle style)
		{
			// Loads the bill by key; an unknown or already archived id leaves the table empty and
			// ends in the error page below.
			this.TableInfo.SetKeyValueAndFill(this.DbConnection, key, this);
			if(this.Tables[this.TableName].Rows.Count==0)
			{
				ErrorPageException epe = new ErrorPageException();
				epe.ErrorBody = "错误的数据访问方式:<br>1.如果是收藏夹或主页中的客服网址中含有 ?ID= 字样,请点系统首页后重新收藏。<br>2.请不要不处理完单据后点后退<br>如有问题请与系统管理员联系";
				epe.ErrorTitle = "数据已经不存在";
				throw epe;
			}
			// The left join keeps every detail line even when no fitting matches both FT_ID and
			// FT_NAME; the key is quote-escaped inline.
			this.fDetailInfo.ChangeSql(
				string.Format(
                "SELECT ST_SEND_BILL_DETAIL.*, V_FITTINGS.* FROM ST_SEND_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME WHERE ABD_AB_ID = '{0}'"
				, Convert.ToString(key).Replace("'", "''")),
				"ST_SEND_BILL_DETAIL",
				this.DbConnection,
				this);
			// Loads the bill's package into ST_PACKAGE; Rows[0] relies on the existence check
			// above.
			this.BrowseInfo.ChangeSql(
				string.Format(
				"SELECT * FROM ST_PACKAGE WHERE PK_PACKAGE_NO='{0}'",
				EscapeSqlText(this.Tables[this.TableName].Rows[0]["AB_PACKAGE_NO"])),
				"ST_PACKAGE",
				this.DbConnection,
				this);
			//配置查询
			this.MidSearchFields.Add(TableName,"AB_SEND_SHOP","发货方","OG");
			this.MidSearchFields.Add(TableName,"AB_RECEIVE_SHOP","收货方","OG");
			this.MidSearchFields.Add(TableName,"AB_CREATE_ID","创建人","UR");
			this.MidSearchFields.Add(TableName,"AB_RECEIVE_CENTER","中心接收单位","OG");
			this.MidSearchFields.Add(TableName,"AB_RECEIVE_MAN_CENTER","中心接收人","UR");
			this.MidSearchFields.Add(TableName,"AB_SEND_MAN_CENTER","中心发送人","UR");
			this.MidSearchFields.FillDataSet(this);
		}

		/// <summary>
		/// 添加POST数据后要进行的DataSet初始化工作
		/// </summary>
		/// <param name="updateSet"></param>
		protected override void FillUpdateTables(DataSet updateSet)
		{
			// Reloads the stored bill by the key in the posted row, so the workflow fields below
			// are set on the database row rather than on posted values.
			this.TableInfo.SetKeyValueAndFill(this.DbConnection, updateSet.Tables[this.TableName].Rows[0][this.KeyFields], this);
			fSaveType = this.Request.QueryString["Type"];
			if(fSaveType==null) fSaveType = "";
			DataRow dr = this.Tables[this.TableName].Rows[0];//主表
			if(fSaveType=="CenterAccept")//中心二接收操作
			{
				dr["AB_RECEIVE_MAN_CENTER"] = this.Info.UserID;
				// An empty posted receive date is replaced with the current time in the posted
				// row, while receiver, center and status go to the loaded row.
				if(this.PostDataSet.Tables[this.TableName].Rows[0]["AB_RECEIVE_DATE_CENTER"].ToString().Length <1)
					this.PostDataSet.Tables[TableName].Rows[0]["AB_RECEIVE_DATE_CENTER"] = DateTime.Now;
				dr["AB_RECEIVE_CENTER"] = this.Info.RoleID;
				dr["AB_WF_STATUS"] = "02";//已接收
			}
			// This is a separate if, but the Type values are distinct, so at most one of the three
			// branches runs.
			if(fSaveType=="CenterSend")//中心二发放操作
			{
				dr["AB_SEND_MAN_CENTER"] = this.Info.UserID;
				if(this.PostDataSet.Tables[this.TableName].Rows[0]["AB_SEND_DATE_CENTER"].ToString().Length <1)
					this.PostDataSet.Tables[TableName].Rows[0]["AB_SEND_DATE_CENTER"] = DateTime.Now;
				dr["AB_RECEIVE_CENTER"] = this.Info.RoleID;
				dr["AB_WF_STATUS"] = "03";//已发放
                //修改箱号的配送费用
                SQLTableInfo packageInfo = new SQLTableInfo("*", "PK_PACKAGE_NO", "ST_PACKAGE", this);
                // Loads the bill's package and registers it in OtherInfos with update commands, so
                // its change can be saved with the bill's other tables; Rows[0] assumes the
                // package exists.
                packageInfo.FillData(this, this.DbConnection, string.Format("where PK_PACKAGE_NO='{0}'", EscapeSqlText(dr["AB_PACKAGE_NO"])));
                packageInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
                base.OtherInfos.Add(packageInfo);
                DataRow drp = this.Tables[packageInfo.TableName].Rows[0];
                drp.BeginEdit();
                // Any failure copying the posted fee, such as a value the column cannot take or a
                // missing ST_PACKAGE post table, becomes an input-format error page.
                try
                {
                    drp["PK_CENTER_FEE"] = this.PostDataSet.Tables["ST_PACKAGE"].Rows[0]["PK_CENTER_FEE"];
                }
                catch(Exception)
                {
                    ErrorPageException epe = new ErrorPageException();
                    epe.ErrorBody = "中心费用格式错误";
                    epe.ErrorTitle = "输入格式错误";
                    throw epe;
                }
                drp.EndEdit();
			}
			else if(fSaveType=="StockIn")//收货操作
			{
				// Loads this bill's lines by id; both the apply-line update below and the quantity
				// totals in ApplyDatas read this table.
				this.DetailInfo.FillData(this.DbConnection, string.Format("WHERE ABD_AB_ID = '{0}'", EscapeSqlText(this.Tables[this.TableName].Rows[0][this.KeyFields])));

				dr["AB_RECEIVE_DATE_OP"] = DateTime.Now;
				dr["AB_IS_RECEIVED"] = 1;
				dr["AB_WF_STATUS"] = "04";//已收货
				dr["AB_IS_FINISH"] = 1;
				dr["AB_FINISH_DATE"] = DateTime.Now;
				//修改箱号的收货人以及时间
				SQLTableInfo packageInfo = new SQLTableInfo("*", "PK_PACKAGE_NO", "ST_PACKAGE", this);
				// As in CenterSend, the package row is loaded and registered for update, here to
				// record receiver and receipt time.
				packageInfo.FillData(this, this.DbConnection, string.Format("where PK_PACKAGE_NO='{0}'", EscapeSqlText(dr["AB_PACKAGE_NO"])));
				packageInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
				base.OtherInfos.Add(packageInfo);
				DataRow drp = this.Tables[packageInfo.TableName].Rows[0];
				drp.BeginEdit();
				drp["PK_IS_RECEIVE"] = 1;
				drp["PK_RECEIVE_ID"] = this.Info.UserID;
				drp["PK_RECEIVE_DATE"] = DateTime.Now;
				drp.EndEdit();
				//修改配件申请表
				string stKeys = DataSetUtil.CopyFieldToString(this.Tables[this.DetailInfo.TableName],"ABD_APPLY_ID",',','\'');
				SQLTableInfo detailApplyInfo = new SQLTableInfo("*","ABD_ID","ST_APPLY_BILL_DETAIL",this);
				detailApplyInfo.ChangeSql("SELECT * FROM ST_APPLY_BILL_DETAIL WHERE ABD_ID IN ({0})".Replace("{0}",stKeys),"ST_APPLY_BILL_DETAIL",this.DbConnection,this);
				// Setting ABD_ID as primary key lets Rows.Find in the loop below look up each
				// apply line by id.
				this.Tables[detailApplyInfo.TableName].PrimaryKey = new DataColumn[]{this.Tables[detailApplyInfo.TableName].Columns["ABD_ID"]};
                detailApplyInfo.SetCommands(AdapterCommand.Update, this.DbConnection);
                base.OtherInfos.Add(detailApplyInfo);
				// Apply bill ids are taken from the loaded apply lines, so bills whose lines were
				// not found are not loaded.
				stKeys = DataSetUtil.CopyFieldToString(this.Tables[detailApplyInfo.TableName],"ABD_AB_ID",',','\'');
				SQLTableInfo applyInfo = new SQLTableInfo("*","AB_ID","ST_APPLY_BILL",this);
				// When none of the apply lines is left (their applications are archived), NULL keeps
				// the IN list valid and loads no application.
				applyInfo.ChangeSql("SELECT * FROM ST_APPLY_BILL WHERE AB_ID IN ({0})".Replace("{0}",stKeys == "" ? "NULL" : stKeys),"ST_APPLY_BILL",this.DbConnection,this);
				foreach(DataRow dr1 in this.Tables[this.DetailInfo.TableName].Rows)
				{
					DataRow adr = this.Tables[detailApplyInfo.TableName].Rows.Find(dr1["ABD_APPLY_ID"].ToString());
					// ABD_NUM5 accumulates received quantity, e.g. 3 already received plus 2 now
					// gives 5. A line whose apply line is no longer there (archived) is still
					// stocked in, with no apply line to update.
					if(adr != null)
						adr["ABD_NUM5"] = double.Parse(adr["ABD_NUM5"].ToString()) + double.Parse(dr1["ABD_NUM"].ToString());
				}
			}
		}

		#endregion
		#region 保存数据
		/// <summary>
		/// 覆盖父类配置数据集修改的方法
		/// </summary>
		/// <param name="transaction"></param>
		protected override void ApplyDatas(IDbTransaction transaction)
		{
			base.ApplyDatas(transaction);
			//入库操作
			if(fSaveType=="StockIn")
			{
                DataTable billDetail=new DataTable("ST_SEND_DETAIL") ;
				billDetail.Columns.Add("ABD_INVOICE_NO",typeof(string));
				billDetail.Columns.Add("ABD_NUM",typeof(double));
				billDetail.Columns.Add("ABD_PRICE",typeof(double));
                billDetail.Columns.Add("ABD_BAR_CODE1", typeof(string));
                billDetail.Columns.Add("ABD_BAR_CODE2", typeof(string));
                //先进行累加
				billDetail.PrimaryKey = new DataColumn []{
															 billDetail.Columns["ABD_INVOICE_NO"]
														 };
				// Sums quantities per invoice number before stock-in: lines A×2 and A×3 give one
				// row A×5; the price comes from the first line seen.
				foreach(DataRow dr in this.Tables[this.DetailInfo.TableName].Rows)
				{
					DataRow dr1 = billDetail.Rows.Find(dr["ABD_INVOICE_NO"].ToString());
					if(dr1==null)
					{
						dr1 = billDetail.NewRow();
						dr1.BeginEdit();
						dr1["ABD_INVOICE_NO"] = dr["ABD_INVOICE_NO"];
						dr1["ABD_NUM"] = dr["ABD_NUM"];
						dr1["ABD_PRICE"] = dr["ABD_PRICE"];
						dr1.EndEdit();
						billDetail.Rows.Add(dr1);
					}
					else
						dr1["ABD_NUM"]=double.Parse(dr1["ABD_NUM"].ToString())+ double.Parse(dr["ABD_NUM"].ToString());
				}
				   
				// The stock table names come from the subclass constructors; in SparesStockInBase
				// itself they are unset.
				Stock stock = new Stock(this,StockName,StockDetailName,TrackName);
                
				// The stock-in is booked for the bill's receiving shop, with quantities from
				// ABD_NUM; the returned tables are then saved under the same transaction.
				SQLTableInfoCollection infos = stock.StockIn(this.Tables["ST_SEND_BILL"].Rows[0],"AB_RECEIVE_SHOP",billDetail,"ABD_NUM","01",transaction);
				infos.SetTransaction(transaction);
				infos.Update(this);
				#region 自动完成
				// For each loaded apply bill, counts lines with ABD_NUM3 - ABD_NUM5 above
				// 0.0000001, so rounding leftovers count as none; e.g. NUM3 10 and NUM5 10 give 0,
				// and with no such line the bill qualifies.
				for(int i=this.Tables["ST_APPLY_BILL"].Rows.Count - 1; i >= 0; i--)
				{
					DataRow dr = this.Tables["ST_APPLY_BILL"].Rows[i];
					string applyId = EscapeSqlText(dr["AB_ID"]);
					int count = int.Parse(DataSetUtil.ExecuteScalar(string.Format(
						"SELECT COUNT(*) FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = '{0}' AND ABD_NUM3 - ABD_NUM5 > 0.0000001"
						, applyId), DbConnection, transaction).ToString());
					if(count == 0)
					{
						// && binds tighter than ||, so the bill closes when status is 已发放, or
						// workflow is 终止 with AB_OTHER_DATE empty, or workflow is 结束.
						if(dr["AB_STATUS"].ToString() == "已发放"
							|| dr["AB_WF_STATUS"].ToString()=="终止"
                            && dr["AB_OTHER_DATE"].ToString()== ""
							|| dr["AB_WF_STATUS"].ToString()=="结束")
						{
							// The status is set before copying so the history row holds 结束 and the
							// finish date; each copy comes before its delete, which would leave
							// nothing to copy.
							DataSetUtil.ExecuteScalar(string.Format(
								"UPDATE ST_APPLY_BILL SET AB_STATUS='结束',AB_FINISH_DATE = GETDATE() WHERE AB_ID='{0}'"
								, applyId), DbConnection, transaction);
							DataSetUtil.ExecuteScalar(string.Format(
								"INSERT INTO ST_APPLY_BILL_HISTORY SELECT * FROM ST_APPLY_BILL WHERE AB_ID = '{0}'"
								, applyId), DbConnection, transaction);
							DataSetUtil.ExecuteScalar(string.Format(
								"INSERT INTO ST_APPLY_BILL_DETAIL_HISTORY SELECT * FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = '{0}'"
								, applyId), DbConnection, transaction);
							DataSetUtil.ExecuteScalar(string.Format(
								"DELETE FROM ST_APPLY_BILL WHERE AB_ID = '{0}'"
								, applyId), DbConnection, transaction);
							DataSetUtil.ExecuteScalar(string.Format(
								"DELETE FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = '{0}'"
								, applyId), DbConnection, transaction);
						}
					}
				}
                //归档
                string sendId = EscapeSqlText(this.Tables[this.TableName].Rows[0]["AB_ID"]);
                // The send bill and its lines move to history the same way, copy then delete;
                // reopening this id afterwards reaches the not-found error in FillUpdateTables.
                DataSetUtil.ExecuteScalar(string.Format(
                    "INSERT INTO ST_SEND_BILL_HISTORY SELECT * FROM ST_SEND_BILL WHERE AB_ID = '{0}'"
                    , sendId), DbConnection, transaction);
                DataSetUtil.ExecuteScalar(string.Format(
                    "INSERT INTO ST_SEND_BILL_DETAIL_HISTORY SELECT * FROM ST_SEND_BILL_DETAIL WHERE ABD_AB_ID = '{0}'"
                    , sendId), DbConnection, transaction);
                DataSetUtil.ExecuteScalar(string.Format(
                    "DELETE FROM ST_SEND_BILL WHERE AB_ID = '{0}'"
                    , sendId), DbConnection, transaction);
                DataSetUtil.ExecuteScalar(string.Format(
                    "DELETE FROM ST_SEND_BILL_DETAIL WHERE ABD_AB_ID = '{0}'"
                    , sendId), DbConnection, transaction);
				#endregion
			}
		}
		/// <summary>
		/// 将值转换为SQL字符串常量内容(单引号加倍)
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static string EscapeSqlText(object value)
		{
			// Doubles single quotes for use inside '...' literals, e.g. O'Neil becomes O''Neil;
			// null and DBNull become an empty string.
			return Convert.ToString(value).Replace("'", "''");
		}
		#endregion
		#region 自定义属性
		/// <summary>
		/// 申请明细SQLTableInfo
		/// </summary>
		protected SQLTableInfo DetailInfo
		{
			get
			{
				// Gives subclasses the detail-line query; its table is filled only by the
				// FillUpdateTables overloads.
				return this.fDetailInfo;
			}
		}
		/// <summary>
		/// 单据类型
		/// </summary>
		public string BillType
		{
			get { return fBillType; }
			set { fBillType = value; }
		}
		/// <summary>
		/// 单据表名称
		/// </summary>
		public string TrackName
		{
			// Set by each subclass constructor and passed to Stock on stock-in, together with
			// StockName and StockDetailName.
			get { return fTrackName; }
			set { fTrackName = value; }
		}
		/// <summary>
		/// 库存单据表名称
		/// </summary>
		public string StockName
		{
			get { return fStockName; }
			set { fStockName = value; }
		}
		/// <summary>
		/// 库存明细表名称
		/// </summary>
		public string StockDetailName
		{
			get { return fStockDetailName; }
			set { fStockDetailName = value; }
		}
		#endregion
		/// <summary>
		/// 返回xsl文件名称
		/// </summary>
		/// <param name="style"></param>
		/// <param name="isIe"></param>
		/// <returns></returns>
		public override string GetXslFile(PageStyle style,bool isIe)
		{
			// Style 4 gives the detail stylesheet and 5 the list; lower styles give an empty name.
			return this.IeXslFiles[(int)style];
		}
		#region 文本方式输出
		/// <summary>
		/// 文本方式下的排序字段
		/// </summary>
		public override string CharOrderFieldName
		{
			get { return CHAR_ORDER_FIELD_NAME; }
		}

		/// <summary>
		/// 查询方式为Arr时的数组下标所表示的字段
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public override string GetOrderFieldName(int index)
		{
			// Indexes 1 to 4 pick AB_ORDER_ID, AB_PACKAGE_NO, AB_SEND_DATE or AB_WF_STATUS; any
			// other index falls back to AB_ORDER_ID.
			if(index<1 || index>=fFieldNames.Length)
				return fFieldNames[0];
			return fFieldNames[index];
		}
		#endregion

	}
}
