// Replacement of the maker's framework library (Elderel.Library2), written for this project:
// field constraints, error objects, search fields and ids.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;

namespace Elderel.Library2.Data
{
	public class BaseErrorObject
	{
		public BaseErrorObject(string tableName, string fieldName, string errorMessage, int position)
		{
			TableName = tableName; FieldName = fieldName; ErrorMessage = errorMessage; Position = position;
		}
		public string TableName { get; }
		public string FieldName { get; }
		public string ErrorMessage { get; }
		public int Position { get; }
	}

	/// <summary>A check of one posted field; CheckError is true when the value is valid.</summary>
	public class BaseConstraint
	{
		public BaseConstraint(string tableName, string fieldName, string displayName)
		{
			TableName = tableName; FieldName = fieldName; DisplayName = displayName;
		}
		public string TableName { get; }
		public string FieldName { get; }
		public string DisplayName { get; }
		/// <summary>The data set that holds the constraint.</summary>
		public XmlDataSet DataSet { get; internal set; }
		public System.Data.DataSet PostDataSet { get { return DataSet.PostDataSet; } }
		public virtual bool CheckError(string value, int position) { return true; }
		public virtual string GetJavaScript() { return ""; }

		protected virtual string Message { get { return DisplayName + "输入错误"; } }

		public virtual BaseErrorObject NewErrorObject(int position)
		{
			return new BaseErrorObject(TableName, FieldName, Message, position);
		}
	}

	public class ConstraintList : List<BaseConstraint>
	{
		private readonly XmlDataSet fOwner;
		internal ConstraintList(XmlDataSet owner) { fOwner = owner; }

		public new void Add(BaseConstraint constraint)
		{
			constraint.DataSet = fOwner;
			base.Add(constraint);
		}
	}

	public class NotEmptyConstraint : BaseConstraint
	{
		public NotEmptyConstraint(string tableName, string fieldName, string displayName) : base(tableName, fieldName, displayName) { }
		public override bool CheckError(string value, int position) { return value.Trim().Length > 0; }
		protected override string Message { get { return DisplayName + "不能为空"; } }
	}

	/// <summary>An empty value passes; NotEmptyConstraint refuses it.</summary>
	public class IntConstraint : BaseConstraint
	{
		public IntConstraint(string tableName, string fieldName, string displayName) : base(tableName, fieldName, displayName) { }
		public override bool CheckError(string value, int position) { return value.Trim().Length == 0 || int.TryParse(value, out int _); }
		protected override string Message { get { return DisplayName + "必须是整数"; } }
	}

	public class IntRangeConstraint : BaseConstraint
	{
		private readonly int fMin, fMax;
		public IntRangeConstraint(string tableName, string fieldName, string displayName, int min, int max) : base(tableName, fieldName, displayName)
		{
			fMin = min; fMax = max;
		}
		public override bool CheckError(string value, int position)
		{
			return value.Trim().Length == 0 || int.TryParse(value, out int n) && n >= fMin && n <= fMax;
		}
		protected override string Message { get { return string.Format("{0}必须是{1}到{2}之间的整数", DisplayName, fMin, fMax); } }
	}

	public class MidSearchField
	{
		internal MidSearchField(string tableName, string fieldName, string displayName, string kind)
		{
			TableName = tableName; FieldName = fieldName; DisplayName = displayName; Kind = kind;
		}
		public string TableName { get; }
		public string FieldName { get; }
		public string DisplayName { get; }
		/// <summary>OG organisation, UR user, Ft or FTCODE part.</summary>
		public string Kind { get; }
	}

	public class MidSearchFields : List<MidSearchField>
	{
		public void Add(string tableName, string fieldName, string displayName, string kind)
		{
			Add(new MidSearchField(tableName, fieldName, displayName, kind));
		}

		/// <summary>Adds a code-to-name table (CODE_VALUE, CODE_NAME) named after each field.</summary>
		public void FillDataSet(System.Data.DataSet dataSet)
		{
			foreach (MidSearchField field in this)
			{
				if (dataSet.Tables.Contains(field.FieldName)) continue;
				string kind = field.Kind.ToUpperInvariant();
				string sql = kind == "OG" ? "SELECT ORG_ID AS CODE_VALUE, ORG_NAME AS CODE_NAME FROM SYS_ORGANIZATION ORDER BY ORG_ID"
					: kind == "UR" ? "SELECT USER_ID AS CODE_VALUE, USER_NAME AS CODE_NAME FROM UR_USERS ORDER BY USER_ID"
					: "SELECT FT_ID AS CODE_VALUE, FT_NAME AS CODE_NAME FROM SYS_FITTINGS ORDER BY FT_ID";
				Db.Fill(dataSet, field.FieldName, ((BaseDataSet)dataSet).DbConnection, sql);
			}
		}
	}

	public static class DateSpanSearch
	{
		/// <summary>Lets the list be searched from FIELD_FROM to FIELD_TO.</summary>
		public static void Add(StringCollection searches, string dateField)
		{
			if (!searches.Contains(dateField)) searches.Add(dateField);
		}
	}

	public static class UniIdProc
	{
		/// <summary>The next id for the table, from one database sequence.</summary>
		public static string Execute(IDbConnection conn, string tableName)
		{
			return Db.Scalar(conn, null, "SELECT nextval('UNI_ID')").ToString();
		}
	}
}
