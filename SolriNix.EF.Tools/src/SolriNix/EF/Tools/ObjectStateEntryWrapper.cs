/*
 * Shows one tracked state entry in readable form: its key as text, the entity set name and a list
 * of before and after values for each field. Properties return null or placeholder text for
 * detached entries instead of reading the entry. Changes is built once, on first read, from the
 * original and current value records. Each field becomes a ChangeTracker, which compares the two
 * values and asks the entity's IDataErrorInfo for that field's error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using System.Text;
using JetBrains.Annotations;

namespace SolriNix.EF.Tools
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class ObjectStateEntryWrapper
    {
        private readonly ObjectStateEntry entry;
        private ReadOnlyCollection<ChangeTracker> changes;

        public ObjectStateEntryWrapper(ObjectStateEntry entry)
        {
            this.entry = entry;
        }

        public string EntityKey
        {
            get {
                // A detached entry gives "[detached]"; relationship entries and entries without an
                // entity give "-".
                if (entry.State == EntityState.Detached)
                    return "[detached]";
                if (entry.IsRelationship || entry.Entity == null)
                    return "-";
                return EntityKeyToString(entry.EntityKey);
            }
        }

        public Object Entity
        {
            get {
                return entry.State == EntityState.Detached ? null : entry.Entity;
            }
        }

        public Type EntityType
        {
            get {
                return Entity == null ? null : Entity.GetType();
            }
        }

        public bool? IsRelationship
        {
            get {
                return entry.State == EntityState.Detached ? (bool?) null : entry.IsRelationship;
            }
        }

        public EntityState State
        {
            get {
                return entry.State;
            }
        }

        public EntitySetBase EntitySet
        {
            get {
                return entry.State == EntityState.Detached ? null : entry.EntitySet;
            }
        }

        public string EntitySetFullName
        {
            get {
                var entitySet = EntitySet;
                // Gives "Container.Set", with "?" when the set has no container and "-" when there
                // is no set.
                return entitySet == null ? "-" : ((entitySet.EntityContainer != null) ? entitySet.EntityContainer.Name : "?") + "." + entitySet.Name;
            }
        }

        public IEnumerable<ChangeTracker> Changes
        {
            // Built on first access and cached, so later state changes of the entry are not
            // reflected.
            get { return changes ?? (changes = CreateChanges().ToList().AsReadOnly()); }
        }

        public override string ToString()
        {
            return EntitySetFullName + ": " + EntityKey;
        }

        private static string EntityKeyToString(EntityKey entityKey)
        {
            // A null key or a key without values gives "{}".
            if (entityKey == null || !entityKey.EntityKeyValues.EmptyIfNull().Any())
                return "{}";

            var builder = new StringBuilder();
            foreach (var value in entityKey.EntityKeyValues)
            {
                if (builder.Length > 0)
                    builder.Append(',');
                // A key with Id 5 and Nr 2 gives "Id[5],Nr[2]"; " {temp}" is appended for a
                // temporary key.
                builder.AppendFormat("{0}[{1}]", value.Key, value.Value);
            }
            return builder + (entityKey.IsTemporary ? " {temp}" : null);
        }

        private IEnumerable<ChangeTracker> CreateChanges()
        {
            DbDataRecord vorher;
            try
            {
                // Added entries have no original values; the catch covers states where reading a
                // record throws and leaves that side empty.
                vorher = entry.State == EntityState.Added ? null : entry.OriginalValues;
            }
            catch
            {
                vorher = null;
            }

            CurrentValueRecord nachher;
            try
            {
                nachher = entry.State == EntityState.Deleted ? null : entry.CurrentValues;
            }
            catch
            {
                nachher = null;
            }

            IEnumerable<string> e1 = vorher == null ? Enumerable.Empty<string>() : Enumerable.Range(0, vorher.FieldCount).Select(i => vorher.GetName(i));
            IEnumerable<string> e2 = nachher == null ? Enumerable.Empty<string>() : Enumerable.Range(0, nachher.FieldCount).Select(i => nachher.GetName(i));
            // Union lists each field name once across both records; a missing side yields null, so
            // an added entity shows every field with a null before value.
            foreach (var name in e1.Union(e2))
            {
                object before = vorher != null ? vorher.GetValue(vorher.GetOrdinal(name)) : null;
                object after = nachher != null ? nachher.GetValue(nachher.GetOrdinal(name)) : null;
                yield return new ChangeTracker(name, before, after, entry.Entity as IDataErrorInfo);
            }
        }

        /// <summary>
        /// One field of the entry with its before and after values, compared in Modified.
        /// </summary>
        [Obfuscation]
        public sealed class ChangeTracker
        {
            private readonly IDataErrorInfo errorInfo;

            internal ChangeTracker(string fieldName, object before, object after, IDataErrorInfo errorInfo)
            {
                this.errorInfo = errorInfo;
                FieldName = fieldName;
                // Entity keys, such as those of relationship ends, are turned into text so that
                // Equals compares them by value.
                Before = GetNiceEntityKey(before);
                After = GetNiceEntityKey(after);
            }

            public Boolean Modified
            {
                get
                {
                    // Byte arrays are compared by content, because Equals on arrays compares
                    // references; null to a value counts as modified, and so does a value to null.
                    var ary1 = Before as byte[];
                    var ary2 = After as byte[];
                    if (ary1 != null && ary2 != null)
                        return !ary1.SequenceEqual(ary2);
                    return (Before == null && After != null) || (Before != null && !Before.Equals(After));
                }
            }

            public string FieldName { get; private set; }

            public object Before { get; private set; }

            public object After { get; private set; }

            public string Error
            {
                get
                {
                    // Null when the entity does not implement IDataErrorInfo; otherwise the
                    // entity's own message for this field.
                    return (errorInfo != null) ? errorInfo[FieldName] : null;
                }
            }

            private static object GetNiceEntityKey(object data)
            {
                var key = data as EntityKey;
                if (key != null && key.EntityKeyValues.EmptyIfNull().Any())
                    return EntityKeyToString(key);
                return data;
            }
        }
    }
}
