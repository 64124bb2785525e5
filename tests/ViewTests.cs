/*
 * For each alias and style, builds the data set through Registry, fills it as user 1 of
 * organisation 1, and transforms its XML with the view from web/Views. It then checks a marker in
 * the HTML: list pages show "共", insert pages have the first detail line's quantity field, and the
 * pending application's detail shows its P002 row.
 */
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Elderel.Library2.Data;
using Elderel.Library2.Web;
using Xunit;
using static Spares.Tests.Site;

namespace Spares.Tests
{
	/// <summary>The site's views render each list and insert page, and head office's pending application, from the data set's XML.</summary>
	public class ViewTests
	{
		[Fact]
		public void ListsAndFormsRender()
		{
			string id = Pending("P002", "门封条", 25, 1);
			foreach (string alias in new[] { "ApplySparesCenter", "ApplySparesShop", "ApplySparesHead", "ApplyOldSparesBackCenter", "ApplyBillInHead",
				"OrderBillInHead", "OrderPackInHead", "Package", "SparesStockInShop", "SendPackageNoList", "QueJian" })
				foreach (PageStyle style in new[] { PageStyle.List, PageStyle.Insert, PageStyle.Detail })
				{
					if (style == PageStyle.Detail && alias != "ApplyBillInHead") continue;
					Request("Source=" + alias);
					XmlDataSet ds = Registry.CreateDataSet(alias);
					// An empty view name means the alias has no page for that style, so it is
					// skipped.
					if (ds.GetXslFile(style, true) == "") continue;
					ds.Info = new UserInfo(Head, 1);
					if (style == PageStyle.List) ds.FillList(Form()); else ds.FillEdit(style, style == PageStyle.Detail ? id : null);
					ds.SetPageInfo("SOURCE", alias);
					XslCompiledTransform view = new XslCompiledTransform();
					// The path climbs four levels from the test output folder to reach the site's
					// views.
					view.Load(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../web/Views", ds.GetXslFile(style, true)));
					StringWriter html = new StringWriter();
					view.Transform(XmlReader.Create(new StringReader(ds.GetXml())), null, html);
					Assert.Contains(style == PageStyle.List ? "共" : style == PageStyle.Insert ? "ST_APPLY_BILL_DETAIL.ABD_NUM.0" : "<td>P002</td><td>0</td>", html.ToString());
				}
		}
	}
}
