/*
 * Shows shortage lines from the V_QUEJIAN view and saves edits to ST_APPLY_BILL_DETAIL. The
 * abstract base holds all page logic. Each concrete data set only supplies a PC_PARENT_ID
 * condition through GetListCondition, plus a default list page whose Source matches its DataSet
 * alias. The same condition limits both the list and the update page, while a post reloads only
 * the posted lines by ID and saves every table as an update. A one-row EB_CONFIG table carries the
 * data set's alias into the page data.
 */
using System.Data;
using System.Web.UI;
using Elderel.Library2.Config;
using Elderel.Library2.Utility;
using Elderel.Library2.Data;
using Elderel.Library2.Right;
using System.Collections.Specialized;

namespace Elderel.AlviZo.Data
{
	public abstract class QueJianBaseDataSet: XmlDataSet
	{
		private string[] IeXslFiles = new string[6] { "", "", "ApplySpares/QueJianUpdate.xslt" ,
							"", "", "ApplySpares/QueJianList.xslt" };
		/// <summary>
		/// Sort columns; index 0 and any index outside 1..11 fall back to AB_ORDER_ID, and index 7,
		/// for example, sorts by ABD_NUM.
		/// </summary>
		private string[] fFieldNames = new string[12] { "AB_ORDER_ID","AB_ORDER_ID","AB_RECEIVE_SHOP", "FT_ID", 
														 "FT_NAME","ABD_INVOICE_NAME", "FT_COLOR",  
														 "ABD_NUM", "ABD_NUM3", "ABD_NUM4", "AB_SEND_DATE","ABD_NOTE" };
		/// <summary>
		/// Returns a SQL condition on PC_PARENT_ID, or an empty string for no limit; both the list
		/// and the update page use it.
		/// </summary>
		protected abstract string GetListCondition();

		public QueJianBaseDataSet():base()
		{
			TableName = "ST_APPLY_BILL_DETAIL";
			KeyFields = "ABD_ID";
			Fields	= "*";
			TableInfo.ResolveDataSet = this;

			DateSpanSearch.Add(this.MidSearches,"AB_CREATE_DATE");
			DateSpanSearch.Add(this.MidSearches,"AB_SEND_DATE");
			MidSearchFields.Add("ST_APPLY_BILL_DETAIL","AB_RECEIVE_SHOP","收货方","OG");

			// The list reads the V_QUEJIAN view, while edits are written to ST_APPLY_BILL_DETAIL
			// keyed by ABD_ID.
			ViewInfo = new SQLTableInfo("*","ABD_ID","V_QUEJIAN",this);
			DefaultOrder="DESC";
			SupportData = true;
		}

		protected override void SetRightProperties(DataRightEventArgs e)
		{
			// The view the list reads, and the detail table the update page and its post read the
			// view into, are limited to rows whose receiving shop the user may see; every other
			// table passes unchecked.
			if (e.TableName == "V_QUEJIAN" || e.TableName == TableName)
			{
				e.RightType = "com";
				e.OwnerField = "AB_RECEIVE_SHOP";
			}
			else
				e.Checked = true;
		}

		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			codeTables.Add("CD_FITTINGS_COLOR");	
			// 增加EB_CONFIG表
			AddConfigTable();
		}

