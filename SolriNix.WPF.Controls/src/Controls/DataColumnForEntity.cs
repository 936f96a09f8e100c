/*
 * A DataColumn that carries the entity object it stands for in a many-to-many cross table; the
 * entity is set once in the constructor and read back through Entity.
 */
using System.Data;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// A <see cref="DataColumn"/> for many-many-relationship-association - it is derived of an entity.
    /// </summary>
    public class DataColumnForEntity : DataColumn
    {
        private readonly object entity;

        public DataColumnForEntity(object entity)
        {
            this.entity = entity;
        }

        public object Entity
        {
            get { return entity; }
        }
    }
}
