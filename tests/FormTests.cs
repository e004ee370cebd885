/*
 * Drives MergeUtilityMainForm through the reflection helpers: it checks the buttons' state on
 * opening, how Start follows the chosen paths and the target file's attributes, that OK disposes
 * the window, and that both a finished merge and a cancel restore the buttons and clear the worker
 * thread field. The tests share process-wide state, such as the static
 * Control.CheckForIllegalCrossThreadCalls setting and the forms open in the application, so the
 * assembly attribute makes them run one at a time.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Autodesk.ADT.MergeUtility.Tests
{
	using System;
	using System.IO;
	using System.Threading;
	using System.Windows.Forms;
	using Xunit;

	public class FormTests
	{
		/// <summary>
		/// These are the buttons that are off while a merge runs; AssertButtonsRestored expects
		/// each of them to be enabled again and buttonCancel to be disabled.
		/// </summary>
		private static readonly string[] ButtonsOffDuringMerge = { "buttonStart", "buttonOK", "buttonBrowseUSerDBFile", "buttonBrowseTargetDBFile" };

		[Fact]
		public void WindowStartsWithItsResourcesApplied()
		{
			using (MergeUtilityMainForm form = new MergeUtilityMainForm())
			{
				Assert.Equal("Merge Utility", form.Text);
				Assert.False(Helpers.Get<Button>(form, "buttonStart").Enabled);
				Assert.False(Helpers.Get<Button>(form, "buttonCancel").Enabled);
				Assert.True(Helpers.Get<Button>(form, "buttonOK").Enabled);
			}
		}

		[Fact]
		public void StartIsEnabledOnlyForAWritableTarget()
		{
			string folder = Helpers.NewFolder();
			string target = Path.Combine(folder, "target.mdb");
			// An empty file is enough, because only the target's existence and attributes matter
			// here.
			File.WriteAllText(target, string.Empty);
			using (MergeUtilityMainForm form = new MergeUtilityMainForm())
			{
				Button start = Helpers.Get<Button>(form, "buttonStart");
				// The source path is never created, yet Start turns on once the target is set, so
				// in this test only the target file decides the button's state.
				Helpers.Set(form, "sourceDatabasePath", Path.Combine(folder, "source.mdb"));
				Helpers.Call(form, "SetStartButtonState");
				Assert.False(start.Enabled);

				Helpers.Set(form, "targetDatabasePath", target);
				Helpers.Call(form, "SetStartButtonState");
				Assert.True(start.Enabled);

				// The same path, now read-only, must turn Start off again, so SetStartButtonState
				// checks the file each time it is called.
				File.SetAttributes(target, FileAttributes.ReadOnly);
				Helpers.Call(form, "SetStartButtonState");
				Assert.False(start.Enabled);
			}
		}

		[Fact]
		public void OkClosesTheWindow()
		{
			// The form is not in a using block, because the OK click is expected to dispose it,
			// and the assert checks exactly that.
			MergeUtilityMainForm form = new MergeUtilityMainForm();
			form.Show();
			Helpers.Get<Button>(form, "buttonOK").PerformClick();
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void StartRunsTheMergeToItsEndAndRestoresTheButtons()
		{
			string folder = Helpers.NewFolder();
			// As under a debugger on Windows, a control touched from the merge thread throws.
			Control.CheckForIllegalCrossThreadCalls = true;
			using (MergeUtilityMainForm form = new MergeUtilityMainForm())
			{
				form.Show();
				Button start = Helpers.Get<Button>(form, "buttonStart");
				// A source moved away after it was picked: Start says why and stays usable.
				Helpers.Set(form, "sourceDatabasePath", Path.Combine(folder, "moved.mdb"));
				Helpers.Set(form, "targetDatabasePath", Helpers.Database(folder, "target.mdb", string.Format(Helpers.Target, "Keynote")));
				Helpers.Call(form, "SetStartButtonState");
				// MessagesShownBy closes the box so that PerformClick can return; Assert.Single
				// requires exactly one message for the missing source.
				Assert.Single(Helpers.MessagesShownBy(start.PerformClick));
				Assert.True(start.Enabled);

				Helpers.Set(form, "sourceDatabasePath", Helpers.Database(folder, "source.mdb", string.Format(Helpers.Source, "Keynote")));
				start.PerformClick();
				// Cancel turns on as soon as the click returns, which shows that the merge runs on
				// a worker and has not finished yet.
				Assert.True(Helpers.Get<Button>(form, "buttonCancel").Enabled);

				// The worker hands its calls to this thread, so messages are pumped until it ends.
				DateTime end = DateTime.Now.AddSeconds(60);
				// The loop stops when the form sets workerThread back to null, or after 60
				// seconds; a merge that hangs then fails the asserts below instead of blocking the
				// run.
				while (Helpers.Get<Thread>(form, "workerThread") != null && DateTime.Now < end)
					Application.DoEvents();

				Assert.EndsWith(Helpers.Text("LogMsgDone") + "\r\n", Helpers.Get<TextBox>(form, "textBoxOutput").Text);
				AssertButtonsRestored(form);
			}
		}

		[Fact]
		public void CancelStopsTheMergeClearsTheLogAndRestoresTheButtons()
		{
			using (MergeUtilityMainForm form = new MergeUtilityMainForm())
			{
				form.Show();
				// Thread.Sleep(Timeout.Infinite) never returns on its own, so the Join below
				// succeeds only if the Cancel click ended this thread; IsBackground keeps it from
				// holding the process open if that fails.
				Thread worker = new Thread(() => Thread.Sleep(Timeout.Infinite));
				worker.IsBackground = true;
				worker.Start();
				Helpers.Set(form, "workerThread", worker);
				Helpers.Get<TextBox>(form, "textBoxOutput").Text = Helpers.Text("LogMsgCreatingNewTables");
				// This puts the form into its mid-merge state by hand, with a log line and the
				// merge buttons off, so that Cancel has something to undo.
				foreach (string button in ButtonsOffDuringMerge)
					Helpers.Get<Button>(form, button).Enabled = false;
				Helpers.Get<Button>(form, "buttonCancel").Enabled = true;

				Helpers.Get<Button>(form, "buttonCancel").PerformClick();

				Assert.True(worker.Join(5000));
				Assert.Equal(string.Empty, Helpers.Get<TextBox>(form, "textBoxOutput").Text);
				AssertButtonsRestored(form);
			}
		}

		private static void AssertButtonsRestored(MergeUtilityMainForm form)
		{
			foreach (string button in ButtonsOffDuringMerge)
				Assert.True(Helpers.Get<Button>(form, button).Enabled, button);
			Assert.False(Helpers.Get<Button>(form, "buttonCancel").Enabled);
			// A null field is also the signal that the wait loop in
			// StartRunsTheMergeToItsEndAndRestoresTheButtons waits for.
			Assert.Null(Helpers.Get<Thread>(form, "workerThread"));
		}
	}
}
