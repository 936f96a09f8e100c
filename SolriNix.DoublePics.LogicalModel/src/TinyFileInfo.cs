/*
 * Plain data holder pairing a file's ID with its folder ID and size.
 */
using System;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.LogicalModel {
	public class TinyFileInfo : ITinyFileInfo {
		public long FileId { get; set; }
		public long FolderId { get; set; }
		public Int64 Size { get; set; }
	}
}
