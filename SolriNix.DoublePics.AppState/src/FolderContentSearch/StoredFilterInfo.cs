/*
 * Pairs a stored filter with its owning folder tree controller, and supplies the filter's name as
 * the sort key for listing.
 */
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;

namespace SolriNix.DoublePics.AppState.FolderContentSearch {
public class StoredFilterInfo : GenericObjectWrapper<StoredFilter> {
    public StoredFilterInfo(StoredFilter filter, FolderTreeController owner) : base(filter) { Owner = owner; }

    public FolderTreeController Owner { get; }

    internal static string SortOrderKeySelector(StoredFilterInfo sfi) => sfi.DataObj.Name;
}
}
