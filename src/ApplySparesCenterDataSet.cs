/*
 * Handles a repair-center spare-parts application bill on top of ApplySparesBaseDataSet. The
 * constructor fixes the bill type and workflow model, and adds a search field and a constraint on
 * the detail column ABD_INVOICE_NO. OnUpdating stamps newly inserted header rows with status "新建".
 * SendBill loads one bill and its detail rows, then refuses to send when the summed price ×
 * quantity exceeds the limit StockUtil.GetLimit returns for the receiving shop. Otherwise it marks
 * the header as sent, copies ABD_NUM4 into ABD_SEND_NUM on every detail row and commits header and
 * details together.
 */
namespace Elderel.AlviZo.Data
{
	using System;
	using System.Data;

	using Elderel.Library2.Data;
	using Elderel.Library2.Utility;
	using Elderel.Library2.Exceptions;
	using Elderel.Model2.Stock2;

	/// <summary>
	/// 维修中心配件申请(ApplySparesCenterDataSet)数据集
	/// </summary>
	[DataSet("ApplySparesCenter",Description="维修中心配件申请",Author="DevA",CreateDate="2004-06-23")]
	public class ApplySparesCenterDataSet : ApplySparesBaseDataSet
	{
		/// <summary>
		/// 类的别名
		/// </summary>
		public const string CLASS_ALIAS_NAME = "ApplySparesCenter";

		/// <summary>
		/// 维修中申请.
		/// </summary>
		public ApplySparesCenterDataSet() 
		{
			// Bill type code for this data set; the shop data set uses a different code.
			this.BillType = "05";

			this.WFModelId = 30;

			MidSearchFields.Add("ST_APPLY_BILL_DETAIL", "ABD_INVOICE_NO", "配件编码", "Ft");		
			
			// The constraint goes into the base class's Constraints list and applies to
			// ABD_INVOICE_NO in the detail table.
			Constraints.Add(new AbsoluteReplaceInvoiceConstraint("ST_APPLY_BILL_DETAIL", "ABD_INVOICE_NO", "配件")); 
		}
		/// <summary>
		/// XsltFiles
		/// </summary>
		private string[] IeXslFiles = { "",
										  "ApplySpares/ApplySparesInsert.xslt",
										  "ApplySpares/ApplySparesUpdate.xslt",
										  "",
                                          "ApplySpares/ApplySparesCenterDetail.xslt",
                                          "ApplySpares/ApplySparesList.xslt"
								};

		/// <summary>
		/// GetXslFile
		/// </summary>
		/// <param name="style"></param>
		/// <returns></returns>
		public override string GetXslFile(PageStyle style, bool isIe)
		{
			// The index is the enum's integer value, so slots holding "" return an empty path, and
			// any value above 5 throws IndexOutOfRangeException.
			return this.IeXslFiles[(int)style];
		}

		/// <summary>
		/// 更新过程中添加正常记录时的处理。
		/// 加数据库错误时的处理
		/// </summary>
		/// <param name="e">事件参数</param>
		protected override void OnUpdating(UpdatingEventArgs e)
		{
			// Base processing runs first, so the status set below overrides anything the base
			// assigned to an inserted header row.
			base.OnUpdating (e);
            switch (e.TableName)
            {
                case "ST_APPLY_BILL":
                    switch(e.Status)
                    {
                        case UpdateKind.Insert:
                            // Only inserted header rows are stamped; updates keep their status,
                            // and detail-table rows pass through untouched.
                            e.Row["AB_STATUS"] = "新建";
                            break;
                        case UpdateKind.Update:
                            break;
                    }
                    break;
            }
		}

        /// <summary>
        /// 发送单据
        /// </summary>
        /// <param name="id"></param>
        public void SendBill(string id)
        {
            // A null result means no bill has this id, so the user sees an error page and nothing
            // is loaded or changed.
            if(TableInfo.SetKeyValueAndFill(DbConnection, id, this) == null)
            {
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "数据错误";
                ex.ErrorBody = "申请单不存在";
                throw ex;
            }
            // Detail rows are selected by the key of the header row just filled, which is always
            // Rows[0] because one id was loaded.
            DetailInfo.FillData(DbConnection, string.Format("WHERE ABD_AB_ID = '{0}'", this.Tables[this.TableName].Rows[0][this.KeyFields]));
            // The detail update command must be prepared here so the ABD_SEND_NUM values copied
            // below are written by CommitData.
            DetailInfo.SetCommands(AdapterCommand.Update, DbConnection);
            //发送之前检查额度
            if (this.GetApplyMoney() > StockUtil.GetLimit(Tables["ST_APPLY_BILL"].Rows[0]["AB_RECEIVE_SHOP"].ToString(), DbConnection))
            {
                // Reached before any row is edited; for example, detail rows of 10×3 and 5×2 total
                // 40, so a limit of 35 blocks the send.
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "额度不足";
                ex.ErrorBody = "配件价格总数大于额度，申请不能发送。";
                throw ex;
            }
            DataRow dr = Tables["ST_APPLY_BILL"].Rows[0];
            dr.BeginEdit();
            dr["AB_STATUS"] = "在总部";
            dr["AB_IS_APPLY_WF"] = 1;
            dr["AB_SEND_SHOP"] = 1;
            // The first send records AB_SEND_DATE; a repeated send keeps that date and records the
            // new time in AB_OTHER_DATE instead.
            if (dr["AB_SEND_DATE"] == DBNull.Value)
                dr["AB_SEND_DATE"] = DateTime.Now;
            else
                dr["AB_OTHER_DATE"] = DateTime.Now;
            dr.EndEdit();
            // Every detail row gets ABD_NUM4 as its sent quantity.
            foreach (DataRow sendDr in Tables[DetailInfo.TableName].Rows)
                sendDr["ABD_SEND_NUM"] = sendDr["ABD_NUM4"];
            TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            // Commits the header and the detail changes through the update commands prepared at
            // the two SetCommands calls.
            CommitData();
        }

        /// <summary>
        /// Sums price × quantity over the detail rows held in memory. A row whose ABD_PRICE or
        /// ABD_NUM text does not parse as a double adds nothing, and an empty table gives 0.
        /// </summary>
        private double GetApplyMoney()
        {
            double money = 0;
            foreach (DataRow dr in Tables["ST_APPLY_BILL_DETAIL"].Rows)
            {
                try
                {
                    money += double.Parse(dr["ABD_PRICE"].ToString()) * double.Parse(dr["ABD_NUM"].ToString());
                }
                catch { }
            }
            return money;
        }

	}
}
