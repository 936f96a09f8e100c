/*
 * Holds the full-size bitmap loaded for one file together with the IVfsFile it was read from and
 * whether that file is the original source. The properties are read-only to outside code and
 * change only through SetImage and SetSourceFile, each change raising a property notification via
 * the cached accessors.
 */
using System.Windows.Media.Imaging;
using SolriNix.Common;
using SolriNix.EF.Tools46;
using SolriNix.VirtualFileSystem;

using SolriNix.DoublePics.LogicalModel;
using SolriNix.DoublePics.StoreModel;
using NLog;
using SolriNix.Basal.ObjectMem;
using SolriNix.Basal.Dispat;
using System.Collections.Concurrent;
using JetBrains.Annotations;
using ActiproSoftware.Windows.Extensions;

namespace SolriNix.DoublePics.AppState
{
  public sealed class FullImageInfo : GarbageCollectableDataHolder
  {
    #region static methods

    private static readonly PropCache<FullImageInfo, IVfsFile> SourceFileProp = Prop<FullImageInfo, IVfsFile>(() => (FullImageInfo fii) => fii.SourceFile);

    private static readonly PropCache<FullImageInfo, bool> SourceFileIsOriginalSourceProp = Prop<FullImageInfo, bool>(() => (FullImageInfo fii) => fii.SourceFileIsOriginalSource);

    private static readonly PropCache<FullImageInfo, BitmapSource> ImageProp = Prop<FullImageInfo, BitmapSource>(() => (FullImageInfo fii) => fii.Image);

    #endregion
    private IVfsFile sourceFile;

    private bool sourceFileIsOriginalSource;

    private BitmapSource image;

    /// <summary>
    /// The target is fixed at construction; image and source start null and the flag false until
    /// set.
    /// </summary>
    internal FullImageInfo(FileInformationBase target)
    {
      Target = target;
    }

    public FileInformationBase Target { get; }

    public IVfsFile SourceFile
    {
      get
      {
        return sourceFile;
      }
      private set
      {
        this.ChangeAndNotify(ref sourceFile, value, SourceFileProp);
      }
    }

    public bool SourceFileIsOriginalSource
    {
      get
      {
        return sourceFileIsOriginalSource;
      }
      private set
      {
        this.ChangeAndNotify(ref sourceFileIsOriginalSource, value, SourceFileIsOriginalSourceProp);
      }
    }
    public BitmapSource Image
    {
      get
      {
        return image;
      }
      private set
      {
        this.ChangeAndNotify(ref image, value, ImageProp);
      }
    }

    internal void SetImage(BitmapSource newImage)
    {
      Image = newImage;
    }

    internal void SetSourceFile(IVfsFile file, bool isOriginalSource)
    {
      // SourceFile is notified before the flag changes, so a handler reacting to SourceFile still
      // sees the previous SourceFileIsOriginalSource value.
      SourceFile = file;
      SourceFileIsOriginalSource = isOriginalSource;
    }
  }
}
