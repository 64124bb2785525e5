/*
 * Force-closes a head-office spare-parts application bill. FillUpdateTables copies AB_NOTE from
 * the post, marks the bill as issued, and logs and zeroes each nonzero ABD_NUM4 quantity. It also
 * queues an internal message to staff of the receiving organization. If no detail row has ABD_NUM3
 * different from ABD_NUM5, it also copies the bill and its details into the history tables. In
 * that case ApplyDatas then deletes the original rows within the transaction it is given, with the
 * fIsFinish field carrying that decision between the two methods.
 */
namespace Elderel.AlviZo.Data
{
	using System;
	using System.Data;
	using Elderel.Library2.Data;
	using Elderel.Library2.Web;
	using Elderel.Library2.Utility;
	using Elderel.Library2.Exceptions;


	/// <summary>
	/// 总部强迫结束配件申请单
	/// </summary>
	[DataSetAttribute("FinishApplyBillInHead", Description="总部结束申请单", 
						Author="jdoe", CreateDate="2004-08-16")]	
	public class FinishApplySparesInHeadDataSet : XmlDataSet
	{
		/// <summary>
		/// Starts true and is set to false only when a detail row's ABD_NUM3 text differs from its
		/// ABD_NUM5 text. With no detail rows it stays true, so the bill is archived and deleted.
		/// </summary>
		private bool fIsFinish = true;
		#region XslFile

		/// <summary>
		/// Indexed by (int)PageStyle in GetXslFile. Only index 2 names a stylesheet, and a style
		/// value outside 0 to 5 throws.
		/// </summary>
		private string[] IeXslFiles = new string[]
			{
				"",
				"",
				"ApplySpares/FinishApplySparesInHeadUpdate.xslt",
				"",
				"",
				""};


		#endregion


		/// <summary>
		/// 初始化配件申请单
		/// </summary>
		public FinishApplySparesInHeadDataSet():base()
		{
			TableName = "ST_APPLY_BILL";
			KeyFields = "AB_ID";
			Fields = "*";
			TableInfo.ResolveDataSet = this;
		}

		protected override void FillUpdateTables(object key, PageStyle style)
		{
			// Loads the bill row for the key; the posted overload below reads Rows[0] of this same
			// table.
			TableInfo.SetKeyValueAndFill(DbConnection, key, this);
		}

