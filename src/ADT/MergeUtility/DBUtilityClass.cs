namespace Autodesk.ADT.MergeUtility
{
	using System.Data;
	using System.Text;

	/// <summary>
	/// This is a utility class for creating and manipulating databases, tables, etc...
	/// </summary>
	public class DBUtilityClass
	{
		/// <summary>
		/// This is the column definition using ADO code: In development
		/// </summary>
		/// <param name="column">Table Column</param>
		/// <returns>Column Definition String</returns>
		internal static string GenerateColumnDefinitionString(DataColumn column)
		{
			string strName = string.Format("[{0}]", column.ColumnName);

			System.Type columnType = column.DataType;
			string strType = string.Empty;
			if (columnType == System.Type.GetType("System.String"))
			{
				// Strings longer than 255 characters become MEMO; anything up to 255 keeps its
				// length, so MaxLength 50 gives "TEXT (50)".
				if (column.MaxLength > 255)
					strType = "MEMO";
				else
					strType = string.Format("TEXT ({0})", column.MaxLength.ToString());
			}
			else if (columnType == System.Type.GetType("System.Int32"))
				strType = "INT";
			else if (columnType == System.Type.GetType("System.Int16"))
				strType = "SMALLINT";
			else if (columnType == System.Type.GetType("System.Double"))
				strType = "DOUBLE";
			else if (columnType == System.Type.GetType("System.Single"))
				strType = "SINGLE";
			else if (columnType == System.Type.GetType("System.Boolean"))
				strType = "YESNO";
			else if (columnType == System.Type.GetType("System.Byte"))
				strType = "BYTE";
			else if (columnType == System.Type.GetType("System.Decimal"))
				strType = "DECIMAL";
			else if (columnType == System.Type.GetType("System.DateTime"))
				strType = "DATETIME";
			// LONG is Jet's long integer, the widest integer type that it has.
			else if (columnType == System.Type.GetType("System.Int64"))
				strType = "LONG";
			else if (columnType == System.Type.GetType("System.Guid"))
				strType = "GUID";
			else if (columnType == System.Type.GetType("System.Byte[]"))
				strType = "OLEOBJECT";
			else
				return string.Empty;

			// Empty UNIQUE or NOT NULL parts leave extra spaces, e.g. "[Name] TEXT (50)  NOT
			// NULL"; the SQL parser ignores them.
			return string.Format("{0} {1} {2} {3}", strName, 
				strType, column.Unique ? "UNIQUE" : string.Empty, column.AllowDBNull ? string.Empty : "NOT NULL");
		}

		/// <summary>
		/// This is the create table string using ADO code: In development
		/// </summary>
		/// <param name="table">Table Object</param>
		/// <returns>Create Table string</returns>
		internal static string GenerateCreateTableStatement(DataTable table)
		{
			if (table == null) return null;

			StringBuilder strQuery = new StringBuilder(string.Format("CREATE TABLE [{0}] (", table.TableName));

			DataColumnCollection cols = table.Columns;
			for (int i = 0; i < cols.Count; i++)
			{
				string strCol = GenerateColumnDefinitionString(cols[i]);
                // Only non-blank definitions are appended, each followed by a comma.
                if (strCol == null || strCol.Trim().Length != 0)
				    strQuery.Append(" ").Append(strCol).Append(",");
			}

			// Drops the trailing comma after the last column. With no usable columns it removes
			// the "(" instead.
			strQuery.Remove(strQuery.Length - 1, 1);
			strQuery.Append(")");

			return strQuery.ToString();
		}
	}
}
