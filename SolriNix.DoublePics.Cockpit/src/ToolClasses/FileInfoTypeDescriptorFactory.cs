/*
 * Property-grid descriptor factory that logs what it is asked for and otherwise leaves property
 * discovery to the Actipro base class. Multi-value requests are logged at Warn. Single-value
 * requests are logged at Warn only for non-null objects that are not FileInformation. Category
 * creation is logged at Trace. All results come from the base unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	class FileInfoTypeDescriptorFactory : TypeDescriptorFactory {

		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Read-only, non-resettable accessor that carries a fixed value of type T, the target it
		/// reports and a category name.
		/// </summary>
		private class Accessor<T> : ActiproSoftware.Windows.Controls.PropertyGrid.Primitives.CachedPropertyDataAccessorBase {

			private readonly object target;
			private readonly string category;
			private object valueInternal;

			public Accessor(object target, T value, string category) {
				this.target = target;
				this.category = category;
				this.valueInternal = value;
			}

			public override bool CanReset => false;
			public override object Target => target;
			/// <summary>
			/// Reported as read-only and never modified, so the grid offers no editing; the setter
			/// only stores into the local field.
			/// </summary>
			protected override bool IsLimitedToStandardValuesInternal => true;
			protected override bool IsMergableInternal => true;
			protected override bool IsModifiedInternal => false;
			protected override bool IsReadOnlyInternal => true;
			protected override object ValueInternal { get => valueInternal; set => valueInternal = value; }
			protected override string ValueNameInternal => "ValueNameInternal";
			protected override Type ValueTypeInternal => typeof(T);

			protected override string CategoryInternal => category;

			public override void Reset() {
				// CanReset reports false, matching this refusal.
				throw new NotSupportedException();
			}
		}

		public override IList<IPropertyDataAccessor> GetProperties(object[] values, DataFactoryOptions options) {
			if (values == null) {
				logger.Warn("GetProperties for: {0}", "NULL");
			} else {
				// The format shows the array length with thousands separators, for example 1,234.
				logger.Warn("GetProperties for: {0:n0}", values.Length);
			}
			return base.GetProperties(values, options);
		}

		protected override IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options) {
			if (!(value is AppState.FileInformation) && (value != null)) {
				logger.Warn("unhandled GetProperties for {0}: '{1}'", value.GetType().FullName, value);
			}
			var result = base.GetProperties(value, options);
			if (result == null)
				return null;
			return result;
		}

		protected override ActiproSoftware.Windows.Controls.PropertyGrid.Primitives.ICategoryDataAccessor CreateCategoryDataAccessor(string displayName) {
			var result = base.CreateCategoryDataAccessor(displayName);
			logger.Trace("created '{0}' for category '{1}'", result, displayName);
			return result;
		}
	}
}
