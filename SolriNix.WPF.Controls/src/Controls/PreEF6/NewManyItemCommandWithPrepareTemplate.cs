/*
 * Acts as an ICommand that appends a newly built child entity to an Entity Framework
 * EntityCollection chosen from a root entity, and offers a companion command that removes
 * children. The root comes from the command parameter when that is a TRoot, and otherwise from the
 * RootProperty value tracked in OnPropertyChanged. There the command also subscribes to the
 * current collection's AssociationChanged, so CanExecute is re-queried whenever children are added
 * or removed. Subclasses supply duplicate detection, readiness checks and the preparation of new
 * items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Objects.DataClasses;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SolriNix.WPF.Controls.PreEF6
{
    public abstract class NewManyItemCommandWithPrepareTemplate<TRoot,TManyEntity> : NewManyItemCommandWithPrepareTemplateBase, ICommand
        where TRoot : class, IEntityWithRelationships
        where TManyEntity : class, IEntityWithRelationships, INotifyPropertyChanged, new()
    {
        /// <summary>
        /// Maps a root to its child collection; it is called on every execute, query and root
        /// change, and the result is never cached.
        /// </summary>
        private readonly Func<TRoot, EntityCollection<TManyEntity>> collectionSelector;
        private TRoot currentRoot;
        private ICommand removeManyEntityCommand;

        protected abstract bool IsDupe(TManyEntity existing);
        protected abstract bool AreAllMembersReady();
        protected abstract void PrepareNewItem(TManyEntity entity);

        public event EventHandler CanExecuteChanged;
        private event EventHandler RootChanged;

        protected NewManyItemCommandWithPrepareTemplate(Func<TRoot, EntityCollection<TManyEntity>> collectionSelector)
        {
            this.collectionSelector = collectionSelector;
        }

        /// <summary>
        /// A null collection gets one chance to be created by EnsureManyCollectionIsNotNull before
        /// the new entity is added; the default hook does nothing.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            var root = GetRoot(parameter);
            var collection = collectionSelector(root);
            if (collection == null)
            {
                EnsureManyCollectionIsNotNull(root);
                collection = collectionSelector(root);
            }
            CreateAndAddNewManyEntity(collection);
            CanExecuteChanged.FireSynchronized(this);
        }

        /// <summary>
        /// Created lazily and only once; its constructor subscribes it to RootChanged.
        /// </summary>
        public ICommand RemoveManyEntityCommand => removeManyEntityCommand ?? (removeManyEntityCommand = new RemoveManyEntityCommandClass(this));

        bool ICommand.CanExecute(object parameter)
        {
            var root = GetRoot(parameter);
            // Enabled only when there is a root, the subclass reports all members ready, and
            // IsDupe finds no duplicate among the existing children.
            return root != null && AreAllMembersReady() && !(collectionSelector(root)?.Any(IsDupe) ?? false);
        }

        protected virtual void EnsureManyCollectionIsNotNull(TRoot root)
        {
        }

        /// <summary>
        /// The entity is prepared before it is added, so the CanExecute re-query triggered by
        /// AssociationChanged already sees it prepared.
        /// </summary>
        protected virtual void CreateAndAddNewManyEntity(EntityCollection<TManyEntity> coll)
        {
            var entry = new TManyEntity();
            PrepareNewItem(entry);
            coll.Add(entry);
        }

        protected virtual void RemoveManyEntity(TManyEntity entity)
        {
            // Removes from the tracked root's collection, never from a root passed as a command
            // parameter.
            collectionSelector(currentRoot).Remove(entity);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // On a Root change, the handler is detached from the old collection before the new one
            // is attached, so only one collection reports to this command. RootChanged fires after
            // each step, letting the remove command re-query.
            if (ReferenceEquals(e.Property, RootProperty))
            {
                if (currentRoot != null)
                {
                    var oldColl = collectionSelector(currentRoot);
                    if (oldColl != null)
                    {
                        oldColl.AssociationChanged -= CollOnAssociationChanged;
                    }
                    currentRoot = null;
                    RootChanged.Fire(this);
                }
                if (e.NewValue != null)
                {
                    // A non-null value that is not a TRoot throws after the previous root has
                    // already been cleared.
                    currentRoot = e.NewValue as TRoot;
                    if (currentRoot == null)
                    {
                        throw new InvalidOperationException("Unexpected type " + e.NewValue.GetType().FullName);
                    }
                    RootChanged.Fire(this);
                    var newColl = collectionSelector(currentRoot);
                    if (newColl != null)
                    {
                        newColl.AssociationChanged += CollOnAssociationChanged;
                    }
                }
            }
            // Any property change, not only Root, raises CanExecuteChanged.
            CanExecuteChanged.FireSynchronized(this);
        }

        private void CollOnAssociationChanged(object sender, CollectionChangeEventArgs args)
        {
            CanExecuteChanged.FireSynchronized(this);
        }

        private TRoot GetRoot(object parameter)
        {
            // A parameter of another type, or null, falls back to the tracked root.
            TRoot root = parameter as TRoot;
            if (root == null)
            {
                root = currentRoot;
            }
            return root;
        }

        private sealed class RemoveManyEntityCommandClass : ICommand
        {
            public event EventHandler CanExecuteChanged;
            private readonly NewManyItemCommandWithPrepareTemplate<TRoot,TManyEntity> parent;

            public RemoveManyEntityCommandClass(NewManyItemCommandWithPrepareTemplate<TRoot,TManyEntity> parent)
            {
                this.parent = parent;
                this.parent.RootChanged += ParentOnRootChanged;
            }

            public void Execute(object parameter)
            {
                // The parameter is cast directly, so a wrong type throws InvalidCastException;
                // CanExecute returns false for such parameters.
                var entity = (TManyEntity)parameter;
                parent.RemoveManyEntity(entity);
                CanExecuteChanged.Fire(this);
            }

            public bool CanExecute(object parameter)
            {
                var entity = parameter as TManyEntity;
                if (entity == null || parent.currentRoot == null)
                {
                    return false;
                }
                // True only when the entity belongs to the current root's collection; otherwise a
                // trace line is written.
                var result = parent.collectionSelector(parent.currentRoot)?.Contains(entity) ?? false;
                System.Diagnostics.Trace.WriteLineIf( !result, "!! ManyEntity " + entity + " is not in collection of " + parent.currentRoot);
                return result;
            }

            private void ParentOnRootChanged(object sender, EventArgs args)
            {
                System.Diagnostics.Trace.WriteLine(parent.currentRoot, "RemoveManyEntityCommandClass.ParentOnRootChanged");
                CanExecuteChanged.Fire(this);
            }
        }
    }
}
