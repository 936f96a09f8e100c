/*
 * Persists a named filter of a user with its data text, visibility and auto-execution mode, and
 * validates that only the pre-apply mode refers to another stored filter. That reference is a
 * self-relation on the same table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SolriNix.Public.DoublePics.REST.Types.Filter;

namespace SolriNix.DoublePics.StoreModel {
    [Table(StoredFilter.TableName)]
    public class StoredFilter : IValidatableObject {
        private const bool VisibleForAllDefaultValue = true;
        public const string TableName = "Filters";
        [Obsolete("(I)DBSet<T>.Create() verwenden, sonst keine Proxies!")]
        public StoredFilter() { }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual long FilterId { get; set; }

        public virtual long UserId { get; set; }

        [Required(AllowEmptyStrings = false)]
        [MaxLength(100)]
        public virtual string Name { get; set; }

        public virtual string Description { get; set; }

        [Required(AllowEmptyStrings = false)]
        public virtual string Data { get; set; }


        /// <summary>
        /// The attribute and the initialiser both give true, so new filters are visible to all
        /// unless changed.
        /// </summary>
        [DefaultValue(VisibleForAllDefaultValue)]
        public virtual bool VisibleForAll { get; set; } = VisibleForAllDefaultValue;


        public virtual FilterAutoExecutionMode AutoExecutionMode { get; set; }

        [ForeignKey(nameof(AutoExecutionFilterReference))]
        public virtual long? AutoExecutionFilterReferenceId { get; set; }


        [Required]
        public virtual User User { get; set; }

        public virtual StoredFilter AutoExecutionFilterReference { get; set; }

        /// <summary>
        /// Checks only the id, not the navigation: PreApply with no id yields the first error, and
        /// any other mode with an id such as 5 yields the second, so at most one result comes back,
        /// naming the mode, the reference and its id.
        /// </summary>
        IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext) {
            bool needsReference = AutoExecutionMode==FilterAutoExecutionMode.PreApply;

            if (needsReference) {
                if (!AutoExecutionFilterReferenceId.HasValue) {
                    yield return new ValidationResult($"{nameof(FilterAutoExecutionMode)}.{AutoExecutionMode} requires a reference to another filter!", new[] { nameof(AutoExecutionMode), nameof(AutoExecutionFilterReference), nameof(AutoExecutionFilterReferenceId) });
                }
            }
            if (AutoExecutionFilterReferenceId.HasValue && !needsReference) {
                yield return new ValidationResult($"{nameof(FilterAutoExecutionMode)}.{AutoExecutionMode} must not have a reference to another filter!", new[] { nameof(AutoExecutionMode), nameof(AutoExecutionFilterReference), nameof(AutoExecutionFilterReferenceId) });
            }
        }
    }
}
