/*
 * Holds one group of matching file hits. The list itself doubles as the read-only item list that
 * IHitGroup callers see, next to the group's number and an optional identity object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using JetBrains.Annotations;



namespace SolriNix.DoublePics.AppState.Search.Results
{
  public class FileGroup : List<FileHit>, IHitGroup, INotifyPropertyChanged
  {
    public FileGroup(int capacity, int groupNumber, [CanBeNull] object groupIdent) : base(capacity)
    {
      GroupNumber=groupNumber;
      GroupIdent=groupIdent;
      PropertyChanged.Fire(this,fg=>fg.GroupNumber);
    }

    /// <summary>
    /// GroupIdent is not set by this constructor, so it stays null.
    /// </summary>
    public FileGroup([NotNull] IEnumerable<FileHit> collection, int groupNumber) : base(collection)
    {
      GroupNumber=groupNumber;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    #region IHitGroup Members

    public int GroupNumber { get; }
    IReadOnlyList<IHitItem> IHitGroup.Items => this;
    int IHitGroup.ItemsCount => Count;
    [CanBeNull] public object GroupIdent { get; }

    #endregion
  }
}
