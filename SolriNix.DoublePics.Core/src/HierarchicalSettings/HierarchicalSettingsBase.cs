/*
 * Provides a base class for typed settings whose values are resolved, key by key, from several XML
 * files and finally from registered defaults. Subclasses register each property once, before any
 * read, through the Register methods. The first read or write calls EnsureInitialized, which loads
 * every priority's file into dicts under a lock. Gets walk dicts until they find an enabled entry.
 * Sets write into the file dictionary that should own the key. Save groups each key's winning
 * value by source priority and merges it into that priority's file. It adds XML comments that
 * document the search order and, in one file, the factory defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.HierarchicalSettings
{
	/// <summary>
	/// The constraint together with the constructor check guarantees that the casts of this to
	/// TInherited succeed and that the file name comes from the concrete class.
	/// </summary>
	public abstract class HierarchicalSettingsBase<TInherited> : INotifyPropertyChanged, ISettingsBase where TInherited : HierarchicalSettingsBase<TInherited>
	{
		/// <summary>
		/// A property description equal to this marker keeps the property out of the factory value
		/// listing.
		/// </summary>
		protected const string ExcludeFromDocumentationDescription = "~";

		/// <summary>
		/// Stored as the description when a property's description equals its name. Null-valued,
		/// non-string class-type properties with this description are left out of the listing.
		/// </summary>
		private const string NoDescription = "-/-";

		/// <summary>
		/// Holds one DefaultHierarchicalSetting per registered property name. It is also placed in
		/// dicts as the DefaultValueFallback layer, so every registered key resolves there at the
		/// latest.
		/// </summary>
		private readonly Dictionary<string, HierarchicalSettingBase> defaultDict = new Dictionary<string, HierarchicalSettingBase>();
		/// <summary>
		/// Filled only by EnsureInitialized, in AllPriorities order, and emptied by Reload. It also
		/// serves as the lock for the initialization state.
		/// </summary>
		private readonly Dictionary<StoragePriority, Dictionary<string, HierarchicalSettingBase>> dicts = new Dictionary<StoragePriority, Dictionary<string, HierarchicalSettingBase>>(AllPriorities.Length);

		private readonly string relativeFilename;

		private bool initialized;

		protected HierarchicalSettingsBase(string subFolder)
		{
			var type = GetType();
			if (type != typeof(TInherited)) throw new ArgumentException("TInherited does not equal actual type!");

			// A null subFolder yields just the type name plus ".xml". With subFolder "A\B\C" and
			// class MySettings, the result is "A\B\C\MySettings.xml".
			relativeFilename = Path.Combine(subFolder ?? String.Empty, type.Name + ".xml");
		}

		/// <summary>
		/// Files go under company\suite\appName. With appName null, the path ends at the suite
		/// folder.
		/// </summary>
		protected HierarchicalSettingsBase(IVersionHolder lib, string appName = null) : this(Path.Combine(lib.CompanyName, lib.SuiteName, appName ?? String.Empty)) { }

		/// <summary>
		/// When skipAppName is true, the path ends at company\suite, so several apps of the suite
		/// can share one file.
		/// </summary>
		protected HierarchicalSettingsBase(IVersionHolderWithAppName app, bool skipAppName = false) :
			this(app, skipAppName ? String.Empty : app.AppName)
		{ }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Selects the single file that is always written and carries the full factory value
		/// documentation. It stays at default(StoragePriority) unless a subclass sets it.
		/// </summary>
		public StoragePriority FactoryValuesDumpPriority { get; protected set; }

		private static StoragePriority[] AllPriorities
		{
			get
			{
				return EnumExtensions.GetAllValues<StoragePriority>();
			}
		}

		/// <summary>
		/// Returns the real base folder; it throws ArgumentOutOfRangeException for
		/// DefaultValueFallback.
		/// </summary>
		public static string GetPath(StoragePriority prio)
		{
			return GetPriorityPath(prio, false);
		}

		public void Save()
		{
			// Passing DefaultValueFallback as the limit writes every file-sourced value that
			// satisfies the numeric limit in BuildHighestValuesDict.
			Save(StoragePriority.DefaultValueFallback);
		}

		public virtual void Save(StoragePriority maxPriority)
		{
			Dictionary<StoragePriority,Dictionary<string,HierarchicalSettingBase>> highestValueDict;
			lock (dicts)
			{
				// Nothing has been read or set yet, so there is nothing to persist.
				if (!initialized) return;
				highestValueDict = BuildHighestValuesDict(maxPriority);
			}

			var rootSerializer = this.BuildSerializer<HierarchicalSettingsRoot>();
			var settingSerializer = this.BuildSerializer<HierarchicalSettingBase>();

			// Iterates the priorities in reverse, which matters for the error fallback in the
			// catch block below.
			foreach (var priority in AllPriorities.Reverse())
			{
				if (priority == StoragePriority.DefaultValueFallback) continue;

				// Contains only keys whose effective value currently comes from this priority.
				ICollection<HierarchicalSettingBase> storedSettings = highestValueDict.TryGetValue(priority).Value?.Values;
				var newSettings = storedSettings ?? Array.Empty<HierarchicalSettingBase>();

				// Files without values are skipped, except the factory dump file, which is always
				// rewritten for its documentation.
				if (newSettings.Count == 0 && priority != FactoryValuesDumpPriority) continue;

				var unserializableSettings = new List<XElement>();

				// Existing file entries that belong to other keys are kept. Elements that fail to
				// deserialize are collected so they can be written back unchanged.
				var existingSettings = LoadFile(priority, settingSerializer, unserializableSettings.Add);

				foreach (var hs in newSettings) existingSettings[hs.Key] = hs;

				var root = new HierarchicalSettingsRoot();
				root.AddRange(existingSettings.Values);
				var filename = BuildFilePath(priority);
				var parentDirectory = new FileInfo(filename).Directory;
				// Creates the directory on the first save into a new priority.
				if (!parentDirectory.Exists) parentDirectory.Create();

				var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
				using (var xmlWriter = doc.CreateWriter()) rootSerializer.WriteObject(xmlWriter, root);

				var sb = new StringBuilder(4096);
				sb.AppendLine(" Search order (first hit used; [*] = current file; each property is evaluated separately):\r\n");
				foreach (var prio in AllPriorities)
				{
					if (prio == StoragePriority.DefaultValueFallback) continue;
					if (prio == priority) sb.Append("[*] "); else sb.Append(' ', 4);

					// Because && binds tighter than ||, a path is shown symbolically when it
					// precedes the current priority numerically (unless the current file is the
					// roaming one) or when it is the exe folder.
					sb.AppendLine(BuildFilePath(prio, prio < priority && priority != StoragePriority.RoamingUserAppData || prio == StoragePriority.ExeFolder));
				}

				var detailedListFollows = priority == FactoryValuesDumpPriority;
				sb.AppendFormatLine("    [hard coded factory values (documented {0})]", detailedListFollows ? "below" : "in " + BuildFilePath(FactoryValuesDumpPriority, true));
				if (detailedListFollows)
				{
					sb.AppendLine("\r\nHard coded factory values (grouped by default storage preferrence):");

					var all = (from v in defaultDict.Values
						let s = (IDefaultSetting) v
						let o = v.GetValue()
						where !(((o == null && v.ValueType.IsClass && s.Description == NoDescription && v.ValueType != typeof(string)) || s.Description == ExcludeFromDocumentationDescription))
						select new {v.Key, Value = Convert.ToString(o), Type = v.ValueType.Name, s.DefaultPriority, s.Description}).ToList();

					if (all.Count > 0)
					{
						// Column widths align the listing: for keys "Port" and "Timeout" with
						// values "80" and "", maxkey is 7 and maxval is 2+2=4. The format becomes
						// "    {0,-7} = {1,-4}  ☞ {2}", and the value is wrapped in quotes.
						var maxkey = all.Max(p => p.Key.Length);
						var maxval = all.Max(p => p.Value.Length) + 2;
						foreach (var g in all.GroupBySequentialOccurrence(p => p.DefaultPriority).OrderByGroupKey())
						{
							sb.AppendFormatLine("[{0}]", GetPriorityPath(g.Key, true));
							foreach (var p in g) sb.AppendFormatLine($"    {{0,-{maxkey}}} = {{1,-{maxval}}}  ☞ {{2}}", p.Key, "'" + p.Value + "'", p.Description);
						}
					}
					else
					{
						sb.AppendLine(NoDescription);
					}
				}

				doc.AddFirst(new XComment(sb.ToString()));
				// The root element records when the file was written and which assembly wrote it,
				// or "?" when no location is available.
				doc.Root.Add(new XAttribute("lastWrite", DateTimeOffset.Now), new XAttribute("lastWriter", typeof(TInherited).Assembly?.Location.NullIfEmpty() ?? "?"));
				// Re-appends entries this version could not deserialize, so saving does not drop
				// them.
				foreach (var unserializableSetting in unserializableSettings) doc.Root.Add(unserializableSetting);

				if (detailedListFollows)
				{
					sb.Clear();
					sb.AppendLine("\r\nNode samples (including default values or sample values if present)");
					var docSettings = new XDocument();
					using (var xmlWriter = docSettings.CreateWriter())
						rootSerializer.WriteObject(xmlWriter, new HierarchicalSettingsRoot(defaultDict.Values.Cast<IDefaultSetting>().Select(v => v.CloneWithSampleValue())));
					sb.AppendLine(docSettings.Root.ToString(SaveOptions.OmitDuplicateNamespaces));
					doc.Add(new XComment(sb.ToString()));
				}

				try
				{
					doc.Save(filename, SaveOptions.OmitDuplicateNamespaces);
				}
				catch (Exception exception)
				{
					// A failure at priority 0 has no outer file left to fall back to.
					if (priority == 0) throw new AggregateException("Could not save to outer most priority file!", exception);

					var outerPriority = (StoragePriority) ((int) priority - 1);
					Dictionary<string, HierarchicalSettingBase> outerDict;
					if (!highestValueDict.TryGetValue(outerPriority, out outerDict))
					{
						highestValueDict[outerPriority] = outerDict = new Dictionary<string, HierarchicalSettingBase>(newSettings.Count);
					}

					// Moves this file's values into the next lower priority's entry. A later
					// iteration for that priority, if still ahead in the loop, then writes them
					// there. The keys cannot collide, because each key has exactly one winning
					// priority.
					foreach (var s in newSettings) outerDict.Add(s.Key, s);
				}
			}
		}

		public void Reload()
		{
			lock (dicts)
			{
				dicts.Clear();
				initialized = false;
				// Raising change events for every key makes listeners re-read the values, and the
				// first such read triggers EnsureInitialized again.
				foreach (var v in defaultDict.Values) OnPropertyChanged(v.Key);
			}
		}

		public IEnumerable<IGrouping<StoragePriority, KeyValuePair<string, object>>> EnumerateValues()
		{
			// Groups each key's effective value by the priority it came from. Unset keys appear
			// under DefaultValueFallback.
			return EnumerateValuesInternal().GroupBy(t => t.Item3, t => new KeyValuePair<string, object>(t.Item1, t.Item2));
		}

		protected void RegisterLocalUser<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, T defaultValue = default(T)) => Register(StoragePriority.LocalUserAppData, out holder, property, defaultValue);

		protected void RegisterLocalUser<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, Func<T> sampleProvider) => Register(StoragePriority.LocalUserAppData, out holder, property, default(T), sampleProvider);

		protected void RegisterRoamingUser<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, T defaultValue = default(T)) => Register(StoragePriority.RoamingUserAppData, out holder, property, defaultValue);

		protected void RegisterRoamingUser<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, Func<T> sampleProvider) => Register(StoragePriority.RoamingUserAppData, out holder, property, default(T), sampleProvider);

		protected void RegisterAllUsers<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, T defaultValue = default(T)) => Register(StoragePriority.MachineAllUsersAppData, out holder, property, defaultValue);

		protected void RegisterAllUsers<T>(out IConfig<T> holder, Expression<Func<TInherited, T>> property, Func<T> sampleProvider) => Register(StoragePriority.MachineAllUsersAppData, out holder, property, default(T), sampleProvider);
		/// <summary>
		/// This overload and the ones above differ only in the default priority and in whether a
		/// fixed default or a sample provider is supplied.
		/// </summary>
		protected void Register<T>(StoragePriority defaultPriority, out IConfig<T> holder, Expression<Func<TInherited, T>> property, T defaultValue = default(T)) => Register(defaultPriority, out holder, property, defaultValue, null);

		protected void Register<T>(StoragePriority defaultPriority, out IConfig<T> holder, Expression<Func<TInherited, T>> property, Func<T> sampleProvider) => Register(defaultPriority, out holder, property, default(T), sampleProvider);

		private static Environment.SpecialFolder GetSpecialFolder(StoragePriority prio)
		{
			switch (prio)
			{
				case StoragePriority.LocalUserAppData: return Environment.SpecialFolder.LocalApplicationData;
				case StoragePriority.RoamingUserAppData: return Environment.SpecialFolder.ApplicationData;
				case StoragePriority.MachineAllUsersAppData: return Environment.SpecialFolder.CommonApplicationData;
				default:
					throw new ArgumentOutOfRangeException(nameof(prio));
			}
		}

		private static string GetPriorityPath(StoragePriority prio, bool symbolic)
		{
			switch (prio)
			{
				case StoragePriority.LocalUserAppData:
				case StoragePriority.RoamingUserAppData:
				case StoragePriority.MachineAllUsersAppData:
					var specialFolder = GetSpecialFolder(prio);
					// The symbolic form is the enum name between asterisks, e.g.
					// "*ApplicationData*", as used in the file comments.
					return !symbolic ? Environment.GetFolderPath(specialFolder) : "*" + specialFolder + "*";
				case StoragePriority.ExeFolder:
					return !symbolic ? FileSystemTools.ExeFolder : "*EXE-FOLDER*";
				default:
					throw new ArgumentOutOfRangeException(nameof(prio));
			}
		}

		private static IEnumerable<T> LazyEnumerateItems<T>(XmlReader reader, XmlObjectSerializer ser, Action<XmlReader> skippedNodeHandler = null, Action<XmlReader, Exception> problemHandler = null) where T : class
		{
			using (var dictReader = XmlDictionaryReader.CreateDictionaryReader(reader))
			{
				// Streams the file: each element the serializer recognizes is read as its own
				// subtree, and every other node is handed to skippedNodeHandler and stepped over.
				while (!dictReader.EOF)
				{
					if (ser.IsStartObject(dictReader))
					{
						using (var sub = dictReader.ReadSubtree())
						{
							T value;
							try
							{
								// A failure on one element is reported through problemHandler with
								// the subtree reader, so the remaining elements are still read.
								value = (T) ser.ReadObject(sub);
							}
							catch (Exception e)
							{
								value = null;
								problemHandler?.Invoke(sub, e);
							}

							if (value != null) yield return value;
						}

						// An empty element leaves the reader on its own start tag, so step past it.
						if (dictReader.NodeType == XmlNodeType.Element)
						{
							dictReader.Read();
						}
					}
					else
					{
						skippedNodeHandler?.Invoke(dictReader);
						dictReader.Read();
					}
				}
			}
		}

		private void Register<T>(StoragePriority defaultPriority, out IConfig<T> holder, Expression<Func<TInherited, T>> property, T defaultValue, Func<T> sampleProvider)
		{
			// Values can never be stored at DefaultValueFallback, which is what lets SetValue
			// always find a target file.
			if (defaultPriority == StoragePriority.DefaultValueFallback) throw new ArgumentOutOfRangeException(nameof(defaultPriority), defaultPriority, $"{StoragePriority.DefaultValueFallback} is not for storage!");
			lock (dicts)
			{
				// Registering after the first read would leave the key absent from the
				// already-built dicts and from the serializer's known types.
				if (initialized) throw new InvalidOperationException("Cannot register property after accessing values!");
			}

			var pi = ReflectionTools.CreatePropertyAccessor((TInherited) this, property);
			var name = pi.PropertyName;

			// The holder keeps only the property name; every get and set goes through the lookup
			// chain. A duplicate name makes defaultDict.Add throw.
			holder = new SettingAccessor<T>(() => GetActualValue<T>(name), v => SetValue(name, v), name);
			defaultDict.Add(name, new DefaultHierarchicalSetting<T>
			{
				Key = name,
				Value = defaultValue,
				SampleProvider = sampleProvider,
				DefaultPriority = defaultPriority,
				Holder = holder,
				Description = pi.PropertyDescription == pi.PropertyName ? NoDescription : pi.PropertyDescription
			});
		}

		private Dictionary<StoragePriority, Dictionary<string, HierarchicalSettingBase>> BuildHighestValuesDict(StoragePriority maxPriority)
		{
			var names = new HashSet<string>();

			return defaultDict.Keys.Select(key =>
				{
					if (names.Contains(key)) return null;
					// Resolves the key and the priority that supplied the value. Keys still at
					// their default are not saved.
					var value = GetActualValue(key, out var prio);
					if (prio == StoragePriority.DefaultValueFallback) return null;
					names.Add(key);
					return new {key, value, prio};
				})
				.NonNull()
				.Where(x => x.prio <= maxPriority).GroupBy(x => x.prio).ToDictionary(g => g.Key, g => g.ToDictionary(x => x.key, x => x.value));
		}

		private DataContractSerializer BuildSerializer<T>()
		{
			// Registers HierarchicalSetting<T> (the base of each DefaultHierarchicalSetting<T>) as
			// a known type for every registered T, so generic values of each type can round-trip.
			var types = new HashSet<Type>(defaultDict.Values.Select(defVal => defVal.GetType().BaseType));
			return new DataContractSerializer(typeof(T), types);
		}

		private IEnumerable<Tuple<string, object, StoragePriority>> EnumerateValuesInternal()
		{
			foreach (var key in defaultDict.Keys)
			{
				var hs = GetActualValue(key, out var priority);
				yield return Tuple.Create(key, hs.GetValue(), priority);
			}
		}

		private void EnsureInitialized()
		{
			lock (dicts)
			{
				if (initialized) return;
				var serializer = BuildSerializer<HierarchicalSettingBase>();
				foreach (var storagePriority in AllPriorities)
				{
					// The fallback layer reuses defaultDict itself rather than a file.
					var dict = storagePriority == StoragePriority.DefaultValueFallback ? defaultDict : LoadFile(storagePriority, serializer, null);
					dicts.Add(storagePriority, dict);
				}

				initialized = true;
			}
		}

		/// <summary>
		/// The exe folder file uses only the file name, e.g. "MySettings.xml". All other folders
		/// also include the subfolder path.
		/// </summary>
		private string BuildFilePath(StoragePriority prio, bool symbolic = false) => Path.Combine(GetPriorityPath(prio, symbolic), prio == StoragePriority.ExeFolder ? Path.GetFileName(relativeFilename) : relativeFilename);

		private Dictionary<string, HierarchicalSettingBase> LoadFile(StoragePriority prio, XmlObjectSerializer serializer, Action<XElement> unserializableSettingHandler)
		{
			var filename = BuildFilePath(prio);
			// A missing file counts as an empty layer.
			if (!File.Exists(filename)) return new Dictionary<string, HierarchicalSettingBase>();
			using (var reader = XmlReader.Create(filename))
				return LazyEnumerateItems<HierarchicalSettingBase>(reader, serializer, xmlReader => { }, (xmlReader, exception) =>
				{
					var badXml = XElement.Load(xmlReader);
					unserializableSettingHandler?.Invoke(badXml);
				}).ToDictionary(hsb => hsb.Key);
		}

		/// <summary>
		/// Throws InvalidCastException if the winning entry's type is not
		/// HierarchicalSetting&lt;T&gt;.
		/// </summary>
		private T GetActualValue<T>(string key) => ((HierarchicalSetting<T>) GetActualValue(key, out StoragePriority _)).Value;

		private HierarchicalSettingBase GetActualValue(string key, out StoragePriority prio)
		{
			lock (dicts)
			{
				EnsureInitialized();
				// Walks dicts in the order EnsureInitialized added them. Disabled entries are passed
				// over, so a lower layer can still supply the value.
				foreach (var kvPair in dicts)
				{
					if (kvPair.Value.TryGetValue(key, out var hs) && !hs.Disabled)
					{
						prio = kvPair.Key;
						return hs;
					}
				}
			}

			// Reached only for names that were never registered, since defaultDict holds every
			// registered key.
			throw new NullReferenceException("key not even found for defaultValues!? (should not be possible)");
		}

		private void SetValue<T>(string key, T value)
		{
			EnsureInitialized();
			var defVal = (DefaultHierarchicalSetting<T>) defaultDict[key];
			// Chooses the first priority, in AllPriorities order, that either already contains the
			// key or is the registered default priority. For example, a roaming-user setting
			// already overridden in another file is updated in that file instead. Values stay in
			// memory until Save is called.
			var dictWithKey = (from prio in AllPriorities where prio != StoragePriority.DefaultValueFallback select new {prio, d = dicts[prio]} into b where b.prio == defVal.DefaultPriority || b.d.ContainsKey(key) select b.d).First();
			HierarchicalSetting<T> hs;
			if (!dictWithKey.TryGetValue(key, out HierarchicalSettingBase temp))
			{
				hs = new HierarchicalSetting<T> {Key = key};
				dictWithKey.Add(key, hs);
			}
			else
			{
				hs = (HierarchicalSetting<T>) temp;
			}

			hs.Value = value;
			OnPropertyChanged(key);
		}

		[NotifyPropertyChangedInvocator]
		private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		private interface IDefaultSetting
		{
			StoragePriority DefaultPriority { get; }

			string Description { get; }

			/// <summary>
			/// Supplies the value shown in the "Node samples" comment of the factory dump file.
			/// </summary>
			HierarchicalSettingBase CloneWithSampleValue();
		}

		/// <summary>
		/// Gives the XML element and namespace names used by every settings file.
		/// IExtensibleDataObject keeps unknown data during a round trip.
		/// </summary>
		[CollectionDataContract(Name = "Settings", ItemName = "Setting", Namespace = "http://schemas.solrinix.de/hierarchicalSettings")]
		private sealed class HierarchicalSettingsRoot : List<HierarchicalSettingBase>, IExtensibleDataObject
		{
			public HierarchicalSettingsRoot()
			{
			}

			public HierarchicalSettingsRoot([NotNull]IEnumerable<HierarchicalSettingBase> collection) : base(collection)
			{
			}

			public ExtensionDataObject ExtensionData { get; set; }
		}

		private sealed class DefaultHierarchicalSetting<T> : HierarchicalSetting<T>, IDefaultSetting
		{
			public StoragePriority DefaultPriority { get; internal set; }

			public IConfig<T> Holder { get; internal set; }

			public string Description { get; internal set; }

			public Func<T> SampleProvider { get; internal set; }

			/// <summary>
			/// Falls back in order: the default value, then the sample provider, then a
			/// parameterless instance. Types without such a constructor stay null, and strings are
			/// never constructed.
			/// </summary>
			public HierarchicalSettingBase CloneWithSampleValue()
			{
				var value = Value;
				if (value == null && SampleProvider != null) value = SampleProvider();
				if (value == null && typeof(T) != typeof(string))
				{
					try
					{
						value = Activator.CreateInstance<T>();
					}
					catch (MissingMethodException)
					{ }
				}
				return new HierarchicalSetting<T>
				{
					Key = Key,
					Value = value
				};
			}
		}

		private sealed class SettingAccessor<T> : GenericPropertyWrapper<T>, IConfig<T>
		{
			public SettingAccessor(Func<T> getter, Action<T> setter, string propertyName) : base(getter, setter, propertyName)
			{ }
		}
	}
}
