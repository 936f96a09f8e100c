/*
 * Ties one file found by a search to its scope and to the file group that holds it. It serves the
 * file through IHitItem by passing on the file information and its underlying File.
 */
using SolriNix.Common;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.StoreModel;
using SolriNix.Public.DoublePics.REST.Types;
using JetBrains.Annotations;



namespace SolriNix.DoublePics.AppState.Search.Results
{
  public class FileHit : PureNotifyPropertyChangedBase, IHitItem
  {
    internal FileHit([NotNull] HitScope scope, [NotNull] FileInformation file, [NotNull] FileGroup group)
    {
      Scope = scope;
      FileInfo=file;
      Group=group;
    }

    #region IHitItem Members

    public HitScope Scope { get; }
    public FileInformation FileInfo { get; }
    FileInformationBase IHitItem.FileInfo => FileInfo;
    File IHitItem.File => FileInfo.File;
    public FileGroup Group { get; private set; }

    #endregion
  }
}
