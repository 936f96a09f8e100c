/*
 * Holds free text for a detail and stores it as the element's own text content. Every change,
 * including one made by loading, goes through the TextValue setter, which notifies the owner and
 * raises a property change.
 */
using System;
using System.Linq.Expressions;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace SolriNix.Common.EnumDrivenXmlData
{
	public class StringXmlDataValueDetail
		: PureNotifyPropertyChangedBase, IEnumDrivenXmlDataValueDetail
	{
		public StringXmlDataValueDetail(IEnumDrivenXmlDataValueDetails owner)
		{
			this.owner = owner;
		}

		public IEnumDrivenXmlDataValueDetails Owner
		{
			get { return owner; }
		}

		private static readonly PropCache<StringXmlDataValueDetail, string> TextValueExpression =
			Prop(() => (Expression<Func<StringXmlDataValueDetail, string>>)(x => x.TextValue));

		public string TextValue
		{
			get { return textValue; }
			set
			{
				textValue = value;
				owner.NotifyDetailHasChanged();
				this.OnPropertyChanged(TextValueExpression);
			}
		}

		public void WriteDataTo(XElement node)
		{
			// A null value is written as empty text, so after a reload it comes back as an empty
			// string, not null.
			node.Value = this.TextValue ?? string.Empty;
		}

		public void LoadDataFrom(XElement node)
		{
			// Uses the setter, so loading also notifies the owner.
			TextValue = node.Value;
		}

		public string GetReportText(out string amount)
		{
			// Text details never report an amount.
			amount = null;
			return this.TextValue;
		}

		private readonly IEnumDrivenXmlDataValueDetails owner;
		private string textValue;
	}
}
