/*
 * The query half of TinySlotInfo: builds the record of each slot (slot number, file ID and the ID
 * of the file's MD5 hash) inside the database query and hands it, with the slot, to the caller's
 * projection, so that derived records with extra columns come out of one query.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Helpers;
using LinqKit;

namespace SolriNix.DoublePics.LogicalModel {
	public partial class TinySlotInfo {
		/// <summary>
		/// Returns a deferred query. The projection gets the slot and its base record, both inside
		/// the query. With sortBySlotNumber the slots come in ascending slot number.
		/// </summary>
		public static IQueryable<T> Transform<T>(
			IQueryable<ImageSlot> input,
			Expression<Func<ImageSlot, TinySlotInfo, T>> transform,
			bool sortBySlotNumber = true
		) where T : TinySlotInfo, new() {
			var md5HashId = StoreQueries.BuildMd5HashIdExpression();
			Expression<Func<ImageSlot, T>> selector = sl => transform.Invoke(sl, new TinySlotInfo {
				Slotnumber = sl.SlotNumber,
				FileId = sl.FileId,
				ImageFileMd5 = md5HashId.Invoke(sl.File)
			});
			if (sortBySlotNumber) {
				input = input.OrderBy(sl => sl.SlotNumber);
			}
			return input.Select(selector.Expand());
		}
	}
}
