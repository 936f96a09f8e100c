/*
 * Light record of an image slot's number, file ID and optional MD5 value, with helpers that turn
 * ImageSlot queries into such records under a cancellation token and compare records by slot
 * number or MD5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.LogicalModel {
	public partial class TinySlotInfo : IComparable<TinySlotInfo> {
		public long Slotnumber { get; set; }
		public Int64? ImageFileMd5 { get; set; }
		public long FileId { get; set; }

		public static IEnumerable<TinySlotInfo> Transform(
			IQueryable<ImageSlot> input, CancellationToken cancelToken,
			Action<int> informativeProgressUpdater, bool sortBySlotNumber = true
		) {
			// Identity projection: the TinySlotInfo built for each slot is returned unchanged.
			return Transform<TinySlotInfo>(
				input, (sl, tsi) => tsi, cancelToken, informativeProgressUpdater, sortBySlotNumber
			);
		}

		public static IEnumerable<T> Transform<T>(
			IQueryable<ImageSlot> input,
			Expression<Func<ImageSlot, TinySlotInfo, T>> transform,
			CancellationToken cancelToken, Action<int> informativeProgressUpdater,
			bool sortBySlotNumber = true
		) where T : TinySlotInfo, new() {
			return Transform<T>(input, transform, sortBySlotNumber)
				.AsCancellable(cancelToken, 1000, informativeProgressUpdater);
		}

		/// <summary>
		/// Orders records by slot number alone.
		/// </summary>
		public int CompareTo(TinySlotInfo other) {
			return this.Slotnumber.CompareTo(other.Slotnumber);
		}

		/// <summary>
		/// Returns false when either MD5 is null, so two slots without an MD5 never match;
		/// otherwise it compares the values.
		/// </summary>
		public bool HasSameMd5(TinySlotInfo other) {
			if (other.ImageFileMd5 == null) { return false; }
			if (this.ImageFileMd5 == null) { return false; }
			return
				other.ImageFileMd5.GetValueOrDefault() == this.ImageFileMd5.GetValueOrDefault() &&
				other.ImageFileMd5.HasValue == this.ImageFileMd5.HasValue;
		}
	}
}
