/*
 * Creates order bills through OrderBillInHeadDataSet.CreateOrderBill for a logged-in user and then
 * redirects to the fixed OrderBillInHead list page. No query values are read, so every request to
 * this page runs the creation.
 */
namespace Elderel.AlviZo.Data
{
    using System.Web.UI;
    using Elderel.Library2.Web;
    using Elderel.Library2.Data;
    using Elderel.Library2.Exceptions;

    #region OrderBillInHeadPage
	[WebPageAttribute("CreateOrderBillPage", Description="总部生成发放单", Author="jdoe", CreateDate="2004-07-08")]
	public class CreateOrderBillPage : WebBaseXmlPage
	{
		public const string CLASS_ALIAS_NAME = "CreateOrderBillPage";
		
		public CreateOrderBillPage(Page webPage):base(webPage)
		{
			this.SupportLogin = true;
		}

		protected override void InitializeData()
		{
			base.InitializeData ();
			Source = new OrderBillInHeadDataSet();
		}

		protected override void SetData()
		{
			OrderBillInHeadDataSet ds = Source as OrderBillInHeadDataSet;
			if(ds != null)
				ds.CreateOrderBill();
		}

		protected override void ProcessPage()
		{
			SetData ();
			// The return address is fixed here, unlike the send pages, which take it from RetURL.
			Response.Redirect("../Library/WebListPage.aspx?Source=OrderBillInHead");
		}
	}
	#endregion OrderBillInHeadPage

}
