/*
 * Edit row for one value of a category, holding its text, XmlId, sort order, tooltip and custom
 * and default flags. Source points to the stored value when the row was loaded from the store.
 * Default is exclusive within the owning CategoryEditor's Values, and removal asks the controller
 * only for rows backed by a stored value.
 */
using SolriNix.Common;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using System;
using System.Windows.Input;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public class CategoryValueEditor : PureNotifyPropertyChangedBase
    {
        internal CategoryValueEditor([NotNull] CategoryEditor owner, 
            [CanBeNull] CategoryValue source = null, bool isCustom = false, bool isDefault = false)
        {
            this.Category = owner;
            this.Source = source;
            this.isCustom = isCustom;
            this.isDefault = isDefault;
        }

        public ICommand RemoveCommand => new DirectCommand(Remove);

        /// <summary>
        /// This is the only way to change IsCustom, and it can only clear the flag, turning a
        /// custom entry into a persistent one.
        /// </summary>
        public ICommand AcceptPersistentCommand => new DirectCommand(() => IsCustom = false);

        public CategoryEditor Category { get; }
        
        private string value;
        public string Value
        {
            get { return value; }
            set
            {
                // Works the same way as the category name: XmlId follows the value only while it
                // still equals the id derived from the old value.
                var equal = string.Equals(XmlId.NullIfEmpty(),
                                     CategoryValue.GetSafeXmlId(this.value));
                if (!this.ChangeAndNotify(ref this.value, value, x => x.Value)) return;
                if (equal) XmlId = CategoryValue.GetSafeXmlId(value);
            }
        }

        private string xmlId;
        public string XmlId
        {
            get { return this.xmlId; }
            set { this.ChangeAndNotify(ref this.xmlId, value, x => x.XmlId); }
        }

        private int sortOrder;
        public int SortOrder
        {
            get { return this.sortOrder; }
            set { this.ChangeAndNotify(ref this.sortOrder, value, x => x.SortOrder); }
        }

        private string tooltip;
        public string Tooltip
        {
            get { return tooltip; }
            set { this.ChangeAndNotify(ref this.tooltip, value, x => x.Tooltip); }
        }

        private bool isCustom;
        public bool IsCustom
        {
            get { return isCustom; }
            private set { this.ChangeAndNotify(ref this.isCustom, value, x => x.IsCustom); }
        }

        private bool isDefault;
        public bool IsDefault
        {
            get { return isDefault; }
            set
            {
                // Only a real change to true clears the siblings. Example: A is default and B is
                // set true, so the loop sets A false, and A's setter stops at the next check
                // without looping further.
                if (!this.ChangeAndNotify(ref this.isDefault, value, x => x.IsDefault)) return;
                if (!value) return;
                // The loop covers only rows already in the owner's Values, and this row is skipped
                // by reference.
                foreach (var cve in Category.Values)
                {
                    if(!ReferenceEquals(cve,this))
                        cve.IsDefault = false;
                }
            }
        }
        [CanBeNull]
        internal CategoryValue Source { get; }

        private void Remove()
        {
            // A row with no Source is dropped at once. A stored row stays in the list unless the
            // controller reports success.
            var success = Source == null || Category.Controller.RemoveOrReplaceWithUserFeedback(Source);
            if (!success) return;
            Category.Values.Remove(this);
        }
    }
}
