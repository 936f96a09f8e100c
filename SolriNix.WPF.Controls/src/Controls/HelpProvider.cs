/*
 * Routes the WPF Help command from any FrameworkElement to a help page, shown either from a local
 * compiled HTML help (chm) file or from an online manual URL. A caller runs one of the static
 * Initialize overloads once. It builds the user's language list, initializes both executors, drops
 * any that are not alive, and creates the single instance, whose constructor registers a
 * class-wide command binding. On each Help command the handler finds a topic from the command
 * parameter, the inherited Topic attached property or the window type, and splits off a '#'
 * anchor. It remaps the topic through an embedded map and then a developer map file next to the
 * executable, and passes it to the chosen executor. The developer map file is also rewritten so
 * that it lists requested topics that have no mapping yet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SolriNix.Common;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using NLog;
using System.Windows.Forms;

namespace SolriNix.WPF.Controls
{
   #region >-------------------------------- PUBLIC API --------------------------------<

   public class HelpProvider
   {
      #region Constants

      /// <summary>
      /// Name of the developer map file, looked up only in the executable's folder by
      /// RunAgainstDevMapFile; when that file is absent, no developer mapping applies and nothing
      /// is written.
      /// </summary>
      private const string HelpTopicMapFileName = "HelpTopicMap.xml";

      #endregion

      #region Attached Properties

      /// <summary>
      /// Because the property inherits, a topic set on a window or panel applies to every
      /// descendant that does not set its own, so GetTopic on any element returns the nearest value
      /// up the tree.
      /// </summary>
      public static readonly DependencyProperty TopicProperty =
         DependencyProperty.RegisterAttached(
            "Topic", typeof(string), typeof(HelpProvider),
            new FrameworkPropertyMetadata(String.Empty,
                                          FrameworkPropertyMetadataOptions.Inherits),
            OnValidateTopicCallback
            );

      #endregion

      #region IHelpExecutor interface

      /// <summary>
      /// Contract shared by the chm and online back ends: Initialize must run before IsAlive means
      /// anything, and the Help handler calls ShowHelp only on an executor that is alive.
      /// </summary>
      private interface IHelpExecutor
      {
         bool IsAlive { get; }
         /// <summary>
         /// When true, the Help handler skips both the embedded topic map and the developer map
         /// file for this executor, and the developer file gets no new entries.
         /// </summary>
         bool DenyRemap { get; }
         void Initialize(IEnumerable<string> languages);
         void ShowHelp(Window window, string topic, string anchor);
      }

      #endregion

      #region DevMapFileHandler delegate

      /// <summary>
      /// Receives the developer map file's entries; keys it adds are appended to the file, and a
      /// non-null usedTopic names an existing entry that gets a lastDevAccess stamp.
      /// </summary>
      private delegate void DevMapFileHandler(
         [NotNull] Dictionary<string, string> dict,
         [CanBeNull] out string usedTopic);

      #endregion

      #region Special Helper Classes

      /// <summary>
      ///    This class contains the necessary settings for accessing the online help (manual) via directly configured URL.
      /// </summary>
      public class OnlineHtmlHelpSettings : IHelpExecutor
      {
         /// <summary>
         /// Initialize picks the first language yielded by its sequence that is in this set,
         /// compared case-insensitively, so a full culture name such as "de-AT" only matches if it
         /// is added here.
         /// </summary>
         private readonly HashSet<string> supportedLanguages =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "de", "en" };

         /// <summary>
         /// The template with {lang} already filled in; it stays null until Initialize finds a
         /// supported language, which keeps IsAlive false.
         /// </summary>
         private string uriTemplate;

         public OnlineHtmlHelpSettings() {}

         public OnlineHtmlHelpSettings([NotNull] IVersionHolderWithAppName nameProvider)
         {
            // The doubled braces make String.Format emit literal {lang} and {topic} placeholders,
            // which Initialize and ShowHelp fill in later.
            UriTemplate = String.Format("http://{0}.manual.solrinix.com/v{1}/{{lang}}/Topic-{{topic}}.html",
                                        nameProvider.SuiteName, nameProvider.VersionMajor);
         }

         /// <summary>
         /// The configurator passed to Initialize may replace this; an empty or whitespace value
         /// makes Initialize return early, so the online executor is never alive.
         /// </summary>
         public string UriTemplate { get; set; }

         public HashSet<string> SupportedLanguages { get { return supportedLanguages; } }
         public bool DenyRemap { get; set; }

         /// <summary>Defines a function to be used that will let this class determine whether to use the online help immediately also if a chm help would be available; if this property is NULL then the online help will not be forced to be used.</summary>
         public Func<bool> ForcedUsageRetriever { get; set; }

         /// <summary>
         /// Checks the initialized field rather than UriTemplate, so this is false before
         /// Initialize and when no language matched.
         /// </summary>
         bool IHelpExecutor.IsAlive { get { return !String.IsNullOrWhiteSpace(uriTemplate); } }

         void IHelpExecutor.Initialize(IEnumerable<string> languages)
         {
            if (String.IsNullOrWhiteSpace(UriTemplate))
               return;
            var logger = LogManager.GetCurrentClassLogger();
            var lang = languages.FirstOrDefault(supportedLanguages.Contains);
            if (lang == null)
               return;
            uriTemplate = UriTemplate.InjectSingleValue("lang", lang);
            logger.Debug("using online help uri template: {0}", uriTemplate);
         }

         void IHelpExecutor.ShowHelp(Window window, string topic, string anchor)
         {
            // The anchor keeps its leading '#' and is appended after the topic is filled in;
            // Process.Start hands the URL to the shell, and any returned process object is
            // disposed at once.
            using (Process p = Process.Start(uriTemplate.InjectSingleValue("topic", topic) + anchor))
            {
               if (p != null)
                  logger.Trace("PID for ShowHelp/Process.Start: {0}", p.Id);
            }
         }
      }

      /// <summary>
      ///    This class contains the necessary information for retrieval of a specific chm help file based on the language
      ///    combination of the current UI culture and a fall back country.
      /// </summary>
      public class CompiledHtmlHelpSettings : IHelpExecutor
      {
         /// <summary>
         /// File name prefixes without language or extension, tried in order: the executable's
         /// folder, then its parent, first with the combined suite-and-app name, then with the
         /// suite name alone.
         /// </summary>
         private readonly List<string> candidates;
         /// <summary>
         /// Cached by the PathTemplate setter; a template without {topic} keeps IsAlive false.
         /// </summary>
         private bool pathContainsTopic;
         private string pathTemplate;
         private string chmFilename;

         [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
         public CompiledHtmlHelpSettings([NotNull] IVersionHolderWithAppName nameProvider)
         {
            var filepathBase = FileSystemTools.ExeFolder;
            candidates = new List<string>
            {
               Path.Combine(filepathBase, nameProvider.CombinedSuiteAndAppName),
               Path.Combine(filepathBase, "..", nameProvider.CombinedSuiteAndAppName),
               Path.Combine(filepathBase, nameProvider.SuiteName),
               Path.Combine(filepathBase, "..", nameProvider.SuiteName)
            };
            // Default page path inside the chm: the topic name followed by .html.
            PathTemplate = "{topic}.html";
         }

         public string PathTemplate
         {
            get { return pathTemplate; }
            set
            {
               pathTemplate = value;
               // The value is lowercased before the search, so "{Topic}" also counts; null is
               // treated as empty.
               pathContainsTopic = (value ?? string.Empty).ToLowerInvariant().Contains("{topic}");
            }
         }

         public List<string> Candidates { get { return candidates; } }

         public bool DenyRemap { get; set; }

         /// <summary>
         /// File existence is checked again on every call, so a chm removed after Initialize makes
         /// this executor dead and the Help handler then shows nothing.
         /// </summary>
         bool IHelpExecutor.IsAlive { get { return chmFilename != null && pathContainsTopic && File.Exists(chmFilename); } }

         void IHelpExecutor.ShowHelp(Window window, string topic, string anchor)
         {
            // Opens the topic page (plus anchor) inside the chm, then asks the help viewer for the
            // same file's table of contents.
            Help.ShowHelp(null, chmFilename, HelpNavigator.Topic, pathTemplate.InjectSingleValue("topic", topic) + anchor);
            Help.ShowHelp(null, chmFilename, HelpNavigator.TableOfContents);
         }

         void IHelpExecutor.Initialize(IEnumerable<string> languages)
         {
            var logger = LogManager.GetCurrentClassLogger();
            // For one prefix, returns the full path of the first existing prefix.language.chm over
            // the language sequence, or null; for languages "de-DE", "de", "en" it tries
            // Suite.de-DE.chm, Suite.de.chm and then Suite.en.chm.
            Func<string, string> mapper =
               prefix =>
               {
                  foreach (var language in languages)
                  {
                     var nameCandidate = Path.GetFullPath(prefix + "." + language + ".chm");
                     logger.Trace("looking for compiled html help file: {0}", nameCandidate);
                     if (File.Exists(nameCandidate))
                     {
                        logger.Debug("found (=using): {0}", nameCandidate);
                        return nameCandidate;
                     }
                  }
                  return null;
               };
            // Candidates form the outer loop and languages the inner one, so any language match in
            // an earlier candidate folder beats a better language in a later folder; chmFilename
            // stays null when nothing exists.
            chmFilename = candidates.Select(mapper).NonNull().FirstOrDefault();
         }
      }

      #endregion

      #region Implementation

      private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

      /// <summary>
      /// Set once by Initialize under a lock; it stays null when neither executor is alive, and
      /// then no command binding exists and F1 is not handled here.
      /// </summary>
      [CanBeNull] private static HelpProvider singleInstance;
      [CanBeNull] private readonly IHelpExecutor chm;
      [CanBeNull] private readonly OnlineHtmlHelpSettings online;
      [NotNull] private readonly string rootTopic;
      /// <summary>
      /// Built from the embedded resource map; keys compare case-insensitively.
      /// </summary>
      [CanBeNull] private readonly Dictionary<string, string> helpTopicMap;

      private HelpProvider(
         [NotNull] string rootTopic,
         [CanBeNull] IHelpExecutor chm,
         [CanBeNull] OnlineHtmlHelpSettings online,
         [CanBeNull] System.Xml.Linq.XElement helpTopicMap)
      {
         this.rootTopic = rootTopic;
         this.chm = chm;
         this.online = online;
         var helpBinding = new CommandBinding(ApplicationCommands.Help);
         helpBinding.Executed += HelpBindingExecuted;
         helpBinding.CanExecute += HelpBindingCanExecute;
         // Registering on the FrameworkElement class lets every element in every window handle the
         // Help command without bindings per window; this runs only once because Initialize
         // refuses a second instance.
         CommandManager.RegisterClassCommandBinding(typeof(FrameworkElement), helpBinding);
         if (helpTopicMap != null)
            this.helpTopicMap = XmlToDictionary(helpTopicMap);

         // At startup, copies each embedded map entry that is missing from the developer map file
         // into it, so the file lists all known topics; existing file entries are never
         // overwritten, and usedTopic stays null, so no access stamp is written.
         RunAgainstDevMapFile(
            (Dictionary<string, string> dict, out string usedTopic) =>
            {
               usedTopic = null;
               if (this.helpTopicMap == null)
                  return;
               foreach (var kvp in this.helpTopicMap)
               {
                  if ( !dict.ContainsKey(kvp.Key ))
                     dict.Add( kvp.Key, kvp.Value );
               }
            } );
      }

      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      public static void Initialize(
         [NotNull] string rootTopic,
         [NotNull] IVersionHolderWithAppName nameProvider,
         Action<CompiledHtmlHelpSettings, OnlineHtmlHelpSettings> configurator = null,
         string fallbackLanguage = "en"
         )
      {
         if (nameProvider == null) throw new ArgumentNullException("nameProvider");

         var chmSettings = new CompiledHtmlHelpSettings(nameProvider);
         var onlineSettings = new OnlineHtmlHelpSettings(nameProvider);

         // The lambda reads the setting on each Help command, so a changed setting takes effect
         // without re-initializing.
         var appSettings = nameProvider.AppSettings as IHelpProviderSettings;
         if (appSettings != null)
            onlineSettings.ForcedUsageRetriever = () => appSettings.ForceOnlineHelpUsage;

         // The configurator runs after the defaults are set and before the executors are
         // initialized, so its changes to templates, candidates, languages or DenyRemap all apply.
         if (configurator != null)
            configurator(chmSettings, onlineSettings);
         var assembly = nameProvider.GetType().Assembly;
         var resourceNames = assembly.GetManifestResourceNames();
         // A resource with the exact name wins; otherwise the one resource ending in
         // .HelpTopicMap.xml is used, and SingleOrDefault throws if more than one matches.
         var resourceFilename = resourceNames.SingleOrDefault(name => name.Equals("DORTAREN-HelpTopicMap", StringComparison.OrdinalIgnoreCase))
                                ?? resourceNames.SingleOrDefault(name => name.EndsWith(".HelpTopicMap.xml", StringComparison.OrdinalIgnoreCase));
         System.Xml.Linq.XElement helpTopicMap = null;
         if (resourceFilename != null)
         {
            using (var resourceStream = assembly.GetManifestResourceStream(resourceFilename))
            {
               if (resourceStream != null)
               {
                  helpTopicMap = System.Xml.Linq.XElement.Load(resourceStream);
               }
            }
         }

         Initialize(rootTopic, chmSettings, onlineSettings, fallbackLanguage, helpTopicMap);
      }

      [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
      public static void Initialize(
         [NotNull] string rootTopic,
         CompiledHtmlHelpSettings chmSettings,
         OnlineHtmlHelpSettings onlineSettings,
         string fallbackLanguage = "en",
         [CanBeNull] System.Xml.Linq.XElement helpTopicMap = null)
      {
         if (String.IsNullOrWhiteSpace(rootTopic))
            throw new ArgumentNullException("rootTopic");

         // For a UI culture of en-US with fallback "en" this yields {"en-US", "en"}; the
         // case-insensitive set drops the repeated "en".
         var ci = CultureInfo.CurrentUICulture;
         var languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
         {
            ci.Name,
            ci.TwoLetterISOLanguageName
         };
         if (!String.IsNullOrWhiteSpace(fallbackLanguage))
            languages.Add(fallbackLanguage);

         // An executor that is not alive after Initialize is replaced by null, so the instance
         // only ever holds usable back ends.
         IHelpExecutor chmA = chmSettings;
         if (chmA != null)
         {
            chmA.Initialize(languages);
            if ( !chmA.IsAlive )
               chmA = null;
         }
         OnlineHtmlHelpSettings onlineA = onlineSettings;
         if (onlineA != null)
         {
            ((IHelpExecutor)onlineA).Initialize(languages);
            if ( !((IHelpExecutor)onlineA).IsAlive )
               onlineA = null;
         }
         // Returning here leaves singleInstance null, so no command binding is registered and a
         // later Initialize call can still succeed.
         if (onlineA == null && chmA == null)
         {
            logger.Warn("Not using help provider because neither chm nor online is alive.");
            return;
         }

         // The lock makes the check and the assignment one step, so two concurrent calls cannot
         // both create an instance; the later call throws.
         lock (logger)
         {
            if (singleInstance != null)
               throw new InvalidOperationException("Already initialized!");
            singleInstance = new HelpProvider(rootTopic, chmA, onlineA, helpTopicMap);
         }
      }

      [AttachedPropertyBrowsableForChildrenAttribute]
      public static string GetTopic(DependencyObject target)
      {
         return (string)target.GetValue(TopicProperty);
      }

      public static void SetTopic(DependencyObject target, string topic)
      {
         target.SetValue(TopicProperty, topic);
      }

      /// <summary>
      /// Accepts null, the empty string and text that converts to ASCII without loss; non-string
      /// values and other text fail validation.
      /// </summary>
      private static bool OnValidateTopicCallback(object obj)
      {
         string s = obj as string;
         if (obj != null && s == null)
            return false;
         return String.IsNullOrEmpty(s) || Encoding.ASCII.CanConvertLossless(s);
      }

      /// <summary>
      /// Reads the &lt;map topic="..." target="..."/&gt; children of the given element and ignores
      /// other elements; a missing attribute throws, and a topic repeated case-insensitively makes
      /// ToDictionary throw ArgumentException.
      /// </summary>
      private static Dictionary<string, string> XmlToDictionary([NotNull] System.Xml.Linq.XElement helpTopicMap)
      {
         System.Xml.Linq.XName topicName = "topic";
         System.Xml.Linq.XName targetName = "target";
         return
            helpTopicMap
               .Elements("map")
               .ToDictionary(e => e.Attribute(topicName).Value,
                             e => e.Attribute(targetName).Value,
                             StringComparer.InvariantCultureIgnoreCase);
      }

      /// <summary>
      /// Opens the file for reading and writing first; if that fails, it falls back to read-only,
      /// where the handler still runs but nothing is saved.
      /// </summary>
      private static void RunAgainstDevMapFile([NotNull] DevMapFileHandler handler)
      {
         if (handler == null) throw new ArgumentNullException("handler");
         var mapFilename = Path.Combine(FileSystemTools.ExeFolder, HelpTopicMapFileName);
         if ( !File.Exists(mapFilename) )
            return;

         var writable = true;
         Stream mapStream;
         try
         {
            // This could fail because of r/o restrictions
            mapStream = File.Open(mapFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
         }
         catch (Exception)
         {
            // This could also fail if the file is simply unavailable at all
            try
            {
               mapStream = File.Open(mapFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
               // An empty file opened read-only has nothing to load or save, so the handler is not
               // called.
               if (mapStream.Length == 0)
               {
                  mapStream.Dispose();
                  return;
               }
               writable = false;
               logger.Warn("using {0} in read-only mode because no write access!", mapFilename);
            }
            catch
            {
               return;
            }
         }
         using (mapStream)
         {
            // An empty writable file starts as a new <dictionary> root holding a sample entry as a
            // comment, and the Length check below then forces it to be saved.
            var mapDocument = mapStream.Length > 0
                                 ? System.Xml.Linq.XDocument.Load(mapStream)
                                 : new System.Xml.Linq.XDocument(
                                      new System.Xml.Linq.XElement("dictionary",
                                                                   new System.Xml.Linq.XComment(
                                                                      "<map topic=\"NiceNameUsedInWpfBinding\" target=\"newtopicnameornumber\" />")));
            var root = mapDocument.Root;
            System.Diagnostics.Debug.Assert(root != null);
            var helpTopicMapDev = XmlToDictionary(root);
            // Snapshot of the keys before the handler runs; subtracting it afterwards leaves
            // exactly the keys the handler added.
            var initialKeys = helpTopicMapDev.Keys.ToArray();
            string touchedTopic;
            handler(helpTopicMapDev, out touchedTopic);
            if ( !writable ) // read-only?
               return;
            var newKeys = new HashSet<string>(helpTopicMapDev.Keys, StringComparer.InvariantCultureIgnoreCase);
            newKeys.ExceptWith( initialKeys );
            // Nothing added, no topic touched and the file not empty: the file stays unchanged.
            if (newKeys.Count == 0 && String.IsNullOrEmpty(touchedTopic) && mapStream.Length > 0)
               return;
            // append missing key pairs to resulting XML:
            System.Xml.Linq.XName topicName = "topic";
            System.Xml.Linq.XName mapName = "map";
            System.Xml.Linq.XName targetName = "target";
            var now = DateTime.Now.ToString("yyyy-MM-dd");
            var createdAttribute = new System.Xml.Linq.XAttribute("created", now);
            foreach (var key in newKeys)
            {
               var mapEntry =
                  new System.Xml.Linq.XElement(
                     mapName,
                     new System.Xml.Linq.XAttribute(topicName, key),
                     new System.Xml.Linq.XAttribute(targetName, helpTopicMapDev[key]),
                     createdAttribute);
               root.Add(mapEntry);
            }
            if (!String.IsNullOrEmpty(touchedTopic))
            {
               // The touched topic came from this root's dictionary, so exactly one map element
               // matches it.
               var mapEntry = root.Elements(mapName).Single(e => e.Attribute(topicName).Value.Equals(touchedTopic, StringComparison.InvariantCultureIgnoreCase));
               System.Xml.Linq.XName lastDevAccess = "lastDevAccess";
               var mapEntryLastAccess = mapEntry.Attribute(lastDevAccess);
               if (mapEntryLastAccess == null)
               {
                  mapEntryLastAccess = new System.Xml.Linq.XAttribute(lastDevAccess, String.Empty);
                  mapEntry.Add(mapEntryLastAccess);
               }
               mapEntryLastAccess.Value = now;
            }

            // Truncating also moves the stream position back to zero, so Save rewrites the whole
            // file from the start.
            mapStream.SetLength(0);
            mapDocument.Save(mapStream);
         }
      }

      [CanBeNull]
      private static string ExtractAndRemoveAnchor(ref string topicReference)
      {
         var s = (topicReference ?? string.Empty).Trim();
         var anchorPosition = s.IndexOf('#');
         if (anchorPosition < 0)
         {
            topicReference = s;
            return string.Empty;
         }
         topicReference = s.Substring(0, anchorPosition);
         return s.Substring(anchorPosition);
      }

      private void HelpBindingExecuted(object sender, ExecutedRoutedEventArgs e)
      {
         var element = e.Source as FrameworkElement;
         // Only FrameworkElement sources are handled; any other source leaves the event unhandled,
         // so it keeps routing.
         e.Handled = element != null;
         if (element == null)
            return;
         var window = Window.GetWindow(element);
         // Priority: a string command parameter, then the element's own or inherited Topic, then
         // the window's class name, or the root topic when the element has no window.
         var topic
            = (e.Parameter as string)
              ?? GetTopic(element).NullIfEmpty()
              ?? (window == null ? this.rootTopic : window.GetType().Name);
         
         // These one-character topics stand for the root topic.
         if (topic == "\\" || topic == "?" || topic == "*" || topic == ".")
         {
            topic = this.rootTopic;
         }

         System.Type elementType = element.GetType();
         string anchor = ExtractAndRemoveAnchor( ref topic );
         // A reference that is only an anchor takes its page from the visual ancestors: the loop
         // climbs until an ancestor has a non-empty topic, or ends at the window's class name or
         // the root topic; the ancestor's own anchor is dropped and the original anchor is kept.
         if (string.IsNullOrEmpty(topic) && !string.IsNullOrEmpty(anchor))
         {
            DependencyObject d = element;
            do
            {
               d = VisualTreeHelper.GetParent(d);
               topic = d == null ? (window == null ? this.rootTopic : window.GetType().Name) : HelpProvider.GetTopic(d);
               HelpProvider.ExtractAndRemoveAnchor(ref topic);
            } while (string.IsNullOrEmpty(topic) && d != null);
         }

         // Topic before any remapping; it keys the developer file and appears in the usage record.
         var unmappedTopic = topic;
         
         if (string.IsNullOrEmpty(unmappedTopic))
            return;

         // Online is used when its retriever forces it; otherwise an alive chm is used, else
         // online, which may be null.
         var executor =
            online != null && online.ForcedUsageRetriever != null && online.ForcedUsageRetriever()
               ? online
               : ((chm != null && chm.IsAlive) ? chm : null) ?? online;

         if (executor == null)
            return;

         // The embedded map goes first; an empty or whitespace target keeps the original topic.
         if (helpTopicMap != null && !executor.DenyRemap)
         {
            string mappedTopic;
            if (helpTopicMap.TryGetValue(topic, out mappedTopic))
            {
               if ( !String.IsNullOrWhiteSpace(mappedTopic))
                  topic = mappedTopic;
            }
         }

         // The developer map then overrides the topic: a known key with a non-empty target
         // replaces the captured topic and gets an access stamp, and an unknown key is added with
         // an empty target for a developer to fill in.
         RunAgainstDevMapFile(
            (Dictionary<string, string> dict, out string touchedTopic) =>
            {
               touchedTopic = null;
               if ( executor.DenyRemap )
                  return;
               string mapped;
               if (dict.TryGetValue(unmappedTopic, out mapped))
               {
                  touchedTopic = unmappedTopic;
                  if (!String.IsNullOrWhiteSpace(mapped))
                     topic = mapped;
               }
               else
                  dict.Add(unmappedTopic, String.Empty);
            });

         AnonymousAppUsageCollector.Track(WpfCclFeature.HelpTopic, 1, "T:{0}{1}{2} S:{3}({4}):{5}", unmappedTopic, anchor,
                                          topic != unmappedTopic ? " [->" + topic + "]" : null,
                                          elementType.Name, elementType.BaseType == null ? "NOBASE" : elementType.BaseType.Name,
                                          element.Name.NullIfEmpty() ?? "~"
            );
         // Checked again because a chm file may have disappeared since startup.
         if ( !executor.IsAlive )
            return;
         executor.ShowHelp(window, topic, anchor);
      }

      private void HelpBindingCanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         var element = e.Source as FrameworkElement;
         // Initialize only creates an instance when at least one executor is alive, so chm is
         // non-null whenever online is null and chm.IsAlive is reached.
         e.CanExecute = (online != null || chm.IsAlive);
      }
      #endregion
   }

   #endregion
}
