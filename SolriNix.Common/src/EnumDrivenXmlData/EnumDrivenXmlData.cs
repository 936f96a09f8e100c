/*
 * Maps every value of the enum TEnum to a selectable ValueDetails item and stores the selection as
 * XML in a string property. Selecting or deselecting an item rebuilds the XML and writes it to the
 * holder, while ReloadFromSource reads the holder and sets the selections. Two flags stop these
 * directions from feeding each other: isloading blocks rebuilds while loading, and skipReload
 * blocks reloads while writing. Subclasses supply optional per-value detail data through
 * GetDetails and the availability rules through CalcCanSelect.
 */
using System.Reflection;
using System.Xml.Linq;

using SolriNix.Public.Basics;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SolriNix.Common.EnumDrivenXmlData
{
	public abstract class EnumDrivenXmlData<TEnum> : PureNotifyPropertyChangedBase where TEnum : struct, IComparable, IFormattable
	{
		[Obfuscation]
		protected class ValueDetails : PureNotifyPropertyChangedBase, IEnumDrivenXmlDataValueDetails
		{
			private static readonly PropCache<ValueDetails, bool> IsSelectedProp = Prop<ValueDetails, bool>( () => vd => vd.IsSelected );
			private static readonly PropCache<ValueDetails, bool> CanSelectProp = Prop<ValueDetails, bool>( () => vd => vd.CanSelect );
			private static readonly PropCache<ValueDetails, IEnumDrivenXmlDataValueDetail> DetailProp = Prop<ValueDetails, IEnumDrivenXmlDataValueDetail>( () => vd => vd.Detail );

			private readonly EnumDrivenXmlData<TEnum> parent;
			private readonly TEnum value;

			private bool isSelected;
			private bool canSelect;

			internal ValueDetails( EnumDrivenXmlData<TEnum> parent, TEnum value )
			{
				this.parent = parent;
				this.value = value;
				this.canSelect = true;
			}

			public TEnum Value
			{
				get { return this.value; }
			}

			ValueType IEnumDrivenXmlDataValueDetails.Value
			{
				get { return this.value; }
			}

			public bool IsSelected
			{
				get { return this.isSelected; }
				set
				{
					if ( value == this.isSelected )
					{
						return;
					}

					this.isSelected = value;
					// Detail exists only while the item is selected; deselecting drops it, so its
					// data is not written.
					this.Detail = value ? this.parent.GetDetails( this ) : null;
					
					this.OnPropertyChanged( DetailProp );
					// The stored XML is rewritten before IsSelected is announced.
					this.parent.RebuildData();
					this.OnPropertyChanged( IsSelectedProp );
				}
			}

			public bool CanSelect
			{
				get { return this.canSelect; }
				
				internal set
				{
					if ( value == this.canSelect )
					{
						return;
					}

					this.ChangeAndNotify( ref this.canSelect, value, CanSelectProp, convertToModelValue: true );
				}
			}

			public IEnumDrivenXmlDataValueDetail Detail { get; private set; }

			void IEnumDrivenXmlDataValueDetails.NotifyDetailHasChanged()
			{
				this.parent.RebuildData();
			}
		}

		public abstract bool IsMultiValue { get; }

		/// <summary>
		/// Keys are enum names as XML element names, built once per TEnum and shared by all
		/// instances.
		/// </summary>
		private static readonly Dictionary<XName, TEnum> xnames;

		static EnumDrivenXmlData()
		{
			Trace.Assert( typeof( TEnum ).IsEnum );
			xnames = EnumExtensions.GetAllValues<TEnum>().ToDictionary( value => ( XName ) value.ToString() );
		}

		private readonly IGenericValuePropertyWithName<string> dataHolder;

		private readonly Dictionary<TEnum, ValueDetails> possibleValues;

		private bool skipReload;
		private bool isloading;

		protected EnumDrivenXmlData( IGenericValuePropertyWithName<string> dataHolder, bool skipInitialLoad = false )
		{
			this.dataHolder = dataHolder;

			// One item per enum value, keyed by that value.
			this.possibleValues = xnames.Values.Select( v => new ValueDetails( this, v ) ).ToDictionary( vd => vd.Value );

			if ( !skipInitialLoad )
			{
				this.ReloadFromSource();
			}
		}

		public IEnumerable<IEnumDrivenXmlDataValueDetails> PossibleValues
		{
			get { return this.possibleValues.Values; }
		}

		public void ReloadFromSource()
		{
			if ( this.skipReload )
			{
				return;
			}

			// While loading, the selection changes below do not rebuild, so clearing every item
			// first never writes empty XML back to the holder.
			this.isloading = true;
			try
			{
				foreach ( ValueDetails vd in this.possibleValues.Values )
				{
					vd.IsSelected = false;
				}

				string xml = this.dataHolder.Value;
				if ( string.IsNullOrWhiteSpace( xml ) )
				{
					// Empty or whitespace data leaves every item deselected.
					this.RecalculateCanSelect();
					return;
				}

				XElement container = XElement.Parse( xml );
				foreach ( XElement element in container.Elements() )
				{
					TEnum value;
					if ( !xnames.TryGetValue( element.Name, out value ) )
					{
						// Elements whose names are not enum names are traced and skipped.
						Trace.WriteLine( element.Name );
						continue;
					}

					ValueDetails vd = this.possibleValues[value];
					vd.IsSelected = true;
					if ( vd.Detail != null )
					{
						// The detail was created by the IsSelected setter just above, so it can be
						// filled from this element.
						vd.Detail.LoadDataFrom( element );
					}
				}

				// Runs once after all elements are read, because the per-item rebuilds that would
				// have recalculated it were suppressed.
				this.RecalculateCanSelect();
			}
			finally
			{
				this.isloading = false;
			}
		}

		protected virtual IEnumDrivenXmlDataValueDetail GetDetails( ValueDetails item )
		{
			return null;
		}

		/// <summary>
		/// Receives the set of currently selected values; the default allows every value.
		/// </summary>
		protected virtual bool CalcCanSelect( TEnum value, HashSet<TEnum> activeValues )
		{
			return true;
		}

		private void RebuildData()
		{
			if ( this.isloading )
			{
				return;
			}

			this.RecalculateCanSelect();

			// For example, selected values A and B produce <block name="Prop"><A
			// /><B>…</B></block>; reloading reads only the child element names and ignores the
			// root.
			XElement container = new XElement( "block", new XAttribute( "name", this.dataHolder.PropertyName ) );
			foreach ( ValueDetails vd in this.possibleValues.Values )
			{
				if ( !vd.IsSelected )
				{
					continue;
				}

				XElement element = new XElement( vd.Value.ToString() );
				if ( vd.Detail != null )
				{
					vd.Detail.WriteDataTo( element );
				}
				container.Add( element );
			}

			// A ReloadFromSource call made while the value is being written returns at once, so
			// the selections are not reset in the middle of a rebuild.
			this.skipReload = true;
			try
			{
				this.dataHolder.Value = container.ToString();
			}
			finally
			{
				this.skipReload = false;
			}
		}

		private void RecalculateCanSelect()
		{
			HashSet<TEnum> selectedValues = new HashSet<TEnum>( this.possibleValues.Values
			                                                    .Where( vd => vd.IsSelected )
			                                                    .Select( vd => vd.Value ) );

			foreach ( ValueDetails vd in this.possibleValues.Values )
			{
				// This only changes availability; values already selected stay selected even if
				// they can no longer be chosen.
				vd.CanSelect = this.CalcCanSelect( vd.Value, selectedValues );
			}
		}
	}
}
