namespace Autodesk.ADT.MergeUtility
{
	using Autodesk.Aec;
	using System;
	using System.Resources;
	using System.Data;
	using System.Collections;
	using System.Data.OleDb;
	using System.Windows.Forms;

	internal delegate void ThreadMessageDelegate(string message);
	internal delegate void ThreadMergeEndDelegate();

	/// <summary>
	/// This is the merge manager thread
	/// </summary>
	internal class MergeManagerThread
	{
		private class IndexData
		{
			public bool unique = false;
			public bool ignoreNulls = false;
			public bool ascending = true;
			public string columns;
		}

		private MergeManagerThread(){}
		public MergeManagerThread(System.Data.OleDb.OleDbConnection _sourceDBConnection, System.Data.OleDb.OleDbConnection _targetDBConnection)
		{
			sourceDBConnection = _sourceDBConnection;
			targetDBConnection = _targetDBConnection;
		}

		#region Private Members and Methods
		/// <summary>
		/// Returns a list of tables in the given database.
		/// </summary>
		/// <param name="dbConnection"></param>
		/// <returns>ArrayList</returns>
		internal ArrayList GetAllDbTableNames(System.Data.OleDb.OleDbConnection dbConnection)
		{
			ArrayList arTableNames = new ArrayList();
			// Restricting TABLE_TYPE to "TABLE" leaves out views and system tables.
			DataTable dt = dbConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new Object[4] { null, null, null, "TABLE" });

			// Names starting with ~TMPCLP are skipped; iMax is the length of that prefix (7).
			int iMax = "~TMPCLP".Length;
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				// Column 2 of the schema row is TABLE_NAME; names are upper-cased so that source
				// and target lists compare without regard to case.
				string s = dt.Rows[i].ItemArray[2].ToString().ToUpper();
				if (s.Length < iMax || s.Substring(0, iMax).CompareTo("~TMPCLP") != 0)
				{
					// Extra ADT_Db09_WorkingCopies.mdb table should not be counted
					arTableNames.Add(dt.Rows[i].ItemArray[2].ToString().ToUpper());
				}
			}

			// Sorted so both lists come out in the same order and Contains matches on the
			// upper-cased names.
			arTableNames.Sort();

