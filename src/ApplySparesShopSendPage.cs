/*
 * Two pages that send a repair-shop spare-parts application bill, one to head office through
 * ApplySparesShopDataSet.SendToHead and one to the center through SendToCenter. Both require login
 * and set their own SubFunctionKey in InitializeData. In SetData each passes the ID query value
 * unchanged to the data set. Each then redirects to a RetURL that passes the same local-address
 * check as the other send pages. The two classes differ only in the key value and the send method
 * they call.
 */
namespace Elderel.AlviZo.Data
{
	using System.Web.UI;
	using Elderel.Library2.Web;
	using Elderel.Library2.Data;
	using Elderel.Library2.Exceptions;

	[WebPageAttribute("ApplySparesShopSendHeadPage", Description="维修站配件申请发送总部", Author="jdoe", CreateDate="2004-07-08")]
	public class ApplySparesShopSendHeadPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "ApplySparesShopSendHeadPage";
		
		public ApplySparesShopSendHeadPage(Page webPage):base(webPage)
		{
			this.SupportLogin = true;
		}

		protected override void InitializeData()
		{
			base.InitializeData ();
			Source = new ApplySparesShopDataSet();
			// The center page below sets "07" instead, and this key is the only difference between
			// the two pages' data setup.
			this.SubFunctionKey = "06";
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
			ApplySparesShopDataSet ds = Source as ApplySparesShopDataSet;
			// When Source is not an ApplySparesShopDataSet nothing is sent, yet ProcessPage still
			// redirects as if the send had happened.
			if(ds != null)
				ds.SendToHead(queryIds);
		}

		protected override void ProcessPage()
		{
			SetData ();
			// The bill has already been sent when RetURL is checked, so a missing or bad return
			// address shows an error after the send.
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

	[WebPageAttribute("ApplySparesShopSendCenterPage", Description="维修站配件申请发送维修中心", Author="jdoe", CreateDate="2004-07-08")]
	public class ApplySparesShopSendCenterPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "ApplySparesShopSendCenterPage";
		
		public ApplySparesShopSendCenterPage(Page webPage):base(webPage)
		{
			this.SupportLogin = true;
		}

		protected override void InitializeData()
		{
			base.InitializeData ();
			Source = new ApplySparesShopDataSet();
			this.SubFunctionKey = "07";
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
			ApplySparesShopDataSet ds = Source as ApplySparesShopDataSet;
			// Same flow as the head-office page above, except that the bills go to SendToCenter.
			if(ds != null)
				ds.SendToCenter(queryIds);
		}

		protected override void ProcessPage()
		{
			SetData ();
			// The bill has already been sent when RetURL is checked, so a missing or bad return
			// address shows an error after the send.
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
