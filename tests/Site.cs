using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Threading;
using System.Web;
using Elderel.Library2.Config;
using Elderel.Library2.Data;
using Elderel.AlviZo.Data;
using Elderel.Library2.Web;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spares.Tests
{
	/// <summary>Runs the data sets and pages the way the host pages join them, on the seeded database.</summary>
	public static class Site
	{
		public const int Head = 1, Center = 2, Shop = 3, CenterFinance = 4;
		private static readonly string fConnection = ConfigSetting.ConnectionString;

		static Site()
		{
			// Lets System.Web find its configuration outside a web host.
			AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
			AppDomain.CurrentDomain.SetData(".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location));
		}

		/// <summary>Starts a request with this query string.</summary>
		public static void Request(string query = "")
		{
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/Library/Page.aspx", query), new HttpResponse(new StringWriter()));
		}

		/// <summary>The user as the sign-in page keeps it: the user and the user's organisation.</summary>
		public static UserInfo SignedIn(int user)
		{
			return new UserInfo(user, Convert.ToInt32(Scalar("SELECT USER_ORG_ID FROM UR_USERS WHERE USER_ID = " + user)));
		}

		public static T Open<T>(int user, string query = "") where T : XmlDataSet, new()
		{
			Request(query);
			return new T { Info = SignedIn(user) };
		}

		public static NameValueCollection Form(params string[] fields)
		{
			NameValueCollection form = new NameValueCollection();
			for (int i = 0; i < fields.Length; i += 2) form.Add(fields[i], fields[i + 1]);
			return form;
		}

		/// <summary>Runs the WebBaseXmlPage with this alias as WebXmlPage.aspx does; returns where it redirected.</summary>
		public static string RunPage(string alias, int user, string query)
		{
			Request("Source=" + alias + "&" + query);
			try
			{
				Registry.CreatePage(alias, null).Run(SignedIn(user));
			}
			catch (ThreadAbortException)
			{
				Thread.ResetAbort();
			}
			return HttpContext.Current.Response.RedirectLocation;
		}

		public static object Scalar(string sql)
		{
			using (NpgsqlConnection conn = new NpgsqlConnection(fConnection))
			{
				conn.Open();
				using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
					return cmd.ExecuteScalar();
			}
		}

		public static DataTable Rows(string sql)
		{
			using (NpgsqlConnection conn = new NpgsqlConnection(fConnection))
			{
				DataTable table = new DataTable();
				new NpgsqlDataAdapter(sql, conn).Fill(table);
				return table;
			}
		}

		public static double Number(string sql)
		{
			return Convert.ToDouble(Scalar(sql));
		}

		/// <summary>A new application of the data set T with one line of part, through the insert form.</summary>
		public static string Apply<T>(int user, string part, string name, double price, int num, string repairOrder = "") where T : XmlDataSet, new()
		{
			T ds = Open<T>(user);
			bool saved = ds.Post(PageStyle.Insert, Form("ST_APPLY_BILL.AB_ID.0", "0", "ST_APPLY_BILL.AB_RECEIVE_SHOP.0", "2", "ST_APPLY_BILL.AB_NOTE.0", "test",
				"ST_APPLY_BILL_DETAIL.ABD_ID.0", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.0", part, "ST_APPLY_BILL_DETAIL.hdABD_INVOICE_NO.0", part,
				"ST_APPLY_BILL_DETAIL.ABD_INVOICE_NAME.0", name, "ST_APPLY_BILL_DETAIL.FT_PRICE3.0", price.ToString(),
				"ST_APPLY_BILL_DETAIL.ABD_NUM.0", num.ToString(), "ST_APPLY_BILL_DETAIL.ABD_RP_ID.0", repairOrder, "ST_APPLY_BILL_DETAIL.ABD_NOTE.0", "",
				"ST_APPLY_BILL_DETAIL.ABD_ID.1", "", "ST_APPLY_BILL_DETAIL.ABD_INVOICE_NO.1", "", "ST_APPLY_BILL_DETAIL.ABD_NUM.1", "", "ST_APPLY_BILL_DETAIL.ABD_RP_ID.1", ""));
			Assert.True(saved, ds.ErrorObjects.Count > 0 ? ds.ErrorObjects[0].ErrorMessage : "");
			return Scalar("SELECT MAX(AB_ID) FROM ST_APPLY_BILL").ToString();
		}
	
		/// <summary>A shop application of one part, sent to head office.</summary>
		public static string Pending(string part, string name, double price, int num)
		{
			string id = Apply<ApplySparesShopDataSet>(Shop, part, name, price, num);
			RunPage("ApplySparesShopSendHeadPage", Shop, "ID=" + id + "&RetURL=/list.aspx");
			return id;
		}

		/// <summary>Puts aside what earlier tests left pending, so that slips hold only this test's lines.</summary>
		public static void ClearPending()
		{
			Scalar("UPDATE ST_APPLY_BILL SET AB_STATUS = '搁置' WHERE AB_STATUS IN ('在总部', '缺件'); UPDATE ST_ORDER_BILL SET AB_STATUS = '搁置'");
		}

		public static string SlipOf(string applyId)
		{
			return Scalar("SELECT MAX(O.ABD_AB_ID) FROM ST_ORDER_BILL_DETAIL O JOIN ST_APPLY_BILL_DETAIL A ON O.ABD_APPLY_ID = A.ABD_ID WHERE A.ABD_AB_ID = " + applyId).ToString();
		}

		/// <summary>Packs every open line of the slip into box through the pack form, all it has left or num of each.</summary>
		public static bool Pack(string slip, string box, string num = null)
		{
			OrderPackInHeadDataSet ds = Open<OrderPackInHeadDataSet>(Head);
			NameValueCollection form = Form("ST_ORDER_BILL.AB_ID.0", slip, "ST_PACKAGE.PK_PACKAGE_NO.0", box, "ST_PACKAGE.PK_PKG_SEND_DATE.0", "");
			DataTable lines = Rows("SELECT ABD_ID, ABD_LEAVE_NUM, ABD_RECEIVE_COM FROM ST_ORDER_BILL_DETAIL WHERE ABD_AB_ID = " + slip);
			for (int i = 0; i < lines.Rows.Count; i++)
			{
				form.Add("ST_ORDER_BILL_DETAIL.ABD_ID." + i, lines.Rows[i][0].ToString());
				form.Add("ST_ORDER_BILL_DETAIL.ABD_SEND_NUM." + i, num ?? lines.Rows[i][1].ToString());
				form.Add("ST_ORDER_BILL_DETAIL.ABD_RECEIVE_COM." + i, lines.Rows[i][2].ToString());
			}
			return ds.Post(PageStyle.Update, form);
		}

		/// <summary>A pending shop application made into a slip, confirmed and packed into box; returns the application.</summary>
		public static string Packed(string part, string name, int num, string box)
		{
			ClearPending();
			string id = Pending(part, name, 100, num);
			RunPage("CreateOrderBillPage", Head, "");
			string slip = SlipOf(id);
			RunPage("ConfirmFafangBillPage", Head, "ID=" + slip);
			Assert.True(Pack(slip, box));
			return id;
		}
	}
}