		protected override void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
			MidSearchFields.Add("V_QUEJIAN","AB_RECEIVE_SHOP","收货方","OG");	
			// GetSqlCon joins the subclass condition with the condition from the search.
			sqlCon = StringUtil.GetSqlCon(sqlCon, GetListCondition());
			base.FillListTables (viewInfo, sqlCon, order, pageNumber, pageSize,isPost);
		}

		/// <summary>
		/// Fills the update page with every V_QUEJIAN line that meets the subclass condition,
		/// loaded under the detail table's name; the key and style are not used.
		/// </summary>
		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// An empty condition, as AllQueJianDataSet returns, adds no WHERE clause.
			BrowseInfo.ChangeSql("SELECT * FROM V_QUEJIAN" + (GetListCondition() == "" ? "" : " WHERE " + GetListCondition()),"ST_APPLY_BILL_DETAIL",
				DbConnection,
				this);	
			MidSearchFields.FillDataSet(this);
		}

		protected override void FillUpdateTables(DataSet updateSet)
		{
			// Reloads only the posted lines, with their IDs quoted and joined by commas, from the
			// view the update page reads, so that the receiving-shop right limits them too; with no
			// posted rows there is nothing to reload.
			if (updateSet.Tables["ST_APPLY_BILL_DETAIL"] == null || updateSet.Tables["ST_APPLY_BILL_DETAIL"].Rows.Count == 0) return;
			// For example, posted IDs 7 and 9 give '7','9' for the IN list.
			string applyDetailIds = DataSetUtil.CopyFieldToString(updateSet.Tables["ST_APPLY_BILL_DETAIL"],"ABD_ID",',', '\'');
			BrowseInfo.ChangeSql("SELECT * FROM V_QUEJIAN" + string.Format(" WHERE ABD_ID IN ({0})",applyDetailIds),"ST_APPLY_BILL_DETAIL",DbConnection,this);
		}
		protected override void SetUpdateMode(SQLTableInfo info, ref UpdateMode mode)
		{
			// Every table, the reloaded lines included, is saved as an update.
			mode = UpdateMode.Update;
		}

		// 增加EB_CONFIG表
		private void AddConfigTable()
		{
			// One row and one column: ST_SOURCE holds the concrete data set's AliasName, added
			// next to the code tables.
			DataTable tb = DataSetUtil.CreateDataTable("EB_CONFIG", new string[] {"ST_SOURCE"});
			
			tb.Rows.Add(new object[] {this.CustomAttribute.AliasName});
			this.Tables.Add(tb);

		}

		public override string GetXslFile(PageStyle style, bool isIe) => IeXslFiles[(int)style];

		public override string GetOrderFieldName(int index)
		{
			if(index < 1 || index >= fFieldNames.Length)
				return fFieldNames[0];

			return fFieldNames[index];
		}

	}

	[DataSet("BXQueJian",Description="冰箱缺件",Author	= "dev", CreateDate = "2004-09-17")]
	public class BXQueJianDataSet:QueJianBaseDataSet
	{
		public BXQueJianDataSet() : base()
		{
		}

		protected override string GetListCondition()
		{
			return "PC_PARENT_ID IN (2101,4106)";
		}

		/// <summary>
		/// Every style and every post lead to the shared list page, with Source naming this data
		/// set.
		/// </summary>
		public override string GetDefaultPage(PageStyle style, bool isPost) => "../Library/WebListPage.aspx?Source=BXQueJian";
	}


	[DataSet("KTQueJian",Description="空调缺件",Author	= "dev", CreateDate = "2004-09-17")]
	public class KTQueJianDataSet:QueJianBaseDataSet
	{
		public KTQueJianDataSet() : base()
		{
		}

		protected override string GetListCondition()
		{
			return "PC_PARENT_ID =98";
		}
		public override string GetDefaultPage(PageStyle style, bool isPost) => "../Library/WebListPage.aspx?Source=KTQueJian";
	}

	[DataSet("QTQueJian",Description="其他缺件",Author	= "dev", CreateDate = "2004-09-17")]
	public class QTQueJianDataSet:QueJianBaseDataSet
	{
		public QTQueJianDataSet() : base()
		{
		}

		protected override string GetListCondition()
		{
			// The complement of the BX and KT conditions; rows whose PC_PARENT_ID is NULL fail
			// every != test, so they appear only in the unfiltered QueJian set.
			return "(PC_PARENT_ID != 98 AND PC_PARENT_ID != 2101 AND PC_PARENT_ID != 4106)";
		}
		public override string GetDefaultPage(PageStyle style, bool isPost) => "../Library/WebListPage.aspx?Source=QTQueJian";
	}

	[DataSet("QueJian",Description="缺件",Author	= "dev", CreateDate = "2004-09-17")]
	public class AllQueJianDataSet:QueJianBaseDataSet
	{
		public AllQueJianDataSet() : base()
		{
		}
		protected override string GetListCondition()
		{
			// No condition, so the list and the update page show all lines of the view.
			return "";
		}

		public override string GetDefaultPage(PageStyle style, bool isPost) => "../Library/WebListPage.aspx?Source=QueJian";
	}

}
