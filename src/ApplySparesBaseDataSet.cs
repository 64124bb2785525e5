/*
 * Defines a family of data sets for spare-part apply bills. Each one works on the master table
 * ST_APPLY_BILL and its detail table ST_APPLY_BILL_DETAIL. The abstract base registers the detail
 * table and its constraints, limits lists to its own BillType, and prepares insert and update
 * pages. In OnUpdating it stamps generated ids, order numbers, shops, prices, quantities and sums.
 * Derived classes set BillType and WFModelId in their constructors, and their OnUpdating overrides
 * call the base first and then adjust its values. OldStockConstraint and the
 * SelectFittingsStockNum data sets read stock from track tables, and SendToHead moves a
 * head-office bill forward after a credit-limit check.
 */
using System;
using System.Data;
using System.Collections.Specialized;

using Elderel.Library2.Data;
using Elderel.Library2.Right;
using Elderel.Library2.Utility;
using Elderel.Model2.Stock2;

namespace Elderel.AlviZo.Data
{
	/// <summary>
	///	类名:ApplySparesBaseDataSet
	///	功能:申请单的数据源,申请单的基类,以申请单主表的名称为类名
	///	      该类无自己的SQL语句,派生类以单类名为SQL语句
	/// </summary>
	public abstract class ApplySparesBaseDataSet: XmlDataSet
	{
		# region 类变量
		/// <summary>
		/// Created in the constructor and added to TableInfoCollection, so the detail table is
		/// loaded and saved together with the master table.
		/// </summary>
		private SQLTableInfo fDetailInfo;
		/// <summary>
		/// Bill-type column: OnUpdating writes BillType into it for new bills, and
		/// CharOrderFieldName exposes its name.
		/// </summary>
		private const string CHAR_ORDER_FIELD_NAME = "AB_BILL_TYPE";
		/// <summary>
		/// Key of the bill currently loaded or just inserted; inserted detail rows copy it into
		/// ABD_AB_ID, so it must be set before any detail insert.
		/// </summary>
		private string fMasterID = "";
		/// <summary>
		/// Derived constructors overwrite this; the same value filters lists in FillListTables and
		/// is stamped on new master rows.
		/// </summary>
		private string fBillType = "05";
		/// <summary>
		/// Name of the posted detail column that GetPrice parses as the unit price.
		/// </summary>
		private string fFtPriceField = "FT_PRICE3";
		/// <summary>
		/// Workflow model id, published to the page through the EB_CONFIG table built in
		/// AddConfigTable.
		/// </summary>
		private int fWFModelId = 0;

		/// <summary>
		/// Sort columns by index; GetOrderFieldName falls back to the first entry for out-of-range
		/// indexes.
		/// </summary>
		private string[] fFieldNames=
			new string[] {
							 "AB_ID","AB_ORDER_ID","AB_RECEIVE_SHOP", "AB_IS_APPLY_WF", "AB_WF_STATUS","AB_CREATE_DATE"
						 };
		#endregion
		#region 类初始化
		/// <summary>
		/// 初始化
		/// </summary>
		public ApplySparesBaseDataSet()
		{
			TableName = "ST_APPLY_BILL";

			KeyFields = "AB_ID";
			Fields = "*";

			TableInfo.ResolveDataSet = this;
			// Detail table info: all columns, keyed by ABD_ID.
			fDetailInfo = new SQLTableInfo("*","ABD_ID","ST_APPLY_BILL_DETAIL",this);
			this.TableInfoCollection.Add(fDetailInfo);
			
			this.ResourceFile = "";
			this.ResourceName = "Resx.ApplyBill";
            
			//为申请单列表记录中的列添加相应的类型约束
			Constraints.Add(new NotEmptyConstraint( DetailInfo.TableName, "ABD_INVOICE_NO", RcManager.GetString("ABD_INVOICE_NO")) );
			// Together with the next two constraints, ABD_NUM must be present, an integer and at
			// least 1, so 3 passes while 0 or -1 fail.
			Constraints.Add(new NotEmptyConstraint(  DetailInfo.TableName, "ABD_NUM", RcManager.GetString("ABD_NUM")) );
			Constraints.Add(new IntConstraint(  DetailInfo.TableName, "ABD_NUM", RcManager.GetString("ABD_NUM")) );
			Constraints.Add(new IntRangeConstraint(  DetailInfo.TableName, "ABD_NUM", RcManager.GetString("ABD_NUM"),1,int.MaxValue) );

			// Lets list searches filter on a range of creation dates.
			DateSpanSearch.Add(MidSearches, "AB_CREATE_DATE");
			//添加重复配件检查
			Constraints.Add(new DupInvoiceConstraint("ST_APPLY_BILL_DETAIL", "ABD_INVOICE_NO", "配件"));

			//添加接口设定
			DefaultOrder = "DESC";
			SupportData = true;
		}

