/*
 * Maps a pattern to one bit of a slot's 64-bit usage bits, so the slots a pattern has been applied
 * to are recorded as flags on each ImageSlot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolriNix.DoublePics.StoreModel {
    public class Pattern {
        private const ulong One = 1;


        public virtual ICollection<ImagePatternError> ImagePatternErrors { get; protected set; } = new HashSet<ImagePatternError>();

        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public Pattern() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long PatternId { get; set; }

        public virtual Guid UniqueId { get; set; }

        public virtual byte UsageBit { get; set; }

        [MaxLength(1000)]
        public virtual string Description { get; set; }


        /// <summary>
        /// Shifts a single one bit left by UsageBit, so UsageBit 3 yields 8; a ulong shift uses
        /// only the low six bits of its count, so values from 64 on wrap around.
        /// </summary>
        [NotMapped]
        [CLSCompliant(false)]
        public ulong BitMask => One << UsageBit;


        public bool IsSlotUsed(ImageSlot slot) {
            return (slot.UsageBits & (long)BitMask) != 0;
        }

        /// <summary>
        /// Goes through ulong so bit 63 can be set; stored back as a long, that bit shows as a
        /// negative UsageBits value.
        /// </summary>
        public void SetSlotUsed(ImageSlot slot) {
            ulong value = (ulong)slot.UsageBits;
            SetSlotUsed(ref value);
            slot.UsageBits = (long)value;
        }

        [CLSCompliant(false)]
        public void SetSlotUsed(ref ulong usageBits) {
            usageBits = usageBits | BitMask;
        }

    }
}
