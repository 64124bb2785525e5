/*
 * Shows the history of one application detail line. The constructor points the data set at
 * ST_APPLY_DETAIL_LOG, keyed by LOG_ID. FillUpdateTables treats its key as a detail id, not a log
 * id: it loads the log rows for that detail, then the packages reached through historical and
 * current send bills, then the search fields. AddCodeTable adds the send-mode code table, and
 * GetXslFile has a stylesheet in only one slot.
 */
namespace Elderel.AlviZo.Data
{
	using System;
	using System.Collections.Specialized;
	using System.Data;
	using Elderel.Library2.Data;
	using Elderel.Library2.Utility;
	using Elderel.Library2.Exceptions;

	/// <summary>
	/// 配件申请日志(ApplySparesStatusDataSet)数据集
	/// </summary>
	[DataSet("ApplySparesStatus", Description="配件申请日志", Author="DevC", CreateDate="2004-08-24")]
	public class ApplySparesStatusDataSet :XmlDataSet
	{
		/// <summary>
		/// 类的别名
		/// </summary>
		public const string CLASS_ALIAS_NAME = "ApplySparesStatus";

        /// <summary>
        /// 备件申请状态
        /// </summary>
		public ApplySparesStatusDataSet()
		{
			this.TableName = "ST_APPLY_DETAIL_LOG";
			this.Fields = "*";
			this.KeyFields = "LOG_ID";

			MidSearchFields.Add("ST_APPLY_DETAIL_LOG", "LOG_CREATE_ID", "", "UR");	
        }

		/// <summary>
		/// 1、加载申请明细的日志。
		/// 2、加载发货单(含历史)中相关的包裹。
		/// </summary>
		/// <param name="key"></param>
		/// <param name="style"></param>
		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// Single quotes are doubled because the key is placed inside SQL string literals; it
			// is matched against LOG_ABD_ID and ABD_APPLY_ID.
			string keyValue = key.ToString().Replace("'", "''");
			//加载单据内容
			TableInfo.ChangeSql("SELECT * FROM ST_APPLY_DETAIL_LOG WHERE LOG_ABD_ID = '"+keyValue+"'",
				"ST_APPLY_DETAIL_LOG",
				DbConnection, this);
            string sql;
            // Historical send bills are joined to their details and then to packages by package
            // number; DISTINCT removes repeats when several detail rows share one bill.
            sql="SELECT DISTINCT ST_PACKAGE.* FROM ST_SEND_BILL_HISTORY LEFT OUTER JOIN ST_SEND_BILL_DETAIL_HISTORY "+
                "ON AB_ID = ABD_AB_ID LEFT OUTER JOIN ST_PACKAGE ON AB_PACKAGE_NO = PK_PACKAGE_NO "+
                "WHERE ABD_APPLY_ID = '"+keyValue+"'";
            BrowseInfo.ChangeSql(sql, "ST_PACKAGE", DbConnection , this);
            sql="SELECT DISTINCT ST_PACKAGE.* FROM ST_SEND_BILL LEFT OUTER JOIN ST_SEND_BILL_DETAIL "+
                "ON AB_ID = ABD_AB_ID LEFT OUTER JOIN ST_PACKAGE ON AB_PACKAGE_NO = PK_PACKAGE_NO "+
                "WHERE ABD_APPLY_ID = '"+keyValue+"'";
            // Both package queries use the table name ST_PACKAGE, with the historical query first
            // and then current send bills.
            BrowseInfo.ChangeSql(sql, "ST_PACKAGE", DbConnection , this);
            // Search-field lookups are filled after the main tables are loaded.
            this.MidSearchFields.FillDataSet(this);
		}

        /// <summary>
        /// 加载代码表
        /// </summary>
        /// <param name="codeTables"></param>
		protected override void AddCodeTable(StringCollection codeTables)
		{
			// The base code tables are kept, and CD_SEND_MODE is added to them.
			base.AddCodeTable (codeTables);
			codeTables.Add("CD_SEND_MODE");
        }
		/// <summary>
		/// XsltFiles
		/// </summary>
        private string[] IeXslFiles = {"",
                                         "",
                                         "",
                                        "",
                                         "ApplySpares/ApplySparesStatusDetail.xslt",
										 ""
								};

		/// <summary>
		/// GetXslFile
		/// </summary>
		/// <param name="style"></param>
		/// <returns></returns>
		public override string GetXslFile(PageStyle style, bool isIe)
		{
			// Only index 4 holds a stylesheet; every other style in range returns "".
			return this.IeXslFiles[(int)style]; 
		}

    }
}
