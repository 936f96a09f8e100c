/*
 * Provides an Entity Framework ObjectContext base whose subclasses declare typed settings, each
 * stored as one row of the shared GenericSetting set under a string key. A subclass calls one of
 * the static CreateSettingField overloads with itself and a lambda. The overload picks the entity
 * subtype that matches the default's type, takes the key from GetPropertyName, and returns a
 * wrapper that puts off the lookup behind a Lazy. On the first read or write, GetValueByKey
 * searches the entities ContextTools returns and, unless UseAlreadyLoadedSettingsOnly is set, a
 * database query; if no entity matches, it adds a new one carrying the default. Each entity is
 * then bound to this context, so later value changes come back as this context's PropertyChanged
 * with the key as property name. Nothing is written until the context is saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.Public.Basics;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.EF.Tools
{
    /// <summary>
    /// Generic settings.
    /// </summary>
    public abstract class AbstractGenericSettingsContext : ObjectContext, INotifyPropertyChanged
    {
        /// <summary>
        /// minimum requirement is the RTM version 
        /// </summary>
        static AbstractGenericSettingsContext()
        {
            // Environment.Version is the version of the running common language runtime, and this
            // check runs once, before the first use of this type or any subclass.
            var currentVersion = Environment.Version;
            var lowestRequirement = new Version(4, 0, 30319, 1);
            if (currentVersion < lowestRequirement)
            {
                // Throwing in a static constructor leaves the type unusable for the rest of the
                // application domain: this access and every later one surfaces as a
                // TypeInitializationException wrapping this exception.
                throw new FileLoadException(
                    "The RTM version of .NET4 (4.0.3019.1) or newer is required! Current: " + currentVersion);
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// If true, the context will not update settings from database
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [use already loaded settings only]; otherwise, <c>false</c>.
        /// </value>
        public bool UseAlreadyLoadedSettingsOnly { get; set; }

        /// <summary>
        /// Cached entity set, created on the first access to GenericSettingSet and reused after
        /// that.
        /// </summary>
        private ObjectSet<GenericSetting> _GenericSettingSet;

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractGenericSettingsContext"/> class.
        /// </summary>
        public AbstractGenericSettingsContext()
            : base("name=AbstractGenericSettingsContext", "AbstractGenericSettingsContext")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractGenericSettingsContext"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public AbstractGenericSettingsContext(string connectionString)
            : base(connectionString, "AbstractGenericSettingsContext")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractGenericSettingsContext"/> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public AbstractGenericSettingsContext(EntityConnection connection)
            : base(connection, "AbstractGenericSettingsContext")
        {
        }

        /// <summary>
        /// Gets a <see cref="ObjectSet{TEntity}"/> object that can be used to query and save instances of <see cref="GenericSetting"/>.
        /// </summary>
        /// <value>An ObjectSet for <see cref="GenericSetting"/></value>
        internal ObjectSet<GenericSetting> GenericSettingSet
        {
            get
            {
                // The cast to object makes this a plain reference test against null, so no
                // overloaded equality operator takes part.
                if ((object) _GenericSettingSet == null)
                {
                    // All setting subtypes share this single entity set, and its name must match
                    // the one AddToGenericSettingSet passes to AddObject.
                    _GenericSettingSet = CreateObjectSet<GenericSetting>("GenericSettingSet");
                }
                return _GenericSettingSet;
            }
        }

        /// <summary>
        /// Adds an existing <see cref="GenericSetting"/> object to the <see cref="ObjectSet{GenericSetting}"/>.
        /// </summary>
        /// <param name="genericSetting">The genericSetting.</param>
        public void AddToGenericSettingSet(GenericSetting genericSetting)
        {
            // Only puts the entity into the context as Added; the row is inserted when the context
            // is saved.
            base.AddObject("GenericSettingSet", genericSetting);
        }

        /// <summary>
        /// Loads all setttings known by EF and optionally refresh all loaded setting form the database.
        /// </summary>
        /// <param name="mergeOption">The merge option.</param>
        /// <returns></returns>
        [UsedImplicitly]
        public ObjectResult<GenericSetting> LoadAllSettings(MergeOption mergeOption = MergeOption.PreserveChanges)
        {
            // Runs one query over every setting row of every subtype with the given merge option;
            // with the default PreserveChanges, already loaded entities are refreshed from the
            // database except for properties changed locally. The result can be enumerated only
            // once, and rows are materialized as it is enumerated.
            return GenericSettingSet.Execute(mergeOption);
        }

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        internal void OnPropertyChanged(string propertyName)
        {
            // Does nothing when no listener is attached; the name passed in is the key that
            // Initialize stored on the setting entity.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Creates the setting field of type bytes.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyAssemblyVersion</param>
        /// <param name="defaultValue">The default value, if setting does not exist. Leave null otherwise.</param>
        /// <returns>
        /// The property that holds the value of type bytes (T) as generic value
        /// </returns>
        protected static IGenericValueProperty<byte[]> CreateSettingField<T, TDummy>(T context,
                                                                                     Expression<Func<T, TDummy>>
                                                                                         settingFieldLambda,
                                                                                     byte[] defaultValue)
            where T : AbstractGenericSettingsContext
        {
            // Each public overload only chooses the entity subtype for its value type, and the
            // static type of the default decides which overload is chosen, so a bare null default
            // is ambiguous and needs a cast such as (bool?)null. TDummy only types the lambda;
            // just the string GetPropertyName returns for it is used, and that string is both the
            // database key and the change-notification name.
            return context.CreateSettingField<BinarySetting, byte[]>(context.GetPropertyName(settingFieldLambda),
                                                                     defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type bool.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyBooleanProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type bool (T) as generic value</returns>
        protected static IGenericValueProperty<bool?> CreateSettingField<T, TDummy>(T context,
                                                                                    Expression<Func<T, TDummy>>
                                                                                        settingFieldLambda,
                                                                                    bool? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            return context.CreateSettingField<BooleanSetting, bool?>(context.GetPropertyName(settingFieldLambda),
                                                                     defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type <see cref="DateTime"/>.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyDateTimeProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type <see cref="DateTime"/> (T) as generic value</returns>
        protected static IGenericValueProperty<DateTime?> CreateSettingField<T, TDummy>(T context,
                                                                                        Expression<Func<T, TDummy>>
                                                                                            settingFieldLambda,
                                                                                        DateTime? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            // The boxed default later reaches DateTimeSetting.NonGenericValue, which casts it back
            // with (DateTime?); pairing each overload's parameter type with its entity subtype is
            // what keeps that cast from failing.
            return context.CreateSettingField<DateTimeSetting, DateTime?>(
                context.GetPropertyName(settingFieldLambda), defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type double.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyDoubleProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type double (T) as generic value</returns>
        protected static IGenericValueProperty<double?> CreateSettingField<T, TDummy>(T context,
                                                                                      Expression<Func<T, TDummy>>
                                                                                          settingFieldLambda,
                                                                                      double? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            // Double defaults go to FloatSetting and decimal defaults to MoneySetting, so a
            // default such as 0.1 is kept exactly only through the decimal overload.
            return context.CreateSettingField<FloatSetting, double?>(context.GetPropertyName(settingFieldLambda),
                                                                     defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type GUID.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MI_GUID</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type GUID (T) as generic value</returns>
        protected static IGenericValueProperty<Guid?> CreateSettingField<T, TDummy>(T context,
                                                                                    Expression<Func<T, TDummy>>
                                                                                        settingFieldLambda,
                                                                                    Guid? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            return context.CreateSettingField<GuidSetting, Guid?>(context.GetPropertyName(settingFieldLambda), defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type int.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyIntegerProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type int (T) as generic value</returns>
        protected static IGenericValueProperty<int?> CreateSettingField<T, TDummy>(T context,
                                                                                   Expression<Func<T, TDummy>>
                                                                                       settingFieldLambda,
                                                                                   int? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            return context.CreateSettingField<IntegerSetting, int?>(context.GetPropertyName(settingFieldLambda),
                                                                    defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type decimal.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyDecimalProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type decimal (T) as generic value</returns>
        protected static IGenericValueProperty<decimal?> CreateSettingField<T, TDummy>(T context,
                                                                                       Expression<Func<T, TDummy>>
                                                                                           settingFieldLambda,
                                                                                       decimal? defaultValue)
            where T : AbstractGenericSettingsContext
        {
            return context.CreateSettingField<MoneySetting, decimal?>(context.GetPropertyName(settingFieldLambda),
                                                                      defaultValue);
        }

        /// <summary>
        /// Creates the setting field of type string.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyStringProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type string (T) as generic value</returns>
        protected static IGenericValueProperty<string> CreateSettingField<T, TDummy>(T context,
                                                                                     Expression<Func<T, TDummy>>
                                                                                         settingFieldLambda,
                                                                                     string defaultValue)
            where T : AbstractGenericSettingsContext
        {
            // A null default here leaves the stored string null rather than empty.
            return context.CreateSettingField<StringSetting, string>(context.GetPropertyName(settingFieldLambda),
                                                                     defaultValue);
        }

        /// <summary>
        /// Creates the XML setting field based on strings.
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="AbstractGenericSettingsContext"/>.</typeparam>
        /// <param name="context">The instance of the current, inherited context.</param>
        /// <param name="settingFieldLambda">The setting field lambda, e.g. x => MyXmlProperty</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the value of type string (T) as XML generic value</returns>
        protected static IGenericValueProperty<string> CreateXmlSettingField<T, TDummy>(T context,
                                                                                        Expression<Func<T, TDummy>>
                                                                                            settingFieldLambda,
                                                                                        string defaultValue)
            where T : AbstractGenericSettingsContext
        {
            // Same parameter list as the string overload, hence the separate method name; only the
            // entity subtype differs, and the XmlSetting shown stores the string as given, without
            // parsing it.
            return context.CreateSettingField<XmlSetting, string>(context.GetPropertyName(settingFieldLambda),
                                                                  defaultValue);
        }

        /// <summary>
        /// Gets the the matching <see cref="GenericSetting"/> that has the key saved in the DB OR
        /// if not found creates a new local setting with the key. 
        /// </summary>
        /// <typeparam name="T">Any class that inherits from <see cref="GenericSetting"/></typeparam>
        /// <param name="key">The key that matches the </param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns>The property that holds the generic value</returns>
        private T GetValueByKey<T>(string key, object defaultValue)
            where T : GenericSetting, new()
        {
            // Built as an expression so that one predicate can filter both the database query
            // below, where it is translated for the store, and the in-memory search at
            // FirstOrDefault, where Equals is ordinal and case-sensitive. A null key matches
            // nothing here, and creating the entity then fails because Key is declared not
            // nullable.
            var whereExpression =
                (Expression<Func<T, bool>>)
                (x => x.Key.Equals(key));

            // Starts from the entities ContextTools returns for this context; when
            // UseAlreadyLoadedSettingsOnly is set, these are the only candidates.
            IEnumerable<T> results = ContextTools.GetExistingEntities<T>(this, false);
            if (!UseAlreadyLoadedSettingsOnly)
            {
                // Union is deferred: the database query runs only when FirstOrDefault enumerates,
                // and duplicates are removed by the entities' default equality. With
                // UseAlreadyLoadedSettingsOnly set, no query runs, so a key stored only in the
                // database counts as missing and gets a fresh Added entity.
                results = results.Union(GenericSettingSet.OfType<T>().Where(whereExpression));
            }

            // AsQueryable over an in-memory sequence compiles the predicate and evaluates it
            // locally; the first match wins, with the ContextTools entities coming before the
            // query results.
            var value = results.AsQueryable().FirstOrDefault(whereExpression);
            if (value == null)
            {
                // Missing setting: a new entity holding only the key is created and added, so it
                // is inserted on the next save even if the caller never writes a value.
                value = new T {Key = key};
                AddToGenericSettingSet(value);

                if (defaultValue != null)
                {
                    // This runs before Initialize, while the entity has no context, so
                    // NotifyPropertyChanged skips the event and the default is not reported to
                    // listeners. The subtype's NonGenericValue setter casts the object back, so a
                    // boxed 5 becomes int? 5 for IntegerSetting.
                    value.NonGenericValue = defaultValue;
                }
            }
            // Binds found and new entities alike to this context; from here on every Value
            // assignment raises this context's PropertyChanged, even when the value is unchanged,
            // because the shown setters do not compare.
            value.Initialize(this, key);
            return value;
        }

        /// <summary>
        /// Creates the setting field as generic value wrapper.
        /// </summary>
        /// <typeparam name="T">
        /// a type that implements <see cref="GenericSetting"/> and
        /// <see cref="IGenericValueProperty{TOut}"/>
        /// </typeparam>
        /// <typeparam name="TOut">The type of the out.</typeparam>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns></returns>
        private GenericPropertyWrapper<TOut> CreateSettingField<T, TOut>(string propertyName, object defaultValue)
            where T : GenericSetting, IGenericValueProperty<TOut>, new()
        {
            // Nothing touches the database here: the lookup runs on the wrapper's first get or
            // set, and its result is cached for the wrapper's lifetime. In Lazy's default mode the
            // factory runs at most once, even when several threads make the first access at the
            // same time, and an exception it throws is cached and rethrown on later accesses.
            Lazy<T> lazyValue = new Lazy<T>(() => GetValueByKey<T>(propertyName, defaultValue));
            // The wrapper reads and writes the entity's typed Value directly, so a write marks the
            // entity changed for the next save and raises PropertyChanged through the entity. Each
            // call gets its own Lazy, so two wrappers for the same key each do their own lookup.
            return new GenericPropertyWrapper<TOut>(() => lazyValue.Value.Value,
                                                     newVal =>
                                                     lazyValue.Value.Value = newVal,
                                                     propertyName);
        }
    }
}
