/*
 * Drives the spare-part application data sets and pages end to end against the database, signed in
 * as the Head, Center or Shop organisations. Each test creates applications through the Site
 * helpers, posts forms or runs send pages by alias, and then reads the stored rows back with SQL
 * to check statuses, sums, order numbers, workflow records and error messages. The queries show
 * the centre as organisation 2 and the shop as 3. Most checks filter on the id a test created, so
 * rows left by other tests do not change the outcome.
 */
using System;
using System.Data;
using Elderel.AlviZo.Data;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Xunit;
using static Spares.Tests.Site;

namespace Spares.Tests
{
	/// <summary>Applications: forms, lists, sends, and the rules they check.</summary>
	public class ApplyTests
	{
		[Fact]
		public void ShopApplicationSentToCenterStartsWorkflow()
		{
			// The price 25 and quantity 2 passed to Apply give the line sum checked next: 25 × 2 =
			// 50.
			string id = Apply<ApplySparesShopDataSet>(Shop, "P002", "门封条", 25, 2);
			Assert.Equal(50, Number("SELECT ABD_SUM FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));
			// RetURL is given without a leading slash, yet the page is expected to return
			// "/list.aspx".
			Assert.Equal("/list.aspx", RunPage("ApplySparesShopSendCenterPage", Shop, "ID=" + id + "&RetURL=list.aspx"));
			Assert.Equal("在维修中心", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// Sending to the centre must record exactly one workflow instance of model 24 for this
			// bill.
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM WF_INSTANCE WHERE WF_MODEL_ID = 24 AND WF_BILL_ID = '" + id + "'"));
		}

		[Fact]
		public void ShopApplicationSentToHeadOffice()
		{
			// Pending leaves the shop's bill at the head office, so the bill is expected there,
			// with organisation 1 as its sender.
			string id = Pending("P002", "门封条", 25, 1);
			Assert.Equal("在总部", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			Assert.Equal(1, Number("SELECT AB_SEND_SHOP FROM ST_APPLY_BILL WHERE AB_ID = " + id));
		}

		[Fact]
		public void CenterApplicationSentToHeadOffice()
		{
			string id = Apply<ApplySparesCenterDataSet>(Center, "P001", "压缩机", 120, 2);
			RunPage("ApplySparesSend", Center, "ID=" + id + "&RetURL=/list.aspx");
			Assert.Equal("在总部", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// Sending the centre's bill copies the quantity of 2 into ABD_SEND_NUM; the same row
			// must also hold price 120, sum 120 × 2 = 240 and ABD_NUM2 = 2.
			Assert.Equal(2, Number("SELECT ABD_SEND_NUM FROM ST_APPLY_BILL_DETAIL WHERE ABD_PRICE = 120 AND ABD_SUM = 240 AND ABD_NUM2 = 2 AND ABD_AB_ID = " + id));
			// Only the fixed start of the order number is checked, because GetYearShopOrderID
			// appends the current year and the padded id.
			Assert.StartsWith("SQZX01", Scalar("SELECT AB_ORDER_ID FROM ST_APPLY_BILL WHERE AB_ID = " + id).ToString());
		}

		[Fact]
		public void HeadOfficeAppliesForCenterAndSends()
		{
			string id = Apply<ApplySparesHeadDataSet>(Head, "P003", "电机", 60, 1);
			// An application the head office makes for the centre is stored under the centre
			// (AB_SHOP_ID 2), with the centre as receiver and bill type 17.
			Assert.Equal(2, Number("SELECT AB_SHOP_ID FROM ST_APPLY_BILL WHERE AB_ID = " + id + " AND AB_RECEIVE_SHOP = 2 AND AB_BILL_TYPE = 17"));
			RunPage("ApplySparesHeadSendPage", Head, "ID=" + id + "&RetURL=/list.aspx");
			Assert.Equal("在总部", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
		}

		[Fact]
		public void EditAddsChangesAndDropsLinesAndViewShowsThem()
		{
			string id = Apply<ApplySparesCenterDataSet>(Center, "P001", "压缩机", 120, 1);
			string line = Scalar("SELECT ABD_ID FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id).ToString();
			ApplySparesCenterDataSet ds = Open<ApplySparesCenterDataSet>(Center);
			Assert.True(ds.Post(PageStyle.Update, Form("ST_APPLY_BILL.AB_ID.0", id, "ST_APPLY_BILL.AB_NOTE.0", "changed",
				"ST_APPLY_BILL_DETAIL.ABD_ID.0", line, "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P001", "ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.0", "P001",
				"ST_APPLY_BILL_DETAIL.FT_PRICE3.0", "120", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "0",
				"ST_APPLY_BILL_DETAIL.ABD_ID.1", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.1", "P003", "ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.1", "P003",
				"ST_APPLY_BILL_DETAIL.ABD_INVOICE_NAME.1", "电机", "ST_APPLY_BILL_DETAIL.FT_PRICE3.1", "60", "ST_APPLY_BILL_DETAIL.ABD_NUM.1", "3")));
			Assert.Equal("changed", Scalar("SELECT AB_NOTE FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// Only P003 is left, so string_agg returns that one part and the single sum is 60 × 3
			// = 180.
			Assert.Equal("P003", Scalar("SELECT string_agg(ABD_INVOICE_NO, ',') FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));
			Assert.Equal(180, Number("SELECT ABD_SUM FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));

			ds = Open<ApplySparesCenterDataSet>(Center);
			ds.FillEdit(PageStyle.Detail, id);
			// The detail view gives FT_PRICE3 of the remaining P003 line, 60, as a double.
			Assert.Equal(60.0, ds.Tables["ST_APPLY_BILL_DETAIL"].Rows[0]["FT_PRICE3"]);
			Assert.Equal("ApplySpares/ApplySparesCenterDetail.xslt", ds.GetXslFile(PageStyle.Detail, true));
		}

		[Fact]
		public void ListsShowOnlyTheUsersOrganisationAndBelow()
		{
			Apply<ApplySparesCenterDataSet>(Center, "P001", "压缩机", 120, 1);
			ApplySparesCenterDataSet ds = Open<ApplySparesCenterDataSet>(Center);
			// The date filter is today, so the application created just above falls within it.
			ds.FillList(Form("AB_CREATE_DATE_FROM", DateTime.Today.ToString("yyyy-MM-dd")));
			Assert.NotEmpty(ds.Tables["ST_APPLY_BILL"].Rows);
			Assert.Equal("维修中心配件申请", ds.Tables["CD_BILL_TYPE"].Select("CODE_VALUE = 5")[0]["CODE_NAME"]);
			ds = Open<ApplySparesCenterDataSet>(Shop);
			// The shop sits below the centre, so it sees none of the centre's applications, even
			// with no filter.
			ds.FillList(Form());
			Assert.Empty(ds.Tables["ST_APPLY_BILL"].Rows);

			ApplySparesShopDataSet form = Open<ApplySparesShopDataSet>(Shop);
			form.FillEdit(PageStyle.Insert, null);
			// A new shop form starts with the shop's own credit limit in AB_LIMIT.
			Assert.Equal(Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 3"), form.Tables["ST_APPLY_BILL"].Rows[0]["AB_LIMIT"]);
			Assert.Equal("ApplySparesShop", form.Tables["EB_CONFIG"].Rows[0]["ST_SOURCE"]);
		}

		[Fact]
		public void OldPartReturnsGoUpAndStayWithinOldStock()
		{
			string id = Apply<ApplyOldSparesBackCenterDataSet>(Center, "P001", "压缩机", 120, 2);
			// Old-part returns go up one level: the centre (2) returns to 1 under bill type 19 and
			// the order number starts with JJFH. The shop (3) returns to 2 under type 24, and the
			// head-shop variant sends the shop's parts to 1.
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ST_APPLY_BILL WHERE AB_BILL_TYPE = 19 AND AB_SEND_SHOP = 2 AND AB_RECEIVE_SHOP = 1 AND AB_ID = " + id));
			Assert.StartsWith("JJFH", Scalar("SELECT AB_ORDER_ID FROM ST_APPLY_BILL WHERE AB_ID = " + id).ToString());
			id = Apply<ApplyOldSparesBackShopDataSet>(Shop, "P002", "门封条", 25, 1);
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ST_APPLY_BILL WHERE AB_BILL_TYPE = 24 AND AB_SEND_SHOP = 3 AND AB_RECEIVE_SHOP = 2 AND AB_ID = " + id));
			id = Apply<ApplyOldSparesBackHeadShopDataSet>(Shop, "P002", "门封条", 25, 1);
			Assert.Equal(1, Number("SELECT AB_RECEIVE_SHOP FROM ST_APPLY_BILL WHERE AB_ID = " + id));

			ApplyOldSparesBackCenterDataSet ds = Open<ApplyOldSparesBackCenterDataSet>(Center);
			// Returning 50 old P001 is refused with a quantity error, which the test name ties to
			// the centre's old stock.
			Assert.False(ds.Post(PageStyle.Insert, Form("ST_APPLY_BILL.AB_ID.0", "0", "ST_APPLY_BILL_DETAIL.ABD_ID.0", "",
				"ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P001", "ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.0", "P001",
				"ST_APPLY_BILL_DETAIL.FT_PRICE3.0", "120", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "50")));
			Assert.StartsWith("数量太多", ds.ErrorObjects[0].ErrorMessage);
		}

		[Fact]
		public void LinesRefuseMissingQuantityDuplicateAndReplacedParts()
		{
			ApplySparesCenterDataSet ds = Open<ApplySparesCenterDataSet>(Center);
			Assert.False(ds.Post(PageStyle.Insert, Form("ST_APPLY_BILL.AB_ID.0", "0", "ST_APPLY_BILL.AB_NOTE.0", "refused once",
				"ST_APPLY_BILL_DETAIL.ABD_ID.0", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P002", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "1",
				"ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.0", "P002", "ST_APPLY_BILL_DETAIL.FT_PRICE3.0", "25",
				"ST_APPLY_BILL_DETAIL.ABD_ID.1", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.1", "P002", "ST_APPLY_BILL_DETAIL.ABD_NUM.1", "2",
				"ST_APPLY_BILL_DETAIL.ABD_ID.2", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.2", "P009", "ST_APPLY_BILL_DETAIL.ABD_NUM.2", "1.5",
				"ST_APPLY_BILL_DETAIL.ABD_ID.3", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.3", "", "ST_APPLY_BILL_DETAIL.ABD_NUM.3", "1")));
			Assert.Contains(ds.ErrorObjects, e => e.Position == 1 && e.ErrorMessage == "配件重复");
			// P009 is refused because SYS_FITTINGS names P001 as its outright replacement, and the
			// message names both parts.
			Assert.Contains(ds.ErrorObjects, e => e.Position == 2 && e.ErrorMessage.Contains("已被P001绝对替换"));
			Assert.Contains(ds.ErrorObjects, e => e.Position == 2 && e.ErrorMessage == "数量必须是整数");
			Assert.Contains(ds.ErrorObjects, e => e.Position == 3 && e.ErrorMessage == "配件编码不能为空");
			// The four listed errors match only by position and message; the ERROR_OBJECT table
			// must hold six rows in all.
			Assert.Equal(6, ds.Tables["ERROR_OBJECT"].Rows.Count);

			// The form comes back with every line and its price; the user drops lines 2 and 4, picks P003 on line 3 and sends again.
			Assert.Equal(Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 2"), ds.Tables["ST_APPLY_BILL"].Rows[0]["AB_LIMIT"]);
			// The corrected form is rebuilt from the rows the refused post left in the data set,
			// so lines keep the prices and names filled in for them.
			System.Collections.Specialized.NameValueCollection form = Form("ST_APPLY_BILL.AB_ID.0", ds.Tables["ST_APPLY_BILL"].Rows[0]["AB_ID"].ToString(),
				"ST_APPLY_BILL.AB_NOTE.0", ds.Tables["ST_APPLY_BILL"].Rows[0]["AB_NOTE"].ToString());
			DataTable lines = ds.Tables["ST_APPLY_BILL_DETAIL"];
			Assert.Equal(4, lines.Rows.Count);
			for (int i = 0; i < lines.Rows.Count; i++)
				foreach (string field in new[] { "ABD_ID", "ABD_INVOICE_NO", "ABD_INVOICE_NAME", "ABD_NUM", "FT_PRICE3" })
					form.Add("ST_APPLY_BILL_DETAIL." + field + "." + i, lines.Rows[i][field].ToString());
			// The hidden hdABD_INVOICE_NO keys are added after the visible fields. The changes
			// below use Set rather than Add so that each key keeps a single value.
			for (int i = 0; i < lines.Rows.Count; i++)
				form.Add("ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO." + i, lines.Rows[i]["ABD_INVOICE_NO"].ToString());
			form.Set("ST_APPLY_BILL_DETAIL.ABD_NUM.1", "0");
			form.Set("ST_APPLY_BILL_DETAIL.ABD_NUM.3", "0");
			form.Set("ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.2", "P003");
			form.Set("ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.2", "P003");
			form.Set("ST_APPLY_BILL_DETAIL.ABD_INVOICE_NAME.2", "电机");
			form.Set("ST_APPLY_BILL_DETAIL.FT_PRICE3.2", "60");
			form.Set("ST_APPLY_BILL_DETAIL.ABD_NUM.2", "2");
			ds = Open<ApplySparesCenterDataSet>(Center);
			Assert.True(ds.Post(PageStyle.Insert, form));
			// The saved lines are P002 at 25 × 1 = 25 and P003 at 60 × 2 = 120. MAX(AB_ID) picks
			// the newest bill if the note occurs more than once.
			Assert.Equal("P002:25:25,P003:60:120", Scalar("SELECT string_agg(ABD_INVOICE_NO || ':' || ABD_PRICE || ':' || ABD_SUM, ',' ORDER BY ABD_INVOICE_NO) FROM ST_APPLY_BILL_DETAIL " +
				"WHERE ABD_AB_ID = (SELECT MAX(AB_ID) FROM ST_APPLY_BILL WHERE AB_NOTE = 'refused once')"));
		}

		[Fact]
		public void ShopRepairOrdersMustBeItsOwnUnusedAndNotMixed()
		{
			Apply<ApplySparesShopDataSet>(Shop, "P002", "门封条", 25, 1, "1001");
			// Each case is posted on a fresh data set: repair order 1001 already has an
			// application from the line above, 2001 does not exist, and A1 is not a valid number.
			foreach (string[] c in new[] { new[] { "1001", "已经存在针对此维修单的申请" }, new[] { "2001", "维修单不存在" }, new[] { "A1", "维修单编号必须是" } })
			{
				ApplySparesShopDataSet ds = Open<ApplySparesShopDataSet>(Shop);
				Assert.False(ds.Post(PageStyle.Insert, Form("ST_APPLY_BILL.AB_ID.0", "0", "ST_APPLY_BILL_DETAIL.ABD_ID.0", "",
					"ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P002", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "1", "ST_APPLY_BILL_DETAIL.ABD_RP_ID.0", c[0])));
				Assert.Contains(c[1], ds.ErrorObjects[0].ErrorMessage);
			}
			ApplySparesShopDataSet mixed = Open<ApplySparesShopDataSet>(Shop);
			// One line names repair order 1002 and the other none, so the bill mixes a
			// repair-order part with a planned part.
			Assert.False(mixed.Post(PageStyle.Insert, Form("ST_APPLY_BILL.AB_ID.0", "0",
				"ST_APPLY_BILL_DETAIL.ABD_ID.0", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P002", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "1", "ST_APPLY_BILL_DETAIL.ABD_RP_ID.0", "1002",
				"ST_APPLY_BILL_DETAIL.ABD_ID.1", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.1", "P003", "ST_APPLY_BILL_DETAIL.ABD_NUM.1", "1", "ST_APPLY_BILL_DETAIL.ABD_RP_ID.1", "")));
			// The mix gives exactly one error; the messages are trimmed before they are compared.
			Assert.Equal(new[] { "计划件不能与维修单配件同时申请" }, mixed.ErrorObjects.ConvertAll(e => e.ErrorMessage.Trim()));
		}

		[Fact]
		public void SendsAreRefusedOverTheCreditLimit()
		{
			// 900 × 120 = 108000 is more than the centre's limit, so the send page throws and the
			// bill stays new.
			string id = Apply<ApplySparesCenterDataSet>(Center, "P001", "压缩机", 120, 900);
			ErrorPageException e = Assert.Throws<ErrorPageException>(() => RunPage("ApplySparesSend", Center, "ID=" + id + "&RetURL=/list.aspx"));
			Assert.Equal("额度不足", e.ErrorTitle);
			Assert.Equal("新建", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// The shop's 500 × 120 = 60000 is likewise over its limit when sent to the head
			// office.
			id = Apply<ApplySparesShopDataSet>(Shop, "P001", "压缩机", 120, 500);
			e = Assert.Throws<ErrorPageException>(() => RunPage("ApplySparesShopSendHeadPage", Shop, "ID=" + id + "&RetURL=/list.aspx"));
			Assert.StartsWith("配件价格总数大于额度", e.ErrorBody);
			Scalar("DELETE FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id);
		}

		[Fact]
		public void ShopSendsNeedTheRightAndAnID()
		{
			string id = Apply<ApplySparesShopDataSet>(Shop, "P002", "门封条", 25, 1);
			// User 5 lacks the send right, so the page throws before the status changes.
			ErrorPageException e = Assert.Throws<ErrorPageException>(() => RunPage("ApplySparesShopSendCenterPage", 5, "ID=" + id + "&RetURL=/list.aspx"));
			Assert.Equal("权限不足", e.ErrorTitle);
			Assert.Equal("新建", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// Without an ID in the query, the send page refuses with an error body that reports
			// the empty id.
			e = Assert.Throws<ErrorPageException>(() => RunPage("ApplySparesShopSendHeadPage", Shop, "RetURL=/list.aspx"));
			Assert.Equal("申请单ID为空", e.ErrorBody);
		}

		[Fact]
		public void LookUpsGivePartStockAndBox()
		{
			SelectFittingsStockNumDataSet ds = Open<SelectFittingsStockNumDataSet>(Center);
			// The look-up condition is the part code and name joined by ';'. The related values
			// give the part's price of 120 and 3 in stock at the centre.
			ds.SetData("P001;压缩机");
			Assert.Equal(120.0, ds.Tables["RELATED_VALUE"].Rows[0]["FT_PRICE3"]);
			Assert.Equal(3.0, ds.Tables["RELATED_VALUE"].Rows[0]["ABD_NUM1"]);
			SelectFittingsStockNumOldDataSet old = Open<SelectFittingsStockNumOldDataSet>(Head);
			old.SetData("P002;门封条;3");
			Assert.Equal(10.0, old.Tables["RELATED_VALUE"].Rows[0]["ABD_NUM1"]);
			// A package row is inserted first so that the box look-up finds exactly this one
			// package number.
			Scalar("INSERT INTO ST_PACKAGE (PK_PACKAGE_NO) VALUES ('LOOKUP-1')");
			SelectPackageDataSet box = Open<SelectPackageDataSet>(Head);
			box.SetData("LOOKUP-1");
			Assert.Single(box.Tables["ST_PACKAGE"].Rows);
		}
	}
}
