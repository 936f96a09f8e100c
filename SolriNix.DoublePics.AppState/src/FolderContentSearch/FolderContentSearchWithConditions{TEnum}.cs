/*
 * Lets the user add search conditions for a folder's files, either one chosen type at a time or
 * every type at once, keyed by a condition-type enum. Subclasses decide which enum values the
 * license allows and which conditions each value produces. Picking a type creates and initializes
 * its conditions, adds them, restarts the folder search, and then clears the pick. Bulk adding
 * runs inside the owner's filter bulk-update scope and adds only types that are not present yet
 * and that yield exactly one condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.AppState.FolderContentSearch {
public abstract class FolderContentSearchWithConditions<TEnum> : FolderContentSearchWithConditions
     where TEnum : struct, IComparable, IFormattable {
    private static readonly PropCache<FolderContentSearchWithConditions<TEnum>, TEnum?>
        SelectedConditionTypeForAdditionProp =
            Prop<FolderContentSearchWithConditions<TEnum>, TEnum?>(() => x => x.SelectedConditionTypeForAddition);

    private TEnum? selected;

    protected FolderContentSearchWithConditions(FolderTreeController owner) : base(owner) { }

    public ICommand AddAllConditionsCommand => new DirectCommand(AddAllConditions);

    public ICommand AddConditionCommand =>
        DirectCommand.Create<TEnum?>(value => SelectedConditionTypeForAddition = value, _ => true);

    public IEnumerable<TEnum> AddibleConditions
        => EnumExtensions.GetAllValues<TEnum>().Where(ValidForLicense);

    public TEnum? SelectedConditionTypeForAddition {
        get => selected;
        set {
            // reset combobox after having added the value
            if (!this.ChangeAndNotify(ref selected, value, SelectedConditionTypeForAdditionProp) || value == null)
                return;

            foreach (var c in CreateConditions(value.Value)) {
                c.Initialize();
                Conditions.Add(c);
            }
            // Clearing the pick later, at Input priority, leaves the combobox empty. Choosing the
            // same type again then counts as a change and adds another set.
            Owner.AppState.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new Action(() => { SelectedConditionTypeForAddition = null; })
                );

            Owner.StartFolderContentSearch();
        }
    }

    protected abstract bool ValidForLicense(TEnum key);

    protected abstract IEnumerable<ConditionBase> CreateConditions(TEnum key);

    protected sealed override ConditionBase CreateConditionFromKeyFromString(string keyString)
        => Enum.TryParse<TEnum>(keyString, out var parsed) ? CreateConditions(parsed).Single() : null;

    private void AddAllConditions() {
        using (Owner.StartSearchFilterBulkUpdate()) {
            // The cast through object needs every existing condition's Key to be a boxed TEnum, or
            // it throws.
            var exisingKeys = new HashSet<TEnum>(Conditions.Select(cb => (TEnum)(object)cb.Key));
            foreach (var candidateKey in AddibleConditions) {
                if (exisingKeys.Contains(candidateKey))
                    continue;

                var allConditions = CreateConditions(candidateKey).ToList();
                if (allConditions.Count != 1)
                    continue; // This means this key has other functional constraints 
                              // (such as not >=0, but >=1) and must not be bulk-added

                var single = allConditions.Single();
                single.Initialize();
                // Bulk-added conditions start disabled, so they do not narrow the search until the
                // user turns them on.
                single.IsEnabled = false;

                Conditions.Add(single);
            }
        }
    }
}
}
