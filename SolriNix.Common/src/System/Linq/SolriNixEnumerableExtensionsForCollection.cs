/*
 * Builds observable lists for data grids that pass the user's adds and removes on to callbacks.
 * DelegatedObservableCollection drops items it already holds and clears one item at a time, so
 * every removal reaches the handler that ToDelegatedAddableObservable attaches to forward changes.
 * The mapping overloads hold converted items and turn each added or removed one back with
 * backMapper before its callback; they return a read-only view when no callback is given.
 * ToTwoWaySyncedObservable also listens on the source so that source changes flow into that list,
 * and MoveItem works on a view's current item and then refreshes the view.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using SolriNix.Common;

#endregion

namespace System.Linq {
    public class DelegatedObservableCollection<T> : ObservableCollection<T> {
        /// <summary>
        /// This is kept as given, not copied; when it is a lazy query such as the OrderBy built
        /// below, each reload runs it again against its source's current contents.
        /// </summary>
        private readonly IEnumerable<T> originalSource;

        internal DelegatedObservableCollection(IEnumerable<T> originalSource) : base(originalSource) {
            this.IgnoreDuplicates = true;
            this.originalSource = originalSource;
        }

        public bool IgnoreDuplicates { get; set; }

        /// <summary>
        /// Each item removed and re-added here raises its own event, so with the forwarding handler
        /// attached, the remove callback runs for every old item and the add callback for every new
        /// one.
        /// </summary>
        public void ReloadFromOriginalSource() {
            T[] items = this.originalSource.ToArray();
            this.Clear();
            foreach (T item in items) {
                Add(item);
            }
        }

        protected override void InsertItem(int index, T item) {
            // Contains uses T's default equality, so while IgnoreDuplicates is set an item equal to
            // one already held is skipped silently and raises no Add event.
            if (!this.IgnoreDuplicates || !Contains(item)) {
                base.InsertItem(index, item);
            }
        }

        protected override void ClearItems() {
            // ToArray takes a snapshot, because removing while enumerating the collection itself
            // would throw. Removing one by one makes Clear raise Remove events, which the
            // forwarding handler passes on, rather than a Reset, which it rejects.
            foreach (T toClear in this.ToArray()) {
                Remove(toClear);
            }
        }
    }

    public static class SolriNixEnumerableExtensionsForWpf {
        /// <summary>
        ///     Ahh, justt like thaat - able to reflect what is done to the view back in the collection
        /// </summary>
        public static void MoveItem<T, TSort>
            (this ICollectionView view, Func<T, TSort> valueSelector, Action<T, TSort> valueWriter,
             Func<TSort, TSort> valueIncrementor) where T : class where TSort : IEquatable<TSort> {
            // Cast is lazy, so a view item that is not a T fails only when the sequence overload
            // enumerates it; a null CurrentItem is passed on as null.
            view.Cast<T>().MoveItem((T) view.CurrentItem, valueSelector, valueWriter, valueIncrementor);
            // Refresh makes the view rebuild itself from the collection, applying any sort and
            // filter again to the current values.
            view.Refresh();
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static DelegatedObservableCollection<T> ToDelegatedAddableObservable<T, TSortby>
            (this IEnumerable<T> source, Action<T> addFunction, Action<T> removeFunction,
             Func<T, TSortby> comparerAndSorter) {
            IEnumerable<T> ordered = source;
            // A null sorter keeps the source order. OrderBy is stable, so items with equal keys
            // keep their relative order.
            if (comparerAndSorter != null) {
                ordered = source.OrderBy(comparerAndSorter);
            }
            var observableList = new DelegatedObservableCollection<T>(ordered);

            // A one-element array gives the lambda a shared flag it can change. While a callback
            // runs, the flag is set, so changes that callback makes to this same list are not
            // forwarded again. The finally block clears it even when a callback throws.
            var disableAddRemoveFunctions = new[] {false};

            observableList.CollectionChanged += (sender, e) => {
                if (!disableAddRemoveFunctions[0]) {
                    try {
                        disableAddRemoveFunctions[0] = true;

                        switch (e.Action) {
                            case NotifyCollectionChangedAction.Add:
                                foreach (T newItem in e.NewItems) {
                                    addFunction(newItem);
                                }
                                break;
                            case NotifyCollectionChangedAction.Remove:
                                if (removeFunction != null)
                                    foreach (T oldItem in e.OldItems) {
                                        removeFunction(oldItem);
                                    }
                                else
                                    throw new NotSupportedException();
                                break;
                            // Setting an item by index (Replace) and Reset are rejected. Move
                            // events match no case and call nothing.
                            case NotifyCollectionChangedAction.Replace:
                            case NotifyCollectionChangedAction.Reset:
                                throw new NotSupportedException();
                        }
                    }
                    finally {
                        disableAddRemoveFunctions[0] = false;
                    }
                }
            };
            return observableList;
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static DelegatedObservableCollection<T> ToDelegatedAddableObservable<T>(this IEnumerable<T> source,
                                                                                        Action<T> addFunction,
                                                                                        Action<T> removeFunction) {
            // The key type is object only because the sorter is null, so the source keeps its
            // order.
            return ToDelegatedAddableObservable<T, object>(source,
                                                           addFunction, removeFunction, null);
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static DelegatedObservableCollection<T> ToDelegatedAddableObservable<T>(this IEnumerable<T> source,
                                                                                        Action<T> addFunction) {
            // With no remove callback, removing from the result throws NotSupportedException.
            return ToDelegatedAddableObservable<T>(source, addFunction, null);
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static IList<TOut> ToDelegatedAddableObservable<T, TOut>
            (this IEnumerable<T> source, Func<T, TOut> creator, Func<TOut, T> backMapper, Action<T> addFunction,
             Action<T> removeFunction) {
            // creator runs once per source item here. The new list is separate from source, so
            // later source changes reach it only if ToTwoWaySyncedObservable wires them in.
            var observableList = new ObservableCollection<TOut>(source.Select(creator));

            // With neither callback, the list is wrapped read-only. The handler is then attached
            // to the wrapper, which re-raises the inner list's events.
            IList<TOut> returnObsList = addFunction == null && removeFunction == null
                                            ? (IList<TOut>) new ReadOnlyObservableCollection<TOut>(observableList)
                                            : observableList;

            ((INotifyCollectionChanged) returnObsList).CollectionChanged += (sender, e) => {
                switch (e.Action) {
                    case NotifyCollectionChangedAction.Add:
                        // Each new item is mapped back to a T by backMapper before its callback.
                        // No re-entry flag is used here, so a callback that changes this list is
                        // forwarded again.
                        if (addFunction != null)
                            foreach (TOut newItem in e.NewItems) {
                                addFunction(backMapper(newItem));
                            }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        if (removeFunction != null)
                            foreach (TOut oldItem in e.OldItems) {
                                removeFunction(backMapper(oldItem));
                            }
                        break;
                    // Clear on this plain ObservableCollection raises Reset, so it ends in
                    // NotSupportedException.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Reset:
                        throw new NotSupportedException();
                }
            };
            return returnObsList;
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static IList<TOut> ToDelegatedAddableObservable<T, TOut>(this IEnumerable<T> source,
                                                                         Action<T> addFunction, Action<T> removeFunction)
            where T : class, new()
            where TOut : GenericObjectWrapper<T>, new() {
            // creator wraps each source item. backMapper returns the wrapped object; for an empty
            // wrapper, such as one made by the parameterless constructor, it creates a new T and
            // stores it, so the wrapper and the callback share one instance.
            return ToDelegatedAddableObservable<T, TOut>(source,
                                                         item => new TOut {DataObj = item},
                                                         wrapper => wrapper.DataObj ?? (wrapper.DataObj = new T()),
                                                         addFunction,
                                                         removeFunction
                );
        }

        /// <summary>
        ///     This creates a _separate wpf supported_ collection that does not break down in datagrids as you change the observable list after
        ///     data binding in xaml (There is no addingNewItem or canceladdingnewitem events for this one)
        /// </summary>
        public static IList<TOut> ToDelegatedAddableObservable<T, TOut>(this IEnumerable<T> source,
                                                                         Action<T> addFunction) where T : class, new()
            where TOut : GenericObjectWrapper<T>, new() {
            return ToDelegatedAddableObservable<T, TOut>(source, addFunction, null);
        }

        /// <summary>
        ///     Requires that the source collection is NOT readonly.. and that it does not break noget..
        /// </summary>
        public static IList<TOut> ToTwoWaySyncedObservable<TColl, T, TOut>(this TColl source, Func<T, TOut> creator,
                                                                           Func<TOut, T> backMapper)
            where T : class where TColl : IEnumerable<T>, INotifyCollectionChanged {
            // Both callbacks do nothing, so the list stays writable but edits made on the returned
            // list are never passed back to source; changes flow only from source to list.
            IList<TOut> list = ToDelegatedAddableObservable(source, creator, backMapper, item => { }, item => { });

            source.CollectionChanged += (sender, e) => {
                switch (e.Action) {
                    case NotifyCollectionChangedAction.Add:
                        foreach (var newItem in e.NewItems) {
                            list.Add(creator((T) newItem));
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Each removed source item is matched by reference (== on a
                        // class-constrained T) against backMapper of every wrapper. Single throws
                        // if no wrapper, or more than one, maps to it.
                        foreach (T item in e.OldItems) {
                            list.Remove(list.Single(wrapper => backMapper(wrapper) == item));
                        }
                        break;
                    // Replace and Reset on the source, as raised by Clear, throw from inside the
                    // source's own change notification.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Reset:
                        throw new NotSupportedException();
                }
            };
            return list;
        }
    }
}
