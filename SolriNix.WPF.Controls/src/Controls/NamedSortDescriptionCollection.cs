/*
 * Sort presets that carry a display text, tooltip and tag for menus, and that can be applied to a
 * collection view, either as stored or with every direction inverted. ApplyTo copies the presets,
 * compares them with the view's current sort, and rewrites the view's sorting only when the two
 * differ, returning whether it did. Empty is a shared instance that cannot be changed.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Data;
using JetBrains.Annotations;

namespace SolriNix.WPF.Controls
{
  [UsedImplicitly]
  public class NamedSortDescriptionCollection : SortDescriptionCollection
  {
    [NotNull]
    public static readonly NamedSortDescriptionCollection Empty = new EmptySortDescriptionCollection();

    [Localizability(LocalizationCategory.Title, Readability = Readability.Readable)]
    public string Text { get; set; }

    [Localizability(LocalizationCategory.ToolTip, Readability = Readability.Readable)]
    public object ToolTip { get; set; }

    [Localizability(LocalizationCategory.NeverLocalize, Readability = Readability.Unreadable)]
    public object Tag { get; set; }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public bool ApplyTo(ICollectionView view, bool invert = false)
    {
      // The stored entries are copied, so inverting never alters the preset itself. Name ascending
      // and Date descending, inverted, become Name descending and Date ascending.
      var sds = new SortDescription[Count];

      for (int i = 0; i < sds.Length; i++)
      {
        SortDescription sd = this[i];
        if (invert)
        {
          ListSortDirection ld = sd.Direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
          sds[i] = new SortDescription(sd.PropertyName, ld);
        }
        else
          sds[i] = sd;
      }

      // The same entries in the same order mean nothing to do, and the method returns false
      // without refreshing the view.
      if (view.SortDescriptions.Count == sds.Length)
      {
        bool differ = false;
        for (int i = 0; i < sds.Length; i++)
        {
          if (view.SortDescriptions[i] != sds[i]) {
            differ = true;
            break;
          }
        }

        if (!differ)
          return false;
      }

      // Clearing and refilling inside DeferRefresh gives one re-sort instead of one per change.
      using (view.DeferRefresh())
      {
        view.SortDescriptions.Clear();
        foreach (SortDescription sd in sds)
          view.SortDescriptions.Add(sd);
      }

      return true;
    }

    public bool ApplyToDefaultView(object source, bool invert = false)
    {
      return ApplyTo(CollectionViewSource.GetDefaultView(source), invert);
    }

    /// <summary>
    /// Every mutating override throws NotSupportedException, and IList reports fixed size and
    /// read-only so that binding code does not offer edits.
    /// </summary>
    private sealed class EmptySortDescriptionCollection : NamedSortDescriptionCollection, System.Collections.IList
    {
      bool System.Collections.IList.IsFixedSize
      {
        get { return true; }
      }

      bool System.Collections.IList.IsReadOnly
      {
        get { return true; }
      }

      protected override void ClearItems()
      {
        throw new System.NotSupportedException();
      }

      protected override void RemoveItem(int index)
      {
        throw new System.NotSupportedException();
      }

      protected override void InsertItem(int index, SortDescription item)
      {
        throw new System.NotSupportedException();
      }

      protected override void SetItem(int index, SortDescription item)
      {
        throw new System.NotSupportedException();
      }
    }
  }
}