		/// <summary>
		/// On the master table, rights are checked by type "com" against the owning shop in
		/// AB_SHOP_ID; every other table is marked as already checked, so it gets no separate
		/// rights filter.
		/// </summary>
		protected override void SetRightProperties(DataRightEventArgs e)
		{
			if(e.TableName ==TableName)
			{
				e.RightType = "com";
				e.OwnerField = "AB_SHOP_ID";
			}
			else
				e.Checked = true;
		}

		protected SQLTableInfo DetailInfo
		{
			get
			{
				return fDetailInfo; 
			}
		}

		protected string MasterID
		{
			get{return fMasterID;}
			set{fMasterID = value;}
		}

		protected string BillType
		{
			get{ return fBillType; }
			set{ fBillType = value;}
		}
		protected string FtPriceField
		{
			get{return fFtPriceField;}
			set{fFtPriceField = value;}
		}

		protected int WFModelId
		{
			get{ return fWFModelId; }
			set{ fWFModelId = value; }
		}

		#endregion
		#region 数据输出信息处理
		/// <summary>
		/// 说明:加入页面需要的其它表的数据
		/// </summary>
		/// <param name="codeTables"></param>
		protected override void AddCodeTable(StringCollection codeTables)
		{
			
			// The base code tables come first, then the bill-type code table and the one-row
			// workflow configuration table.
			base.AddCodeTable(codeTables);
			codeTables.Add("CD_BILL_TYPE");
			AddConfigTable();

		}

