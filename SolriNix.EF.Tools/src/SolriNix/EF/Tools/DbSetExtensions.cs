/*
 * Extension methods for DbSet: one creates an entity through the set and registers it as added,
 * and the other loads every entity of the set from the database and returns the set's local
 * observable collection.
 */
using System.Collections.ObjectModel;
using JetBrains.Annotations;


namespace SolriNix.EF.Tools
{
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;


    public static class DbSetExtensions
    {
        /// <summary>
        /// Creates a new instance of an entity for the type of a DbSet and adds it to the given DbSet.<br />
        /// This method is just a shortcut for
        /// <see cref="IDbSet{T}.Create"/> followed
        /// by <see cref="ICollection{T}.Add"/> and only
        /// provided for convenience.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="set">The set.</param>
        /// <returns>new instance</returns>
        [NotNull]
        public static T CreateAndAdd<T>([NotNull] this DbSet<T> set) where T : class
        {
            // The set's Create is used rather than new, so the instance is built the way the
            // context builds entities for this set; Add marks it Added, so it is inserted on the
            // next SaveChanges.
            var entity = set.Create();
            set.Add(entity);
            return entity;
        }


        /// <summary>
        /// Returns an <see cref="ObservableCollection{T}"/> view over the current set.<br />
        /// This method has basically the same effect as using
        /// <see cref="System.Data.Entity.QueryableExtensions.Load">Load</see>
        /// in combination with reading the collection from <see cref="DbSet{T}.Local"/>.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="set">The set.</param>
        /// <returns>An <see cref="ObservableCollection{T}"/> view over the loaded
        /// objects in the context.</returns>
        [NotNull, UsedImplicitly]
        public static ObservableCollection<T> GetLoadedObservableCollection<T>([NotNull] this DbSet<T> set) where T : class
        {
            // Local is live: entities tracked by the context, including added ones but not deleted
            // ones, appear in it, so fetching it before Load still shows the loaded rows.
            var observableCollection = set.Local;
            set.Load();

            return observableCollection;
        }


    }
}
