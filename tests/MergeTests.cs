/*
 * Calls the merge code through the helpers: a full MergeData run between two new files,
 * VerifyDatabaseTypes on three unusable pairs, and GenerateCreateTableStatement on a DataTable
 * built by hand. Connect reaches the static ConnectToDB by calling it with a null target, and
 * State reads the State property of the returned connection by reflection, because its type is not
 * named here.
 */
namespace Autodesk.ADT.MergeUtility.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Text;
	using System.Windows.Forms;
	using Xunit;

	public class MergeTests
	{
		private static object Connect(string path)
		{
			return Helpers.Call(null, "ConnectToDB", path);
		}

		private static ConnectionState State(object connection)
		{
			return (ConnectionState)connection.GetType().GetProperty("State").GetValue(connection);
		}

		[Fact]
		public void MergeAddsNewTablesAndRowsAndReplacesModifiedRows()
		{
			string folder = Helpers.NewFolder();
			string source = Helpers.Database(folder, "source.mdb", string.Format(Helpers.Source, " keynote "));
			string target = Helpers.Database(folder, "target.mdb", string.Format(Helpers.Target, "Keynote"));
			// The source connection is passed first, then the target.
			MergeManagerThread merge = (MergeManagerThread)Activator.CreateInstance(typeof(MergeManagerThread), Connect(source), Connect(target));
			StringBuilder log = new StringBuilder();
			bool ended = false;
			// MergeData runs on this thread, so ended is already true when it returns.
			merge.threadMessageDelegate = message => log.Append(message);
			merge.threadMergeEndDelegate = () => ended = true;

			merge.MergeData();

			Assert.True(ended);
			Assert.EndsWith(Helpers.Text("LogMsgDone") + "\r\n", log.ToString());
			// The table arrives as SHEETS, upper-cased, while each column keeps its declared type
			// text.
			Assert.Equal(new[] { "ID|INT", "SHEET NAME|TEXT (50)", "NOTE|MEMO" }, Helpers.Rows(target, "SELECT name, type FROM pragma_table_info('SHEETS')"));
			Assert.Equal(new[] { "1|A-101|first", "2|A-102|second" }, Helpers.Rows(target, "SELECT * FROM [SHEETS] ORDER BY [ID]"));
			// origin 'c' keeps only the indexes made by CREATE INDEX; both come across
			// upper-cased, and only IXSHEETID is unique.
			Assert.Equal(new[] { "IXSHEETID|1|ID", "IXSHEETNAME|0|SHEET NAME" },
				Helpers.Rows(target, "SELECT l.name, l.[unique], i.name FROM pragma_index_list('SHEETS') l, pragma_index_info(l.name) i WHERE l.origin = 'c' ORDER BY l.name"));
			// Row 1 is modified in the source and replaced; row 2 is not and stays; row 3 is new.
			Assert.Equal(new[] { "1|1|source 1", "2|0|target 2", "3|0|source 3" }, Helpers.Rows(target, "SELECT * FROM [Notes] ORDER BY [ID]"));
		}

		[Fact]
		public void TypeCheckFailsWithItsMessageAndClosesTheTarget()
		{
			string folder = Helpers.NewFolder();
			string keynote = Helpers.Database(folder, "keynote.mdb", string.Format(Helpers.Target, "Keynote"));
			string detail = Helpers.Database(folder, "detail.mdb", string.Format(Helpers.Target, "Detail"));
			string untyped = Helpers.Database(folder, "untyped.mdb", "CREATE TABLE [Notes] ([ID] INT)");
			List<string> before = Helpers.Rows(detail, "SELECT * FROM [Notes]");
			// Each case holds a source, a target and the resource key expected as the last message
			// shown.
			var cases = new[]
			{
				Tuple.Create(untyped, keynote, "ErrMsgCannotGetSourceDbType"),
				Tuple.Create(keynote, untyped, "ErrMsgCannotGetTargetDbType"),
				Tuple.Create(keynote, detail, "ErrMsgSourceAndTargetDBsHaveDifferentTypes"),
			};
			using (Form owner = new Form())
			{
				foreach (var c in cases)
				{
					object target = Connect(c.Item2);
					bool verified = true;
					// verified starts as true, so the assert below proves that the call itself
					// returned false.
					List<string> shown = Helpers.MessagesShownBy(() => verified = (bool)Helpers.Call(null, "VerifyDatabaseTypes", owner, Connect(c.Item1), target));

					Assert.False(verified);
					// Only the last message is compared, so the check may show other messages
					// before it.
					Assert.Equal(Helpers.Text(c.Item3), shown[shown.Count - 1]);
					// Each failing check must leave the target connection closed.
					Assert.Equal(ConnectionState.Closed, State(target));
				}
			}
			// The Detail file's rows are unchanged, so a failing type check writes nothing.
			Assert.Equal(before, Helpers.Rows(detail, "SELECT * FROM [Notes]"));
		}

		[Fact]
		public void CreateTableStatementFollowsTheColumnRules()
		{
			DataTable table = new DataTable("T");
			table.Columns.Add("Name", typeof(string)).MaxLength = 50;
			table.Columns.Add("Note", typeof(string)).MaxLength = 256;
			DataColumn id = table.Columns.Add("ID", typeof(int));
			id.Unique = true;
			id.AllowDBNull = false;
			table.Columns.Add("When", typeof(DateTime));
			table.Columns.Add("Count", typeof(long));
			table.Columns.Add("Key", typeof(Guid));
			table.Columns.Add("Data", typeof(byte[]));
			table.Columns.Add("Any", typeof(object));

			// A string of length 50 becomes TEXT (50), while length 256 becomes MEMO; ID gets
			// UNIQUE NOT NULL; every other column ends in two spaces where those parts are empty;
			// the object column Any gets no type at all.
			Assert.Equal("CREATE TABLE [T] ( [Name] TEXT (50)  , [Note] MEMO  , [ID] INT UNIQUE NOT NULL, [When] DATETIME  , [Count] LONG  , [Key] GUID  , [Data] OLEOBJECT  )",
				DBUtilityClass.GenerateCreateTableStatement(table));
		}
	}
}
