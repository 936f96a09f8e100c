/*
 * A named value property whose reads and writes go to the given functions, for example to a
 * property of another object or to a stored setting.
 */
using System;
using SolriNix.Public.Basics;

namespace SolriNix.Common
{
	public interface IGenericValuePropertyWithName<T> : IGenericValueProperty<T>
	{
		string PropertyName { get; }

		string PropertyDescription { get; }
	}

	public class GenericPropertyWrapper<T> : IGenericValuePropertyWithName<T>
	{
		private readonly Func<T> getter;
		private readonly Action<T> setter;

		public GenericPropertyWrapper(Func<T> getter, Action<T> setter, string propertyName, string propertyDescription = null)
		{
			this.getter = getter;
			this.setter = setter;
			this.PropertyName = propertyName;
			this.PropertyDescription = propertyDescription;
		}

		public T Value
		{
			get { return this.getter(); }
			set { this.setter(value); }
		}

		public string PropertyName { get; private set; }

		public string PropertyDescription { get; private set; }
	}
}
