/*
 * Configures and launches searches for files with equal hashes: the hash source (by acronym),
 * optional file size limits and whether image data is loaded with the hits. Each start captures
 * the scan and repository sources and hands them, with these settings, to a
 * FileHashSearchResultGenerator. Results are not stored in the database.
 */
using System;
using System.Linq.Expressions;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.ResultGenerators;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using LinqKit;

namespace SolriNix.DoublePics.AppState.Search.Preparation
{
    [FileHashSearchSetup.LocalSearchExport]
    [CLSCompliant(false)]
    public sealed class FileHashSearchSetup : SearchSetupBase
    {
        private static readonly string TypeDescription = Message.DescFileHashSearchSetup.Translate();

        private string hashAcronym = "MD5";
        private bool loadImageData;
        private long? minimumFileSize;
        private long? maximumFileSize;

        public string HashAcronym
        {
            get { return this.hashAcronym; }
            set
            {
                if (this.ChangeAndNotify(ref this.hashAcronym, value, fhs => fhs.HashAcronym))
                {
                    this.OnPropertyChanged(fhs => fhs.CanStart);
                    this.OnPropertyChanged(SelectedModeBaseProp);
                }
            }
        }

        public bool LoadImageData
        {
            get { return this.loadImageData; }
            set { this.ChangeAndNotify(ref this.loadImageData, value, fhs => fhs.LoadImageData); }
        }

        public long? MinimumFileSize
        {
            get { return this.minimumFileSize; }
            set { this.ChangeAndNotify(ref this.minimumFileSize, value, fhs => fhs.MinimumFileSize); }
        }

        public long? MaximumFileSize
        {
            get { return this.maximumFileSize; }
            set { this.ChangeAndNotify(ref this.maximumFileSize, value, fhs => fhs.MaximumFileSize); }
        }

        public override string TitleForTab
        {
            get { return Message.TabHeaderFileHashSearch.Translate(); }
        }

        public override string Description
        {
            get { return TypeDescription; }
        }

        public override bool CanStoreAndReloadToDb
        {
            get { return false; }
        }

        public override object SelectedModeBase
        {
            get { return this.HashAcronym; }
        }

        public override bool CanStart
        {
            get { return !string.IsNullOrEmpty(this.HashAcronym); }
        }

        /// <summary>
        /// Files within the size limits; a missing limit does not restrict. Example: minimum 1000
        /// and no maximum keep every file of 1000 bytes or more.
        /// </summary>
        internal Expression<Func<File, bool>> BuildFileFilter()
        {
            Expression<Func<File, bool>> filter = PredicateBuilder.True<File>();
            long? min = this.MinimumFileSize;
            long? max = this.MaximumFileSize;
            if (min.HasValue)
            {
                filter = filter.And(f => f.Size >= min.Value);
            }
            if (max.HasValue)
            {
                filter = filter.And(f => f.Size <= max.Value);
            }
            return filter;
        }

        protected override ResultGenerator CreateNewSearchGenerator(out SearchBase target)
        {
            var search = new FileHashSearch(this.Controller, this.Metadata);
            var resultGen = new FileHashSearchResultGenerator(search, this);
            target = search;
            return resultGen;
        }

        /// <summary>
        /// Registers the setup for the file hash comparison with file results.
        /// </summary>
        private sealed class LocalSearchExportAttribute : SearchExportAttribute
        {
            public LocalSearchExportAttribute()
                : base((int) SearchOperationMode.FileHashComparison, SearchResultMode.Files, "CockpitFileHashComparison")
            { }

            public override string Description
            {
                get { return TypeDescription; }
            }
        }
    }
}
