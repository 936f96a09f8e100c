/*
 * Creates tree-view nodes that pair a source object and a template key with a fixed child
 * sequence. The factory returns a private implementation that serves both the typed and the
 * untyped ITreeViewFixedNodeItem views. Only IsExpanded can change, and it raises a
 * property-change notification.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace SolriNix.Common
{
    public static class TreeViewFixedNodeItem
    {
        public static ITreeViewFixedNodeItem<TSource, TColl> Create<TSource, TColl>(TSource source, Object templateKey, IEnumerable<TColl> items)
        {
            return new Implementation<TSource, TColl>(source, templateKey, items);
        }

        [Obfuscation]
        private sealed class Implementation<TSource, TColl> : PureNotifyPropertyChangedBase, ITreeViewFixedNodeItem<TSource, TColl>
        {
            /// <summary>
            /// Being a static field of a generic class, this exists once for each combination of
            /// type arguments.
            /// </summary>
            private static readonly PropCache<Implementation<TSource, TColl>, bool>
    IsExpandedProp = Prop<Implementation<TSource, TColl>, bool>(() => i => i.IsExpanded);

            private Boolean isExpanded;

            public Implementation(TSource source, Object templateKey, IEnumerable<TColl> items)
            {
                Source = source;
                TemplateKey = templateKey;
                Items = items;
            }

            public Boolean IsExpanded
            {
                get { return this.isExpanded; }
                set { this.ChangeAndNotify(ref this.isExpanded, value, IsExpandedProp, true); }
            }

            public TSource Source { get; private set; }

            public Object TemplateKey { get; private set; }

            /// <summary>
            /// The sequence is stored as given, not copied, so a lazy query runs again on every
            /// enumeration.
            /// </summary>
            public IEnumerable<TColl> Items { get; private set; }

            public Int32 ItemCount
            {
                // Count() enumerates the whole sequence on every read; a null Items makes it throw
                // ArgumentNullException.
                get { return this.Items.Count(); }
            }

            /// <summary>
            /// The explicit members give non-generic consumers the same values typed as object and
            /// IEnumerable.
            /// </summary>
            Object ITreeViewFixedNodeItem.Source
            {
                get { return this.Source; }
            }

            IEnumerable ITreeViewFixedNodeItem.Items
            {
                get { return this.Items; }
            }

            public override string ToString()
            {
                return String.Format(CultureInfo.CurrentCulture, "TVFNI for '{0}': collection '{1}' of '{2}'", this.Source, this.TemplateKey, typeof(TColl).FullName);
            }
        }
    }
}
