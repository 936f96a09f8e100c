/*
 * The two sides of an EnumDrivenXmlData entry: the selectable value, and its optional detail data
 * that is stored inside the value's XML element.
 */
using System;
using System.Xml.Linq;

namespace SolriNix.Common.EnumDrivenXmlData
{
	public interface IEnumDrivenXmlDataValueDetails
	{
		ValueType Value { get; }

		/// <summary>
		/// Called by the detail when its data changed, so the stored XML is rebuilt.
		/// </summary>
		void NotifyDetailHasChanged();
	}

	public interface IEnumDrivenXmlDataValueDetail
	{
		void WriteDataTo(XElement node);

		void LoadDataFrom(XElement node);
	}
}
