/*
 * Decorates a child element so its item template can show every candidate item of type T from
 * ManySource as a Selectable. A Selectable's Selected state means 'contained in the collection
 * that SourceCollectionBinding's path reaches on Source'. ManySource is copied into ManyColl, one
 * Selectable per item, and published as the Values view, and the child gets this binder as its
 * DataContext so it can bind to that view. Ticking a Selectable adds its item to the target
 * collection and unticking removes it. Changes in ManySource's default view update ManyColl, and
 * changes in the target collection's default view make every Selectable announce Selected again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JetBrains.Annotations;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// This decorator has been introduced to support the many-many model - decorated lists
    /// in lists to get pseudo virtual fake-items in item-presenters by using the item-templates
    /// and bindings.
    /// </summary>
    /// <typeparam name="T">The target type</typeparam>
    /// <remarks>The collection binder needs to serve the direction to select the target-items</remarks>
    public abstract class ManyToManyRelationShipBinder<T> : Decorator
    {
        /// <summary>
        /// Object that owns the target collection. Changing it rebinds through
        /// RefreshSourceBindings.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(object), typeof(ManyToManyRelationShipBinder<T>));

        public static readonly DependencyProperty ManySourceProperty =
            DependencyProperty.Register("ManySource", typeof(IEnumerable), typeof(ManyToManyRelationShipBinder<T>));

        /// <summary>
        /// Public read-only identifier, assigned from ValuesPropertyKey in the static constructor.
        /// Static field initializers have run by then, so the key already exists.
        /// </summary>
        public static readonly DependencyProperty ValuesProperty;

        /// <summary>
        /// Target of the binding that RefreshSourceBindings builds from SourceCollectionBinding's
        /// path and Source.
        /// </summary>
        internal static readonly DependencyProperty SourceCollectionProperty =
            DependencyProperty.Register("SourceCollection", typeof(IEnumerable), typeof(ManyToManyRelationShipBinder<T>));

        /// <summary>
        /// Name of Selectable.Data. It is the prefix of every group and sort path, so those paths
        /// resolve on the Selectable items in Values.
        /// </summary>
        private static readonly string dataName;

        internal static readonly DependencyPropertyKey ValuesPropertyKey =
            DependencyProperty.RegisterReadOnly("Values", typeof(ICollectionView),
                                                typeof(ManyToManyRelationShipBinder<T>),
                                                new PropertyMetadata(null));

        /// <summary>
        /// Controls the implicit behavior of Selectable - items.
        /// </summary>
        /// <value>The implicit access.</value>
        public bool AllOffMeansImplicitOn { get; set; }

        /// <summary>
        /// Source for the implicit relationship.
        /// </summary>
        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        static ManyToManyRelationShipBinder()
        {
            dataName = ((Selectable)null)
                .GetPropertyName(Selectable.DataProperty);
            ValuesProperty = ValuesPropertyKey.DependencyProperty;
        }


        /// <summary>
        /// Gets or sets the source-collection binding.
        /// </summary>
        /// <remarks>The binding has to have <tt>X.Source</tt> set as 'Mode=OneWay'!</remarks>
        public Binding SourceCollectionBinding
        {
            get { return sourceCollBinding; }
            // Each assignment rebinds at once. Only this binding's Path is used:
            // RefreshSourceBindings builds a new binding with that path and with Source as its
            // source, so the source, converter and other settings given here are ignored.
            set
            {
                sourceCollBinding = value;
                RefreshSourceBindings();
            }
        }

        public IEnumerable ManySource
        {
            get { return (IEnumerable)GetValue(ManySourceProperty); }
            set { SetValue(ManySourceProperty, value); }
        }

        /// <summary>
        /// Wrap requires setting the datacontext to that which equals the source in many-to-many relationships.
        /// </summary>
        /// <value>The walk around.</value>
        public override UIElement Child
        {
            get { return base.Child; }
            set
            {
                base.Child = value;
                // Making the binder the child's DataContext lets the template bind to Values and
                // the other members directly. A child that is not a FrameworkElement gets no
                // DataContext.
                if (value is FrameworkElement)
                {
                    ((FrameworkElement)value).DataContext = this;
                }
            }
        }

        public ICollectionView Values
        {
            get { return (ICollectionView)GetValue(ValuesProperty); }
            // Writable only through the key, so outside code can read the view but not replace it.
            private set { SetValue(ValuesPropertyKey, value); }
        }

        /// <summary>
        /// Null until ManySource is set and again after it is cleared. Otherwise it holds one
        /// Selectable per ManySource item, in source order at the time of the last rebuild.
        /// </summary>
        protected ObservableCollection<Selectable> ManyColl
        {
            get;
            private set;
        }

        /// <summary>
        /// The default cast lets null pass through as null, which makes RefreshSourceBindings log
        /// and stop. A non-null value that is not ICollection&lt;T&gt; throws InvalidCastException.
        /// Subclasses override this to adapt other collection shapes.
        /// </summary>
        protected internal virtual ICollection<T> RetrieveSourceColl(object value)
        {
            return (ICollection<T>)value;
        }

        /// <summary>
        /// Override to return a derived Selectable. Every wrapper built on a rebuild or on an Add
        /// goes through here.
        /// </summary>
        protected internal virtual Selectable CreateSelectable(T realObj)
        {
            return new Selectable(realObj, this);
        }

        /// <summary>
        /// Called only from Selectable.Selected's setter. It works on the collection fetched by the
        /// last RefreshSourceBindings.
        /// </summary>
        protected internal virtual void AddToSourceColl(T data)
        {
            if (sourceColl != null)
            {
                sourceColl.Add(data);
            }
        }

        /// <summary>
        /// Called for both false and null from the Selected setter, so setting the state to
        /// undetermined removes the item too.
        /// </summary>
        protected internal virtual void RemoveFromSourceColl(T data)
        {
            sourceColl.Remove(data);
        }

        /// <summary>
        /// Reflects the changes in the item-source to synchronize the values (checkboxes)
        /// </summary>
        /// <exception cref="NotSupportedException">if items have been replaced in the source-collection</exception>
        protected internal virtual void ManySourceView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {

            // Keeps ManyColl in step with ManySource's default view. An Add or a Remove wraps each
            // item anew through CastOrUnwrapAndMakeSelectable.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (object item in e.NewItems)
                    {
                        Selectable selectable = CastOrUnwrapAndMakeSelectable(item);
                        ManyColl.Add(selectable);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (object item in e.OldItems)
                    {
                        Selectable selectable = CastOrUnwrapAndMakeSelectable(item);
                        ManyColl.Remove(ManyColl.FirstOrDefault(s => EqualityComparer<T>.Default.Equals(s.Data, selectable.Data)));
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Passes the current ManySource as the old one, so RebuildValues unsubscribes
                    // before subscribing again and the handler is never attached twice.
                    RebuildValues(ManySource);
                    break;
                // Replacing items is refused with NotSupportedException. A Move has no case, so
                // ManyColl keeps its previous order.
                case NotifyCollectionChangedAction.Replace:
                    throw new NotSupportedException();
            }
        }

        protected internal virtual void RefreshSelectedState()
        {
            // Called after every change of the target collection or of its binding. It does
            // nothing before ManySource has produced ManyColl.
            if (ManyColl == null)
            {
                return;
            }

            foreach (Selectable selectable in ManyColl)
            {
                selectable.InvalidateSelectedState();
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Source changes rebind the target collection. ManySource changes rebuild Values and
            // receive the old value, so the handler on its view can be removed.
            if (e.Property == SourceProperty)
            {
                RefreshSourceBindings();
            }
            if (e.Property == ManySourceProperty)
            {
                RebuildValues(e.OldValue);
            }
        }

        /// <summary>
        /// Hook for subclasses to add grouping or sorting. It runs before Values is published, so
        /// the first view that gets bound already carries them.
        /// </summary>
        protected virtual void PrepareNewValuesView(ICollectionView view)
        {
        }

        #region static stuff
        protected PropertyGroupDescription CreateGroupDescription<TDummy>(Expression<Func<T, TDummy>> simpleLambda)
        {
            // The path is dataName, a dot and the lambda's property name, because view items are
            // Selectables that hold the real item in Data. If those names are Data and Name, the
            // path is Data.Name.
            string valueName = default(T).GetPropertyName(simpleLambda);
            return new PropertyGroupDescription(dataName + "." + valueName);
        }
        protected SortDescription CreateSortDescription<TDummy>(Expression<Func<T, TDummy>> simpleLambda)
        {
            // Defaults to ascending order.
            return CreateSortDescription(simpleLambda, ListSortDirection.Ascending);

        }
        protected SortDescription CreateSortDescription<TDummy>(Expression<Func<T, TDummy>> simpleLambda, ListSortDirection direction)
        {
            string valueName = default(T).GetPropertyName(simpleLambda);
            return new SortDescription(dataName + "." + valueName, direction);
        }
        #endregion

        #region [automatic selectable creation / model maintainance]
        private Selectable CastOrUnwrapAndMakeSelectable(object item)
        {
            var dataObj = item as GenericObjectWrapper<T>;
            // Unwraps GenericObjectWrapper<T> items to their DataObj. Any other item is cast to T,
            // so an item of an unrelated type throws InvalidCastException.
            T real = dataObj != null ? dataObj.DataObj : (T)item;
            return CreateSelectable(real);
        }

        private void RebuildValues(object oldSource)
        {
            // Only the previous source's default view is unsubscribed. GetDefaultView returns the
            // same view for the same collection, so the handler added earlier is found.
            if (oldSource != null)
            {
                var view = CollectionViewSource.GetDefaultView(oldSource);
                if (view != null)
                {
                    view.CollectionChanged -= ManySourceView_CollectionChanged;
                }
            }

            if (ManySource == null)
            {
                // With both cleared, RefreshSelectedState does nothing and bound UI sees no
                // Values.
                Values = null;
                ManyColl = null;
            }
            else
            {
                var newCollToBind = ManySource
                    .Cast<object>()
                    .Select(obj => CastOrUnwrapAndMakeSelectable(obj));

                // The ObservableCollection constructor runs the deferred Select at once, wrapping
                // every ManySource item in order.
                ManyColl = new ObservableCollection<Selectable>(newCollToBind);

                var valuesView = CollectionViewSource.GetDefaultView(ManyColl);
                // Preparing before publishing means bindings to Values never see the view without
                // its grouping and sorting.
                PrepareNewValuesView(valuesView);
                Values = valuesView;
                var manySourceView = CollectionViewSource.GetDefaultView(ManySource);
                // From here on, Add, Remove and Reset on ManySource's view reach
                // ManySourceView_CollectionChanged.
                manySourceView.CollectionChanged += ManySourceView_CollectionChanged;
            }
        }

        private void RefreshSourceBindings()
        {
            // Detaches from the previous target collection first and forgets it, so a missing or
            // unusable new binding leaves no earlier collection in use.
            if (realSourceCollection != null)
            {
                ICollectionView oldView = CollectionViewSource.GetDefaultView(realSourceCollection);
                sourceColl = null;
                realSourceCollection = null;
                oldView.CollectionChanged -= SourceCollView_CollectionChanged;
            }

            if (Source == null || SourceCollectionBinding == null)
            {
                // With no Source or no binding, every Selectable reads its state again and,
                // because sourceColl is null, reports false.
                RefreshSelectedState();
            }
            else
            {
                // is this rebinding due to collection change? then it might become NULL; in the past  an event from this binding was listened
                // to get detect collection changes; now it's the same object all the time
                var binding = new Binding
                {
                    Path = SourceCollectionBinding.Path,
                    Source = Source
                };
                // Binding into an internal property lets WPF resolve the path. The value is read
                // back at once instead of waiting for change notifications.
                SetBinding(SourceCollectionProperty, binding);
                realSourceCollection = GetValue(SourceCollectionProperty);
                sourceColl = RetrieveSourceColl(realSourceCollection);
                if (sourceColl == null)
                {
                    // Logs through Trace and returns without a refresh, so the Selectables keep
                    // the state they last announced.
                    Trace.WriteLine(realSourceCollection, "!! the binding is not of type ICollection<" + typeof(T).FullName + ">");
                    return;
                }
                else
                {
                    var newView = CollectionViewSource.GetDefaultView(realSourceCollection);
                    if (newView != null)
                    {
                        // Changes to the target collection's view, such as items added elsewhere,
                        // make every Selectable announce Selected again.
                        newView.CollectionChanged += SourceCollView_CollectionChanged;
                    }
                }
                RefreshSelectedState();
            }
        }

        /// <summary>
        /// Source has changed: Ensure that all Selectable items reflect that.
        /// </summary>
        private void SourceCollView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshSelectedState();
        }
        #endregion

        #region private stuff
        #region selectable

        [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
        [Obfuscation]
        protected internal class Selectable : PureNotifyPropertyChangedBase, IManyToManySelectable<T>
        {
            /// <summary>
            /// Expression naming Data. The binder's static constructor takes its property name as
            /// the prefix for group and sort paths.
            /// </summary>
            internal static readonly Expression<Func<Selectable, T>> DataProperty = s => s.Data;
            private static readonly Expression<Func<Selectable, bool?>> selectedProperty = s => s.Selected;

            private readonly T data;
            private readonly ManyToManyRelationShipBinder<T> parent;

            protected internal Selectable(T data, ManyToManyRelationShipBinder<T> parent)
            {
                this.data = data;
                this.parent = parent;
            }

            public T Data
            {
                get { return data; }
            }

            T IManyToManySelectable<T>.Target
            {
                get { return Data; }
            }

            public bool? Selected
            {
                get
                {
                    // Membership is read live from the parent's current target collection on every
                    // access. With target {A} and candidates A and B, A reports true and B false.
                    // With AllOffMeansImplicitOn and an empty target, every candidate reports
                    // null.
                    ICollection<T> localColl = Parent.sourceColl;
                    if (localColl == null)
                    {
                        return false;
                    }

                    if (Parent.AllOffMeansImplicitOn && localColl.Count == 0)
                    {
                        return null;
                    }
                    return localColl.Contains(Data);
                }
                set
                {
                    // Only true adds; false and null both remove. The change is announced here,
                    // and if the target collection raises its own notifications,
                    // RefreshSelectedState announces it once more.
                    if (value == true)
                    {
                        Parent.AddToSourceColl(Data);
                    }
                    else
                    {
                        Parent.RemoveFromSourceColl(Data);
                    }
                    InvalidateSelectedState();

                }
            }

            public ManyToManyRelationShipBinder<T> Parent
            {
                get { return parent; }
            }

            internal virtual void InvalidateSelectedState()
            {
                // Raises PropertyChanged for Selected so bindings call the getter again. Nothing
                // is cached.
                this.OnPropertyChanged(selectedProperty);
            }
        }
        #endregion
        #endregion
        #region fields

        /// <summary>
        /// Typed form of realSourceCollection, produced by RetrieveSourceColl. It is null whenever
        /// no binding is active or the bound value could not be used.
        /// </summary>
        private ICollection<T> sourceColl;
        /// <summary>
        /// The raw bound object, kept so the handler on its default view can be removed on the next
        /// rebind.
        /// </summary>
        private object realSourceCollection;

        private Binding sourceCollBinding;
        #endregion
    }
}
