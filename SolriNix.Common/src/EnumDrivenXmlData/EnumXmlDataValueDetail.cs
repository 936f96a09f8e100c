/*
 * Holds one value chosen from the members of TEnum. The value is written to and read from an XML
 * attribute by member name, and is shown in reports either as the raw name or through an optional
 * translator. A name-to-value map is built once for each enum type and supplies both the offered
 * choices and the parsing on load. Setting the value notifies the owner, while loading raises only
 * the property change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace SolriNix.Common.EnumDrivenXmlData
{
	
	public class EnumXmlDataValueDetail<TEnum>
		: EnumXmlDataValueDetailBase, IEnumDrivenXmlDataValueDetail
		where TEnum : struct, IComparable, IFormattable
	{
		static EnumXmlDataValueDetail()
		{
			// The generic constraint cannot require an enum, so a non-enum struct compiles and is
			// only caught by this runtime assertion.
			System.Diagnostics.Trace.Assert(typeof(TEnum).IsEnum);
			// Keys are the members' ToString text, which is the same text WriteDataTo emits, so a
			// written value reads back to the same member.
			xnames = EnumExtensions.GetAllValues<TEnum>()
				.ToDictionary(value => value.ToString());
		}

		public EnumXmlDataValueDetail(IEnumDrivenXmlDataValueDetails owner, IEnumTranslator translator = null)
		{
			this.owner = owner;
			this.translator = translator;
			// A new detail starts on the first map entry and so never holds an unset value.
			this.selectedValue = xnames.Values.First();
		}

		public IEnumDrivenXmlDataValueDetails Owner
		{
			get { return owner; }
		}

		public override IEnumerable<Enum> AllValues
		{
			get { return xnames.Values.Cast<Enum>(); }
		}

		public override Enum SelectedValue
		{
			get { return selectedValue as Enum; }
			set
			{
				object temp = value;
				// Unboxing through object needs a boxed TEnum exactly; a value of another enum
				// type throws InvalidCastException.
				selectedValue = (TEnum)temp;
				owner.NotifyDetailHasChanged();
				this.OnPropertyChanged(SelectedValueProp);
			}
		}

		public virtual void WriteDataTo(XElement node)
		{
			node.Add(new XAttribute(SubEnumAttribName, this.selectedValue));
		}

		public virtual void LoadDataFrom(XElement node)
		{
			var xSubEnumAttrib = node.Attribute(SubEnumAttribName);
			TEnum value;
			// A missing attribute, or text not found in the map (such as a combined flags string
			// "A, B"), falls back to the first value instead of throwing.
			if (xSubEnumAttrib != null && xnames.TryGetValue(xSubEnumAttrib.Value, out value))
				selectedValue = value;
			else
				selectedValue = xnames.Values.First();
			this.OnPropertyChanged(SelectedValueProp);
		}

		public virtual string GetReportText(out string amount)
		{
			// Enum details never report an amount.
			amount = null;
			if (translator == null)
				return selectedValue.ToString();
			return translator.Translate(this.SelectedValue);
		}

		private readonly IEnumDrivenXmlDataValueDetails owner;
		private readonly IEnumTranslator translator;
		private TEnum selectedValue;
		private static readonly Dictionary<string, TEnum> xnames;

	}

}
