/*
 * Carries one file's details for a duplicate-group row, with a thumbnail that comes from an
 * optional lazy loader.
 */
using System;
using System.Drawing;
using SolriNix.DoublePics.ForensicReports.Properties;
using JetBrains.Annotations;
using SolriNix.DoublePics.CS;

namespace SolriNix.DoublePics.ForensicReports.HitList
{
    public class ReportHit
    {
        public long Id { get; set; }

        public int Index { get; set; }

        public string Folder { get; set; }

        public string Name { get; set; }

        public long? FileSize { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? Modified { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        #region Thumbnail

        [CanBeNull]
        private ILazyLoadedBitmap lazyLoadedBitmap;

        /// <summary>
        /// Null until SetThumbnail gives a loader, and null again after SetThumbnail(null);
        /// otherwise each read asks that loader's Bitmap property anew.
        /// </summary>
        public Bitmap Thumbnail => lazyLoadedBitmap?.Bitmap;

        public void SetThumbnail(ILazyLoadedBitmap creator)
        {
            this.lazyLoadedBitmap = creator;
        }

        #endregion
    }
}
