/*
 * Manages the settings stored in the database and the list of hash-tree storage folders, and
 * offers commands to edit that list, test the server and search the network for servers. Each
 * typed setting wrapper is registered in one shared set, so Reload and Disconnect can refresh or
 * reset all of them together. Changes to the folder list run on the app's synchronization context,
 * and saving writes the whole list as one pipe-joined string. Server discovery runs on a worker
 * task and posts each new address back for sorted insertion.
 */
using ActiproSoftware.Windows.Extensions;
using SolriNix.Common;
using SolriNix.DoublePics.CS;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.Core.Hashing;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using SolriNix.Public.Basics;
using SolriNix.Public.DoublePics.REST;
using SolriNix.WPF.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;

namespace SolriNix.DoublePics.AppState
{
	public class ConfigurationManager : PureNotifyPropertyChangedBase
	{
		static readonly Logger logger = LogManager.GetCurrentClassLogger();

		readonly AppState appState;
		readonly ObservableCollection<string> hashTreeStoragePaths = new ObservableCollection<string>();
		readonly ObservableCollection<string> discoveredServers = new ObservableCollection<string>();

		readonly SettingWrapper<string> serverUri;
		readonly SettingWrapper<string> serverUser;
		readonly SettingWrapper<string> serverPassword;
		readonly SettingWrapper<bool> disableServer;
		readonly SettingWrapper<bool> syncCategories;
		readonly SettingWrapper<bool> syncFilters;
		readonly SettingWrapper<IntegrationStatus> integrationStatus;

		/// <summary>
		/// Every wrapper built through the Create methods lands here; Reload and Disconnect walk
		/// this set, so a wrapper built any other way would never be reloaded or reset.
		/// </summary>
		readonly HashSet<SettingWrapperBase> allSettings = new HashSet<SettingWrapperBase>();

		internal ConfigurationManager(AppState appState)
		{
			this.appState = appState;

			this.serverUri = this.CreateStringSettingWrapper(DbSetting.ServerDefaultUri);
			this.serverUser = this.CreateStringSettingWrapper(DbSetting.ServerUser);
			this.serverPassword = this.CreateStringSettingWrapper(DbSetting.ServerPassword);
			this.disableServer = this.CreateBoolSettingWrapper(DbSetting.ServerDisabled, false);
			this.syncCategories = this.CreateBoolSettingWrapper(DbSetting.SyncCategories, true);
			this.syncFilters = this.CreateBoolSettingWrapper(DbSetting.SyncFilters, true);
			this.integrationStatus = this.CreateEnumSettingWrapper(DbSetting.ServerIsIntegrationPoint, StoreModel.IntegrationStatus.Pending);

			// Clearing an address that was set turns the server off, and typing an address where
			// there was none turns it back on; the second rule treats a whitespace-only old value
			// as none.
			this.serverUri.ValueChanged += (oldValue, newValue) =>
			{
				if (string.IsNullOrEmpty(newValue) && !string.IsNullOrEmpty(oldValue) && !this.disableServer.Value)
					this.disableServer.Value = true;

				if (string.IsNullOrWhiteSpace(oldValue) && !string.IsNullOrWhiteSpace(newValue) && this.disableServer.Value)
					this.disableServer.Value = false;
			};
		}

		#region Public Commands/Properties

		public AppState AppState => this.appState;

		/// <summary>
		/// Adding needs the folder dialog of the user feedback service, so the command is enabled
		/// only when that exists and the additional-hashes feature is on; each read builds a new
		/// command.
		/// </summary>
		public ICommand AddHashTreeStoragePathCommand => new DirectCommand(_ => this.AddHashTreeStoragePath(), _ => this.appState.FeatureSet.FeatureAdditionalHashes && this.appState.UserFeedback != null);
		public ICommand RemoveHashTreeStoragePathCommand => new DirectCommand(path => this.RemoveHashTreeStoragePath((string)path));
		public ICommand RediscoverServersCommand => new DirectCommand(this.RediscoverServers);
		public ICommand TestServerCommand => new DirectCommand(this.TestServer);

		public ICollection<string> HashTreeStoragePaths => this.hashTreeStoragePaths;
		public ICollection<string> DiscoveredServers
		{
			get
			{
				// Reading the list while it is empty starts a discovery, and the returned
				// collection fills in later as servers answer.
				if (this.discoveredServers.Count == 0)
					this.RediscoverServers();

				return this.discoveredServers;
			}
		}

		public IGenericValueProperty<string> ServerUri => this.serverUri;
		public IGenericValueProperty<string> ServerUser => this.serverUser;
		public IGenericValueProperty<string> ServerPassword => this.serverPassword;
		public IGenericValueProperty<bool> DisableServer => this.disableServer;
		public IGenericValueProperty<bool> SyncCategories => this.syncCategories;
		public IGenericValueProperty<bool> SyncFilters => this.syncFilters;
		public IGenericValueProperty<IntegrationStatus> IntegrationStatus => this.integrationStatus;

