/*
 * Lists the cached property descriptors that still hold value-changed handlers. It uses reflection
 * to read the private static _propertyCache table of
 * System.ComponentModel.ReflectTypeDescriptionProvider and each descriptor's private
 * valueChangedHandlers table, so it depends on those internal .NET Framework names. Each non-empty
 * table becomes a ReflectPropertyDescriptorInfo, and the list is sorted and exposed through a
 * dependency property that the refresh button recomputes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace SolriNix.WPF.CommonWindows
{
	/// <summary>
	/// Immutable row for one descriptor: the owning type name, the property name and the number of
	/// entries in its handler table.
	/// </summary>
	[SuppressMessage( "Microsoft.Naming", "CA1711" )]
	public sealed class ReflectPropertyDescriptorInfo : IEquatable<ReflectPropertyDescriptorInfo>, IComparable<ReflectPropertyDescriptorInfo> {
		private readonly string m_typeName;
		private readonly string m_propertyName;
		private readonly int m_handlerCount;

		public ReflectPropertyDescriptorInfo( string typeName, string propertyName, int handlerCount ) {
			m_typeName = typeName;
			m_propertyName = propertyName;
			m_handlerCount = handlerCount;
		}

		public string TypeName {
			get { return m_typeName; }
		}

		public string PropertyName {
			get { return m_propertyName; }
		}

		public int HandlerCount {
			get { return m_handlerCount; }
		}

		public string DisplayHandlerCount {
			// Blank for exactly one handler; otherwise 1234 shows as " (1,234 handlers)", because
			// n0 groups digits under the invariant culture.
			get { return m_handlerCount != 1 ? string.Format( CultureInfo.InvariantCulture, " ({0:n0} handlers)", m_handlerCount ) : ""; }
		}
		#region Implementation of IComparable<in ReflectPropertyDescriptorInfo>
		/// <summary>
		/// Orders by type name, then property name, then handler count, using culture-sensitive
		/// string comparison; any instance sorts after null.
		/// </summary>
		public int CompareTo( ReflectPropertyDescriptorInfo other ) {
			if ( other == null )
				return 1;
			var result = m_typeName.CompareTo( other.m_typeName );
			if ( result == 0 )
				result = m_propertyName.CompareTo( other.m_propertyName );
			if ( result == 0 )
				result = m_handlerCount.CompareTo( other.m_handlerCount );
			return result;
		}
		#endregion
		#region Implementation of IEquatable<ReflectPropertyDescriptorInfo>
		/// <summary>
		/// Equality looks only at type name and property name, not at HandlerCount.
		/// </summary>
		public bool Equals( ReflectPropertyDescriptorInfo other ) {
			return other.TypeName == TypeName && other.PropertyName == PropertyName;
		}
		#endregion
	}

	/// <summary>
	///   Lists the property descriptors that still have value changed handlers attached.
	/// </summary>
	public partial class ReflectPropertyDescriptorWindow {
		/// <summary>
		/// A dependency property, so the bound list updates whenever a new snapshot is assigned.
		/// </summary>
		public static readonly DependencyProperty ReflectPropertiesProperty = DependencyProperty.Register( "ReflectProperties", typeof(ReadOnlyCollection<ReflectPropertyDescriptorInfo>), typeof(ReflectPropertyDescriptorWindow), new PropertyMetadata() );

		public ReflectPropertyDescriptorWindow() {
			InitializeComponent();
			ReflectProperties = GetReflectPropertyDescriptorInfo();
		}

		public ReadOnlyCollection<ReflectPropertyDescriptorInfo> ReflectProperties {
			get { return (ReadOnlyCollection<ReflectPropertyDescriptorInfo>)GetValue( ReflectPropertiesProperty ); }
			set { SetValue( ReflectPropertiesProperty, value ); }
		}

		private void RefreshButton_Click( object sender, RoutedEventArgs e ) {
			ReflectProperties = GetReflectPropertyDescriptorInfo();
		}

		private static ReadOnlyCollection<ReflectPropertyDescriptorInfo> GetReflectPropertyDescriptorInfo() {
			var result = new List<ReflectPropertyDescriptorInfo>();
			// The provider type is looked up in the same module that defines PropertyDescriptor.
			var rtdpType = typeof(PropertyDescriptor).Module.GetType( "System.ComponentModel.ReflectTypeDescriptionProvider" );
			Debug.Assert( rtdpType != null );
			// ReSharper disable PossibleNullReferenceException
			var cache = (Hashtable)rtdpType.GetField( "_propertyCache", BindingFlags.Static | BindingFlags.NonPublic ).GetValue( null );
			// ReSharper restore PossibleNullReferenceException
			if ( cache != null ) {
				// Copied to an array first, so the loop works on a snapshot of the shared cache.
				var entries = new DictionaryEntry[cache.Count];
				cache.CopyTo( entries, 0 );
				var valueChangedHandlersField = typeof(PropertyDescriptor).GetField( "valueChangedHandlers", BindingFlags.Instance | BindingFlags.NonPublic );
				Debug.Assert( valueChangedHandlersField != null );
				// ReSharper disable once LoopCanBeConvertedToQuery
				foreach ( var entry in entries ) {
					// Each cache value is the descriptor array for the type held in the entry key.
					var descriptors = (PropertyDescriptor[])entry.Value;
					if ( descriptors == null )
						continue;
					foreach ( var descriptor in descriptors ) {
						// ReSharper disable PossibleNullReferenceException
						var ht = (Hashtable)valueChangedHandlersField.GetValue( descriptor );
						// ReSharper restore PossibleNullReferenceException
						if ( ht == null || ht.Count == 0 )
							continue;
						// Only descriptors whose handler table has entries are listed; the key's
						// ToString supplies the type name.
						result.Add( new ReflectPropertyDescriptorInfo( entry.Key.ToString(), descriptor.Name, ht.Count ) );
					}
				}
			}
			// Sorts with ReflectPropertyDescriptorInfo.CompareTo.
			result.Sort();

			return result.AsReadOnly();
		}
	}
}