		#endregion
		#region 数据输入处理
		/// <summary>
		/// 设置 When(新增|修改结束时,SaveChanges内部调用) 的默认的updateMode
		/// 注:数据库中的具有相同TableName的info之间支持级联操作
		/// </summary>
		/// <param name="info">当前操作的数据源表信息</param>
		/// <param name="mode">已经设定的模式</param>
		protected override void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode)
		{
			// The detail table is always forced to Save mode, whatever mode was passed in; the
			// master table keeps the incoming mode.
			if (info.TableName == fDetailInfo.TableName) 
				mode=UpdateMode.Save ;
		}
		/// <summary>
		/// 说明:填入(刷新)数据源中的表( DataSet.Tables )的条件过滤
		/// 按单据类型过滤
		/// </summary>
		/// <param name="viewInfo"></param>
		/// <param name="sqlCon"></param>
		/// <param name="order"></param>
		/// <param name="pageNumber"></param>
		/// <param name="pageSize"></param>
		/// <param name="isPost"></param>
        protected override void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
			// Adds organization search fields for the sending and receiving shop before the base
			// list fill runs.
			MidSearchFields.Add(TableName,"AB_SEND_SHOP","发货方","OG");
			MidSearchFields.Add(TableName,"AB_RECEIVE_SHOP","收货方","OG");
			// Appends the bill-type filter to any existing condition; with BillType "19" the added
			// clause is AB_BILL_TYPE='19'.
			sqlCon=StringUtil.GetSqlCon(sqlCon,string.Format("AB_BILL_TYPE='{0}'",BillType)); 
			base.FillListTables(viewInfo,sqlCon,order,pageNumber,pageSize,isPost);
		}

		protected override void FillInsertTables(bool isPost)
		{
			// The base call runs first, so the master and detail tables already exist when columns
			// and values are added below.
			base.FillInsertTables (isPost);
           
			// On first display the detail table gets four extra display columns for the fitting
			// picker, and the master row at index 0 gets the credit limit of the current role. On
			// post-back the posted rows are cleaned instead.
			if ( !isPost )
			{				
				this.Tables [this.DetailInfo.TableName].Columns.Add( new DataColumn("FT_ID",typeof(string)) );
				this.Tables [this.DetailInfo.TableName].Columns.Add( new DataColumn("FT_COLOR",typeof(string)) );
				this.Tables [this.DetailInfo.TableName].Columns.Add( new DataColumn("FT_PRICE3",typeof(string)) );
				this.Tables [this.DetailInfo.TableName].Columns.Add( new DataColumn("FT_STOCK",typeof(double)) );

				Tables[TableName].Rows[0]["AB_LIMIT"] = StockUtil.GetLimit(this.Info.RoleID.ToString(),DbConnection);
				
			}
			else
			{
				CheckPostData(this.PostDataSet);
			}
		}

		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// Remembered so that detail rows inserted during this edit link to the bill being
			// shown.
			fMasterID = key.ToString();
            
			TableInfo.SetKeyValueAndFill(this.DbConnection, key, this);
            
			// Loads the details joined to V_FITTINGS on both fitting id and name; FT_STOCK is an
			// empty placeholder column, and single quotes in the key are doubled.
			fDetailInfo.ChangeSql(string.Format("SELECT ST_APPLY_BILL_DETAIL.*, V_FITTINGS.*,'' FT_STOCK FROM ST_APPLY_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME WHERE ABD_AB_ID = '{0}'", key.ToString().Replace("'", "''")),"ST_APPLY_BILL_DETAIL",DbConnection,this);
			// For every page except Detail, a code table named ABD_INVOICE_NO is built with one
			// row per detail row, pairing fitting number with name. Duplicates are kept.
			if ( style!=PageStyle.Detail )
			{
				DataTable idTable = new DataTable("ABD_INVOICE_NO");
				idTable.Columns.Add("CODE_VALUE",typeof(string));
				idTable.Columns.Add("CODE_NAME",typeof(string));
				DataRow row;

				foreach(DataRow saveRow in Tables[fDetailInfo.TableName].Rows)
				{
					row = idTable.NewRow();
					row.BeginEdit();
					row["CODE_VALUE"] = saveRow["ABD_INVOICE_NO"];
					row["CODE_NAME"] = saveRow["ABD_INVOICE_NAME"];
					row.EndEdit();
					idTable.Rows.Add(row);
				}
				Tables.Add(idTable);
			}
			// Advanced search adds searches by applying organization and creator as well as shops,
			// then fills their lookup data.
			if (style == PageStyle.AdvanceSearch)
			{
				MidSearchFields.Add(this.TableName,"AB_SEND_SHOP","发货方","OG");
				MidSearchFields.Add(this.TableName,"AB_RECEIVE_SHOP","收货方","OG");
				MidSearchFields.Add(this.TableName,"AB_SHOP_ID","申请机构","OG");
				MidSearchFields.Add(this.TableName,"AB_CREATE_ID","创建人","UR");
				MidSearchFields.FillDataSet(this);
			}

		}
		
		protected override void FillUpdateTables(DataSet postDataSet)
		{
			// On post-back the bill key comes from the first posted master row. The stored master
			// and details are then reloaded, and the posted rows are cleaned last.
			fMasterID = postDataSet.Tables[TableInfo.TableName].Rows[0]["AB_ID"].ToString();
			TableInfo.SetKeyValueAndFill(DbConnection, this.MasterID, this);

			
			DetailInfo.FillData(this, DbConnection, string.Format("WHERE ABD_AB_ID = '{0}'", this.MasterID.Replace("'", "''")));

			CheckPostData(PostDataSet);
		}
     
		
		protected override void OnUpdating( UpdatingEventArgs e )
		{
			string sql;
			switch ( e.TableName )
			{
				case "ST_APPLY_BILL":
					switch(e.Status)
					{
						case UpdateKind.Insert:
							// The new id is kept in fMasterID so the detail inserts that follow in
							// the same save can link to it.
							fMasterID = UniIdProc.Execute( DbConnection , "ST_APPLY_BILL");
							e.Row["AB_ID"] = fMasterID;
							e.Row[CHAR_ORDER_FIELD_NAME] = fBillType;
							// Placed after AB_ID is assigned, because GetOrderID builds the number
							// from AB_ID.
							e.Row["AB_ORDER_ID"]=GetOrderID(e.Row);
							e.Row["AB_CREATE_DATE"] = DateTime.Now;
							e.Row["AB_CREATE_ID"] = Info.UserID;
							// The current role becomes both the receiving shop and the owning
							// shop.
							e.Row["AB_RECEIVE_SHOP"]= Info.RoleID;
						
							e.Row["AB_SHOP_ID"] = Info.RoleID;
							
							// The sending shop is the parent organization of the current role.
							// Derived classes may swap or override these shops after this base
							// call.
							sql = string.Format("SELECT ORG_PARENT_ID FROM SYS_ORGANIZATION WHERE ORG_ID = '{0}'", Info.RoleID);
							e.Row["AB_SEND_SHOP"]=DataSetUtil.ExecuteScalar(sql , DbConnection);
							break;
						case UpdateKind.Update:
							break;
					}
					break;
				case "ST_APPLY_BILL_DETAIL":
					switch(e.Status)
					{
						case UpdateKind.Insert:

							e.Row["ABD_ID"] = UniIdProc.Execute(DbConnection , "ST_APPLY_BILL_DETAIL");
							e.Row["ABD_AB_ID"] = fMasterID;
							// The price comes from the posted form row for this fitting. ABD_NUM2
							// and ABD_NUM4 start equal to the requested quantity, and ABD_NUM3 and
							// ABD_NUM5 start at zero.
							e.Row[ "ABD_PRICE" ]= GetPrice(e.Row["ABD_INVOICE_NO"]);
							e.Row["ABD_NUM2"] = e.Row["ABD_NUM"];
							e.Row["ABD_NUM3"] = 0;
							e.Row["ABD_NUM4"] = e.Row["ABD_NUM"];
							e.Row["ABD_NUM5"] = 0;
							// Must follow the price assignment because GetSumValue reads
							// ABD_PRICE; for example, price 12.5 and quantity 4 give 50.
							e.Row["ABD_SUM"] = GetSumValue(e.Row);
							
							break;
						case UpdateKind.Update:
							if (PostDataSet == null) break; //发送单据时不是表单提交,明细保留原价格和数量
							// For a form post, the update recomputes price, quantity copies and
							// sum exactly as an insert does.
							e.Row[ "ABD_PRICE" ]= GetPrice(e.Row["ABD_INVOICE_NO"]);
							e.Row["ABD_NUM2"] = e.Row["ABD_NUM"];
							e.Row["ABD_NUM3"] = 0;
							e.Row["ABD_NUM4"] = e.Row["ABD_NUM"];
							e.Row["ABD_NUM5"] = 0;
							e.Row["ABD_SUM"] = GetSumValue(e.Row);
							break;
					}
					break;
			}
		}

		/// <summary>
		/// 由物料编码获取物料价格
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		private double GetPrice(object key)
		{
			double numRes = 0.0;
			// Without a posted detail table the price is 0. Otherwise posted rows are matched on
			// the hidden column hdABD_INVOICE_NO, with quotes in the key doubled for the Select
			// filter, and the first match's price is parsed. If nothing matches, an error page is
			// raised saying no fitting was chosen.
			if (this.PostDataSet!=null && this.PostDataSet.Tables["ST_APPLY_BILL_DETAIL"]!=null)
			{
				DataTable dt = this.PostDataSet.Tables["ST_APPLY_BILL_DETAIL"];
				string condition = string.Format("hdABD_INVOICE_NO = '{0}'",Convert.ToString(key).Replace("'", "''"));
				DataRow[] rows = dt.Select(condition);
				if (rows.Length > 0)
				{
					try
					{
						numRes = double.Parse(rows[0][this.FtPriceField].ToString());
					}
					catch (Exception ex)
					{
						throw ex;	
					}
				}
				else
				{
                    Elderel.Library2.Exceptions.ErrorPageException ex = new Elderel.Library2.Exceptions.ErrorPageException();
					ex.ErrorTitle = "操作错误";
					ex.ErrorBody = "没有选择配件！";
					throw ex;
				}
			}
			return numRes;
		}

		/// <summary>
		/// 删除数量为空或为0的明细行,为新增的明细行设置临时主键
		/// </summary>
		protected virtual void CheckPostData(DataSet postData)
		{
			if (postData.Tables[DetailInfo.TableName] != null)
			{
				int k = 1;
				DataTable dt = postData.Tables[fDetailInfo.TableName];
				// Walks backwards so that deleting a row does not shift the positions of rows
				// still to be visited.
				for (int i = dt.Rows.Count-1; i >=0; i--)
				{
					DataRow row = dt.Rows[i];
					if ( IsDeleteRow( row ) )
					{
						// Rows with an empty or "0" quantity are removed, so the quantity range
						// constraint need not reject them.
						row.Delete();
					}
					else if (row[fDetailInfo.KeyFields].ToString() == string.Empty) 
						row[fDetailInfo.KeyFields] = -k;
					// k grows for every visited row, deleted or not, so temporary keys stay
					// distinct; three new kept rows get -3, -2 and -1 from first to last.
					k++;
				}
			}
		}
		
		/// <summary>
		/// 判断是否是要被从数据库中删除的配件
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		protected virtual bool IsDeleteRow(DataRow row)
		{
			// Only the exact text "0" or an empty value counts, so "0.0" is kept as a row.
			return row["ABD_NUM"].ToString() == string.Empty || row["ABD_NUM"].ToString() == "0";
		}

		/// <summary>
		/// 由单价和数量获取统计的金额
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		protected virtual double GetSumValue(DataRow row)
		{
			double numRes = 0.0;
			try
			{
				// Any conversion failure, such as an empty price, leaves the sum at 0 instead of
				// throwing.
				numRes = Convert.ToDouble( row["ABD_PRICE"].ToString() ) * Convert.ToDouble( row["ABD_NUM"].ToString() );
			}
			catch
			{
			}
			return numRes;
		}
		protected virtual  string GetOrderID(DataRow row)
		{
			// The order number is built from the prefix "SQ", the upper-cased company code of the
			// current role and the bill's AB_ID.
			return  BillUtil.GetYearShopOrderID("SQ", BillUtil.GetComCode(Info.RoleID.ToString(),this.DbConnection).ToUpper(), row["AB_ID"].ToString());
		}
		private void AddConfigTable()
		{
			// Gives the page one row pairing this data set's alias name with its workflow model
			// id.
			DataTable dt = DataSetUtil.CreateDataTable("EB_CONFIG", "ST_SOURCE","WF_MODEL_ID");
			dt.Rows.Add(new object[]{CustomAttribute.AliasName, WFModelId});
			Tables.Add(dt);
		}


		#endregion
		#region IList 成员

		public override string CharOrderFieldName
		{
			get
			{
				return CHAR_ORDER_FIELD_NAME;
			}
		}

		/// <summary>
		/// Index 0, negative indexes and indexes of 6 or more all give AB_ID; index 2 gives
		/// AB_RECEIVE_SHOP.
		/// </summary>
		public override string GetOrderFieldName(int index)
		{
			if(index <1 || index >= fFieldNames.Length ) 
				return fFieldNames[0];
			else
				return fFieldNames[index];
		}

		#endregion
	}

	#region 旧件dataset
	/// <summary>
	/// 维修中心申请旧件返还(三包)
	/// </summary>
	[DataSetAttribute("ApplyOldSparesBackCenter" , Description="维修中心申请旧件返还", Author="AuthorA", CreateDate="2004-06-23")]
	public class ApplyOldSparesBackCenterDataSet : ApplySparesBaseDataSet
	{
		/// <summary>
		/// Compared with the alias in SettingConstraints; subclasses carry other aliases and so get
		/// the shop stock table.
		/// </summary>
		public const string	CLASS_ALIAS_NAME = "ApplyOldSparesBackCenter";
		/// <summary>
		/// Indexed by the integer value of PageStyle; entries 0 and 3 are empty, and a style of 6
		/// or more would be out of range.
		/// </summary>
		private string[] IeXslFiles =
			new string[]{
							"",
							"OldSpares/ApplySparesInsert.xslt",
							"OldSpares/ApplySparesUpdate.xslt",
							"",
							"OldSpares/ApplySparesDetail.xslt",
							"OldSpares/ApplySparesList.xslt"
						};

		public ApplyOldSparesBackCenterDataSet() 
		{
			// Sets this bill's type and workflow model, and lets users search details by fitting.
			BillType = "19";
			WFModelId = 39;
			MidSearchFields.Add("ST_APPLY_BILL_DETAIL","ABD_INVOICE_NO","配件","Ft");
		}
		protected override void SettingConstraints(UpdateKind status)
		{
			base.SettingConstraints (status);

			// The center alias checks quantities against the center old-stock track table; every
			// other alias checks against the shop old-stock table.
			if(CustomAttribute.AliasName == CLASS_ALIAS_NAME)
				Constraints.Add( new OldStockConstraint("ST_APPLY_BILL_DETAIL", "ABD_NUM", "数量", Info.RoleID.ToString(),"ST_STOCK_TRACK_CENTER_OLD") );
			else
				Constraints.Add( new OldStockConstraint("ST_APPLY_BILL_DETAIL", "ABD_NUM", "数量", Info.RoleID.ToString(),"ST_STOCK_TRACK_SHOP_OLD") );
		}

		protected override void OnUpdating( UpdatingEventArgs e )
		{
			base.OnUpdating (e);
			switch ( e.TableName )
			{
				case "ST_APPLY_BILL":
					switch(e.Status)
					{
						case UpdateKind.Insert:
							// The base has already set the sending shop to the parent and the
							// receiving shop to the current role. Here the order number is rebuilt
							// with the prefix "JJFH", and the two shops are swapped, so the
							// current role sends to its parent.
							string sendShop= e.Row["AB_SEND_SHOP"].ToString();
							e.Row["AB_ORDER_ID"] =  BillUtil.GetYearShopOrderID("JJFH", BillUtil.GetComCode(Info.RoleID.ToString(),this.DbConnection).ToUpper(),e.Row["AB_ID"].ToString()); 
						
							e.Row["AB_SEND_SHOP"] = e.Row["AB_RECEIVE_SHOP"];
							e.Row["AB_RECEIVE_SHOP"] = sendShop;
							break;
					}
					break;
				default:
					break;
			}
		}

		protected override void ApplyDatas (System.Data.IDbTransaction transaction)
		{
			//THIS CLASS DO NOT CHANGE STOCK NUM
		}
		/// <summary>
		/// Returns the stylesheet path for the page style from IeXslFiles.
		/// </summary>
		public override  string GetXslFile(PageStyle style, bool isIe)
		{
			return IeXslFiles[(int)style];
		}

	}

	/// <summary>
	/// 维修站申请旧件返还(三包)
	/// </summary>
	[DataSetAttribute("ApplyOldSparesBackShop" , Description="维修站申请旧件返还", Author="AuthorA", CreateDate="2004-06-23")]
	public class ApplyOldSparesBackShopDataSet : ApplyOldSparesBackCenterDataSet
	{
		public ApplyOldSparesBackShopDataSet() 
		{
			// Uses bill type "24" and workflow model 46; its alias is not the center alias, so the
			// shop old-stock table is checked.
			BillType = "24";
			WFModelId = 46;
		}
	}

	/// <summary>
	/// 维修站申请旧件直接返还总部(非三包)
	/// </summary>
	[DataSetAttribute("ApplyOldSparesBackHeadShop" , Description="维修站申请旧件直返总部", Author="AuthorA", CreateDate="2004-06-23")]
	public class ApplyOldSparesBackHeadShopDataSet : ApplyOldSparesBackCenterDataSet
	{
		public ApplyOldSparesBackHeadShopDataSet() 
		{
			// Shares bill type "24" with ApplyOldSparesBackShopDataSet, so the list filter does
			// not tell the two apart; only the workflow model differs.
			BillType = "24";
			WFModelId = 51;
		}

		protected override void OnUpdating( UpdatingEventArgs e )
		{
			base.OnUpdating (e);
			switch ( e.TableName )
			{
				case "ST_APPLY_BILL":
					switch(e.Status)
					{
						case UpdateKind.Insert:
							// Runs after the parent's swap and replaces the receiving shop with
							// organization id 1.
							e.Row["AB_RECEIVE_SHOP"] = 1;
							break;
					}
					break;
				default:
					break;
			}
		}
	}

	/// <summary>
	/// Error object raised by OldStockConstraint, carrying the table, field, message and row
	/// position.
	/// </summary>
	public class OldStockErrorObject : BaseErrorObject
	{
		public OldStockErrorObject(string tableName,string fieldName,string errMsg ,int position)
			:base(tableName,fieldName,errMsg,position)
		{
		}
	}

	public class OldStockConstraint : BaseConstraint
	{
		private string fTrackTableName;
		private string fTempTableName;
		private bool fTypeFlag;
		/// <summary>
		/// Written by CheckError and read by NewErrorObject, so an error message reports the stock
		/// found for the row checked last.
		/// </summary>
		private double fStockNum;
		private string fShopID;
		/// <summary>
		/// Chains to the six-argument constructor, which clears the temp table name, and then sets
		/// it.
		/// </summary>
		public OldStockConstraint( string tableName, string fieldName, string displayName,string shopID,string trackTableName,string tempTableName,bool typeFlag):this(tableName,fieldName,displayName,shopID,trackTableName,typeFlag)
		{
			fTempTableName = tempTableName;
		}
		public OldStockConstraint( string tableName, string fieldName, string displayName,string shopID,string trackTableName):this(tableName,fieldName,displayName,shopID,trackTableName,false)
		{
		}
		public OldStockConstraint( string tableName, string fieldName, string displayName,string shopID,string trackTableName,bool typeFlag):base(tableName,fieldName,displayName)
		{
			fTrackTableName = trackTableName;
			fTypeFlag = typeFlag;
			fTempTableName = string.Empty;
			fShopID = shopID;
		}

		/// <summary>
		/// The fitting id is read from the hidden column if present, otherwise from ABD_INVOICE_NO.
		/// The row's quantity must not exceed track-table stock minus quantities on other bills.
		/// Example: stock 10, other bills 4, request 6 passes; request 7 fails with stock 6.
		/// </summary>
		public override bool CheckError(string value,int position)
		{
			try
			{
				double num =double.Parse(value);
				string foreID = "";
				if(this.PostDataSet.Tables[this.TableName].Columns.Contains("hdABD_INVOICE_NO"))
					foreID = this.PostDataSet.Tables[this.TableName].Rows[position]["hdABD_INVOICE_NO"].ToString();
				else if(this.PostDataSet.Tables[this.TableName].Columns.Contains("ABD_INVOICE_NO"))
					foreID = this.PostDataSet.Tables[this.TableName].Rows[position]["ABD_INVOICE_NO"].ToString();
				else
					return false;


				// The current bill's own quantities are left out of the subtraction, so editing a
				// bill does not count it against itself.
				string id = this.DataSet.Tables["ST_APPLY_BILL"].Rows[0]["AB_ID"].ToString();
				
				if(fTempTableName == string.Empty)
					fStockNum = StockUtil.GetInvoiceNum(fShopID,foreID,fTrackTableName,this.DataSet.DbConnection);
				else
					fStockNum = StockUtil.GetInvoiceNum(fShopID, foreID, fTrackTableName,fTempTableName,this.DataSet.DbConnection); 
				//当前库存减去已经被申请过的物料（还没有处理的申清单）
				double appliedNum = double.Parse(DataSetUtil.ExecuteScalar(String.Format("SELECT ISNULL(SUM(ABD_NUM),0) FROM ST_APPLY_BILL LEFT OUTER JOIN ST_APPLY_BILL_DETAIL ON AB_ID = ABD_AB_ID WHERE AB_BILL_TYPE in (19,24) AND AB_SEND_SHOP = '{0}' AND ABD_INVOICE_NO = '{1}' AND AB_ID != '{2}'",fShopID.Replace("'", "''"),foreID.Replace("'", "''"),id.Replace("'", "''")),this.DataSet.DbConnection).ToString());
				this.fStockNum -= appliedNum;

				return num <= fStockNum;			

			}
			catch
			{
				// Any failure, such as an unparsable quantity or a missing row, makes the check
				// fail.
				return false;
			}
		}

		public override BaseErrorObject NewErrorObject(int position)
		{
			return new OldStockErrorObject (this.TableName,this.FieldName,string.Format("{0}太多，当前库存数量为{1}",this.DisplayName,this.fStockNum),position);
		}

		/// <summary>
		/// No client-side script is produced, so this check runs only on the server.
		/// </summary>
		public override string GetJavaScript()
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// 选择配件及库存数
	/// </summary>
	[DataSetAttribute("SelectFittingsStockNum" , Description="选择配件", Author="AuthorA", CreateDate="2004-6-23")]
	public class SelectFittingsStockNumDataSet:SelectItemsBaseDataSet
	{
		public const string	CLASS_ALIAS_NAME = "SelectFittingsStockNum";
		/// <summary>
		/// Protected so that SelectFittingsStockNumOldDataSet can point both names at the old-stock
		/// track tables.
		/// </summary>
		protected string fStockTrackNameCenter = "";
		protected string fStockTrackNameShop = "";
		public SelectFittingsStockNumDataSet()
		{
			fStockTrackNameCenter = "ST_STOCK_TRACK_CENTER_NEW";
			fStockTrackNameShop = "ST_STOCK_TRACK_SHOP_NEW";

		}
		/// <summary>
		/// The condition holds "fittingId;fittingName" and may add ";shopId", as in
		/// "F100;Filter;12". The fitting row is loaded into RELATED_VALUE, and ABD_NUM1 is then
		/// overwritten with the stock quantity.
		/// </summary>
		public override void SetData(string condition)
		{
			try
			{
				// With no ';', strs[1] throws; the empty catch swallows that, and no data is
				// loaded.
				string[] strs = condition.Split(';');

				//防止特殊字符问题，由分号;分割
				SQLTableInfo info = new SQLTableInfo();
				string sqlString = string.Format("SELECT FT_ID,FT_PRICE1,FT_PRICE2,FT_PRICE3, FT_PRICE3 AS ABD_NUM1,FT_NAME AS ABD_INVOICE_NAME,FT_COLOR,FT_NOTE FROM V_FITTINGS where FT_ID='{0}' AND FT_NAME = '{1}'",strs[0].Replace("'", "''"),strs[1].Replace("'", "''"));
				info.ChangeSql(sqlString, "RELATED_VALUE", DbConnection, this);

				if (this.Tables["RELATED_VALUE"].Rows.Count <1)
					return;
				
				DataRow r = this.Tables["RELATED_VALUE"].Rows[0];

				// ABD_NUM1 starts as an alias of FT_PRICE3 and is reset to 0, so it stays 0 when
				// no stock table applies.
				r["ABD_NUM1"] = 0;
				string shopID = "";
				if (strs.Length > 2)
					shopID = strs[2];
				else
					shopID = this.Info.RoleID.ToString();
				
				string stockTrackTableName = "";
				
				sqlString = string.Format("SELECT ORG_LEVEL FROM SYS_ORGANIZATION WHERE ORG_ID = '{0}'",shopID.Replace("'", "''"));
				string orgLevel = DataSetUtil.ExecuteScalar(sqlString,DbConnection).ToString();
				// Organization level "03" reads the center track table and "05" the shop track
				// table; any other level returns with stock 0.
				if (orgLevel == "03")
					stockTrackTableName = this.fStockTrackNameCenter;
				else if (orgLevel == "05")
					stockTrackTableName = this.fStockTrackNameShop;
				else
					return;
				r["ABD_NUM1"] = StockUtil.GetInvoiceNum(shopID,strs[0], stockTrackTableName, this.DbConnection);
			}
			catch (Exception)
			{
			}

		}
	}

	/// <summary>
	/// 选择旧件及库存数
	/// </summary>
	[DataSetAttribute("SelectFittingsStockNumOld" , Description="选择旧件", Author="AuthorA", CreateDate="2004-09-22")]
	public class SelectFittingsStockNumOldDataSet:SelectFittingsStockNumDataSet
	{
		/// <summary>
		/// The base constructor sets the new-stock names first, and this constructor then replaces
		/// them.
		/// </summary>
		public SelectFittingsStockNumOldDataSet():base()
		{
			fStockTrackNameCenter = "ST_STOCK_TRACK_CENTER_OLD";
			fStockTrackNameShop = "ST_STOCK_TRACK_SHOP_OLD";
		}
	}
	#endregion

	/// <summary>
	/// 总部申请维修中心配件
	/// </summary>
	[DataSetAttribute("ApplySparesHead" , Description="总部配件申请", Author="AuthorA", CreateDate="2004-06-23")]
	public class ApplySparesHeadDataSet : ApplySparesBaseDataSet
	{
		public const string	CLASS_ALIAS_NAME = "ApplySparesHead";
		private string[] IeXslFiles =
			new string[]{
							"",
							"ApplySpares/ApplySparesHeadInsert.xslt",
							"ApplySpares/ApplySparesHeadUpdate.xslt",
							"",
							"ApplySpares/ApplySparesDetail.xslt",
							"ApplySpares/ApplySparesList.xslt"
						};

		public ApplySparesHeadDataSet() 
		{
			// Sets bill type "17" and workflow model 37, adds a search by fitting code, and adds a
			// constraint on the fitting number column.
			BillType = "17";
			WFModelId = 37;
			MidSearchFields.Add("ST_APPLY_BILL_DETAIL","ABD_INVOICE_NO","配件编码","FTCODE");
			this.Constraints.Add(new AbsoluteReplaceInvoiceConstraint("ST_APPLY_BILL_DETAIL","ABD_INVOICE_NO","配件"));
		}

		/// <summary>
		/// Unlike the base, no ABD_INVOICE_NO code table is built, and search lookups are filled
		/// for every page style.
		/// </summary>
		protected override void FillUpdateTables(object key, PageStyle style)
		{
			MasterID = key.ToString();
            TableInfo.SetKeyValueAndFill(DbConnection, key, this);
			DetailInfo.ChangeSql(string.Format("SELECT ST_APPLY_BILL_DETAIL.*, V_FITTINGS.*,'' FT_STOCK FROM ST_APPLY_BILL_DETAIL LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID AND ABD_INVOICE_NAME=FT_NAME WHERE ABD_AB_ID = '{0}'", key.ToString().Replace("'", "''")),"ST_APPLY_BILL_DETAIL", DbConnection,this);
			if (style == PageStyle.AdvanceSearch)
			{
				MidSearchFields.Add(this.TableName,"AB_SEND_SHOP","发货方","OG");
				MidSearchFields.Add(this.TableName,"AB_RECEIVE_SHOP","收货方","OG");
				MidSearchFields.Add(this.TableName,"AB_SHOP_ID","申请机构","OG");
				MidSearchFields.Add(this.TableName,"AB_CREATE_ID","创建人","UR");
			}
			
			MidSearchFields.FillDataSet(this);
		}

		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable (codeTables);
			// Offers every level "03" organization as a choice in the CD_CENTER list.
			string sql = String.Format("SELECT ORG_ID AS CODE_VALUE, ORG_NAME AS CODE_NAME FROM SYS_ORGANIZATION WHERE ORG_LEVEL = '03'");
			BrowseInfo.ChangeSql(sql, "CD_CENTER", DbConnection, this);
           
		}

		protected override void OnUpdating( UpdatingEventArgs e )
		{

			base.OnUpdating(e);
			switch ( e.TableName )
			{
				case "ST_APPLY_BILL":
					switch(e.Status)
					{
						case UpdateKind.Insert:
							e.Row["AB_STATUS"] = "新建";
							e.Row["AB_SEND_SHOP"] = Info.RoleID;
							// After the base values, the current role becomes the sender, and both
							// the owning and the receiving shop take the shop chosen in the posted
							// master row.
							e.Row["AB_SHOP_ID"] = e.Row["AB_RECEIVE_SHOP"] = PostDataSet.Tables[TableName].Rows[0]["AB_RECEIVE_SHOP"];
							break;
						case UpdateKind.Update:
							break;
					}
					break;
			}
		}
		
		public override  string GetXslFile(PageStyle style, bool isIe)
		{
			return IeXslFiles[(int)style];
		}

		#region 发送单到总部方法

		/// <summary>
		/// Loads the bill and its details and rejects it if it is missing or its total exceeds the
		/// receiving shop's limit. Otherwise it marks the bill "在总部", flags it for workflow, sets
		/// the sending shop to 1 with the send date, and commits the update.
		/// </summary>
		public void SendToHead(string id)
		{
            Elderel.Library2.Exceptions.ErrorPageException ex;
            if (this.TableInfo.SetKeyValueAndFill(DbConnection, id, this) == null)
            {
                ex = new Elderel.Library2.Exceptions.ErrorPageException();
                ex.ErrorTitle = "数据错误";
                ex.ErrorBody = "申请单不存在";
                throw ex;
            }

			DetailInfo.FillData(DbConnection,string.Format("WHERE ABD_AB_ID = '{0}'",this.Tables[TableName].Rows[0][KeyFields].ToString().Replace("'", "''")));

			// The total comes from stored prices and quantities; for example, 10×3 and 5×2 give
			// 40, which must not exceed the limit.
			if (this.GetApplyMoney() > StockUtil.GetLimit(this.Tables["ST_APPLY_BILL"].Rows[0]["AB_RECEIVE_SHOP"].ToString(), this.DbConnection) )
			{
                ex = new Elderel.Library2.Exceptions.ErrorPageException();
                ex.ErrorTitle = "额度不足";
				ex.ErrorBody = "配件价格总数大于额度，申请不能发送。";
				throw ex;
			}

			DataRow row = Tables["ST_APPLY_BILL"].Rows[0];
			row.BeginEdit();
			row["AB_STATUS"]="在总部";
			row["AB_IS_APPLY_WF"]=1;
			row["AB_SEND_SHOP"] = 1;
			row["AB_SEND_DATE"] = DateTime.Now;
			row.EndEdit();
			// Update commands are built before CommitData so the edited master row is written
			// back.
			TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            CommitData(); 
			
		}

		private double GetApplyMoney()
		{
			double result = 0;
			foreach (DataRow row in Tables["ST_APPLY_BILL_DETAIL"].Rows)
			{
				try
				{
					// A row whose price or quantity cannot be parsed adds nothing to the total.
					result += double.Parse(row["ABD_PRICE"].ToString())*double.Parse(row["ABD_NUM"].ToString());
				}
				catch{}
			}
			return result;
		}


		#endregion

	}
}
