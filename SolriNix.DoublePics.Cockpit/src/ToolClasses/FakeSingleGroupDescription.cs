/*
 * Puts every item into one group keyed by GroupKey. Each instance starts with a new Guid, so by
 * default separate instances never share a group.
 */
using System;
using System.ComponentModel;

namespace SolriNix.DoublePics.Cockpit.ToolClasses {
	public class FakeSingleGroupDescription : GroupDescription {
		public FakeSingleGroupDescription() {
			GroupKey = Guid.NewGuid();
		}

		public object GroupKey { get; set; }

		public override object GroupNameFromItem(object item, int level, System.Globalization.CultureInfo culture) {
			return GroupKey;
		}
	}
}
