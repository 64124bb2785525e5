/*
 * Receives send bills for a repair center, pointing the stock-in of SparesStockInBase at the
 * center's track, stock bill and stock detail tables.
 */
using System.Web;

using Elderel.Library2.Data;


namespace Elderel.AlviZo.Data
{
	/// <summary>
	/// 配件收货数据集(维修中心)
	/// </summary>
	[DataSetAttribute(SparesStockInCenter.CLASS_ALIAS_NAME,Description="维修中心配件收货",Author="Developer",CreateDate="2004-07-11")]
	public class SparesStockInCenter : SparesStockInBase
	{
		public const string CLASS_ALIAS_NAME = "SparesStockInCenter";
		/// <summary>
		/// 构造函数
		/// </summary>
		public SparesStockInCenter() : base()
		{
			// These names must be set here, because the base constructor leaves them unset.
			this.TrackName = "ST_STOCK_TRACK_CENTER_NEW";
			this.StockName = "ST_STOCK_BILL_CENTER_NEW";
			this.StockDetailName = "ST_STOCK_DETAIL_CENTER_NEW";
		}
	}
}
