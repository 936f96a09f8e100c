/*
 * Extends the category-value checklist with a flag that also includes folder categories. Changing
 * the flag restarts the search, and the flag is saved as an XML attribute next to the base
 * checklist state.
 */
using System.Xml.Linq;
using SolriNix.Common;

namespace SolriNix.DoublePics.AppState.FolderContentSearch
{
    public class CategoryValueCheckList : CheckList<FilterCategoryValue>
    {
        bool includeFolderCategories;

        public CategoryValueCheckList(IFolderContentSearch fcs) : base(fcs) { }

        public bool IncludeFolderCategories
        {
            get { return includeFolderCategories; }
            set { ChangePropertyWithReload(this, ref includeFolderCategories, value, fcis => fcis.IncludeFolderCategories); }
        }

        internal override void CaptureState(XElement storage)
        {
            storage.Add(new XAttribute("includeFolderCategories", includeFolderCategories));
            base.CaptureState(storage);
        }

        internal override void ApplyCapturedState(XElement storage)
        {
            base.ApplyCapturedState(storage);
            // When storage is null, the base call has already reset the list, so the flag is left
            // unchanged.
            if (storage == null)
                return;
            XAttribute attribute = storage.Attribute("includeFolderCategories");
            // A missing attribute means true, so older saved state turns folder categories on.
            IncludeFolderCategories = attribute == null || (bool)attribute;
        }
    }
}
