/*
 * Receives send bills for a repair station, pointing the stock-in of SparesStockInBase at the
 * shop's track, stock bill and stock detail tables.
 */
using System.Web;

using Elderel.Library2.Data;


namespace Elderel.AlviZo.Data
{
	/// <summary>
	/// 配件收货数据集(维修站)
	/// </summary>
	[DataSetAttribute(SparesStockInShop.CLASS_ALIAS_NAME,Description="维修站配件收货",Author="Developer",CreateDate="2004-07-11")]
	public class SparesStockInShop : SparesStockInBase
	{
		public const string CLASS_ALIAS_NAME = "SparesStockInShop";
		/// <summary>
		/// 构造函数
		/// </summary>
		public SparesStockInShop() : base()
		{
			// As in SparesStockInCenter, setting the names here gives Stock its tables, because
			// the base constructor leaves them unset.
			this.TrackName = "ST_STOCK_TRACK_SHOP_NEW";
			this.StockName = "ST_STOCK_BILL_SHOP_NEW";
			this.StockDetailName = "ST_STOCK_DETAIL_SHOP_NEW";
		}
	}
}
