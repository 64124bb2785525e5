/*
 * Handles a request that sends the application bills named by the ID query value through
 * ApplySparesHeadDataSet.SendToHead, then redirects to the RetURL query value if it passes a
 * local-address check. InitializeData creates the data set that SetData later casts and uses.
 * ProcessPage runs SetData before it checks RetURL, so the send has already happened when a
 * missing or rejected return address produces the error page.
 */
namespace Elderel.AlviZo.Data
{
	using System.Web.UI;
	using Elderel.Library2.Web;
	using Elderel.Library2.Data;
	using Elderel.Library2.Exceptions;

	[WebPageAttribute("ApplySparesHeadSendPage", Description="总部替维修中心配件申请发送", Author="rroe", CreateDate="2004-07-08")]
	public class ApplySparesHeadSendPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "ApplySparesHeadSendPage";
		
		public ApplySparesHeadSendPage(Page webPage):base(webPage)
		{}

		protected override void InitializeData()
		{
			base.InitializeData ();
			Source = new ApplySparesHeadDataSet();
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
			// If Source is not an ApplySparesHeadDataSet, the send is skipped without an error and
			// ProcessPage still goes on to the redirect.
			ApplySparesHeadDataSet ds = Source as ApplySparesHeadDataSet;
			if(ds != null)
				ds.SendToHead(queryIds);
		}

		protected override void ProcessPage()
		{
			SetData();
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
