/*
 * Confirms one order bill from the web page. ProcessPage calls SetData, which reads the ID query
 * value and passes it to ConfirmFafang on the OrderBillInHeadDataSet that InitializeData set as
 * Source. It then redirects to the generic list page for the OrderBillInHead source.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Elderel.Library2.Data;
using Elderel.Library2.Exceptions;
using Elderel.Library2.Utility;
using Elderel.Library2.Web;


namespace Elderel.AlviZo.Data
{
	[WebPage("ConfirmFafangBillPage", Description = "发放确认", Author = "dev", CreateDate = "2004-07-08")]
	public class ConfirmFafangBillPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "ConfirmFafangBillPage";

		public ConfirmFafangBillPage(System.Web.UI.Page webPage)
			: base(webPage)
		{
			this.SupportLogin = true;
		}

		protected override void InitializeData()
		{
			base.InitializeData();
			this.Source = new OrderBillInHeadDataSet();
		}

		protected override void SetData()
		{
			string sKey = this.Request.QueryString["ID"];
			if (sKey == null)
			{
				ErrorPageException e = new ErrorPageException();
				e.ErrorTitle = "数据错误";
				e.ErrorBody = "申请单ID为空";
				throw e;
			}

			OrderBillInHeadDataSet ds = this.Source as OrderBillInHeadDataSet;
			if (ds != null)
				ds.ConfirmFafang(sKey);
		}
	
		protected override void ProcessPage()
		{
			// SetData runs before the redirect, so a missing ID or a failed confirm throws out of
			// ProcessPage and the redirect never happens.
			this.SetData();
			this.Response.Redirect("../Library/WebListPage.aspx?Source=OrderBillInHead");
		}
	}
}
