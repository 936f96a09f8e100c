/*
 * Abstract base for one checkbox cell of a many-to-many cross table, joining an X entity and a Y
 * entity through a tri-state IsChecked. A cell sorts by its check state and can announce IsChecked
 * again on demand. Because ForceAxisRescan is internal and abstract, only this assembly can derive
 * from it.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using SolriNix.Common;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Represents the Checkbox-class exposed by <see cref="ManyManyTableCell"/> or a <see cref="DataRow"/>-value.
    /// </summary>
    public abstract class ManyManyTableCell : PureNotifyPropertyChangedBase, IComparable
    {
        #region properties
        /// <summary>
        /// <see langword="null"/> if nothing is selected
        /// <c>false</c> if nothing is selected yet and the value might be changed
        /// <c>true</c> if selected and the value can userInterface be changed a different state
        /// </summary>
        /// <value>The checked.</value>
        public abstract bool? IsChecked { get; set; }

        /// <summary>
        /// Never <see langword="null"/>.
        /// </summary>
        public abstract object EntityX { get; }
        /// <summary>
        /// Never <see langword="null"/>.
        /// </summary>
        public abstract object EntityY { get; }
        #endregion
        #region implementation

        int IComparable.CompareTo(object obj)
        {
            // obj must be another cell. Anything else throws InvalidCastException, and null throws
            // NullReferenceException when its CompareValue is read.
            ManyManyTableCell other = (ManyManyTableCell)obj;
            return CompareValue.CompareTo(other.CompareValue);
        }
        /// <summary>
        /// Maps false to 0, null to 1 and true to 2. An ascending sort therefore lists unchecked
        /// cells first, then undetermined ones, then checked ones, and two checked cells compare as
        /// 0.
        /// </summary>
        private int CompareValue
        {
            get
            {
                bool? isChecked = IsChecked;
                if (isChecked == null)
                {
                    return 1;
                }
                if (isChecked == false)
                {
                    return 0;
                }
                // && isChecked == true
                return 2;
            }
        }
        internal void TriggerReload()
        {
            // Raises PropertyChanged for IsChecked without changing anything, so bindings read the
            // value again.
            this.OnPropertyChanged(IsCheckedExpression);
        }

        /// <summary>
        /// make sure all related things do only work on the underlying entities....
        /// </summary>
        internal abstract void ForceAxisRescan();
        #endregion

        #region static stuff
        private static readonly Expression<Func<ManyManyTableCell, bool?>> IsCheckedExpression =
            mmtc => mmtc.IsChecked;
        #endregion
    }
}
