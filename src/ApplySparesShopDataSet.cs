/*
 * Handles a repair-shop spare-parts application bill. SettingConstraints checks each posted detail
 * row's repair-order reference against the database and records errors by row position. OnUpdating
 * stamps inserted header rows with "新建". SendToHead and SendToCenter each check a sub-function
 * right for FunctionKey, load the bill and its details, call CheckMoneyLimit, change the header
 * status and commit; SendToCenter also creates a workflow after the commit. CheckMoneyLimit totals
 * the unshipped value over all of this shop's type-13 bills in SQL, not just the loaded one.
 * DupCodeErrorObject carries those per-row validation errors.
 */
namespace Elderel.AlviZo.Data
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Text.RegularExpressions;
	using Elderel.Library2.Data;
	using Elderel.Library2.Utility;
	using Elderel.Library2.Exceptions;
	using Elderel.Model2.Stock2;
    using Elderel.Model2.WorkFlow;

	/// <summary>
	/// 维修站配件申请(ApplySparesShopDataSet)数据集。
	/// </summary>
    [DataSet("ApplySparesShop", Description = "配件申请维修站", Author = "DevB", CreateDate = "2004-06-23")]
	public class ApplySparesShopDataSet : ApplySparesBaseDataSet
	{
		/// <summary>
		/// 类的别名
		/// </summary>
		public const string CLASS_ALIAS_NAME = "ApplySparesShop";

		/// <summary>
		///维修站配件申请.
		/// </summary>
		public ApplySparesShopDataSet() 
		{
			this.BillType = "13";

			this.WFModelId = 24;

			MidSearchFields.Add("ST_APPLY_BILL_DETAIL", "ABD_INVOICE_NO", "配件编码", "Ft");							
			Constraints.Add(new AbsoluteReplaceInvoiceConstraint("ST_APPLY_BILL_DETAIL", "ABD_INVOICE_NO", "配件"));
            this.SupportFunction = true;
            // FunctionKey is the function passed to CheckSubFunction in SendToHead and
            // SendToCenter.
            this.FunctionKey = "152";
        }
        /// <summary>
        /// XsltFiles
        /// </summary>
        private string[] IeXslFiles = { "",
										 "ApplySpares/ApplySparesInsert.xslt",
										 "ApplySpares/ApplySparesUpdate.xslt",
										 "",
										 "ApplySpares/ApplySparesShopDetail.xslt",
										 "ApplySpares/ApplySparesShopList.xslt"
		};
        /// <summary>
        /// GetXslFile
        /// </summary>
        /// <param name="style"></param>
        /// <returns></returns>
        public override string GetXslFile(Elderel.Library2.Data.PageStyle style, bool isIe)
        {
            // The index is the enum's integer value, so slots holding "" return an empty path, and
            // values above 5 throw IndexOutOfRangeException.
            return this.IeXslFiles[(int)style];
        }
        /// <summary>
        /// 检查明细中的维修单
        /// </summary>
        /// <param name="status"></param>
		protected override void SettingConstraints(UpdateKind status)
		{
			base.SettingConstraints(status);

			// i is the position of the current posted detail row; each error object receives it so
			// the message attaches to that row.
			int i=0;
			bool bRpFlag=false;
			// The header's AB_ID is taken from the posted data so the duplicate check can exclude
			// the bill being saved.
			string applyID = this.PostDataSet.Tables["ST_APPLY_BILL"].Rows[0]["AB_ID"].ToString();
            string sql,strId,strRp_no;

			foreach(DataRow dr in this.PostDataSet.Tables["ST_APPLY_BILL_DETAIL"].Rows)
			{
                // A blank ABD_RP_ID marks a row without a repair order; such rows are skipped in
                // this pass.
                strRp_no = dr["ABD_RP_ID"].ToString().Trim();
                if(strRp_no.Length > 0)
                {
                    // The pattern allows an optional sign, digits, an optional dot and more
                    // digits, so "00123" passes while "RP123" fails and falls to the else error.
                    if(Regex.IsMatch(strRp_no,"^[+-]?\\d*[.]?\\d*$"))
                    {
                        // Records that at least one row cites a repair order; this enables the
                        // second pass below.
                        bRpFlag = true;
                        //验证维修单
                        sql = string.Format("SELECT RP_ID FROM EB_REPAIR WHERE RP_ID='{0}' AND RP_SHOP_ID='{1}'", strRp_no,Info.RoleID);
                        // The lookup is limited to repair orders whose RP_SHOP_ID is the current
                        // role, so an empty result covers both a missing order and another shop's
                        // order.
                        strId = DataSetUtil.ExecuteScalar(sql, DbConnection).ToString(); 
                        if(strId.Length == 0)
                            this.ErrorObjects.Add(new DupCodeErrorObject("ST_APPLY_BILL_DETAIL","ABD_RP_ID"," 维修单不存在或维修单不是本网点的单据",i));			
                        //验证重复维修单
                        sql = string.Format("SELECT ABD_AB_ID FROM ST_APPLY_BILL_DETAIL WHERE ABD_RP_ID='{0}' AND ABD_AB_ID<>'{1}'", 
                            strRp_no.ToUpper(), applyID.Replace("'", "''"));
                        // Looks for another bill that already cites this repair order; the bill id
                        // found is placed in the error text.
                        strId = DataSetUtil.ExecuteScalar(sql, DbConnection).ToString(); 
                        if(strId.Length>0)
                            this.ErrorObjects.Add(new DupCodeErrorObject("ST_APPLY_BILL_DETAIL","ABD_RP_ID"," 申请单中已经存在针对此维修单的申请,单据编号为"+strId,i));			
                    }
                    else
                        this.ErrorObjects.Add(new DupCodeErrorObject("ST_APPLY_BILL_DETAIL","ABD_RP_ID","维修单编号必须是维修单号最后的数字部分",i));
                }				
				// i advances for blank rows too, so positions always match row indices.
				i++;
			}
            //检查计划外
			i=0;
			// Runs only when some row cited a repair order, and then flags every blank row. For
			// example, rows [12, blank, 15] produce one error at position 1, so a bill cannot mix
			// repair-order rows with rows that have no repair order.
			if(bRpFlag)
            {
                foreach(DataRow dr in this.PostDataSet.Tables["ST_APPLY_BILL_DETAIL"].Rows)
                {
                    if(dr["ABD_RP_ID"].ToString().Trim().Length == 0)
                        this.ErrorObjects.Add(new DupCodeErrorObject("ST_APPLY_BILL_DETAIL","ABD_RP_ID"," 计划件不能与维修单配件同时申请",i));			
                    i++;
                }
            }
        }
		/// <summary>
		/// 更新过程中添加正常记录时的处理。
		/// 加数据库错误时的处理
		/// </summary>
		/// <param name="e">事件参数</param>
		protected override void OnUpdating(UpdatingEventArgs e)
		{
			// Base processing runs first, so the "新建" status set below wins for inserted header
			// rows.
			base.OnUpdating (e);
			
			switch (e.TableName)
			{
				case "ST_APPLY_BILL":
					switch(e.Status)
					{
						case UpdateKind.Insert:
							e.Row["AB_STATUS"] = "新建";
							break;		
						case UpdateKind.Update:
							
							break;		
					}
					break;
			}
        }
        /// <summary>
        /// 得到需要支付的钱
        /// </summary>
        /// <returns></returns>
        private double GetApplyMoney()
        {
            // Sums price × quantity over the in-memory detail rows; a row whose price or quantity
            // fails to parse adds nothing.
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

        #region 发送

        /// <summary>
        /// 直接发货。
        /// 1、检查有无权限。
        /// 2、检查额度是否跟出。
        /// 3、加载申请单和相关内容
        /// 4、设置状态为总部，是否用WF = 1
        /// 5、提交数据库
        /// </summary>
        /// <param name="id"></param>
        public void SendToHead(string id)
        {
            // The right is checked before anything is loaded, so a denied user causes no reads or
            // changes.
            this.FunctionRight.CheckSubFunction("06", FunctionKey);

            // A null result means no bill has this id, and an error page is raised.
            if (TableInfo.SetKeyValueAndFill(DbConnection, id, this) == null)
            {
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "数据错误";
                ex.ErrorBody = "申请单不存在";
                throw ex;
            }
            // Details are loaded only so the bill's data set is complete; SendToHead prepares
            // update commands for the header table alone, so detail rows are not changed.
            DetailInfo.FillData(DbConnection, string.Format("WHERE ABD_AB_ID = '{0}'", this.Tables[this.TableName].Rows[0][this.KeyFields]));
            //发送之前检查额度
            CheckMoneyLimit();
            // 提交更改
            DataRow dr = Tables["ST_APPLY_BILL"].Rows[0];
            dr.BeginEdit();
            dr["AB_STATUS"] = "在总部";
            dr["AB_IS_APPLY_WF"] = 1;
            dr["AB_SEND_SHOP"] = 1;
            // Unlike the repair-center send, AB_SEND_DATE is overwritten on every send.
            dr["AB_SEND_DATE"] = DateTime.Now;
            dr.EndEdit();
            TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            CommitData();
        }

        /// <summary>
        /// 发送到维修中心，
        /// 1、判断是否有这个权限
        /// 2、加载申请单内容，
        /// 3、判断额度够不够
        /// 4、设置状态，加载工作流
        /// 5、提交数据库
        /// </summary>
        /// <param name="id">要发送的申请单id</param>
        public void SendToCenter(string id)
        {
            // Sending to the center is checked as a separate sub-function from sending to head
            // office.
            this.FunctionRight.CheckSubFunction("07", FunctionKey);
            //加载内容
            if (TableInfo.SetKeyValueAndFill(DbConnection, id, this) == null)
            {
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "数据错误";
                ex.ErrorBody = "申请单不存在";
                throw ex;
            }
            DetailInfo.FillData(DbConnection, string.Format("WHERE ABD_AB_ID = '{0}'", this.Tables[this.TableName].Rows[0][this.KeyFields]));
            //发送之前检查额度
            CheckMoneyLimit();
            //更改数据
            DataRow dr = Tables["ST_APPLY_BILL"].Rows[0];
            dr.BeginEdit();
            // Only the status and send date change here; AB_IS_APPLY_WF and AB_SEND_SHOP keep
            // their stored values.
            dr["AB_STATUS"] = "在维修中心";
            dr["AB_SEND_DATE"] = DateTime.Now;
            dr.EndEdit();
            TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
            // The commit happens before the workflow call, so the status change is already saved
            // if workflow creation throws.
            CommitData();
            //执行工作流
            WorkFlowCreator.CreateWorkFlow(WFModelId, "ApplyShopWFCreate", this, id, "");
        }

        /// <summary>
        /// 检查配件申请总和有没有超出额度
        /// </summary>
        private void CheckMoneyLimit()
        {
            // For each detail row of this shop's type-13 bills, the query multiplies the remaining
            // quantity by ABD_PRICE and adds the results. The remaining quantity is ABD_NUM minus
            // ABD_NUM5 minus the quantity already on send bills (with ABD_SUM>0) to this shop,
            // with nulls counted as 0. For example, 10 ordered, 2 in ABD_NUM5 and 3 sent at price
            // 4 gives 20.
            string sqlSumMoney = string.Format(
                @"SELECT SUM( (AB.ABD_NUM-ISNULL(ABD_NUM5,0)-ISNULL(ABD_SB_NUM,0) ) * ABD_PRICE)
FROM ST_APPLY_BILL_DETAIL AB
LEFT JOIN 
	(SELECT ABD_APPLY_ID,SUM(ABD_NUM) AS ABD_SB_NUM FROM ST_SEND_BILL_DETAIL WHERE ABD_SUM>0 AND ABD_AB_ID IN 
	(SELECT AB_ID FROM ST_SEND_BILL WHERE AB_RECEIVE_SHOP = '{0}') 
	GROUP BY ABD_APPLY_ID ) SB
ON AB.ABD_ID = ABD_APPLY_ID 
WHERE ABD_AB_ID IN(SELECT AB_ID FROM ST_APPLY_BILL WHERE AB_BILL_TYPE=13 AND AB_SHOP_ID = '{0}')", 
                this.Info.RoleID);
            string sMoney = DataSetUtil.ExecuteScalar(sqlSumMoney, DbConnection).ToString();
            double rMoney = 0;
            // An empty text result leaves the total at 0.
            if (sMoney.Length > 0) rMoney = double.Parse(sMoney);
            // The total is computed for the current role's shop but compared with the limit of the
            // loaded bill's receiving shop.
            if (rMoney > StockUtil.GetLimit(Tables["ST_APPLY_BILL"].Rows[0]["AB_RECEIVE_SHOP"].ToString(), DbConnection))
            {
                ErrorPageException ex = new ErrorPageException();
                ex.ErrorTitle = "额度不足";
                // The error text reports the computed total so the user sees how far it exceeds
                // the limit.
                ex.ErrorBody = "配件价格总数大于额度，申请不能发送。当前未发货配件的额度总和为" + rMoney.ToString() + "元";
                throw ex;
            }
        }
        #endregion
    }

	/// <summary>
	/// 申请明细校验错误
	/// </summary>
	public class DupCodeErrorObject : BaseErrorObject
	{
		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="fieldName"></param>
		/// <param name="displayName"></param>
		/// <param name="position"></param>
		public DupCodeErrorObject(string tableName,string fieldName,string displayName,int position) : 
			base(tableName,fieldName,displayName,position)
		{
		}		
	}
}
