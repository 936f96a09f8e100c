/*
 * Filters files by the result of an earlier stored image search, chosen from the reloadable
 * results of the app's single image-based search setup. The condition keeps the selected stored
 * search and a mode, and either change triggers a reload. Saved state holds the mode and the
 * search's id. On restore the search is looked up again by that id among the available searches.
 * The filter matches files by their images' rows in the selected search.
 */
using JetBrains.Annotations;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.AppState.Search.Storage;
using SolriNix.DoublePics.StoreModel;
using SolriNix.DoublePics.StoreModel.Types;
using F = SolriNix.DoublePics.StoreModel.File;

namespace SolriNix.DoublePics.AppState.FolderContentSearch {
[CLSCompliant(false)]
public class ImageSearchCondition : ConditionBase {
    private StoredImageSearch imageSearch;
    private ImageSearchMode mode;

    public ImageSearchCondition(FolderContentSearchWithConditions parent, Enum key) : base(parent, key)
        => imageSearch =
            AvailableSearches.EmptyIfNull().OfType<StoredImageSearch>().FirstOrDefault();

    public ImageSearchMode Mode {
        get => mode;
        set => ChangePropertyWithReload(this, ref mode, value, isc => isc.Mode);
    }

    public ObservableCollection<StoredSearchBase> AvailableSearches =>
        Parent.Owner.AppState.SearchPreparation.AllSearchProviders.OfType<ImageBasedSearchSetup>()
            .SingleOrDefault()?.ReloadableSearchResults;

    public StoredImageSearch ImageSearch {
        get => imageSearch;
        set => ChangePropertyWithReload(this, ref imageSearch, value, isc => isc.ImageSearch);
    }

    public override string Describe(ref bool handledNegate) =>
        ImageSearch == null
            ? "returning FALSE because no stored image search is selected"
            : $"find {Mode} of search #{ImageSearch.Storage.SearchId} '{ImageSearch.Storage.Description}'";

    protected internal override void CaptureState(XElement storage) {
        // The content is null when no search is selected, so the element carries only the mode.
        var pk = ImageSearch?.Storage.SearchId;
        storage.Add(
            new XElement("value", new XAttribute("mode", Mode), pk));
    }

    /// <summary>
    /// Over the file's images and their rows in the selected search: contained at all, primary
    /// (first of a group), non-primary in some group, or contained but never primary. Without a
    /// selected search nothing matches.
    /// </summary>
    protected override Expression<Func<F, bool>> DoBuildFilter() {
        if (ImageSearch == null)
            return f => false;
        var searchId = ImageSearch.Storage.SearchId;
        switch (Mode) {
        case ImageSearchMode.ContainedInSearch:
            return f => f.Images.Any(i => i.SearchGroups.Any(g => g.SearchId == searchId));
        case ImageSearchMode.IsPrimary:
            return f => f.Images.Any(i => i.SearchGroups.Any(g => g.SearchId == searchId && g.IndexInGroup == 0));
        case ImageSearchMode.IsNonPrimary:
            return f => f.Images.Any(i => i.SearchGroups.Any(g => g.SearchId == searchId && g.IndexInGroup > 0));
        case ImageSearchMode.IsAllNonPrimary:
            return f => f.Images.Any(i => i.SearchGroups.Any(g => g.SearchId == searchId))
                        && !f.Images.Any(i => i.SearchGroups.Any(g => g.SearchId == searchId && g.IndexInGroup == 0));
        default:
            throw new ArgumentOutOfRangeException(nameof(Mode));
        }
    }

    protected internal override void ApplyCapturedState(XElement storage) {
        var value = storage.Element("value");
        if (Enum.TryParse(value.Attribute("mode").Value, out ImageSearchMode m))
            Mode = m;
        var pk = string.IsNullOrEmpty(value.Value) ? null : (long?)value; // Must be done Last because this one invokes parameterized query
        // If no available search has the saved id, ImageSearch ends up null.
        ImageSearch = AvailableSearches.EmptyIfNull().OfType<StoredImageSearch>()
            .SingleOrDefault(sis => sis.Storage.SearchId == pk);
    }
}
}