			return arTableNames;
		}

		private ArrayList GetTargetTableIndexNames(string table)
		{
			ArrayList arIndexNames = new ArrayList();
			DataTable dt = targetDBConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new Object[4] { null, null, null, null });

			for (int i = 0; i < dt.Rows.Count; i++)
			{
				DataRow dr = dt.Rows[i];
				string name = dr.ItemArray[2].ToString().ToUpper();
				if (name.CompareTo(table.ToUpper()) == 0)
				{
					object [] items = dr.ItemArray;
					// Column 5 is INDEX_NAME. The schema returns one row per index column, so
					// duplicates are skipped.
					string index = items[5].ToString();

					// Some indexes can have the same name but may be a different index in a different table.
					// That is okay - the data set make think this is only one index, but the rows are a different
					// row set.  We don't care in this flavor of code.
					if (!arIndexNames.Contains(index))
						arIndexNames.Add(index);
				}
			}
			return arIndexNames;
		}

		private SortedList GetSourceTableIndexData(string table)
		{
			DataTable dt = sourceDBConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new Object[4] { null, null, null, null });

			SortedList arIndexData = new SortedList();
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				DataRow dr = dt.Rows[i];
				string name = dr.ItemArray[2].ToString().ToUpper();
				if (name.CompareTo(table.ToUpper()) == 0)
				{
					object [] items = dr.ItemArray;

					// Key off of the Index name.  Use it in the sorted list
					string indexName = items[5].ToString().ToUpper();
					// Column 17 is COLUMN_NAME. For a multi-column index each column arrives in
					// its own row. It is bracketed, as a name may hold a space or be a reserved word.
					string columnName = string.Format("[{0}]", items[17].ToString().ToUpper());

					int index = arIndexData.IndexOfKey(indexName);
					if (index >= 0)
					{
						// Just append the column name to the index columns
						IndexData indexData = arIndexData.GetByIndex(index) as IndexData;
						// Later rows for the same index extend the list, e.g. "[A]" then "[A],[B]",
						// giving CREATE INDEX ... ([A],[B]).
						indexData.columns = string.Format("{0},{1}", indexData.columns, columnName);
						arIndexData.SetByIndex(index, indexData);
					}
					else
					{
						// Add a new sorted list item with the index name as the key
						IndexData indexData = new IndexData();
						// Column 7 is the UNIQUE flag.
						if ( (bool)items[7] == true)
							indexData.unique = true;
						indexData.columns = columnName;
						arIndexData.Add(indexName, indexData);
					}
				}
			}

			return arIndexData;
		}

		/// <summary>
		/// Clears whatever indexes the new target tables already have, so that
		/// CreateNewTableIndexes can rebuild them from the source definitions without name clashes.
		/// Drop failures are ignored.
		/// </summary>
		private bool RemoveAllIndexesFromNewTables(ArrayList tables)
		{
			foreach (string table in tables)
			{
				PrintMessage(".");
				ArrayList indexNames = GetTargetTableIndexNames(table);
				foreach (string indexName in indexNames)
				{
					string dropIndexStr = string.Format("DROP INDEX [{0}] ON [{1}]", indexName, table);
					try
					{
						OleDbCommand cmd = new OleDbCommand(dropIndexStr, targetDBConnection);
						cmd.ExecuteNonQuery();
					}
					catch (Exception)
					{}
				}
			}
			return true;
		}

		/// <summary>
		/// Creates all indexes found in the given tables: Despite the fact that ADO.NET can fill a data set with
		/// table schema, it does NOT fill in the index information.  This means we get to do this manual craziness using
		/// the OleDbSchema calls and specific data set row mining.  Foo.
		/// </summary>
		/// <param name="tables"></param>
		/// <returns></returns>
		private bool CreateNewTableIndexes(ArrayList tables)
		{
			// Loop thru the new tables
			foreach (string table in tables)
			{
				PrintMessage(".");

				// Get the index data for this source table
				SortedList arIndexData = GetSourceTableIndexData(table);

				// Loop thru all indexes
				for (int i = 0; i < arIndexData.Count; i++)
				{
					IndexData indexData = arIndexData.GetByIndex(i) as IndexData;
					string indexName = arIndexData.GetKey(i) as string;
					string createIndexStr = string.Format("CREATE {0} INDEX [{1}] ON [{2}] ({3})", 
						indexData.unique ? "UNIQUE " : string.Empty, indexName, table, indexData.columns);
					try
					{
						OleDbCommand cmd = new OleDbCommand(createIndexStr, targetDBConnection);
						cmd.ExecuteNonQuery();
					}
					catch(SystemException)
					{
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Copies selected table schemas from the source to the target.
		/// </summary>
		/// <param name="tables"></param>
		/// <returns></returns>
		private bool CopyNewTableSchemas(ArrayList tables)
		{
			if (tables == null) return false;
			StringResourceManager resMgr = new StringResourceManager();
			string pmTbl = resMgr.GetString("LogMsgCreatingNewTables");

			PrintMessage(string.Format("\r\n\r\n{0}\r\n", pmTbl));
			ArrayList arBadNames = new ArrayList();

			foreach (string table in tables)
			{
				try
				{
					DataSet ds = new System.Data.DataSet();
					OleDbDataAdapter da = new OleDbDataAdapter();
					// Leaves the rows in the Added state, though FillSchema reads only the schema.
					da.AcceptChangesDuringFill = false;
					da.SelectCommand = new OleDbCommand("SELECT * FROM [" + table + "]", sourceDBConnection);
					// FillSchema reads the column types, lengths and nullability, but not the
					// indexes.
					da.FillSchema(ds, SchemaType.Source, table);

					string createTableStr = DBUtilityClass.GenerateCreateTableStatement(ds.Tables[0]);

					OleDbCommand cmd = new OleDbCommand(createTableStr, targetDBConnection);
					cmd.ExecuteNonQuery();

					// Log the msg for successful table
					string pmFmt = resMgr.GetString("LogMsgFormatNewTableCreated");
					PrintMessage("\r\n");
					PrintMessage(string.Format(pmFmt, table));
				}
				catch(Exception e)
				{
					System.Windows.Forms.MessageBox.Show(e.Message);
					// Failed tables are taken out of the shared list, so the data copy and index
					// steps that follow never touch them.
					arBadNames.Add(table);
				}
			}
			
			// We can't remove the items inside the foreach above - so to cull the bad names, we do it here.
			foreach (string table in arBadNames)
			{
				tables.Remove(table);
			}

			return true;
		}

		/// <summary>
		/// Copies Data from newly created tables into target.   This includes the ~OID table
		/// </summary>
		/// <param name="tables"></param>
		/// <returns></returns>
		internal bool CopyNewTablesData(ArrayList tables)
		{
			if (tables == null) return false;
			StringResourceManager resMgr = new StringResourceManager();
			string pmTbl = resMgr.GetString("LogMsgCopyNewTableData");

			PrintMessage(string.Format("\r\n\r\n{0}\r\n", pmTbl));
			

			foreach (string table in tables)
			{
				// Copy the existing Rows
				string copyRowsStr = string.Format("INSERT INTO [{0}] SELECT * FROM [{1}].[{0}]", table, sourceDBConnection.DataSource);
				OleDbCommand cmd = new OleDbCommand(copyRowsStr, targetDBConnection);
				try
				{
					int numRecordsCopied = cmd.ExecuteNonQuery();

					// Log the msg for successful table copy
					string pmFmt = resMgr.GetString("LogMsgFormatNumAddedRecords");
					PrintMessage("\r\n");
					PrintMessage(string.Format(pmFmt, numRecordsCopied.ToString(), table));
				}
				catch(SystemException e)
				{
					System.Windows.Forms.MessageBox.Show(e.Message);
				}
			}

			return true;
		}

		/// <summary>
		/// Adds new rows to the target tables
		/// </summary>
		/// <param name="tables"></param>
		/// <returns></returns>
		private bool AppendRowsToExistingTables(ArrayList tables)
		{
			if (tables == null) return false;
			StringResourceManager resMgr = new StringResourceManager();
			string pmTbl = resMgr.GetString("LogMsgAppendingNewRecords");
			PrintMessage(string.Format("\r\n\r\n{0}\r\n", pmTbl));

			foreach (string table in tables)
			{
				int rows = AppendRows(table);
				if (rows > 0)
				{
					string pmFmt = resMgr.GetString("LogMsgFormatNumAppendedRecords");
					PrintMessage("\r\n");
					pmTbl = string.Format(pmFmt, rows.ToString(), table);
					PrintMessage(pmTbl);
				}
				else
				{
					PrintMessage(".");
				}
			}

			return true;
		}

		/// <summary>
		/// Deletes records to be replaced
		/// </summary>
		/// <param name="tables"></param>
		/// <returns></returns>
		private bool DeleteRecordsToBeReplaced(ArrayList tables)
		{
			if (tables == null) return false;

			foreach (string table in tables)
			{
				PrintMessage(".");
				try
				{
					// Removes target rows whose ID is in the source, unless the source marks that
					// row as not modified (MODIFIED = 0). The follow-up append then re-inserts
					// them from the source.
					string sqlStr = string.Format("DELETE FROM [{0}] WHERE ([ID] IN (SELECT [ID] FROM [{1}].[{0}])) AND ([ID] NOT IN (SELECT [ID] FROM [{1}].[{0}] WHERE [MODIFIED] = 0))", table, sourceDBConnection.DataSource);
					OleDbCommand cmd = new OleDbCommand(sqlStr, targetDBConnection);
					cmd.ExecuteNonQuery();
				}
				catch (SystemException)
				{
				}
			}
			return true;
		}

		/// <summary>
		/// The order matters: schemas first, then data, then indexes, so that rows copy without
		/// index checks. Existing tables get appended before the delete and reinsert, because the
		/// append sees only IDs absent from the target. Both connections are closed at the end, and
		/// the end delegate must be set.
		/// </summary>
		internal void MergeData()
		{
			ArrayList arSourceTables = GetAllDbTableNames(sourceDBConnection);
			ArrayList arTargetTables = GetAllDbTableNames(targetDBConnection);
			ArrayList arNewTables = new ArrayList();
			StringResourceManager resMgr = new StringResourceManager();

			// Determine which tables are new
			foreach (string table in arSourceTables)
			{
				// Both lists are upper-cased, so the names match regardless of case.
				if (!arTargetTables.Contains(table))
				{
					arNewTables.Add(table);
				}
			}

			// Create NEW tables
			CopyNewTableSchemas(arNewTables);
			CopyNewTablesData(arNewTables);


			string pmIx= resMgr.GetString("LogMsgCreatingIndexes");
			PrintMessage("\r\n");
			PrintMessage(pmIx);

			RemoveAllIndexesFromNewTables(arNewTables);
			CreateNewTableIndexes(arNewTables);

			PrintMessage("\r\n");
			// arTargetTables holds only tables that already existed, so new tables are never
			// appended twice.
			AppendRowsToExistingTables(arTargetTables);

			// Merge the Existing
			string pmTbl= resMgr.GetString("LogMsgUpdatingExistingRecords");
			PrintMessage(string.Format("\r\n\r\n{0}\r\n", pmTbl));

			DeleteRecordsToBeReplaced(arTargetTables);
			ReplaceUserModifiedRecords(arTargetTables);
			targetDBConnection.Close();
			sourceDBConnection.Close();
			pmTbl= resMgr.GetString("LogMsgDone");

			PrintMessage(string.Format("\r\n\r\n{0}\r\n", pmTbl));
			threadMergeEndDelegate();
		}

		private int AppendRows(string tableName)
		{
			int rows = 0;
			try
			{

				// Inserts only source rows whose ID is not already in the target; this needs an
				// [ID] column in each table. Any failure counts as 0 rows.
				string strSql = string.Format("INSERT INTO [{0}] SELECT * FROM [{1}].[{0}] WHERE [ID] NOT IN (SELECT [ID] FROM [{0}])", tableName, sourceDBConnection.DataSource);
				OleDbCommand iqry;
				iqry = new OleDbCommand(strSql, targetDBConnection);
				rows = iqry.ExecuteNonQuery();

			}
			catch (Exception)
			{
			}
			return rows;
		}


		#endregion
		#region Delegates and Events

		public ThreadMessageDelegate threadMessageDelegate;
		public ThreadMergeEndDelegate threadMergeEndDelegate;

		#endregion
		#region Helper Methods

		private bool ReplaceUserModifiedRecords(ArrayList tables)
		{
			if (tables == null) return false;

			foreach (string table in tables)
			{
				// The same insert as the append step; after DeleteRecordsToBeReplaced this brings
				// back the replaced rows from the source.
				AppendRows(table);
			}

			return true;
		}

		#endregion
		#region Event Functions
		#endregion
		#region Public Interface

		internal void PrintMessage(string message)
		{
			// Throws if no message delegate was assigned.
			threadMessageDelegate(message);
		}

		#endregion
		#region Private Members and Methods

		private System.Data.OleDb.OleDbConnection targetDBConnection;
		private System.Data.OleDb.OleDbConnection sourceDBConnection;

		#endregion
	}
}
