/*
 * Loads one file or one image slot and returns only a shape the caller chooses. Both helpers
 * filter by a key and then apply the caller's expression tree in Select, so the projection becomes
 * part of the database query instead of running over fully loaded entities.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel
{
    /// <summary>
    ///     This class provides a list of often access methods to retrieve or update one or more objects inside
    ///     the DoublePicsEntities context.
    /// </summary>
    public static class LogicalStoreQueries
    {
        /// <summary>
        ///     Loads the file data specified by the given expression into an object.
        ///     An exception is thrown if no such file exists.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context">The context.</param>
        /// <param name="fileId">The file identifier.</param>
        /// <param name="expression">The expression.</param>
        [CanBeNull]
        public static T LoadFileData<T>([NotNull] DoublePicsEntities context, long fileId, [NotNull] Expression<Func<File, T>> expression)
        {
            // The key filter and the projection execute as one query here. Single throws both when
            // no file has this id and when more than one row matches.
            return context.Files.Where(fi => fi.FileId == fileId).Select(expression).Single();
        }

        /// <summary>
        ///     Loads the file data specified by the given expression into an object.
        ///     An exception is thrown if no such image slot exists.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="context">The context.</param>
        /// <param name="slotNumber">The slot number.</param>
        /// <param name="expression">The expression.</param>
        [CanBeNull]
        public static T LoadImageData<T>([NotNull] DoublePicsEntities context, long slotNumber, [NotNull] Expression<Func<ImageSlot, T>> expression)
        {
            // Works the same way as LoadFileData, but selects the image slot by its slot number
            // instead of a file id. It throws the same way when no slot matches or when more than
            // one does.
            return context.ImageSlots.Where(sl => sl.SlotNumber == slotNumber).Select(expression).Single();
        }
    }
}
