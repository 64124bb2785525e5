/*
 * Serves the package list, update and detail pages for ST_PACKAGE, keyed by package number. The
 * list shows only packages created by the user's own organisation, and the data right checks the
 * same PK_CREATE_COM_ID owner column. The update page sets a blank send date to today. The detail
 * page reads the send bill lines for the package from both the live and the history tables.
 */
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections.Specialized;
using Elderel.Library2.Data;
using Elderel.Library2.Config;
using Elderel.Library2.Utility;
using Elderel.Library2.Right;

namespace Elderel.AlviZo.Data
{
	[DataSet("Package",Description="配件收货箱号",Author	= "dev", CreateDate = "2004-08-24")]
	public class PackageDataSet:XmlDataSet
	{

		public const string CLASS_ALIAS_NAME = "Package";
		private const string CHAR_ORDER_FIELD_NAME = "PK_PACKAGE_NO";

		private string[] IeXslFiles = new string[6] { 
									"",
									"",
						 			"Package/PackageUpdate.xslt" ,
									"",
									"Package/PackageDetail.xslt",
									"Package/PackageList.xslt" };

        /// <summary>
        /// Sort columns; slot 0 repeats slot 1, so out-of-range indexes fall back to the package
        /// number.
        /// </summary>
        private string[] fFieldNames = new string[7] { 
													"PK_PACKAGE_NO",
													"PK_PACKAGE_NO",
													"PK_RECEIVE_COM",
													"PK_PKG_SEND_DATE",
													"PK_IS_RECEIVE",
													"PK_RECEIVE_ID",
													"PK_RECEIVE_DATE"
													};

		public PackageDataSet() : base()
		{
			TableName = "ST_PACKAGE";
			Fields	= "*";
			
			// The package number is both the key and the column that CharOrderFieldName reports.
			KeyFields = CHAR_ORDER_FIELD_NAME;
			TableInfo.ResolveDataSet = this;

			MidSearchFields.Add("ST_PACKAGE", "PK_RECEIVE_COM", "收货方", "OG");
			MidSearchFields.Add("ST_PACKAGE", "PK_CREATE_COM_ID", "创建机构", "OG");
			MidSearchFields.Add("ST_PACKAGE", "PK_RECEIVE_ID", "接收人", "UR");
			MidSearchFields.Add("ST_PACKAGE", "PK_CREATE_ID", "创建人", "UR");

			// Adds date-range searches on the send date and the receive date.
			DateSpanSearch.Add(this.MidSearches,"PK_PKG_SEND_DATE");
			DateSpanSearch.Add(this.MidSearches,"PK_RECEIVE_DATE");
		}

		private static string SqlText(object value)
		{
			return Convert.ToString(value).Replace("'", "''");
		}

		protected override void FillListTables(SQLTableInfo viewInfo, string sqlCon, string order, int pageNumber, int pageSize, bool isPost)
		{
			// The user's RoleID is matched against the creating-organisation column and joined to
			// the search condition.
			sqlCon = StringUtil.GetSqlCon(sqlCon, "PK_CREATE_COM_ID="+ Info.RoleID);
			base.FillListTables (viewInfo, sqlCon, order, pageNumber, pageSize,isPost);
		}

		protected override void FillUpdateTables(object key, PageStyle style)
		{
			base.FillUpdateTables (key, style);
			if(style==PageStyle.Update)
			{
				DataRow row = Tables[TableName].Rows[0];
				// Only an empty send date is replaced; a stored date is kept.
				if(row["PK_PKG_SEND_DATE"].ToString()=="")
					row["PK_PKG_SEND_DATE"] = DateTime.Now.ToString("yyyy/MM/dd");
			}
			else if(style == PageStyle.Detail)
			{
				// Both queries start from the send bills whose AB_PACKAGE_NO is the key and join
				// their lines and V_FITTINGS. The second query reads ST_SEND_BILL_HISTORY and its
				// detail history, and each query loads into the table name ST_SEND_BILL_DETAIL.
				BrowseInfo.ChangeSql(string.Format("SELECT ST_SEND_BILL_DETAIL.*, V_FITTINGS.* " + 
					"FROM ST_SEND_BILL LEFT OUTER JOIN " +
					" ST_SEND_BILL_DETAIL ON AB_ID = ABD_AB_ID LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID" +
					 " AND ABD_INVOICE_NAME=FT_NAME WHERE AB_PACKAGE_NO = '{0}'" ,SqlText(key)),"ST_SEND_BILL_DETAIL",
					DbConnection,
					this);

				BrowseInfo.ChangeSql(string.Format("SELECT ST_SEND_BILL_DETAIL_HISTORY.*, V_FITTINGS.* " + 
					"FROM ST_SEND_BILL_HISTORY LEFT OUTER JOIN " +
					" ST_SEND_BILL_DETAIL_HISTORY ON AB_ID = ABD_AB_ID LEFT OUTER JOIN V_FITTINGS ON ABD_INVOICE_NO = V_FITTINGS.FT_ID" +
					" AND ABD_INVOICE_NAME=FT_NAME WHERE AB_PACKAGE_NO = '{0}'" ,SqlText(key)),"ST_SEND_BILL_DETAIL",
					DbConnection,
					this);

			}
		}

		protected override void SetRightProperties(DataRightEventArgs e)
		{
			e.RightType = "com";
			e.OwnerField = "PK_CREATE_COM_ID";
		}

		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			codeTables.Add("CD_SEND_MODE");	
			codeTables.Add("CD_FITTINGS_COLOR");	
		}

		
		public override string GetXslFile(PageStyle style, bool isIe) => IeXslFiles[(int)style];

		public override string CharOrderFieldName => CHAR_ORDER_FIELD_NAME;

		public override string GetOrderFieldName(int index)
		{
			// Index 0 and indexes outside 1..6 fall back to PK_PACKAGE_NO; index 4 sorts by
			// PK_IS_RECEIVE.
			if(index < 1 || index >= fFieldNames.Length)
				return fFieldNames[0];

			return fFieldNames[index];
		}
	}
}
