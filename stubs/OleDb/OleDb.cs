// Stand-in for the Jet 4.0 OLE DB provider, which exists only on Windows, and for Mono's System.Data.OleDb,
// which is not implemented. An .mdb file here is a SQLite database; these types hand the work to
// Mono.Data.Sqlite. Only the members that the utility calls are here.
namespace System.Data.OleDb
{
	using System.Collections.Generic;
	using System.Data.Common;
	using System.IO;
	using System.Text.RegularExpressions;
	using Mono.Data.Sqlite;

	public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
	{
		public string Provider
		{
			get { return (string)this["Provider"]; }
			set { this["Provider"] = value; }
		}

		public string DataSource
		{
			get { return (string)this["Data Source"]; }
			set { this["Data Source"] = value; }
		}

		public bool PersistSecurityInfo
		{
			get { return (bool)this["Persist Security Info"]; }
			set { this["Persist Security Info"] = value; }
		}
	}

	public sealed class OleDbSchemaGuid
	{
		public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
		public static readonly Guid Indexes = new Guid("c8b5221e-5cf3-11ce-ade5-00aa0044773d");
	}

	public sealed class OleDbConnection
	{
		private const string IndexColumns = "TABLE_CATALOG TABLE_SCHEMA TABLE_NAME INDEX_CATALOG INDEX_SCHEMA INDEX_NAME PRIMARY_KEY UNIQUE CLUSTERED TYPE FILL_FACTOR INITIAL_SIZE NULLS SORT_BOOKMARKS AUTO_UPDATE NULL_COLLATION ORDINAL_POSITION COLUMN_NAME COLUMN_GUID COLUMN_PROPID COLLATION CARDINALITY PAGES FILTER_CONDITION INTEGRATED";

		private readonly string dataSource;
		private readonly SqliteConnection connection;
		private readonly List<string> attached = new List<string>();

		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			dataSource = (string)builder["Data Source"];

			SqliteConnectionStringBuilder sqliteBuilder = new SqliteConnectionStringBuilder();
			sqliteBuilder.DataSource = dataSource;
			// Jet opens only a file that exists; SQLite would create a new one.
			sqliteBuilder.FailIfMissing = true;
			connection = new SqliteConnection(sqliteBuilder.ConnectionString);
		}

		public string DataSource
		{
			get { return dataSource; }
		}

		public ConnectionState State
		{
			get { return connection.State; }
		}

		public void Open()
		{
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
			attached.Clear();
		}

		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			if (schema == OleDbSchemaGuid.Tables)
				return Schema("TABLE_CATALOG TABLE_SCHEMA TABLE_NAME TABLE_TYPE",
					"SELECT * FROM (SELECT name AS TABLE_NAME, CASE WHEN name LIKE 'sqlite!_%' ESCAPE '!' THEN 'SYSTEM TABLE' WHEN type = 'view' THEN 'VIEW' ELSE 'TABLE' END AS TABLE_TYPE " +
					"FROM sqlite_master WHERE type IN ('table', 'view')) WHERE @type IS NULL OR TABLE_TYPE = @type", restrictions[3]);
			if (schema == OleDbSchemaGuid.Indexes)
				// One row for each column of each index, in the index's column order.
				return Schema(IndexColumns,
					"SELECT m.name AS TABLE_NAME, l.name AS INDEX_NAME, l.origin = 'pk' AS PRIMARY_KEY, l.[unique] AS [UNIQUE], i.seqno + 1 AS ORDINAL_POSITION, i.name AS COLUMN_NAME " +
					"FROM sqlite_master m, pragma_index_list(m.name) l, pragma_index_info(l.name) i WHERE m.type = 'table' ORDER BY m.name, l.name, i.seqno", null);
			throw new NotSupportedException(schema.ToString());
		}

		private DataTable Schema(string columns, string sql, object type)
		{
			DataTable table = new DataTable();
			foreach (string column in columns.Split(' '))
				table.Columns.Add(column, column == "PRIMARY_KEY" || column == "UNIQUE" ? typeof(bool) : typeof(object));

			using (SqliteCommand command = new SqliteCommand(sql, connection))
			{
				command.Parameters.AddWithValue("@type", type ?? DBNull.Value);
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						DataRow row = table.Rows.Add();
						for (int i = 0; i < reader.FieldCount; i++)
							row[reader.GetName(i)] = reader.GetValue(i);
					}
				}
			}
			return table;
		}

		/// <summary>
		/// Jet reads [file].[table] as a table of another database file: each such file is attached under
		/// that same name, once per open connection, so that the statement runs as written.
		/// </summary>
		internal SqliteCommand Prepare(string sql)
		{
			foreach (Match match in Regex.Matches(sql, @"\[([^\]]+)\]\.\["))
			{
				string file = match.Groups[1].Value;
				// A name that is no file, such as a table, is left to the statement.
				if (attached.Contains(file) || !File.Exists(file))
					continue;
				using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS @file", connection))
				{
					attach.Parameters.AddWithValue("@file", file);
					attach.ExecuteNonQuery();
				}
				attached.Add(file);
			}
			return new SqliteCommand(sql, connection);
		}
	}

	public sealed class OleDbCommand
	{
		private readonly string commandText;
		private readonly OleDbConnection connection;

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			this.commandText = commandText;
			this.connection = connection;
		}

		internal SqliteCommand Prepare()
		{
			return connection.Prepare(commandText);
		}

		// Each statement is disposed once run: SQLite keeps a file open while a statement on it lives,
		// and Jet's Close releases the file.
		public int ExecuteNonQuery()
		{
			using (SqliteCommand command = Prepare())
				return command.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			using (SqliteCommand command = Prepare())
				return command.ExecuteScalar();
		}
	}

	public sealed class OleDbDataAdapter
	{
		private bool acceptChangesDuringFill = true;

		public bool AcceptChangesDuringFill
		{
			get { return acceptChangesDuringFill; }
			set { acceptChangesDuringFill = value; }
		}

		public OleDbCommand SelectCommand { get; set; }

		public DataTable[] FillSchema(DataSet dataSet, SchemaType schemaType, string srcTable)
		{
			using (SqliteCommand command = SelectCommand.Prepare())
			{
				SqliteDataAdapter adapter = new SqliteDataAdapter(command);
				adapter.AcceptChangesDuringFill = acceptChangesDuringFill;
				return adapter.FillSchema(dataSet, schemaType, srcTable);
			}
		}
	}
}
