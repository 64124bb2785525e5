/*
 * Loads the ST_PACKAGE row whose package number equals the given condition, for a package
 * selection page.
 */
using System;
using Elderel.Library2.Data;

namespace Elderel.AlviZo.Data
{
	[DataSet("SelectPackage",Description="选择箱号",Author	= "dev", CreateDate = "2004-8-19")]
	public class SelectPackageDataSet:SelectItemsBaseDataSet
	{
		public const string CLASS_ALIAS_NAME = "SelectPackage";
		public SelectPackageDataSet():base()
		{
		}

		public override void SetData(string condition)
		{
			SQLTableInfo info = new SQLTableInfo();
			// The whole condition is taken as one package number with its single quotes doubled,
			// not as a SQL clause.
			string sql = string.Format("SELECT * FROM ST_PACKAGE where PK_PACKAGE_NO='{0}'",Convert.ToString((object)condition).Replace("'", "''"));
			info.ChangeSql(sql,"ST_PACKAGE",DbConnection,this);		
		}

		

	}
}