		bool isServerDiscoveryActive;
		public bool IsServerDiscoveryActive
		{
			get => this.isServerDiscoveryActive;
			private set => this.ChangeAndNotify(ref this.isServerDiscoveryActive, value, cm => cm.IsServerDiscoveryActive);
		}

		#endregion

		#region Internal Operations

		internal SettingWrapper<string> CreateStringSettingWrapper(DbSetting setting, string defaultValue = "") => TrackSettingWrapper(new StringSettingWrapper(this, setting, defaultValue));
		internal SettingWrapper<bool> CreateBoolSettingWrapper(DbSetting setting, bool defaultValue) => TrackSettingWrapper(new BoolSettingWrapper(this, setting, defaultValue));
		internal SettingWrapper<int> CreateInt32SettingWrapper(DbSetting setting, int defaultValue) => TrackSettingWrapper(new Int32SettingWrapper(this, setting, defaultValue));
		internal SettingWrapper<TEnum> CreateEnumSettingWrapper<TEnum>(DbSetting setting, TEnum defaultValue = default(TEnum)) where TEnum : struct, IConvertible, IFormattable, IComparable => TrackSettingWrapper(new EnumSettingWrapper<TEnum>(this, setting, defaultValue));

		internal void Reload(DoublePicsEntities context, out string[] hashStoragePaths)
		{
			// The row is looked up with false here, while saving uses true; no row gives null
			// paths, and an empty stored string gives no entries.
			var setting = context[DbSetting.ImageHashTreeStoragePaths, false];
			var paths = (setting == null) ? null : (setting.AsString ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			hashStoragePaths = paths;
			// Out parameters cannot be captured by a lambda, so the posted callback uses this
			// local copy; the caller gets the array at once, while the observable list is replaced
			// later.
			this.appState.SynchronizationContext.Post(_ =>
			{
				this.ResetHashTreeStoragePaths(paths);
			}, null);

			// Each registered setting wrapper then rereads its own value from the same context.
			foreach (var wrapper in this.allSettings)
				wrapper.Reload(context);
		}

		/// <summary>
		/// The counterpart of Reload: the folder list is cleared on the synchronization context and
		/// every registered wrapper is reset.
		/// </summary>
		internal void Disconnect()
		{
			this.appState.SynchronizationContext.Post(_ =>
			{
				this.hashTreeStoragePaths.Clear();
			}, null);

			foreach (var setting in this.allSettings)
				setting.Reset();
		}

		SettingWrapper<T> TrackSettingWrapper<T>(SettingWrapper<T> wrapper)
		{
			this.allSettings.Add(wrapper);

			return wrapper;
		}

		/// <summary>
		/// A null array only clears the list.
		/// </summary>
		void ResetHashTreeStoragePaths(params string[] paths)
		{
			this.hashTreeStoragePaths.Clear();

			if (paths != null)
				this.hashTreeStoragePaths.AddRange(paths);
		}

		/// <summary>
		/// The setting is rewritten even when the path was not in the list.
		/// </summary>
		void RemoveHashTreeStoragePath(string path)
		{
			this.hashTreeStoragePaths.Remove(path);

			this.SaveHashTreeStoragePaths();
		}

		void AddHashTreeStoragePath()
		{
			var hashRootCandidateDir = this.appState.UserFeedback.SelectFolderDialog(TitleOrCaption.DoublePicsFolders.Translate(), true);

			if (string.IsNullOrEmpty(hashRootCandidateDir) || !Directory.Exists(hashRootCandidateDir))
				throw new PureInformativeException("The folder does not exist!");

			// Trailing separators are trimmed so that a path with and without a final backslash
			// counts as the same folder in the duplicate check below; a drive root keeps its own.
			if (Path.GetPathRoot(hashRootCandidateDir) != hashRootCandidateDir)
				hashRootCandidateDir = hashRootCandidateDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			// A folder that is not yet a repository is accepted only if it is empty and the user
			// agrees to create one there; declining returns with nothing changed.
			if (!HashTreeStorage.IsHashTreeRoot(hashRootCandidateDir))
			{
				if (Directory.EnumerateFileSystemEntries(hashRootCandidateDir).Any())
					throw new WarningException("The folder has to either contain an existing hash-tree-storage repository or must be empty!");

				var yes = false;
				this.appState.UserFeedback.ShowYesNoQueryMessageBox(ref yes, false, TitleOrCaption.DoublePicsFolders,
					$"There is no hash-tree-storage repository at '{hashRootCandidateDir}'. Should a new one be created there?");
				if (!yes)
					return;
			}

			// The duplicate check ignores case, so a path differing from a listed one only in
			// letter case is refused.
			var knownPaths = new HashSet<string>(this.hashTreeStoragePaths, StringComparer.OrdinalIgnoreCase);
			if (knownPaths.Contains(hashRootCandidateDir))
				throw new PureInformativeException("The folder is already selected!");

			this.hashTreeStoragePaths.Add(hashRootCandidateDir);
			this.SaveHashTreeStoragePaths();
		}

		void SaveHashTreeStoragePaths()
		{
			// The list is joined with the same '|' that Reload splits on.
			var settingString = string.Join("|", this.hashTreeStoragePaths).NullIfEmpty();

			this.appState.ContextAccessor.ExecuteAgainstContext($"{nameof(SaveHashTreeStoragePaths)}", context =>
			{
				context.DB[DbSetting.ImageHashTreeStoragePaths, true].AsString = settingString;
				context.DB.SaveChanges();
			});
		}

		/// <summary>
		/// Builds a communicator from the current settings and runs the status and protocol checks
		/// under a progress display; ok is set only after both calls return, so the OK box appears
		/// only when they completed.
		/// </summary>
		void TestServer()
		{
			var communicator = ServerConnection.CreateCommunicator(this);
			var ok = false;
			this.appState.UserFeedback.RunWithProgress(pcb =>
			{
				communicator.GetStatus(false).CheckProtocolVersion();
				ok = true;
			}, "Testing...");
			if (ok)
				this.appState.UserFeedback.ShowInfoMessageBox(TitleOrCaption.ServerSettings, "OK!");
		}

		/// <summary>
		/// Being async void, this cannot be awaited by callers; IsServerDiscoveryActive is the only
		/// sign that a discovery is running.
		/// </summary>
		async void RediscoverServers()
		{
			var knownServers = this.discoveredServers.ToArray();
			var task = Task.Run(() =>
			{
				// Seeded with the servers already listed, ignoring case, so all three rounds and
				// any later rerun add only addresses not seen before.
				var deduplicator = new HashSet<string>(knownServers, StringComparer.OrdinalIgnoreCase);

				var workMethod = new Action<string>(uri =>
				{
					if (!deduplicator.Add(uri))
						return; // ignore duplicate

					// Changes to the observable list are posted to the app's synchronization
					// context, where each address is inserted in sorted order.
					this.AppState.SynchronizationContext.Post(arg =>
					{
						this.discoveredServers.InsertSorted((string)arg, x => x);
					}, uri);
				});

				// Three discovery rounds, each passed 1000 as its second argument; answers from
				// every round go through the same deduplicator.
				for (var attempts = 0; attempts < 3; attempts++)
					ServerCommunicator.DiscoverServers(workMethod, 1000);
			});

			// The flag is raised after the task has started, and the finally lowers it again even
			// when discovery throws.
			this.IsServerDiscoveryActive = true;
			try
			{
				await task;
			}
			finally
			{
				this.IsServerDiscoveryActive = false;
			}
		}

		#endregion

		/// <summary>
		/// Each wrapper subclass only maps its type onto the matching SettingAccessor member;
		/// owner, setting and default value go to the base constructor.
		/// </summary>
		sealed class StringSettingWrapper : SettingWrapper<string>
		{
			public StringSettingWrapper(ConfigurationManager owner, DbSetting setting, string defaultValue) : base(owner, setting, defaultValue) { }
			protected override string GetValue(SettingAccessor accessor) => accessor.AsString;
			protected override void SetValue(SettingAccessor accessor, string value) => accessor.AsString = value;
		}

		sealed class BoolSettingWrapper : SettingWrapper<bool>
		{
			public BoolSettingWrapper(ConfigurationManager owner, DbSetting setting, bool defaultValue) : base(owner, setting, defaultValue) { }
			protected override bool GetValue(SettingAccessor accessor) => accessor.AsBoolean;
			protected override void SetValue(SettingAccessor accessor, bool value) => accessor.AsBoolean = value;
		}

		sealed class Int32SettingWrapper : SettingWrapper<int>
		{
			public Int32SettingWrapper(ConfigurationManager owner, DbSetting setting, int defaultValue) : base(owner, setting, defaultValue) { }
			protected override int GetValue(SettingAccessor accessor) => accessor.AsInt32;
			protected override void SetValue(SettingAccessor accessor, int value) => accessor.AsInt32 = value;
		}

		sealed class EnumSettingWrapper<T> : SettingWrapper<T> where T : struct, IConvertible, IFormattable, IComparable
		{
			public EnumSettingWrapper(ConfigurationManager owner, DbSetting setting, T defaultValue) : base(owner, setting, defaultValue) { }
			/// <summary>
			/// Enum values are stored as their Int32 number and turned back with Enum.ToObject, so
			/// renumbering enum members changes what stored values mean.
			/// </summary>
			protected override T GetValue(SettingAccessor accessor) => (T)Enum.ToObject(typeof(T), accessor.AsInt32);
			protected override void SetValue(SettingAccessor accessor, T value) => accessor.WriteAsInt32(value);
		}
	}
}
