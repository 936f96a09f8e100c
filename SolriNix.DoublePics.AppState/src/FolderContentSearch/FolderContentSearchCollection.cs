/*
 * Holds the active folder-content filters as one list and drives them together. Capture builds a
 * "storage" root and gives each filter a child element named after its runtime type's short name.
 * Apply reads those elements back by the same names in list order. Dispose disconnects every
 * filter, disposes them and empties the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Text;
using System.Xml.Linq;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.TagsSearch;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public sealed class FolderContentSearchCollection
        : List<IFolderContentSearch>
        , IDisposable
    {
        static private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Adds the file filter first and the image filter second. That order fixes the order of
        /// their storage elements and descriptions. A null controller is passed through, so the
        /// image filter skips its reset.
        /// </summary>
        public void AddDefaultFilters([CanBeNull] FolderTreeController controller)
        {
            this.Add(new FolderContentFileSearch(controller));
            this.Add(new FolderContentImageSearch(controller));
        }

        public void ApplyContentFilterState([NotNull] XElement storage)
        {
            if (storage == null)
                throw new ArgumentNullException(nameof(storage));
            // Only roots named "storage" are accepted, which is the name Capture produces.
            if (storage.Name != "storage")
                throw new ArgumentException("wrong root element", nameof(storage));

            foreach (var part in this)
            {
                // Matching uses the class name, so renaming a filter class orphans its saved
                // element. For example, a FolderContentImageSearch instance looks for a
                // FolderContentImageSearch child. If two filters share a type, Element returns the
                // first match for both.
                var partName = (XName)part.GetType().Name;
                var partElement = storage.Element(partName);

                if (partElement == null  &&  partName == "FolderContentFileSearch")
                {
                    // älteres format
                    partElement = storage.Element("FolderContentBaseSearch");
                }

                // A missing element resets the filter instead of leaving its old state, so absent
                // parts never throw. Storage children that match no filter are ignored.
                if (partElement == null)
                {
                    logger.Warn("storage does not contain part '{0}' (just resetting)!", partName);
                    part.Reset();
                }
                else
                {
                    part.ApplyCapturedState(partElement);
                }
            }
        }

        [NotNull]
        public XElement CaptureFolderContentFilterState([CanBeNull] StringBuilder sb = null)
        {
            var storage = new XElement("storage");
            foreach (var part in this)
            {
                if (sb != null)
                    part.Describe(sb);

                var partStore = new XElement(part.GetType().Name);
                part.CaptureState(partStore);
                storage.Add(partStore);
            }
            return storage;
        }

        [NotNull]
        public SearchCapture CreateCapture([CanBeNull] IFolderStatProvider root)
        {
            return new SearchCapture(this, root);
        }
        
        public void Disconnect()
        {
            foreach (var filter in this)
            {
                filter.Disconnect();
            }
        }

        /// <summary>
        /// Filters are disconnected before DisposableHelpers disposes them. The list is then
        /// cleared so it no longer holds disposed filters.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
            DisposableHelpers.DisposeAll(this);
            this.Clear();
        }
    }
}
