/*
 * Holds the observable state of one database connection while it opens and upgrades. Schema-update
 * code gets a ConnectionProgressCallbacks from CreateCallbacks and writes versions, progress and
 * upgrade questions through it into this object. Each non-null UpgradingToVersion starts a
 * DbUpgradeBusyNotification and appends it to UpgradeLog on the UI synchronization context. Step
 * percentages go to that current entry until a null value ends it.
 */
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

namespace SolriNix.DoublePics.AppState
{
	using UserFeedback;

	public sealed class DbConnectionBusyNotification : PureNotifyPropertyChangedBase, IDisposableWithInfo
	{
		private readonly AppState appState;
		private int databaseCodeVersion;
		private short databaseVersion;
		private int? upgradingToVersion;
		/// <summary>
		/// Volatile because the callbacks write it, and they may run off the UI thread, as the Send
		/// below shows. It is null when no step is running, and percent updates are then dropped.
		/// </summary>
		private volatile DbUpgradeBusyNotification currentUpgrade;
		private double? initProgress;
		private string initProgressText;
		private bool isDisposed;
		private readonly ObservableCollection<DbUpgradeBusyNotification> upgradeLog = new ObservableCollection<DbUpgradeBusyNotification>();

		public DbConnectionBusyNotification(AppState appState, string path)
		{
			this.appState = appState;
			this.Path = path;
		}

		/// <summary>
		/// For "photos.db" this gives "photos".
		/// </summary>
		public string Name => System.IO.Path.GetFileNameWithoutExtension(this.Path);

		public string Path { get; }

		public double? InitProgress
		{
			get { return this.initProgress; }
			internal set { this.ChangeAndNotify(ref this.initProgress, value, dcbn => dcbn.InitProgress); }
		}

		public string InitProgressText
		{
			get { return this.initProgressText; }
			internal set { this.ChangeAndNotify(ref this.initProgressText, value, dcbn => dcbn.InitProgressText); }
		}

		public int DbCodeVersion
		{
			get { return this.databaseCodeVersion; }
			set { this.ChangeAndNotify(ref this.databaseCodeVersion, value, dcbn => dcbn.DbCodeVersion); }
		}

		public short DbVersion
		{
			get { return this.databaseVersion; }
			set { this.ChangeAndNotify(ref this.databaseVersion, value, dcbn => dcbn.DbVersion); }
		}

		public int? UpgradingToVersion
		{
			get { return this.upgradingToVersion; }
			set
			{
				this.ChangeAndNotify(ref this.upgradingToVersion, value, dcbn => dcbn.UpgradingToVersion);
				// A null value ends the step: the current entry gets its final percent and
				// duration and is released.
				if (!value.HasValue)
				{
					if (this.currentUpgrade != null)
					{
						this.currentUpgrade.NotifyDone();
						this.currentUpgrade = null;
					}
				}
				else
				{
					var item = new DbUpgradeBusyNotification(value.Value);
					this.currentUpgrade = item;
					// Send runs the Add on the AppState synchronization context and waits for it
					// to finish.
					this.appState.SynchronizationContext.Send(_ => this.upgradeLog.Add(item), null);
				}
			}
		}

		public ObservableCollection<DbUpgradeBusyNotification> UpgradeLog => this.upgradeLog;

		public ISchemaUpdateProgressCallbacks CreateCallbacks()
		{
			return new ConnectionProgressCallbacks(this);
		}

		public event EventHandler Disposed;

		public void Dispose()
		{
			// Handlers run before isDisposed is set, so they still see IsDisposed as false.
			SolriNixNullSafeEventHandlerFireHelper.Fire(this.Disposed, this);
			this.isDisposed = true;
		}

		bool IDisposableWithInfo.IsDisposed => this.isDisposed;

		private void SetUpgradeStepProgressPercent(double? value)
		{
			if (this.currentUpgrade == null)
				return;

			this.currentUpgrade.Percent = value;
		}

		private sealed class ConnectionProgressCallbacks : ISchemaUpdateProgressCallbacks
		{
			private readonly DbConnectionBusyNotification owner;
			/// <summary>
			/// Null until the first query. After that, every later query on this callbacks object
			/// returns the cached answer without asking again.
			/// </summary>
			private bool? allowUpgrade;

			public ConnectionProgressCallbacks(DbConnectionBusyNotification owner)
			{
				this.owner = owner;
			}

			int ISchemaUpdateProgressCallbacks.DbCodeVersion
			{
				set { this.owner.DbCodeVersion = value; }
			}

			short ISchemaUpdateProgressCallbacks.DbVersion
			{
				set { this.owner.DbVersion = value; }
			}

			int? ISchemaUpdateProgressCallbacks.UpgradingToVersion
			{
				set { this.owner.UpgradingToVersion = value; }
			}

			double? ISchemaUpdateProgressCallbacks.UpgradeStepProgressPercent
			{
				set { this.owner.SetUpgradeStepProgressPercent(value); }
			}

			bool ISchemaUpdateProgressCallbacks.QueryAllowUpgrade(int oldVersion, int newVersion, int minimumOlderVersion)
			{
				var appState = this.owner.appState;

				if (appState.Dispatcher == null)
					return true; // maintainance mode: always allow

				if (this.allowUpgrade.HasValue)
					return this.allowUpgrade.Value; // calculated answer from UI

				// Starts as true and is passed by ref, so the message box result replaces it.
				// Invoke blocks the calling thread until the user answers.
				bool answer = true;
				appState.Dispatcher.Invoke(() => appState.UserFeedback.ShowYesNoQueryMessageBox(ref answer, false, TitleOrCaption.DatabaseSchemaUpgrade, UserQuestion.ConfirmSchemaUpgrade, oldVersion, newVersion, minimumOlderVersion));
				this.allowUpgrade = answer;

				return answer;
			}
		}
	}
}
