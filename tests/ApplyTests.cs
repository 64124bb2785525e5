using System;
using Elderel.AlviZo.Data;
using Elderel.Library2.Data;
using Xunit;
using static Spares.Tests.Site;

namespace Spares.Tests
{
	public class ApplyTests
	{
		[Fact]
		public void ShopApplicationSentToCenterStartsWorkflow()
		{
			string id = Apply<ApplySparesShopDataSet>(Shop, "P002", "门封条", 25, 2);
			Assert.Equal(50, Number("SELECT ABD_SUM FROM ST_APPLY_BILL_DETAIL WHERE ABD_AB_ID = " + id));
			string back = RunPage("ApplySparesShopSendCenterPage", Shop, "ID=" + id + "&RetURL=list.aspx");
			Assert.Equal("/list.aspx", back);
			Assert.Equal("在维修中心", Scalar("SELECT AB_STATUS FROM ST_APPLY_BILL WHERE AB_ID = " + id));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM WF_INSTANCE WHERE WF_MODEL_ID = 24 AND WF_BILL_ID = '" + id + "'"));
		}
	}
}
