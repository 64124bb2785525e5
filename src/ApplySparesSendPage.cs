/*
 * Sends a maintenance-center spare-parts application bill: the ID query value goes unchanged to
 * ApplySparesCenterDataSet.SendBill, and the user is then redirected to RetURL once it passes the
 * local-address check.
 */
namespace Elderel.AlviZo.Data
{
	using System.Web.UI;
	using Elderel.Library2.Web;
	using Elderel.Library2.Data;
	using Elderel.Library2.Exceptions;
    
	[WebPageAttribute("ApplySparesSend", Description="维修中心配件申请发送", Author="rroe", CreateDate="2004-07-08")]
	public class ApplySparesSendPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "ApplySparesSend";
		public ApplySparesSendPage(Page webPage):base(webPage)
		{}

		protected override void InitializeData()
		{
			base.InitializeData ();
			Source = new ApplySparesCenterDataSet();
		}

		protected override void SetData()
		{
			string queryIds = Request.QueryString["ID"];
			if(queryIds == null)
			{
				ErrorPageException errEx = new ErrorPageException();
				errEx.ErrorTitle = "数据错误";
				errEx.ErrorBody = "申请单ID为空";
				throw errEx;
			}
			ApplySparesCenterDataSet ds = Source as ApplySparesCenterDataSet;
			if(ds != null)
				ds.SendBill(queryIds);
		}

		protected override void ProcessPage()
		{
			SetData ();
			// A missing or bad RetURL shows an error, and the bill has already been sent by then.
			string retUrl = Request.QueryString["RetURL"];
			if(retUrl == null || !IsLocalUrl(retUrl))
			{
				ErrorPageException errEx = new ErrorPageException();
				errEx.ErrorTitle = "数据错误";
				errEx.ErrorBody = "返回地址无效";
				throw errEx;
			}
			Response.Redirect(retUrl);
		}

		private static bool IsLocalUrl(string url)
		{
			foreach(char c in url)
				if(c < ' ' || c == '\\')
					return false;
			string trimmed = url.Trim();
			if(trimmed.StartsWith("//"))
				return false;
			int colon = trimmed.IndexOf(':');
			int end = trimmed.IndexOfAny(new char[] {'/', '?', '#'});
			return colon < 0 || (end >= 0 && colon > end);
		}
	}
}
