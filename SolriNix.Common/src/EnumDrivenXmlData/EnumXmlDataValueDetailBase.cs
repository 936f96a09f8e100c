/*
 * Lets callers list and set enum-backed choices as plain Enum values without knowing the concrete
 * enum type, and shares the cached property reference and the attribute name used by subclasses.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace SolriNix.Common.EnumDrivenXmlData
{
	public abstract class EnumXmlDataValueDetailBase
		: PureNotifyPropertyChangedBase
	{
		public abstract IEnumerable<Enum> AllValues { get; }

		public abstract Enum SelectedValue { get; set; }

		protected static readonly PropCache<EnumXmlDataValueDetailBase, Enum> SelectedValueProp =
			Prop(() => (Expression<Func<EnumXmlDataValueDetailBase, Enum>>)(x => x.SelectedValue));

		/// <summary>
		/// The attribute name is shared by writing and loading, so changing it makes previously
		/// stored XML load as the first value.
		/// </summary>
		protected static readonly XName SubEnumAttribName = "subEnum";
	}
}
