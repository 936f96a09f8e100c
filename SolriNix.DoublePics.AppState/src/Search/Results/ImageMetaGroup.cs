/*
 * Image group that can take in hits from related groups, be flagged empty, and be ordered by group
 * number.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;



namespace SolriNix.DoublePics.AppState.Search.Results
{
  public class ImageMetaGroup : ImageGroup, IComparable<ImageMetaGroup>
  {
    [CLSCompliant(false)]
    public ImageMetaGroup(int capacity, int groupNumber, ImageBasedSearch search) : base(capacity, groupNumber, search) { }

    private static readonly Expression<Func<ImageMetaGroup, bool>> IsEmptyExpression
      = img => img.IsEmpty;

    public bool IsEmpty { get; private set; }

    int IComparable<ImageMetaGroup>.CompareTo(ImageMetaGroup other)
    {
      return this.GroupNumber.CompareTo(other.GroupNumber);
    }

    internal override void FlagEmpty()
    {
      base.FlagEmpty();
      IsEmpty=true;
      this.OnPropertyChanged(IsEmptyExpression);
      // Setting the number to -1 after flagging makes CompareTo sort an emptied group ahead of any
      // group with a non-negative number.
      this.GroupNumber=-1;
    }

    internal void InvalidateAllFilesAreGone()
    {
      // Raises the change for the base group's AllFilesAreGone property, so views read it again.
      this.OnPropertyChanged(ImageGroup.AllFilesAreGoneExpression);
    }
  }
}
