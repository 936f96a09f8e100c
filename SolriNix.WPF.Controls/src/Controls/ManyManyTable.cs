/*
 * A DataTable tied to the ManyManyTableBuilder that manages it, named after the builder's two axis
 * names.
 */
using System.Data;
using NLog;

namespace SolriNix.WPF.Controls
{

    /// <summary>
    /// This class represents the many-many attachment
    /// to a particular 1st-tableX and 2nd-tableY.
    /// </summary>
    public class ManyManyTable : DataTable
    {
        /// <summary>
        /// Gets the manageing <see cref="ManyManyTableBuilder"/> instance.
        /// </summary>
        public ManyManyTableBuilder Owner
        {
            get { return owner; }
        }

        #region implementation

        private readonly ManyManyTableBuilder owner;

        /// <summary>
        /// The name is read from XAxisName and YAxisName once, here, so later renaming of the axes
        /// leaves the table name unchanged. A null owner fails while the name is being built.
        /// </summary>
        internal ManyManyTable(ManyManyTableBuilder owner)
            : base("ManyMany-" + owner.XAxisName + "-" + owner.YAxisName)
        {
            this.owner = owner;
        }

        #endregion
    }
}
