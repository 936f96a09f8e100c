/*
 * Base for one image found by a search. It scores the hit's difference against the search's
 * tolerance and keeps the hit's merged meta group in step with that group's internal list.
 * Subclasses supply the scope, orientation, file data and report entry.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;


namespace SolriNix.DoublePics.AppState.Search.Results
{
  public abstract class ImageHitBase : PureNotifyPropertyChangedBase, IHitItem
  {
    /// <summary>
    /// Built once, so every notification reuses the same expression tree.
    /// </summary>
    private static readonly Expression<Func<ImageHitBase, ImageMetaGroup>> MetaGroupExpression
      =ih => ih.MetaGroup;

    private ImageMetaGroup metaGroup;

    public ImageHitBase([NotNull] ImageGroup group, int totalDifference, CompareOptionsBase options)
    {
      Group=group;
      metaGroup=group as ImageMetaGroup;
      TotalDifference=totalDifference;
      // Example: a total difference of 30 against an expected maximum of 120 gives 0.25. Without
      // options, the hit counts as 1.
      DifferencePercent=options==null ? 1d : totalDifference/((double)options.ExpectedMaximumTotalTolerance);
    }

    public abstract HitScope Scope { get; }
    public abstract ImageOrientation Orientation { get; }
    protected internal abstract object UniqueKeyForDictionary { get; }
    protected abstract FileInformationBase FileInfoIntf { get; }
    protected abstract File File { get; }
    public FileInformationBase FileInfo => FileInfoIntf;
    FileInformationBase IHitItem.FileInfo => FileInfoIntf;
    File IHitItem.File => File;
    public ImageHitBase UniqueMetaHit { get; internal set; }
    public ImageGroup Group { get; }

    public ImageMetaGroup MetaGroup
    {
      get { return metaGroup; }
      internal set
      {
        if (value==metaGroup) return;
        var prevMetaGroup=metaGroup;
        // Removing the hit from the old list before adding it to the new one keeps it listed only
        // in the meta group it now points to.
        if (prevMetaGroup!=null) prevMetaGroup.InternalList.Remove(this);
        metaGroup=value;
        if (value!=null) value.InternalList.Add(this);
        this.OnPropertyChanged(MetaGroupExpression);
      }
    }

    public bool IsPrimaryHit => Group.FirstHit==this;
    public int TotalDifference { get; }
    public double DifferencePercent { get; }
    protected internal abstract ReportHit CreateReportHit();
  }
}
