/*
 * Lists send package numbers with their receiving shop from the V_SEND_PACKAGE_NO view, rendered
 * through one list stylesheet. Rows are limited by a company-type data right on AB_RECEIVE_SHOP.
 * When the request carries StockInSource, its value is passed on in a one-row EB_CONFIG table, the
 * same shape that SparesStockInBase builds from its alias.
 */
using System.Data;
using System.Web;
using System.Collections.Specialized;

using Elderel.Library2.Utility;
using Elderel.Library2.Data;
using Elderel.Library2.Web;
using Elderel.Library2.Right;
using Elderel.Library2.Exceptions;
using Elderel.Model2.WorkFlow;

namespace Elderel.AlviZo.Data
{
	/// <summary>
	/// 配件收货箱号列表数据集
	/// </summary>
	[DataSetAttribute(SendPackageNoListDataSet.CLASS_ALIAS_NAME,Description="配件收货箱号列表",Author="Developer",CreateDate="2004-07-11")]
	public class SendPackageNoListDataSet : XmlDataSet
	{
        public const string CLASS_ALIAS_NAME = "SendPackageNoList";
		
		private const string CHAR_ORDER_FIELD_NAME = "AB_PACKAGE_NO";
		/// <summary>
		/// xsl文件名称
		/// </summary>
		private  string[] IeXslFiles = {"","","","","","SparesStockIn/SendPackageNoList.xslt"};
		
		/// <summary>
		/// 文本方式下排序字段
		/// </summary>
		private string[] fFieldNames = new string[]{CHAR_ORDER_FIELD_NAME};

		/// <summary>
		/// 构造函数
		/// </summary>
		public SendPackageNoListDataSet()
		{
			this.ViewInfo = new SQLTableInfo(
				"AB_PACKAGE_NO,AB_RECEIVE_SHOP",
				"AB_PACKAGE_NO,AB_RECEIVE_SHOP",
				"V_SEND_PACKAGE_NO",
				this);
			this.SupportData=true;
			this.MidSearchFields.Add("V_SEND_PACKAGE_NO","AB_RECEIVE_SHOP","收货方","OG");
		}
		
		#region 数据权限相关
		protected override void SetRightProperties(DataRightEventArgs e)
		{
			// Data rights for this list are keyed on the receiving shop column.
			e.RightType= "com";
            e.OwnerField = "AB_RECEIVE_SHOP";
		}
		#endregion
		#region 表层相关
		protected override void AddCodeTable(StringCollection codeTables)
		{
			base.AddCodeTable(codeTables);
			AddConfigTable();
		}

		/// <summary>
		/// 添加配置表
		/// </summary>
		private void AddConfigTable()
		{
			string stSource = this.Request.QueryString["StockInSource"];
			// A missing or empty StockInSource adds no EB_CONFIG table at all, rather than a row
			// with an empty value.
			if(stSource==null || stSource.Length<1)
				return ;
			DataTable config = DataSetUtil.CreateDataTable("EB_CONFIG",new string[]{"ST_SOURCE"});
			config.Rows.Add(new object[]{stSource});
			this.Tables.Add(config);
		}
		#endregion

		/// <summary>
		/// 文本方式下的排序字段
		/// </summary>
		public override string CharOrderFieldName
		{
			get { return CHAR_ORDER_FIELD_NAME; }
		}
		/// <summary>
		/// 返回xsl文件名称
		/// </summary>
		/// <param name="style"></param>
		/// <param name="isIe"></param>
		/// <returns></returns>
		public override string GetXslFile(PageStyle style,bool isIe)
		{
			// Only style 5 maps to a stylesheet; styles 0 to 4 give an empty name.
			return IeXslFiles[(int)style];
		}
		/// <summary>
		/// 查询方式为Arr时的数组下标所表示的字段
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public override string GetOrderFieldName(int index)
		{
			// With a one-entry array, every index, in range or not, resolves to AB_PACKAGE_NO.
			if(index<1 || index>=fFieldNames.Length)
				return fFieldNames[0];
			return fFieldNames[index];
		}
	}
}
