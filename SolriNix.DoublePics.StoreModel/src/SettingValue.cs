/*
 * Stores a free-form value under a string key of at most 20 characters, which the caller supplies.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SolriNix.DoublePics.StoreModel {
    public class SettingValue {
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public SettingValue() { }

        [Key]
        [MaxLength(20)]
        public virtual string Key { get; set; }

        public virtual string Value { get; set; }
    }
}
