/*
 * Adapts a server-side ServerHit record to the common ImageHitBase shape used by result groups and
 * reports. The constructor copies the identifying data once: a dictionary key from the server file
 * id and image index, and the server folder path. The hit reports the all-server-files scope, no
 * orientation and no local File. Its file information wrapper is created lazily and held only
 * weakly. CreateReportHit combines the stored metadata with a file size that is read on a
 * best-effort basis.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using SolriNix.DoublePics.AppState.FileSystemSearch;
using SolriNix.DoublePics.AppState.Overview;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.ForensicReports.HitList;
using SolriNix.DoublePics.StoreModel;
using System.Linq.Fluent;
using SolriNix.DoublePics.LogicalModel.Targets;
using SolriNix.Public.DoublePics.REST.Types;
using SolriNix.Public.DoublePics.REST.Types.Filter;

namespace SolriNix.DoublePics.AppState.Search.Results
{
    /// <summary>Represents a combination of a reference image and a comparison image,
    /// each from a different folder.</summary>
    public class ServerImageHit : ImageHitBase
    {
        /// <summary>
        /// The weak reference starts empty. The wrapper is created on first access and may be
        /// collected and recreated later.
        /// </summary>
        [NotNull]
        private readonly WeakReference<ServerFileInformation> sfiHolder = new WeakReference<ServerFileInformation>(null);
        /// <summary>Initializes a new instance from given data.</summary>
        internal ServerImageHit([NotNull] ImageGroup @group
            , CompareOptionsBase options, ServerHit storage)
            : base(@group, storage.Difference, options)
        {
            this.Storage = storage;
            // Tuple equality compares by components, so two hits with the same server file id and
            // image index produce equal keys.
            this.UniqueKeyForDictionary = Tuple.Create(storage.ServerFileId, storage.ServerImageIndex);
            this.ServerPath = storage.ServerFolder.Path;
        }
        public override HitScope Scope
        {
            get
            {
                return HitScope.AllServerFiles;
            }
        }
        /// <summary>Gets the file information wrapper.</summary>
        [NotNull]
        public ServerFileInformation FileInfo
        {
            get
            {
                // After garbage collection a new ServerFileInformation is created, so callers must
                // not rely on getting the same instance across reads.
                if (!this.sfiHolder.TryGetTarget(out var value))
                {
                    this.sfiHolder.SetTarget(value = new ServerFileInformation(this));
                }
                return value;
            }
        }
        /// <summary>Gets the related storage object.</summary>
        [NotNull]
        public ServerHit Storage { get; }
        public override ImageOrientation Orientation
        {
            get
            {
                return ImageOrientation.None;
            }
        }
        public string ServerPath { get; }
        protected internal override object UniqueKeyForDictionary { get; }
        protected override FileInformationBase FileInfoIntf
        {
            get
            {
                return this.FileInfo;
            }
        }
        protected override File File
        {
            get
            {
                // Server hits have no local File object; code that uses File must handle null for
                // this subclass.
                return null;
            }
        }
        /// <summary>
        /// Creates a report hit aggregate that is globally useful in reports, e.g. via Xml or via Excel spreadsheet.
        /// </summary>
        /// <returns>a <see cref="ReportHit"/> instance that includes global details of the image hit itself.</returns>
        protected internal override ReportHit CreateReportHit()
        {
            FileInfo fileInfo;
            // Any exception while reading the file information is swallowed, so the report hit is
            // still produced with a null FileSize.
            try
            {
                fileInfo = this.FileInfo.FileInfo;
            }
            catch
            {
                fileInfo = null;
            }
            return new ReportHit
            {
                Id = this.Storage.ServerFileId,
                Index = this.Storage.ServerImageIndex,
                Name = this.Storage.Name,
                Folder = this.ServerPath,
                Width = this.Storage.Width,
                Height = this.Storage.Height,
                FileSize = fileInfo?.FileSize
            };
        }
    }
}
