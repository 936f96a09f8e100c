/*
 * Edit buffer for one tagging category, built either empty for a new category or from an existing
 * Category. For an existing one, the unspecific value supplies XmlId and Tooltip, and every other
 * value becomes a CategoryValueEditor row. Saving and removal go through the CategoryController,
 * and the editor never writes to the store itself. Name and XmlId are linked: while XmlId still
 * matches the id derived from the old name, renaming regenerates it.
 */
using SolriNix.Common;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.StoreModel;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public partial class CategoryEditor : PureNotifyPropertyChangedBase
    {
        /// <summary>
        /// Set only when an existing category is loaded, and null for a new one; Remove relies on
        /// it.
        /// </summary>
        private readonly Category category;
        private bool forceSpecific;
        private bool freeTextInput;
        private bool allowMultiple;

        internal CategoryEditor([NotNull] CategoryController controller, [CanBeNull] CategoryInfo source)
        {
            this.Controller = controller;
            this.Source = source;
            if (controller == null) throw new ArgumentNullException(nameof(controller));
            this.Values = new ObservableCollection<CategoryValueEditor>();
            // A new category gets only the translated default name; Load is skipped, so category
            // stays null.
            if (IsNew) Name = Message.NewCategory.Translate();
            else Load(this.category = source.Category);
        }

        public ICommand RemoveCommand => new DirectCommand(Remove);

        [NotNull]
        public ICommand SaveCommand => new DirectCommand(() => Controller.SaveToDbObject(this));

        [NotNull]
        public ICommand AddValueCommand => new DirectCommand(AddValue);

        [NotNull]
        public CategoryController Controller { get; }

        [CanBeNull]
        public CategoryInfo Source { get; }

        public bool IsNew => Source == null;

        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                // The match is checked before the assignment, against the old name. Example: with
                // name "Sky" and XmlId equal to GetSafeXmlId("Sky"), setting "Sea" also sets XmlId
                // to GetSafeXmlId("Sea"), while a hand-edited XmlId is kept.
                var equal = string.Equals(XmlId.NullIfEmpty(),
                                     CategoryValue.GetSafeXmlId(this.name));
                if (!this.ChangeAndNotify( ref name, value, x => x.Name)) return;
                if (equal) XmlId = CategoryValue.GetSafeXmlId(value);
            }
        }

        /// <summary>
        /// Unlike the other properties, NumpadToggle, Color and Tooltip raise no change
        /// notification.
        /// </summary>
        public int? NumpadToggle { get; set; }

        public int? Color { get; set; }

        private string xmlId;
        public string XmlId
        {
            get { return this.xmlId; }
            set { this.ChangeAndNotify(ref this.xmlId, value, ce => ce.XmlId); }
        }

        private int sortOrder;
        public int SortOrder
        {
            get { return this.sortOrder; }
            set { this.ChangeAndNotify(ref this.sortOrder, value, x => x.SortOrder); }
        }

        public string Tooltip { get; set; }

        [NotNull]
        public ObservableCollection<CategoryValueEditor> Values { get; }

        public bool ForceSpecific
        {
            get { return this.forceSpecific; }
            set { this.ChangeAndNotify(ref this.forceSpecific, value, x => x.ForceSpecific); }
        }

        public bool FreeTextInput
        {
            get { return this.freeTextInput; }
            set { this.ChangeAndNotify(ref this.freeTextInput, value, x => x.FreeTextInput); }
        }
        public bool AllowMultiple
        {
            get { return this.allowMultiple; }
            set { this.ChangeAndNotify(ref this.allowMultiple, value, x => x.AllowMultiple); }
        }

        [NotNull]
        internal CategoryValueEditor CreateValueEditor([NotNull] CategoryValue cv)
        {
            // The flags go through the constructor because IsCustom has a private setter and the
            // IsDefault setter would clear the sibling defaults. XmlId is assigned after Value, so
            // the stored id replaces any id derived from Value.
            return new CategoryValueEditor(this, cv, cv.IsCustom, cv.IsDefault)
            {
                Value = cv.Value,
                SortOrder = cv.SortOrder,
                XmlId = cv.XmlId,
                Tooltip = cv.Tooltip,
            };
        }

        private void Load([NotNull] Category cat)
        {
            // An existing category must have an unspecific value, because it carries the
            // category's XmlId and tooltip.
            var zero = cat.UnspecificValue;
            if(zero == null) throw new NullReferenceException($"Category '{cat}' has no unspecific value!");
            Name = cat.Name; //changes XmlId
            NumpadToggle = cat.NumpadToggle;
            Color = cat.Color;
            SortOrder = cat.SortOrder;
            XmlId = zero.XmlId; //after Name - do not get overridden
            Tooltip = zero.Tooltip;
            // The unspecific value is excluded by reference, and the rest are sorted by SortOrder
            // and then Value. Example: (1,"b"), (1,"a"), (0,"c") gives c, a, b.
            foreach (var cv in cat.Values
                .Where(cv => !ReferenceEquals(cv, zero))
                .OrderBy(cv => cv.SortOrder).ThenBy(cv => cv.Value).Select(CreateValueEditor))
            {
                Values.Add(cv);
            }
            ForceSpecific = cat.ForceSpecific;
            FreeTextInput = cat.FreeTextInput;
            AllowMultiple = cat.AllowMultiple;
        }

        private void AddValue()
        {
            // val starts empty and receives the input by ref. A cancelled dialog or a blank entry
            // adds nothing.
            var val = string.Empty;
            if (!Controller.AppState.UserFeedback.SimpleTextInputBox("New category value",
                    "enter new unique (per category) value:", ref val)
                || string.IsNullOrWhiteSpace(val)) return;

            // Uniqueness ignores case, so "Red" is rejected when "red" exists. The input is not
            // trimmed, so " red" is accepted.
            var set = new HashSet<string>(Values.Select(cve => cve.Value), StringComparer.OrdinalIgnoreCase);
            if (set.Contains(val)) throw new PureInformativeException("Value already exists!");
            // The new row has no Source, so removing it later never consults the controller.
            Values.Add(new CategoryValueEditor(this) { Value = val });
        }

        private void Remove()
        {
            // An unsaved category is discarded just by clearing the controller's selection.
            if(IsNew)
                Controller.SelectedCategory = null;
            else
            {
                // An existing category can be removed only after its value list is empty. Its
                // removal then goes through its unspecific value.
                if (Values.Count > 0) throw new WarningException("You have to remove all values first!");
                var cv = this.category?.UnspecificValue;
                if (cv == null) throw new NullReferenceException("this.category?.UnspecificValue is null!");
                Controller.RemoveOrReplaceWithUserFeedback(cv);
            }
        }
    }
}