		protected override void FillUpdateTables(System.Data.DataSet postDataSet)
		{
			base.FillUpdateTables(postDataSet);
			// Shares OrderBillInHeadDataSet's static busy flag, so a force-close and
			// order-bill creation can never run at once in this process; the second caller
			// gets an error page instead of waiting, and leaves the flag to its holder.
			OrderBillInHeadDataSet.TakeCreatingFlag();
			try
			{
				// The flag was set after the busy check; the finally block clears it even when this
				// method throws.
				//配件申请单
				System.Data.DataRow applyBillDataRow = Tables[TableName].Rows[0];
				// Only the note is copied across from the first posted row in this method; the
				// status is set further down.
				applyBillDataRow["AB_NOTE"] = postDataSet.Tables[TableName].Rows[0]["AB_NOTE"];
				string abId = applyBillDataRow["AB_ID"].ToString();

				//新建一个SQL对象
				SQLTableInfo applyBillDetail = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL", this);
				SQLTableInfo applyDetailLog = new SQLTableInfo("*", "LOG_ID", "ST_APPLY_DETAIL_LOG", this);
				//配件申请历史记录
				SQLTableInfo stApplyBillHistory = new SQLTableInfo("*", "AB_ID", "ST_APPLY_BILL_HISTORY", this);
				//配件申请明细历史记录
				SQLTableInfo stApplyBillDetailHistory = new SQLTableInfo("*", "ABD_ID", "ST_APPLY_BILL_DETAIL_HISTORY", this);
				// Single quotes in the ID are doubled, so O'1 becomes O''1 inside the literal; the
				// later lookups format int values without quotes.
				applyBillDetail.ChangeSql(string.Format(
					@"SELECT ST_APPLY_BILL_DETAIL.* FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID ='{0}'", 
					abId.Replace("'", "''")), "ST_APPLY_BILL_DETAIL", DbConnection, this);
				
				//发放情况记录
				applyDetailLog.FillData(this, DbConnection, "where 0=1");

				// Adding these tables to OtherInfos ties them to this data set's save. The
				// commands set just below choose update for the detail rows and insert for the log
				// rows.
				OtherInfos.Add(applyBillDetail);
				OtherInfos.Add(applyDetailLog);
				
				applyBillDetail.SetCommands(AdapterCommand.Update, DbConnection);
				//Update 申请单
				TableInfo.SetCommands(AdapterCommand.Update, DbConnection);
				//Insert 发放情况记录
				applyDetailLog.SetCommands(AdapterCommand.Insert, DbConnection);

				applyBillDataRow["AB_STATUS"] = "已发放";
				foreach(DataRow detailRow in Tables[applyBillDetail.TableName].Rows)
				{
					// ABD_NUM4 is compared as text with "0". A detail holding 5 gets one log row
					// with LOG_NUM 5 and is then set to 0 below, while a detail already at 0 gets
					// no log row.
					if(detailRow["ABD_NUM4"].ToString() != "0")
					{
						System.Data.DataRow logRow = Tables[applyDetailLog.TableName].NewRow();
						logRow.BeginEdit();
						logRow["LOG_ID"] = UniIdProc.Execute(DbConnection, "ST_APPLY_DETAIL_LOG");
						logRow["LOG_ABD_ID"] = detailRow["ABD_ID"];
						logRow["LOG_OPR"] = "撤销";
						logRow["LOG_NUM"] = detailRow["ABD_NUM4"];
						logRow["LOG_CREATE_ID"] = Info.UserID;
						logRow["LOG_CREATE_DATE"] = System.DateTime.Now;
						logRow.EndEdit();
						Tables[applyDetailLog.TableName].Rows.Add(logRow);
					}
					detailRow["ABD_NUM4"] = 0;
					// Example: with ABD_NUM3 at 10 and ABD_NUM5 at 8, fIsFinish is cleared. The
					// bill then stays in ST_APPLY_BILL with its note, status and zeroed quantities
					// updated, instead of moving to history.
					if(detailRow["ABD_NUM3"].ToString() != detailRow["ABD_NUM5"].ToString())
						fIsFinish = false;
				}

				//Insert 消息
				SQLTableInfo messageInfo = new SQLTableInfo("MSG_ID, MSG_TITLE, MSG_NOTE,MSG_IS_SEND, MSG_CREATE_ID, MSG_CREATE_DATE", "MSG_ID", "SYS_MESSAGE", this);
				messageInfo.FillData(this, DbConnection, "where 0=1");
				messageInfo.SetCommands(AdapterCommand.Insert, DbConnection);
				OtherInfos.Add(messageInfo);
				
				//Insert 消息接收人
				SQLTableInfo messagePersonInfo = new SQLTableInfo("MSGP_ID, MSGP_MSG_ID, MSGP_RECEIVER_ID, MSGP_RECEIVE_DATE, MSGP_IS_READ, MSGP_UNUSED1", "MSGP_ID", "SYS_MESSAGE_PERSON", this);
				messagePersonInfo.FillData(this, DbConnection, "where 0=1");
				messagePersonInfo.SetCommands(AdapterCommand.Insert, DbConnection);
				OtherInfos.Add(messagePersonInfo);				
				
				// 申请单结束时向申请方站发送一条内部消息(如果接收方是服务中心则发送到财务，否则发送到配件销售经理和上级站财务)
#region
				int receiverId = int.Parse(applyBillDataRow["AB_RECEIVE_SHOP"].ToString());

				// ORG_LEVEL decides the recipients below.
				string orgLevel = DataSetUtil.ExecuteScalar(string.Format(@"SELECT ORG_LEVEL FROM SYS_ORGANIZATION WHERE ORG_ID = {0}", receiverId), DbConnection).ToString();
				
				//消息
				System.Data.DataRow messageRow = Tables["SYS_MESSAGE"].NewRow();
				messageRow.BeginEdit();
				messageRow["MSG_ID"] = UniIdProc.Execute(DbConnection, "SYS_MESSAGE");
				messageRow["MSG_TITLE"] = "配件申请单终止通知";
				messageRow["MSG_NOTE"] = "申请单号："+applyBillDataRow["AB_ORDER_ID"];
				messageRow["MSG_IS_SEND"] = 1;
				messageRow["MSG_CREATE_ID"] = Info.UserID;
				messageRow["MSG_CREATE_DATE"] = System.DateTime.Now;
				messageRow.EndEdit();
				Tables["SYS_MESSAGE"].Rows.Add(messageRow);

				//消息发送到申请方站
				messageRow = Tables["SYS_MESSAGE_PERSON"].NewRow();
				messageRow.BeginEdit();
				messageRow["MSGP_ID"] = UniIdProc.Execute(DbConnection, "SYS_MESSAGE_PERSON");
				// Rows[0] is the message row just added, because SYS_MESSAGE was loaded with no
				// rows.
				messageRow["MSGP_MSG_ID"] = Tables["SYS_MESSAGE"].Rows[0]["MSG_ID"];
				// The shop ID is only a first value, because both branches below overwrite this
				// row's receiver with a user ID.
				messageRow["MSGP_RECEIVER_ID"] = receiverId;
				messageRow.EndEdit();
				Tables["SYS_MESSAGE_PERSON"].Rows.Add(messageRow);
				
				
				// When orgLevel is "03", the single recipient is the receiving organization's user
				// in part 6010. For any other level, row 0 goes to the organization's part-7010
				// user, and a second row goes to the part-6010 user of its parent organization.
				string userID;
				
				// 如果接收方是服务中心
				if(orgLevel == "03")
				{
					userID = DataSetUtil.ExecuteScalar(string.Format(@"SELECT UP_USER_ID FROM UR_PART LEFT OUTER JOIN UR_USERS_PART ON PART_ID=UP_PART_ID  LEFT OUTER JOIN UR_USERS ON USER_ID = UP_USER_ID WHERE PART_ID = 6010 AND USER_ORG_ID = {0}", receiverId), DbConnection).ToString();
					//消息发送到财务人员
					Tables["SYS_MESSAGE_PERSON"].Rows[0]["MSGP_RECEIVER_ID"] = userID;
				}
				else
				{
					userID = DataSetUtil.ExecuteScalar(string.Format(@"SELECT UP_USER_ID FROM UR_PART LEFT OUTER JOIN UR_USERS_PART ON PART_ID=UP_PART_ID  LEFT OUTER JOIN UR_USERS ON USER_ID = UP_USER_ID WHERE PART_ID = 7010 AND USER_ORG_ID = {0}", receiverId), DbConnection).ToString();
					//消息发送到配件销售经理
					Tables["SYS_MESSAGE_PERSON"].Rows[0]["MSGP_RECEIVER_ID"] = userID;
					int parentId = int.Parse(DataSetUtil.ExecuteScalar(string.Format(@"SELECT ORG_PARENT_ID FROM SYS_ORGANIZATION WHERE ORG_ID = {0}", receiverId), DbConnection).ToString());
					userID = DataSetUtil.ExecuteScalar(string.Format(@"SELECT UP_USER_ID FROM UR_PART LEFT OUTER JOIN UR_USERS_PART ON PART_ID=UP_PART_ID  LEFT OUTER JOIN UR_USERS ON USER_ID = UP_USER_ID WHERE PART_ID = 6010 AND USER_ORG_ID = {0}", parentId), DbConnection).ToString();
					//消息发送到上级站财务人员
					messageRow = Tables["SYS_MESSAGE_PERSON"].NewRow();
					messageRow.BeginEdit();
					messageRow["MSGP_ID"] = UniIdProc.Execute(DbConnection, "SYS_MESSAGE_PERSON");
					messageRow["MSGP_MSG_ID"] = Tables["SYS_MESSAGE"].Rows[0]["MSG_ID"];
					messageRow["MSGP_RECEIVER_ID"] = userID;
					messageRow.EndEdit();
					Tables["SYS_MESSAGE_PERSON"].Rows.Add(messageRow);
				}
#endregion

				// The bill and every detail row are copied by column name into the history tables,
				// which were loaded with no rows. The bill and its details then get delete
				// commands, and the history tables get insert commands.
				if(fIsFinish)
				{
					stApplyBillHistory.FillData(this, DbConnection, "where 0=1");
					stApplyBillDetailHistory.FillData(this, DbConnection, "where 0=1");
					System.Data.DataRow historyBill = Tables[stApplyBillHistory.TableName].NewRow();
					DataSetUtil.CopyRowByName(applyBillDataRow, historyBill);
					Tables[stApplyBillHistory.TableName].Rows.Add(historyBill);
					for(int i=Tables[applyBillDetail.TableName].Rows.Count - 1; i >= 0; i--)
					{
						System.Data.DataRow historyBillDetail = Tables[stApplyBillDetailHistory.TableName].NewRow();
						DataSetUtil.CopyRowByName(Tables[applyBillDetail.TableName].Rows[i],historyBillDetail);
						Tables[stApplyBillDetailHistory.TableName].Rows.Add(historyBillDetail);
					}
					//删除原单
					TableInfo.SetCommands(AdapterCommand.Delete, DbConnection);
					applyBillDetail.SetCommands(AdapterCommand.Delete, DbConnection);
					//保存到历史记录表
					stApplyBillHistory.SetCommands(AdapterCommand.Insert, DbConnection);
					stApplyBillDetailHistory.SetCommands(AdapterCommand.Insert, DbConnection);
					OtherInfos.Add(stApplyBillHistory);
					OtherInfos.Add(stApplyBillDetailHistory);
				}
			}
			catch(Exception e)
			{
				throw(e);
			}
			finally
			{
				// Runs on success and on any exception thrown inside try. It does not run if
				// TakeCreatingFlag itself throws, since that call sits before try.
				OrderBillInHeadDataSet.fIsCreating = false;
			}
		}

        
		/// <summary>
		/// 当强迫结束申请单，在历史记录里生成申请单记录并删除原申请单记录
		/// </summary>
		/// <param name="transaction"></param>
		protected override void ApplyDatas(System.Data.IDbTransaction transaction)
		{
			// When fIsFinish is set, the base save runs first, and then the bill and its details
			// are deleted by AB_ID using the connection and the transaction passed in.
			base.ApplyDatas (transaction);
			//删除原单
			if(fIsFinish)
			{
				DataSetUtil.ExecuteScalar("DELETE FROM ST_APPLY_BILL WHERE AB_ID = " + Tables[TableName].Rows[0]["AB_ID"].ToString(), DbConnection, transaction);
				DataSetUtil.ExecuteScalar("DELETE FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + Tables[TableName].Rows[0]["AB_ID"].ToString(), DbConnection, transaction);
			}
		}

		public override string GetXslFile(PageStyle style, bool isIe)
		{
			return IeXslFiles[(int)style];
		}
		public override string GetDefaultPage(PageStyle style, bool isPost)
		{
			// After a post the user lands on the ApplyBillInHead list; other requests use the base
			// default page.
			if(isPost)
				return "../Library/WebListPage.aspx?Source=ApplyBillInHead";
			else
				return base.GetDefaultPage (style, isPost);
		}
	}
}
