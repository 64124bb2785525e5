/*
 * Drives head office's part of the spares workflow against the seeded database through the Site
 * helpers: a shop application is sent to head office, made into issue slips, confirmed, packed
 * into a box, accepted and forwarded by the center, and stocked in by the shop. Each test runs a
 * page or posts a form to a data set, then checks the tables directly with SQL. The tests share
 * one database, so many of them first set aside earlier pending work, either directly or through
 * Packed. One test sets a static busy flag and clears it in a finally block.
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
	/// <summary>Head office: pending applications, issue slips, packing, boxes, receiving and reports.</summary>
	public class HeadOfficeTests
	{
		/// <summary>
		/// Sums ST_NUM for one part of one shop in the given stock table. COALESCE turns "no rows"
		/// into 0 rather than null, so before-and-after differences also work for a part that has
		/// never moved.
		/// </summary>
		private static double Stock(string table, int shop, string part)
		{
			return Number("SELECT COALESCE(SUM(ST_NUM), 0) FROM " + table + " WHERE ST_SHOP_ID = " + shop + " AND ST_INVOICE_NO = '" + part + "'");
		}

		/// <summary>
		/// Slip creation takes every pending application at once. It puts a1 and b1 on separate
		/// slips, reserves a1's 2 units, and turns the application without stock into a shortage
		/// with a log row.
		/// </summary>
		[Fact]
		public void CreateOrderBillMakesSlipsPerPositionReservesStockAndLogsShortage()
		{
			ClearPending();
			string a1 = Pending("P001", "压缩机", 120, 2), b1 = Pending("P003", "电机", 60, 1), none = Pending("P004", "排水泵", 35, 1), unplaced = Pending("P005", "温控器", 12, 1);
			// The reserved figure is read after the applications are pending but before slips
			// exist, so the +2 checked below is exactly a1's quantity.
			double reserved = Stock("ST_TEMP_TRACK_HEAD", 1, "P001");
			// RunPage returns the redirect location, which on success is the slip list in head
			// office.
			Assert.Equal("/Library/WebListPage.aspx?Source=OrderBillInHead", RunPage("CreateOrderBillPage", Head, ""));
			Assert.NotEqual(SlipOf(a1), SlipOf(b1));
			// a1's printed slip carries "A1" in AB_BGY, while the slip for unplaced carries an
			// empty string rather than null.
			Assert.Equal("A1", Scalar("SELECT AB_BGY FROM ST_ORDER_BILL WHERE AB_STATUS = '打印' AND AB_ID = " + SlipOf(a1)));
			Assert.Equal("", Scalar("SELECT AB_BGY FROM ST_ORDER_BILL WHERE AB_STATUS = '打印' AND AB_ID = " + SlipOf(unplaced)));
			Assert.Equal(reserved + 2, Stock("ST_TEMP_TRACK_HEAD", 1, "P001"));
			Assert.Equal("已发放", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + a1));
			// The shortage is logged once, with LOG_NUM 1, which equals the quantity that was
			// requested.
			Assert.Equal("缺件", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + none));
			Assert.Equal(1, Number("SELECT LOG_NUM FROM ST_APPLY_DETAIL_LOG JOIN ST_APPLY_BILL_DETAIL ON ABD_ID = LOG_ABD_ID WHERE LOG_OPR = '缺件' AND ABD_AB_ID = " + none));

			OrderBillInHeadDataSet list = Open<OrderBillInHeadDataSet>(Head);
			list.FillList(Form());
			// The three slips are those of a1, b1 and unplaced. The shortage application yields no
			// slip, and slips set aside by ClearPending are not counted.
			Assert.Equal(3, list.Tables["ST_ORDER_BILL"].Rows.Count);
		}

		/// <summary>
		/// A slip line for 3 units is edited down to 2 before confirming. The unit that is not
		/// issued goes back to the application as a shortage.
		/// </summary>
		[Fact]
		public void EditedSlipIsConfirmedOnceWithStockOutAndShortageBack()
		{
			ClearPending();
			string id = Pending("P001", "压缩机", 120, 3);
			RunPage("CreateOrderBillPage", Head, "");
			string slip = SlipOf(id), line = Scalar("SELECT ABD_ID FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = " + slip).ToString();
			OrderBillInHeadDataSet ds = Open<OrderBillInHeadDataSet>(Head);
			// Form keys follow Table.Column.row, so ".0" addresses the slip's only detail line.
			Assert.True(ds.Post(PageStyle.Update, Form("ST_ORDER_BILL.AB_ID.0", slip, "ST_ORDER_BILL_DETAIL.ABD_ID.0", line, "ST_ORDER_BILL_DETAIL.ABD_NUM.0", "2")));
			// The edit recomputes the line: ABD_SUM is 2 × 120 = 240, and ABD_LEAVE_NUM follows
			// the new quantity of 2.
			Assert.Equal(240, Number("SELECT ABD_SUM FROM ST_ORDER_BILL_DETAIL WHERE ABD_LEAVE_NUM = 2 AND ABD_ID = " + line));

			// Both stock figures are read just before confirming. Confirming takes the 2 issued
			// units off hand, but releases all 3 units reserved at creation.
			double onHand = Stock("ST_STOCK_TRACK_HEAD", 1, "P001"), reserved = Stock("ST_TEMP_TRACK_HEAD", 1, "P001");
			RunPage("ConfirmFafangBillPage", Head, "ID=" + slip);
			Assert.Equal(onHand - 2, Stock("ST_STOCK_TRACK_HEAD", 1, "P001"));
			Assert.Equal(reserved - 3, Stock("ST_TEMP_TRACK_HEAD", 1, "P001"));
			Assert.Equal("已发放", Scalar("SELECT AB_STATUS FROM ST_ORDER_BILL WHERE AB_ID = " + slip));
			Assert.Equal("缺件", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// ABD_NUM4 holds the 3 − 2 = 1 unit that was not issued.
			Assert.Equal(1, Number("SELECT ABD_NUM4 FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));

			// A second confirm of the same slip is refused by title. A confirm without an ID is
			// refused by body text.
			ErrorPageException e = Assert.Throws<ErrorPageException>(() => RunPage("ConfirmFafangBillPage", Head, "ID=" + slip));
			Assert.Equal("重复操作", e.ErrorTitle);
			e = Assert.Throws<ErrorPageException>(() => RunPage("ConfirmFafangBillPage", Head, ""));
			Assert.Equal("申请单ID为空", e.ErrorBody);
		}

		[Fact]
		public void PackingWritesBoxSendBillLogsChargesAndArchivesTheSlip()
		{
			ClearPending();
			string waiting = Pending("P001", "压缩机", 120, 1);
			RunPage("CreateOrderBillPage", Head, "");
			RunPage("ConfirmFafangBillPage", Head, "ID=" + SlipOf(waiting));
			// Packing a quantity of "0" for every line is rejected, and no send bill is written
			// for that box.
			Assert.False(Pack(SlipOf(waiting), "BOX-NONE", "0"));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ST_SEND_BILL WHERE AB_PACKAGE_NO = 'BOX-NONE'"));

			// Shop 3's and center 2's money limits are read before packing so the deductions can
			// be checked.
			double shopLimit = Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 3"), centerLimit = Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 2");
			// Packed prices each unit at 100, so packing 2 units yields a line sum of 200 and a
			// deduction of 200.
			string id = Packed("P002", "门封条", 2, "BOX-PACK");
			Assert.Equal(3, Number("SELECT PK_RECEIVE_COM FROM ST_PACKAGE WHERE PK_CREATE_COM_ID = 1 AND PK_PACKAGE_NO = 'BOX-PACK'"));
			// Packing creates a send bill to shop 3 at workflow status "01", tied to the box
			// number.
			string send = Scalar("SELECT AB_ID FROM ST_SEND_BILL WHERE AB_RECEIVE_SHOP = 3 AND AB_WF_STATUS = '01' AND AB_PACKAGE_NO = 'BOX-PACK'").ToString();
			Assert.Equal(200, Number("SELECT ABD_SUM FROM ST_SEND_BILL_DETAIL WHERE ABD_NUM = 2 AND ABD_AB_ID = " + send));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ST_APPLY_DETAIL_LOG JOIN ST_APPLY_BILL_DETAIL ON ABD_ID = LOG_ABD_ID WHERE LOG_OPR = '填箱号' AND ABD_AB_ID = " + id));
			Assert.Equal(shopLimit - 200, Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 3"));
			Assert.Equal(centerLimit - 200, Number("SELECT ML_LIMIT FROM ST_MONEY_LIMIT WHERE ML_SHOP_ID = 2"));
			// Two money bills of type "13" are written against the send bill's order ID.
			Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM ST_MONEY_BILL WHERE MB_TYPE = '13' AND MB_ORDER_ID = (SELECT AB_ORDER_ID FROM ST_SEND_BILL WHERE AB_ID = " + send + ")"));
			// The slip is archived into the history tables with status "结束". It is reached through
			// the apply detail ID, which the send bill detail shares with the archived slip
			// detail.
			Assert.Equal("结束", Scalar("SELECT AB_STATUS FROM ST_ORDER_BILL_HISTORY H JOIN ST_ORDER_BILL_DETAIL_HISTORY D ON D.ABD_AB_ID = H.AB_ID JOIN ST_SEND_BILL_DETAIL S ON S.ABD_APPLY_ID = D.ABD_APPLY_ID WHERE S.ABD_AB_ID = " + send));
		}
	
		/// <summary>
		/// The send bill moves from "01" to "02" when the center accepts it, to "03" when the
		/// center sends it on with a 15 fee, and to "04" when the shop stocks it in; at that point
		/// both the application and the send bill are archived.
		/// </summary>
		[Fact]
		public void CenterAcceptsAndSendsOnThenShopStocksInAndClosesTheApplication()
		{
			string id = Packed("P003", "电机", 1, "BOX-IN");
			string send = Scalar("SELECT AB_ID FROM ST_SEND_BILL WHERE AB_PACKAGE_NO = 'BOX-IN'").ToString();
			SparesStockInCenter center = Open<SparesStockInCenter>(Center, "Type=CenterAccept");
			// The posted receive date is empty, yet a date is stored afterwards, and user 2 is
			// stamped as the receiver.
			Assert.True(center.Post(PageStyle.Update, Form("ST_SEND_BILL.AB_ID.0", send, "ST_SEND_BILL.AB_RECEIVE_DATE_CENTER.0", "")));
			Assert.Equal("02", Scalar("SELECT AB_WF_STATUS FROM ST_SEND_BILL WHERE AB_RECEIVE_MAN_CENTER = 2 AND AB_RECEIVE_DATE_CENTER IS NOT NULL AND AB_ID = " + send));
			center = Open<SparesStockInCenter>(Center, "Type=CenterSend");
			Assert.True(center.Post(PageStyle.Update, Form("ST_SEND_BILL.AB_ID.0", send, "ST_SEND_BILL.AB_SEND_DATE_CENTER.0", "", "ST_PACKAGE.PK_CENTER_FEE.0", "15")));
			Assert.Equal("03", Scalar("SELECT AB_WF_STATUS FROM ST_SEND_BILL WHERE AB_ID = " + send));
			Assert.Equal(15, Number("SELECT PK_CENTER_FEE FROM ST_PACKAGE WHERE PK_PACKAGE_NO = 'BOX-IN'"));

			// The box list is opened as the shop user with StockInSource. The EB_CONFIG table
			// echoes that source back.
			SendPackageNoListDataSet boxes = Open<SendPackageNoListDataSet>(Shop, "StockInSource=SparesStockInShop");
			boxes.FillList(Form());
			Assert.Single(boxes.Tables["V_SEND_PACKAGE_NO"].Select("AB_PACKAGE_NO = 'BOX-IN'"));
			Assert.Equal("SparesStockInShop", boxes.Tables["EB_CONFIG"].Rows[0]["ST_SOURCE"]);

			double stock = Stock("ST_STOCK_TRACK_SHOP_NEW", 3, "P003");
			SparesStockInShop shop = Open<SparesStockInShop>(Shop, "Type=StockIn");
			shop.FillList(Form());
			Assert.Single(shop.Tables["ST_SEND_BILL"].Select("AB_ID = " + send));
			// A fresh data set is opened before posting, because each Open starts a new request
			// with its own query string.
			shop = Open<SparesStockInShop>(Shop, "Type=StockIn");
			Assert.True(shop.Post(PageStyle.Update, Form("ST_SEND_BILL.AB_ID.0", send)));
			Assert.Equal(stock + 1, Stock("ST_STOCK_TRACK_SHOP_NEW", 3, "P003"));
			Assert.Equal(1, Number("SELECT PK_IS_RECEIVE FROM ST_PACKAGE WHERE PK_RECEIVE_ID = 3 AND PK_PACKAGE_NO = 'BOX-IN'"));
			Assert.Equal("结束", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL_HISTORY WHERE AB_ID = " + id));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			Assert.Equal("04", Scalar("SELECT AB_WF_STATUS FROM ST_SEND_BILL_HISTORY WHERE AB_ID = " + send));
			// After archiving, the live detail lines of the send bill are gone.
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ST_SEND_BILL_DETAIL WHERE ABD_AB_ID = " + send));

			// A box whose application is no longer in the live tables (archived) is still stocked in.
			string gone = Packed("P001", "压缩机", 1, "BOX-GONE");
			// The detail lines are deleted before their header, so that the application is gone
			// from the live tables before its box is stocked in.
			Scalar("DELETE FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + gone + "; DELETE FROM ST_APPLY_BILL WHERE AB_ID = " + gone);
			stock = Stock("ST_STOCK_TRACK_SHOP_NEW", 3, "P001");
			shop = Open<SparesStockInShop>(Shop, "Type=StockIn");
			Assert.True(shop.Post(PageStyle.Update, Form("ST_SEND_BILL.AB_ID.0", Scalar("SELECT AB_ID FROM ST_SEND_BILL WHERE AB_PACKAGE_NO = 'BOX-GONE'").ToString())));
			Assert.Equal(stock + 1, Stock("ST_STOCK_TRACK_SHOP_NEW", 3, "P001"));
		}

		/// <summary>
		/// The box list is filtered by receiving company 3. Its detail view, keyed by box number,
		/// shows the packed part, and a note edit returns to the box list. The line log then shows
		/// the steps that Packed ran.
		/// </summary>
		[Fact]
		public void BoxesAndLineLogShowWhatWasPacked()
		{
			string id = Packed("P001", "压缩机", 1, "BOX-LOG");
			PackageDataSet boxes = Open<PackageDataSet>(Head);
			boxes.FillList(Form("PK_RECEIVE_COM", "3"));
			Assert.Single(boxes.Tables["ST_PACKAGE"].Select("PK_PACKAGE_NO = 'BOX-LOG'"));
			boxes = Open<PackageDataSet>(Head);
			boxes.FillEdit(PageStyle.Detail, "BOX-LOG");
			Assert.Equal("P001", boxes.Tables["ST_SEND_BILL_DETAIL"].Rows[0]["ABD_INVOICE_NO"]);
			boxes = Open<PackageDataSet>(Head);
			Assert.True(boxes.Post(PageStyle.Update, Form("ST_PACKAGE.PK_PACKAGE_NO.0", "BOX-LOG", "ST_PACKAGE.PK_NOTE.0", "fragile")));
			Assert.Equal("fragile", Scalar("SELECT PK_NOTE FROM ST_PACKAGE WHERE PK_PACKAGE_NO = 'BOX-LOG'"));
			Assert.Equal("../Library/WebListPage.aspx?Source=Package", boxes.GetDefaultPage(PageStyle.Update, true));

			string line = Scalar("SELECT ABD_ID FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id).ToString();
			ApplySparesStatusDataSet status = Open<ApplySparesStatusDataSet>(Head);
			status.FillEdit(PageStyle.Detail, line);
			// Selecting with an empty filter and sort "LOG_ID" returns every log row in the order
			// it was written: slip creation, confirmation, then packing.
			Assert.Equal(new[] { "打印", "发放", "填箱号" }, Array.ConvertAll(status.Tables["ST_APPLY_DETAIL_LOG"].Select("", "LOG_ID"), r => r["LOG_OPR"].ToString()));
			Assert.Equal("BOX-LOG", status.Tables["ST_PACKAGE"].Rows[0]["PK_PACKAGE_NO"]);
		}

		/// <summary>
		/// A shop shortage and a center shortage of the same part are both created. Each report
		/// then shows or edits only the lines it should, as the shop user.
		/// </summary>
		[Fact]
		public void ShortageReportsListEditNotesAndReturnToTheirOwnList()
		{
			ClearPending();
			Pending("P004", "排水泵", 35, 2);
			string center = Apply<ApplySparesCenterDataSet>(Center, "P004", "排水泵", 35, 1);
			// The center application is sent on before slips are made, so slip creation also marks
			// it as a shortage.
			RunPage("ApplySparesSend", Center, "ID=" + center + "&RetURL=/list.aspx");
			RunPage("CreateOrderBillPage", Head, "");
			// MAX picks this test's shop line, because earlier tests may leave older P004 shortage
			// lines in the view.
			string line = Scalar("SELECT MAX(ABD_ID) FROM V_QUEJIAN WHERE AB_RECEIVE_SHOP = 3 AND ABD_INVOICE_NO = 'P004'").ToString();
			string centerLine = Scalar("SELECT ABD_ID FROM V_QUEJIAN WHERE ABD_AB_ID = " + center).ToString();
			QTQueJianDataSet other = Open<QTQueJianDataSet>(Shop);
			other.FillList(Form());
			Assert.Single(other.Tables["V_QUEJIAN"].Select("ABD_ID = " + line));
			BXQueJianDataSet fridge = Open<BXQueJianDataSet>(Shop);
			fridge.FillList(Form());
			// The same line is absent from the BX report.
			Assert.Empty(fridge.Tables["V_QUEJIAN"].Select("ABD_ID = " + line));

			AllQueJianDataSet all = Open<AllQueJianDataSet>(Shop);
			all.FillEdit(PageStyle.Update, line);
			Assert.NotEmpty(all.Tables["ST_APPLY_BILL_DETAIL"].Select("ABD_ID = " + line));
			// The shop user's edit loads its own line, but not the center's line.
			Assert.Empty(all.Tables["ST_APPLY_BILL_DETAIL"].Select("ABD_ID = " + centerLine));
			all = Open<AllQueJianDataSet>(Shop);
			Assert.True(all.Post(PageStyle.Update, Form("ST_APPLY_BILL_DETAIL.ABD_ID.0", line, "ST_APPLY_BILL_DETAIL.ABD_NOTE.0", "wait for supplier")));
			Assert.Equal("wait for supplier", Scalar("SELECT ABD_NOTE FROM ST_APPLY_BILL_DETAIL WHERE ABD_ID = " + line));
			all = Open<AllQueJianDataSet>(Shop);
			// A note posted to the center's line throws, and the stored note stays null.
			Assert.ThrowsAny<Exception>(() => all.Post(PageStyle.Update, Form("ST_APPLY_BILL_DETAIL.ABD_ID.0", centerLine, "ST_APPLY_BILL_DETAIL.ABD_NOTE.0", "by the shop")));
			Assert.Equal(DBNull.Value, Scalar("SELECT ABD_NOTE FROM ST_APPLY_BILL_DETAIL WHERE ABD_ID = " + centerLine));
			Assert.Equal("../Library/WebListPage.aspx?Source=QueJian", all.GetDefaultPage(PageStyle.Update, true));
			// KT and QT reports are built directly, without Open, since GetDefaultPage here needs
			// no request or user.
			Assert.Equal("../Library/WebListPage.aspx?Source=KTQueJian", new KTQueJianDataSet().GetDefaultPage(PageStyle.Update, true));
			Assert.Equal("../Library/WebListPage.aspx?Source=QTQueJian", new QTQueJianDataSet().GetDefaultPage(PageStyle.Update, true));
		}

		/// <summary>
		/// A pending application is found by shop filter, edited by adding a line, and made into a
		/// slip. A second application is closed through FinishBillPage.
		/// </summary>
		[Fact]
		public void PendingApplicationIsListedExtendedAndMadeIntoSlips()
		{
			ClearPending();
			string id = Pending("P001", "压缩机", 120, 2);
			ApplySparesInHeadDataSet ds = Open<ApplySparesInHeadDataSet>(Head);
			ds.FillList(Form("AB_SHOP_ID", "3"));
			// Exactly one row is listed, because ClearPending set aside every other pending
			// application.
			Assert.Single(ds.Tables["ST_APPLY_BILL"].Rows);
			ds = Open<ApplySparesInHeadDataSet>(Head);
			ds.FillEdit(PageStyle.Update, id);
			// Opening the edit form fills ABD_NUM1 with head office's current stock of the part.
			Assert.Equal(Stock("ST_STOCK_TRACK_CENTER_NEW", 1, "P001"), ds.Tables["ST_APPLY_BILL_DETAIL"].Rows[0]["ABD_NUM1"]);
			ds = Open<ApplySparesInHeadDataSet>(Head);
			// ABD_ID "-1" adds a new detail line. The line's ABD_NUM4 is then set to its full
			// quantity of 4.
			Assert.True(ds.Post(PageStyle.Update, Form("ST_APPLY_BILL.AB_ID.0", id, "ST_APPLY_BILL_DETAIL.ABD_ID.0", "-1",
				"ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", "P005", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NAME.0", "温控器", "ST_APPLY_BILL_DETAIL.ABD_NUM.0", "4")));
			Assert.Equal(4, Number("SELECT ABD_NUM4 FROM ST_APPLY_BILL_DETAIL WHERE ABD_INVOICE_NO = 'P005' AND ABD_AB_ID = " + id));

			RunPage("ConfirmCreateOrderBillPage", Head, "ID=" + id);
			Assert.Equal("已发放", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			// The new line is printed on the slip with all 4 units.
			Assert.Equal(4, Number("SELECT O.ABD_PRINT_NUM FROM ST_ORDER_BILL_DETAIL O JOIN ST_APPLY_BILL_DETAIL A ON O.ABD_APPLY_ID = A.ABD_ID WHERE A.ABD_INVOICE_NO = 'P005' AND A.ABD_AB_ID = " + id));

			string other = Pending("P002", "门封条", 25, 1);
			Assert.Equal("/Library/WebListPage.aspx?Source=ApplyBillInHead", RunPage("FinishBillPage", Head, "ID=" + other));
			Assert.Equal("已发放", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL_HISTORY WHERE AB_ID = " + other));
			// The closed application's detail is in history, with one "撤销" log row.
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM ST_APPLY_DETAIL_LOG JOIN ST_APPLY_BILL_DETAIL_HISTORY ON ABD_ID = LOG_ABD_ID WHERE LOG_OPR = '撤销' AND ABD_AB_ID = " + other));
		}

		/// <summary>
		/// Force-closing with a note archives the application with status "已发放" and removes its
		/// live details. It also sends a message, whose note holds the order ID, to users 4 and 5.
		/// </summary>
		[Fact]
		public void ForceCloseArchivesAndTellsReceiverAndParentFinance()
		{
			string id = Pending("P002", "门封条", 25, 1);
			FinishApplySparesInHeadDataSet ds = Open<FinishApplySparesInHeadDataSet>(Head);
			ds.FillEdit(PageStyle.Update, id);
			ds = Open<FinishApplySparesInHeadDataSet>(Head);
			Assert.True(ds.Post(PageStyle.Update, Form("ST_APPLY_BILL.AB_ID.0", id, "ST_APPLY_BILL.AB_NOTE.0", "closed by head office")));
			Assert.Equal("closed by head office", Scalar("SELECT AB_NOTE FROM ST_APPLY_BILL_HISTORY WHERE AB_STATUS = '已发放' AND AB_ID = " + id));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));
			// string_agg and ::text are PostgreSQL syntax. Ordering by receiver ID makes the
			// joined text deterministic.
			Assert.Equal("4,5", Scalar("SELECT string_agg(MSGP_RECEIVER_ID::text, ',' ORDER BY MSGP_RECEIVER_ID) FROM SYS_MESSAGE_PERSON JOIN SYS_MESSAGE ON MSG_ID = MSGP_MSG_ID " +
				"WHERE MSG_NOTE = '申请单号：' || (SELECT AB_ORDER_ID FROM ST_APPLY_BILL_HISTORY WHERE AB_ID = " + id + ")"));
			Assert.Equal("../Library/WebListPage.aspx?Source=ApplyBillInHead", ds.GetDefaultPage(PageStyle.Update, true));
		}

		/// <summary>
		/// Setting the static flag by hand makes head office appear to be creating slips already.
		/// Every entry point that creates or closes slips refuses with "并发操作", and a refusal leaves
		/// the flag set.
		/// </summary>
		[Fact]
		public void SlipCreationAndForceCloseShareTheBusyFlag()
		{
			string id = Pending("P002", "门封条", 25, 1);
			OrderBillInHeadDataSet.fIsCreating = true;
			try
			{
				Assert.Equal("并发操作", Assert.Throws<ErrorPageException>(() => RunPage("CreateOrderBillPage", Head, "")).ErrorTitle);
				Assert.Equal("并发操作", Assert.Throws<ErrorPageException>(() => RunPage("FinishBillPage", Head, "ID=" + id)).ErrorTitle);
				Assert.Equal("并发操作", Assert.Throws<ErrorPageException>(() => RunPage("ConfirmCreateOrderBillPage", Head, "ID=" + id)).ErrorTitle);
				FinishApplySparesInHeadDataSet ds = Open<FinishApplySparesInHeadDataSet>(Head);
				Assert.Throws<ErrorPageException>(() => ds.Post(PageStyle.Update, Form("ST_APPLY_BILL.AB_ID.0", id, "ST_APPLY_BILL.AB_NOTE.0", "")));
				Assert.True(OrderBillInHeadDataSet.fIsCreating);
			}
			finally
			{
				// The flag is reset even if an assertion fails, since a stuck flag would block
				// slip creation in every later test.
				OrderBillInHeadDataSet.fIsCreating = false;
			}
			// The refused calls left the application untouched in "在总部". A normal run afterwards
			// completes and clears the flag.
			Assert.Equal("在总部", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			RunPage("ConfirmCreateOrderBillPage", Head, "ID=" + id);
			Assert.False(OrderBillInHeadDataSet.fIsCreating);
		}

		[Fact]
		public void SlipCreationNeedsTheRight()
		{
			// User 4, the center finance user, lacks the right to create slips.
			Assert.Equal("权限不足", Assert.Throws<ErrorPageException>(() => RunPage("CreateOrderBillPage", CenterFinance, "")).ErrorTitle);
		}
	}
}
