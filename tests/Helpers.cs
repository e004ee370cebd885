/*
 * Gives the tests reflective access to MergeUtilityMainForm and ready-made database scripts. Get,
 * Set and Call always look up members on MergeUtilityMainForm, whatever object is passed. Database
 * and Rows each open their own connection and close it before returning, so no file stays held
 * between steps. The script constants share a Fingerprint table whose TYPE value is filled in with
 * string.Format.
 */
namespace Autodesk.ADT.MergeUtility.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;
	using Mono.Data.Sqlite;

	/// <summary>
	/// Reaches the form's private members, closes the message boxes that a call shows, and makes and
	/// reads the SQLite files that stand for .mdb databases.
	/// </summary>
	internal static class Helpers
	{
		/// <summary>
		/// Static is included so that Call(null, ...) can reach static methods such as ConnectToDB,
		/// with a null target.
		/// </summary>
		private const BindingFlags AnyMember = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		internal static T Get<T>(object form, string field)
		{
			// GetField returns null for an unknown name, so a misspelt field fails here with a
			// NullReferenceException.
			return (T)typeof(MergeUtilityMainForm).GetField(field, AnyMember).GetValue(form);
		}

		internal static void Set(object form, string field, object value)
		{
			typeof(MergeUtilityMainForm).GetField(field, AnyMember).SetValue(form, value);
		}

		internal static object Call(object form, string method, params object[] args)
		{
			return typeof(MergeUtilityMainForm).GetMethod(method, AnyMember).Invoke(form, args);
		}

		internal static string Text(string key)
		{
			// A new manager is made on each call; the tests compare against this text rather than
			// a literal.
			return new StringResourceManager().GetString(key);
		}

		/// <summary>
		/// Runs the action on this thread and closes each MessageBox that it shows; returns their texts.
		/// </summary>
		internal static List<string> MessagesShownBy(Action action)
		{
			List<string> texts = new List<string>();
			// This is the Windows Forms timer, which ticks on this thread's message loop; a
			// MessageBox pumps that loop while it is modal, so the tick can close a box that
			// action is still blocked in.
			using (Timer timer = new Timer())
			{
				timer.Interval = 100;
				timer.Tick += delegate
				{
					// The boxes are matched by type name; ToList takes a copy first, because Close
					// changes Application.OpenForms during the loop.
					foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
					{
						texts.Add((string)box.GetType().GetField("msgbox_text", AnyMember).GetValue(box));
						box.Close();
					}
				};
				timer.Start();
				action();
			}
			return texts;
		}

		internal static string NewFolder()
		{
			// A space in the path, as in many a user's folder.
			string folder = Path.Combine(Path.GetTempPath(), "merge utility " + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Connecting without FailIfMissing creates the file, and the single ExecuteNonQuery runs
		/// every semicolon-separated statement of a script.
		/// </summary>
		internal static string Database(string folder, string name, string sql)
		{
			string path = Path.Combine(folder, name);
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
			{
				connection.Open();
				new SqliteCommand(sql, connection).ExecuteNonQuery();
			}
			return path;
		}

		/// <summary>
		/// Each row of the query, its values joined by '|'.
		/// </summary>
		internal static List<string> Rows(string path, string sql)
		{
			List<string> rows = new List<string>();
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
			{
				connection.Open();
				using (SqliteDataReader reader = new SqliteCommand(sql, connection).ExecuteReader())
				{
					while (reader.Read())
						rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
				}
			}
			return rows;
		}

		/// <summary>
		/// The {0} placeholder takes the database type; MergeTests gives the source " keynote " and
		/// the target "Keynote", and the merge still runs.
		/// </summary>
		internal const string Fingerprint = "CREATE TABLE [Fingerprint] ([ID] INT NOT NULL, [TYPE] TEXT (50)); INSERT INTO [Fingerprint] VALUES (1, '{0}');";

		/// <summary>
		/// In Notes, only row 1 has MODIFIED set to 1, and row 3 is missing from Target; Sheets,
		/// with its two indexes, exists only here.
		/// </summary>
		internal const string Source = Fingerprint +
			"CREATE TABLE [Sheets] ([ID] INT NOT NULL, [SHEET NAME] TEXT (50), [NOTE] MEMO);" +
			"INSERT INTO [Sheets] VALUES (1, 'A-101', 'first'), (2, 'A-102', 'second');" +
			"CREATE INDEX [IxSheetName] ON [Sheets] ([SHEET NAME]); CREATE UNIQUE INDEX [IxSheetId] ON [Sheets] ([ID]);" +
			"CREATE TABLE [Notes] ([ID] INT NOT NULL, [MODIFIED] INT, [TEXT] TEXT (100));" +
			"INSERT INTO [Notes] VALUES (1, 1, 'source 1'), (2, 0, 'source 2'), (3, 0, 'source 3');";

		internal const string Target = Fingerprint +
			"CREATE TABLE [Notes] ([ID] INT NOT NULL, [MODIFIED] INT, [TEXT] TEXT (100));" +
			"INSERT INTO [Notes] VALUES (1, 0, 'target 1'), (2, 0, 'target 2');";
	}
}
