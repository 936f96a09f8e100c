/*
 * Collects the IDs of every file that belongs to a category identified by its XML ID, merging
 * files reached through the category's folders with files assigned to it directly. For each
 * folder, the files of the folders matched by the expression built from it are taken, and direct
 * assignments are filtered by WhereIsEnabledAndTop. A HashSet merges both sources, so a file found
 * several ways appears once.
 */
namespace SolriNix.DoublePics.LogicalModel.DbOperations
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using SolriNix.DoublePics.StoreModel;
    using SolriNix.DoublePics.StoreModel.Helpers;

    using JetBrains.Annotations;

    /// <summary>
    /// Contains static (extension) methods that work with <see cref="Category"/>s.
    /// </summary>
    public static class CategoryOperations
    {
        /// <summary>
        /// Queries the <see cref="File.Id"/> values of all <see cref="File"/> objects flagged with the specified
        /// <see cref="Category"/>. This includes explicit assignment of a file as well as implicit
        /// by being referenced in a <see cref="Folder"/>.
        /// </summary>
        /// <param name="xmlId">
        /// The XML identifier of the <see cref="Category"/> to query.
        /// </param>
        /// <param name="context">
        ///  A <see cref="DbContext"/> instance containing the database that keeps the <see cref="Category"/> to query.
        /// </param>
        /// <param name="cancellation">
        /// A cancellation token that is queried by the resulting <see cref="ICollection{T}"/> interface to support
        /// cancellation of both <see cref="ICollection{T}.Count"/> and <see cref="IEnumerable.GetEnumerator"/>.
        /// </param>
        /// <returns>
        /// A set of <see cref="File.Id"/> values, <c>null</c> if nothing has been found.
        /// </returns>
        /// <remarks>
        /// You should dismiss the resulting object as soon as possible. Probably by scanning the collection to the end
        /// within a single database transaction and not modifying anything in that collection.
        /// </remarks>
        public static ICollection<long> GetAllFileIDs(
                [NotNull] string xmlId, [NotNull] DoublePicsEntities context, CancellationToken cancellation)
        {
            // SingleOrDefault throws when two categories share the XML ID. A missing category
            // yields null, while an existing category with no files yields an empty set.
            var category = context.CategoryValues.SingleOrDefault(cv => cv.XmlId == xmlId);
            if (category == null)
            {
                return null;
            }

            var categoryEntry = context.Entry(category);
            var resultSet = new HashSet<long>();

            // One query fetches the folders, each folder runs its own file query, and one more
            // covers assignments, so three folders make five queries.
            foreach (var folder in categoryEntry.Collection(CategoryValue.FoldersExpression).Query())
            {
                var childrenExpression = folder.BuildRecursiveChildrenExpression();
                var folderFiles = context.Folders.Where(childrenExpression)
                    .SelectMany(fo => fo.Files).Select(PrimaryKeys.File)
                    .AsCancellable(cancellation);
                // UnionWith enumerates the query here, so each folder's IDs are in the set before
                // the next folder is queried.
                resultSet.UnionWith(folderFiles);
            }

            var assignmentFiles = categoryEntry.Collection(CategoryValue.AssignmentsExpression)
                .Query().WhereIsEnabledAndTop()
                .Select(ic => ic.FileId).AsCancellable(cancellation);
            resultSet.UnionWith(assignmentFiles);
            return resultSet;
        }
    }
}
