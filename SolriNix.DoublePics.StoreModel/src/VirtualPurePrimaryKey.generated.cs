/*
 * Maps the VirtualPurePrimaryKeys table, whose rows carry nothing but a long Id key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace SolriNix.DoublePics.StoreModel {
    [Table("VirtualPurePrimaryKeys")]
    public class VirtualPurePrimaryKey {
        /// <summary>
        /// Must stay equal to the name in the Table attribute.
        /// </summary>
        public const string TableName = "VirtualPurePrimaryKeys";
        
        [Key]
        public virtual long Id { get; set; }
    }
}
