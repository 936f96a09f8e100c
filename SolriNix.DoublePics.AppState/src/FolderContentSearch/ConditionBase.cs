/*
 * Base class for search conditions identified by an enum key under a parent search. It holds
 * IsEnabled and Negate flags and declares the state capture and filter-building members. Property
 * changes go through ChangePropertyWithReload, which restarts the parent owner's search only when
 * that change can affect the results.
 */
using System;
using System.Linq.Expressions;
using System.Xml.Linq;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public abstract partial class ConditionBase : PureNotifyPropertyChangedBase
    {
        static readonly PropCache<ConditionBase, bool> IsEnabledProp = Prop<ConditionBase, bool>(() => cb => cb.IsEnabled);
        static readonly PropCache<ConditionBase, bool> NegateProp = Prop<ConditionBase, bool>(() => cb => cb.Negate);
        /// <summary>
        /// Conditions start enabled.
        /// </summary>
        private bool isEnabled = true;
        bool negate;

        protected ConditionBase(FolderContentSearchWithConditions parent, Enum key)
        {
            Parent = parent;
            Key = key;
        }

        public FolderContentSearchWithConditions Parent { get; }

        public Enum Key { get; }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { ChangePropertyWithReload(this, ref isEnabled, value, IsEnabledProp); }
        }

        public bool Negate
        {
            get { return negate; }
            set { ChangePropertyWithReload(this, ref negate, value, NegateProp); }
        }

        public abstract string Describe(ref bool handledNegate);

        /// <summary>
        /// Hook for setting initial values without going through the reloading setters.
        /// </summary>
        protected internal virtual void Initialize()
        {
            // intentionally left empty
        }

        protected internal abstract void CaptureState(XElement storage);

        protected internal abstract void ApplyCapturedState(XElement storage);

        protected static bool ChangePropertyWithReload<TValue, TCaller>(TCaller caller, ref TValue field, TValue value,
                                                                        PropCache<TCaller, TValue> property)
            where TCaller : ConditionBase
        {
            if (!caller.ChangeAndNotify(ref field, value, property))
                return false;
            // A change to IsEnabled always reloads, so turning a condition off drops its filter.
            // Any other change reloads only while the condition is enabled. The descriptors are
            // compared by reference.
            if (caller.IsEnabled || (object)property == IsEnabledProp)
                caller.Parent.Owner?.StartFolderContentSearch();
            return true;
        }

        protected static bool ChangePropertyWithReload<TValue, TCaller>(TCaller caller, ref TValue field, TValue value,
                                                                        Expression<Func<TCaller, TValue>> lambda)
            where TCaller : ConditionBase
        {
            if (!caller.ChangeAndNotify(ref field, value, lambda))
                return false;
            // Unlike the descriptor overload, this one has no IsEnabled exception and reloads only
            // while the condition is enabled.
            if (caller.IsEnabled)
                caller.Parent.Owner?.StartFolderContentSearch();
            return true;
        }

        /// <summary>
        /// Subclasses must override this or DoBuildFilter2. Otherwise building the filter throws.
        /// </summary>
        protected virtual Expression<Func<StoreModel.File, bool>> DoBuildFilter()
        {
            throw new NotImplementedException($"Either {nameof(DoBuildFilter)} or {nameof(DoBuildFilter2)} has to be overridden!");
        }
    }
}
