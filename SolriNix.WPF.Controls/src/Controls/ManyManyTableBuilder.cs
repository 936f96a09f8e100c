/*
 * Abstract base for objects that wrap a ManyManyTable and expose the names of its two axes as
 * change-notifying properties. Instances come only from the static Create, which returns a
 * TableManager for the given row and column collections; the internal constructor keeps other
 * assemblies from deriving. Rows are TY items with a selector to their related TX items, columns
 * are TX items with a selector back to their TY items, and implicitMode defaults to Disabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SolriNix.Common;
using NLog;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Builds a <see cref="DataTable"/> for the maintainance-view for manymany-relationship-tables in 2D.
    /// </summary>
    public abstract class ManyManyTableBuilder : GenericObjectWrapper<ManyManyTable>
    {
        #region protected stuff

        private string axisNameX;
        private string axisNameY;
        #endregion

        /// <summary>
        /// Static and shared by every subclass, so all of them log under this class's name.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This should be hidden, since the creation should be restricted
        /// </summary>
        internal ManyManyTableBuilder(ManyManyTable dataObj) : base(dataObj)
        {
        }


        /// <summary>
        /// Gets or sets the aspect name.
        /// </summary>
        /// <value>The name of the x axis.</value>
        public string XAxisName
        {
            get { return axisNameX; }
            // ChangeAndNotify receives the backing field by ref and an expression naming the
            // property for the change notification.
            set { this.ChangeAndNotify(ref axisNameX, value, mmtb => mmtb.XAxisName); }
        }

        /// <summary>
        /// Gets or sets the name of the y axis.
        /// </summary>
        /// <value>The name of the y axis.</value>
        public string YAxisName
        {
            get { return axisNameY; }
            set { this.ChangeAndNotify(ref axisNameY, value, mmtb => mmtb.YAxisName); }
        }


        #region static stuff

        /// <summary>
        /// Creates a <see cref="ManyManyTable"/> on top of the source that are both fill be the repository.
        /// </summary>
        /// <typeparam name="TX"><see cref="DataColumn"/></typeparam>
        /// <typeparam name="TY"><see cref="DataRow"/></typeparam>
        /// <param name="implicitMode">if set to <see langword="true"/>, [implicit mode].</param>
        /// <param name="rows">The rows to display in the y-axis.</param>
        /// <param name="columns">The columns to display in the x-axis.</param>
        /// <param name="manyManySelector">The many-many-selector going from y to x.</param>
        /// <param name="verificationSelector">The verification selector going back from x to y.</param>
        /// <returns>an instance of this class.</returns>
        public static ManyManyTableBuilder Create<TX, TY>(
            ObservableCollection<TY> rows, Func<TY, ICollection<TX>> manyManySelector,
            ObservableCollection<TX> columns, Func<TX, ICollection<TY>> verificationSelector, ManyManyImplicitAccess implicitMode = ManyManyImplicitAccess.Disabled)
            where TX : class
            where TY : class
        {
            // The caller's collections and selectors are handed over as they are. TX and TY must
            // both be reference types.
            return new TableManager<TX, TY>(rows,
                                     manyManySelector,
                                     columns,
                                     verificationSelector, implicitMode);
        }
        #endregion
    }
}
