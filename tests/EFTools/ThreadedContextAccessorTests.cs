/*
 * Tests ThreadedContextAccessor over an Entity Framework context on a temporary SQLite file.
 * Queued work runs on one accessor thread against one context, in dispatcher priority order.
 * Synchronous calls return their result or a wrapped exception, and work for a canceled progress
 * callback is withdrawn before it runs. SaveChanges and SaveChangesAsync write the pending
 * entities. Each test shuts the accessor down in finally, so its thread ends even when an
 * assertion fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.EF.Tools;
using SolriNix.EF.Tools46;
using Xunit;

namespace SolriNix.Tests.EFTools
{
	[Table("Notes")]
	public class Note
	{
		public long Id { get; set; }

		public string Text { get; set; }
	}

	public class NoteContext : DbContext
	{
		static NoteContext()
		{
			// A null initializer keeps Entity Framework from creating or checking the schema, so
			// the test that writes creates the Notes table itself with SQL.
			Database.SetInitializer<NoteContext>(null);
		}

		public NoteContext(string file)
			: base(new SQLiteConnection("Data Source=" + file), true)
		{
		}

		public DbSet<Note> Notes { get; set; }
	}

	public class ThreadedContextAccessorTests : IDisposable
	{
		private sealed class NoteAccessor : ThreadedContextAccessor<NoteContext, string>
		{
			public NoteAccessor(string file)
				: base(file, "test", e => true, null)
			{
			}

			/// <summary>
			/// Turns the connection data, here the file path, into a fresh NoteContext.
			/// </summary>
			protected override NoteContext CreateContextFromConnectionData(string file, bool isCloning)
			{
				return new NoteContext(file);
			}
		}

		private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");

		public void Dispose()
		{
			File.Delete(this.file);
		}

		[Fact]
		public void QueuedWork_RunsOnTheAccessorThreadAgainstOneContextInPriorityOrder_AndSyncCallsReturnResultOrError()
		{
			var accessor = new NoteAccessor(this.file);
			try
			{
				accessor.Connect();
				var order = new List<string>();
				var threads = new HashSet<int>();
				var contexts = new HashSet<NoteContext>();
				Action<ThreadedContextAccessor<NoteContext, string>.WorkContext, string> record = (wc, name) =>
				{
					order.Add(name);
					threads.Add(Thread.CurrentThread.ManagedThreadId);
					contexts.Add(wc.DB);
				};
				var gate = new ManualResetEventSlim();
				// The gate job blocks the accessor thread, so the next three jobs all wait in the
				// queue and then run by priority, not in the order they were queued.
				accessor.ExecuteAgainstContext($"gate", wc => gate.Wait(), AsyncMode.ForceAsync);
				accessor.ExecuteAgainstContext($"background", wc => record(wc, "background"), AsyncMode.ForceAsync, DispatcherPriority.Background);
				accessor.ExecuteAgainstContext($"render", wc => record(wc, "render"), AsyncMode.ForceAsync, DispatcherPriority.Render);
				accessor.ExecuteAgainstContext($"normal", wc => record(wc, "normal"), AsyncMode.ForceAsync, DispatcherPriority.Normal);
				gate.Set();

				// A synchronous call at ContextIdle, lower than the three queued jobs, so it runs
				// last and returns 42 to this thread.
				var result = accessor.ExecuteAgainstContext($"sync", wc =>
				{
					record(wc, "sync");
					return 42;
				}, DispatcherPriority.ContextIdle);
				// An exception thrown on the accessor thread reaches the caller wrapped in
				// TargetInvocationException, with the original as InnerException.
				var error = Assert.Throws<TargetInvocationException>(() => accessor.ExecuteAgainstContext($"failing", wc => { throw new InvalidOperationException("boom"); }));

				Assert.Equal(42, result);
				// The jobs were queued as background, render, normal but ran as normal, render,
				// background.
				Assert.Equal(new[] { "normal", "render", "background", "sync" }, order);
				Assert.IsType<InvalidOperationException>(error.InnerException);
				Assert.Single(contexts);
				// A single thread id, different from the test thread's, shows that all the work
				// ran on the accessor thread.
				Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, Assert.Single(threads));
			}
			finally
			{
				accessor.Shutdown();
			}
		}

		[Fact]
		public void ProgressCallbackCall_CanceledWhileWaitingBehindOtherWork_IsWithdrawnWithoutRunning()
		{
			var accessor = new NoteAccessor(this.file);
			try
			{
				var gate = new ManualResetEventSlim();
				accessor.ExecuteAgainstContext($"gate", wc => gate.Wait(), AsyncMode.ForceAsync);
				var pcb = new DummyProgressCallback(false);
				pcb.SetProgressText("withdrawn");
				// Canceled before the call, while the gate job still holds the accessor thread.
				pcb.DoCancel();
				var ran = false;

				var executed = accessor.ExecuteAgainstContext(pcb, wc => { ran = true; });
				gate.Set();
				accessor.WaitForIdle();

				// The call returns false, and ran stays false even after WaitForIdle has let the
				// queue drain, so the work was withdrawn and not just delayed.
				Assert.False(executed);
				Assert.False(ran);
			}
			finally
			{
				accessor.Shutdown();
			}
		}

		[Fact]
		public void SaveChangesAndSaveChangesAsync_WriteThePendingChangesOfTheContext()
		{
			// Creates the Notes table directly because the context's initializer is turned off.
			using (var connection = new SQLiteConnection("Data Source=" + this.file))
			using (var command = new SQLiteCommand("CREATE TABLE Notes (Id INTEGER PRIMARY KEY, Text TEXT)", connection))
			{
				connection.Open();
				command.ExecuteNonQuery();
			}

			var accessor = new NoteAccessor(this.file);
			try
			{
				accessor.Connect();
				accessor.ExecuteAgainstContext($"add first", wc => { wc.DB.Notes.Add(new Note { Text = "first" }); });
				var saved = accessor.SaveChanges();
				accessor.ExecuteAgainstContext($"add second", wc => { wc.DB.Notes.Add(new Note { Text = "second" }); });
				var savedAsync = accessor.SaveChangesAsync(true).Result;

				// Each save returns 1, the one note added since the previous save, so the second
				// save did not write the first note again.
				Assert.Equal(1, saved);
				Assert.Equal(1, savedAsync);
				using (var check = new NoteContext(this.file))
				{
					Assert.Equal(new[] { "first", "second" }, check.Notes.OrderBy(n => n.Id).Select(n => n.Text).ToArray());
				}
			}
			finally
			{
				accessor.Shutdown();
			}
		}
	}
}
