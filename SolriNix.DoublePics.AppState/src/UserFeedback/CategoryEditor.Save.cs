/*
 * Writes the edited values into the store's entities: an existing category is updated, a new one
 * is created (with its unspecific "*" value, which holds the category's XmlId and tooltip). Rows
 * loaded from the store update their value; new rows become values after the highest index. The
 * caller adds a new category to the context and saves. A blank name is refused before anything is
 * created or changed, so no half-made category stays in the context to break later saves.
 */
using System;
using System.ComponentModel;
using System.Linq;
using SolriNix.DoublePics.StoreModel;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.AppState.UserFeedback
{
    public partial class CategoryEditor
    {
        [NotNull]
        internal Category Save([NotNull] DoublePicsEntities context)
        {
            if (string.IsNullOrWhiteSpace(Name))
            {
                throw new WarningException("Name cannot be empty!");
            }

            var cat = this.category;
            if (cat == null)
            {
                cat = context.Categories.Create();
                cat.UniqueId = Guid.NewGuid();
            }
            cat.Name = Name;
            cat.NumpadToggle = (byte?)NumpadToggle;
            cat.Color = Color;
            cat.SortOrder = SortOrder;
            cat.ForceSpecific = ForceSpecific;
            cat.FreeTextInput = FreeTextInput;
            cat.AllowMultiple = AllowMultiple;

            var zero = cat.UnspecificValue;
            if (zero == null)
            {
                zero = context.CategoryValues.Create();
                zero.UniqueId = cat.UniqueId;
                zero.Value = CategoryValue.Index0Value;
                cat.Values.Add(zero);
            }
            zero.XmlId = XmlId;
            zero.Tooltip = Tooltip;

            // New values go after the highest index in use, e.g. indexes 0, 1, 4 give 5.
            short maxIndex = cat.Values.Max(cv => cv.Index);
            foreach (var editor in Values)
            {
                var cv = editor.Source;
                if (cv == null)
                {
                    cv = context.CategoryValues.Create();
                    cv.UniqueId = Guid.NewGuid();
                    cv.Index = ++maxIndex;
                    cat.Values.Add(cv);
                }
                cv.Value = editor.Value;
                cv.XmlId = editor.XmlId;
                cv.SortOrder = editor.SortOrder;
                cv.Tooltip = editor.Tooltip;
                cv.IsCustom = editor.IsCustom;
                cv.IsDefault = editor.IsDefault;
            }
            return cat;
        }
    }
}
