/*
 * Maps values of one enum type to display text, bool flags or brushes for WPF bindings, and back.
 * Setting EnumType builds a generic helper for that enum, and NiceNameMapping exposes the helper's
 * caption list. Adding, replacing or removing EnumCaption items in that list updates the helper's
 * lookup tables through collection events. Convert, ConvertBack, Translate and AllValues all go
 * through the helper, so EnumType must be set before they are used. AllValues lists the members
 * not excluded by a caption, either unsorted, sorted by caption, or in caption insertion order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Markup;
using SolriNix.Common;
using System.Reflection;
using DependsOnAttribute = System.Windows.Markup.DependsOnAttribute;

namespace SolriNix.WPF.Controls
{
    /// <summary>
    /// Captions written as XAML element content are added to NiceNameMapping.
    /// </summary>
    [ContentProperty("NiceNameMapping")]
    [ValueConversion(typeof(Enum), typeof(string))]
    public sealed class EnumConverter : IValueConverter, IEnumTranslator
    {
        /// <summary>
        /// This is null until EnumType is set. Each assignment of EnumType replaces it with a new
        /// helper that has an empty caption list.
        /// </summary>
        private Helper helper;

        /// <summary>
        /// A non-generic base, so the converter can hold a helper for an enum type known only at
        /// run time.
        /// </summary>
        private abstract class Helper
        {
            public abstract object Convert(object value, Type targetType, object parameter);
            public abstract object ConvertBack(object value, Type targetType, object parameter);
            public abstract IEnumerable<Enum> GetAllValues(EnumConverterSortOrder order);

            [SuppressMessage("Microsoft.Design", "CA1003:UseGenericEventHandlerInstances")]
            protected Helper()
            {
                _list = new EnumCaptionCollection();
            }

            /// <summary>
            /// The caption list. The generic helper subscribes to its add and delete events in its
            /// own constructor.
            /// </summary>
            protected internal EnumCaptionCollection _list { get; private set; }
        }

        private delegate void CollectionItemAddedHandler(EnumCaption item, int index);

        /// <summary>
        /// An ObservableCollection that also reports each added and each removed item together with
        /// its index, so the helper can keep its dictionaries in step with the list.
        /// </summary>
        private sealed class EnumCaptionCollection : ObservableCollection<EnumCaption>
        {
            public event CollectionItemAddedHandler ItemAdded;
            public event CollectionItemAddedHandler ItemDeleted;

            protected override void InsertItem(int index, EnumCaption item)
            {
                base.InsertItem(index, item);
                if (ItemAdded != null)
                {
                    ItemAdded(item, index);
                }
            }

            /// <summary>
            /// ItemDeleted is raised before the removal, so handlers still see the item at its
            /// index.
            /// </summary>
            protected override void RemoveItem(int index)
            {
                var item = base[index];
                if (ItemDeleted != null)
                {
                    ItemDeleted(item, index);
                }

                base.RemoveItem(index);
            }

            /// <summary>
            /// Clear reports every item as deleted first. Otherwise clearing would leave stale
            /// captions in the helper's tables.
            /// </summary>
            protected override void ClearItems()
            {
                if (ItemDeleted != null)
                {
                    for (var i = 0; i < Count; i++)
                    {
                        ItemDeleted(base[i], i);
                    }
                }

                base.ClearItems();
            }

            /// <summary>
            /// Replacing an item reports the old one as deleted, then the new one as added at the
            /// same index.
            /// </summary>
            protected override void SetItem(int index, EnumCaption item)
            {
                var oldItem = base[index];
                if (ItemDeleted != null)
                {
                    ItemDeleted(oldItem, index);
                }

                base.SetItem(index, item);
                if (ItemAdded != null)
                {
                    ItemAdded(item, index);
                }
            }
        }

        /// <summary>
        /// The generic constraints only come close to an enum, so the constructor rejects any other
        /// struct.
        /// </summary>
        private sealed class Helper<T> : Helper
            where T : struct, IComparable, IConvertible, IFormattable
        {
            /// <summary>
            /// Maps each member name to its value. It is built once by reflection.
            /// </summary>
            private readonly Dictionary<string, T> dic;
            /// <summary>
            /// Caption text per member. This, the position table and the exclusion table are filled
            /// and emptied together by the list event handlers.
            /// </summary>
            private readonly Dictionary<T, string> niceNameDic;
            private readonly Dictionary<T, int> niceNameOrderDic;
            private readonly Dictionary<T, bool> excludedDic;

            public Helper()
            {
                if (!typeof(T).IsEnum)
                    throw new NotSupportedException("T must be of type System.Enum!");

                // The public static fields of an enum are its named members, so enum Color { Red,
                // Green } gives {"Red": Red, "Green": Green}. The name keys are case-sensitive.
                dic = typeof(T)
                    .GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Select(fi => new { key = fi.Name, value = (T)fi.GetValue(null) })
                    .ToDictionary(x => x.key, x => x.value);

                niceNameDic = new Dictionary<T, string>();
                niceNameOrderDic = new Dictionary<T, int>();
                excludedDic = new Dictionary<T, bool>();

                _list.ItemAdded += ListItemAdded;
                _list.ItemDeleted += ListItemDeleted;
            }

            public override object Convert(object value, Type targetType, object parameter)
            {
                if (value == null)
                {
                    return null;
                }

                // String, object and bool targets share one path, which first reduces the input to
                // a T.
                if (targetType == typeof(string) || targetType == typeof(object) ||
                    targetType == typeof(bool) || targetType == typeof(bool?))
                {
                    // An EnumCaption or a member name is reduced to the enum value. The name is
                    // matched ignoring case, and an unknown name makes Enum.Parse throw.
                    var ec = value as EnumCaption;
                    if (ec != null)
                        value = ec.EnumValue;

                    var s = value as string;
                    if (!string.IsNullOrEmpty(s))
                        value = (T)Enum.Parse(typeof(T), s, ignoreCase: true);

                    // A value of the wrong type is returned as a message string instead of
                    // throwing, so it shows up in the bound text.
                    if (!(value is T))
                    {
                        return @"value is not T(" + typeof(T).Name + ") but " + value.GetType().Name;
                    }

                    var enumValue = (T)value;

                    // For bool targets, the parameter names the member to compare with, given as a
                    // T or as a name. Value Red with parameter "Red" gives true. This parse is
                    // case-sensitive, unlike the one for the value.
                    if (targetType == typeof(bool?) || targetType == typeof(bool))
                    {
                        var pValue = parameter is T ? (T)parameter : (T)Enum.Parse(typeof(T), (string)parameter);

                        return enumValue.Equals(pValue);
                    }

                    string niceName;
                    // Without a caption the member name is used, so Green gives "Green".
                    if (niceNameDic.TryGetValue(enumValue, out niceName) == false)
                        return enumValue.ToString();

                    return niceName;
                }
                // For a Brush target, returns the background of the caption whose EnumValue equals
                // the member name, or null if there is no such caption. SingleOrDefault throws if
                // two captions name the same member.
                if (value is T && targetType == typeof(Brush))
                {
                    var s = value.ToString();
                    var ec = _list.SingleOrDefault(x => x.EnumValue == s);
                    if (ec == null)
                        return null;
                    return ec.Background;
                }

                // Any other target type, and a non-T value with a Brush target, end up here.
                throw new NotSupportedException("Can only convert into string, Brush or bool(?)! "
                                                + "(bool needs parameter) but not into "
                                                + targetType.FullName + " (from " + value + ")");
            }

            public override object ConvertBack(object value, Type targetType, object parameter)
            {
                if (targetType != typeof(T) && targetType != typeof(T?))
                    throw new NotSupportedException("Can only convert into " + typeof(T).FullName);

                if (value == null)
                    return null;

                // Converting a bool back: true yields the member named by the parameter. False
                // returns Binding.DoNothing, so a false value writes nothing to the source.
                if (value is bool || value is bool?)
                {
                    var val = parameter is T ? (T)parameter : (T)Enum.Parse(typeof(T), (string)parameter);
                    return (bool)value ? val : Binding.DoNothing;
                }
                var strVal = value as string;
                if (strVal == null)
                    throw new NotSupportedException("value must be of type string!");

                // Caption text is matched first, then the member name (case-sensitive). Single
                // throws if two members share one caption.
                if (niceNameDic.ContainsValue(strVal))
                    return niceNameDic.Single(pair => pair.Value == strVal).Key;
                return Enum.Parse(typeof(T), strVal);
            }

            public override IEnumerable<Enum> GetAllValues(EnumConverterSortOrder order)
            {
                return GetAllStrongTypedValues(order).Cast<Enum>();
            }

            private IEnumerable<T> GetAllStrongTypedValues(EnumConverterSortOrder order)
            {
                // Lazily drops members whose caption sets ExcludeFromAllValues. A member without a
                // caption is kept, because TryGetValue leaves excluded false. The rest come in the
                // dictionary's own order.
                var items = dic.Values.Where(key =>
                                                 {
                                                     bool excluded;
                                                     excludedDic.TryGetValue(key, out excluded);
                                                     return !excluded;
                                                 });
                // With no captions, or with OriginalEnumOrder, no sorting is applied.
                if (niceNameDic.Count == 0 || order == EnumConverterSortOrder.OriginalEnumOrder)
                    return items;

                switch (order)
                {
                    case EnumConverterSortOrder.Sorted:
                        // Sorted orders by caption text, falling back to the member name, using
                        // the default comparer for strings.
                        return items.OrderBy(x =>
                                                 {
                                                     string niceName;
                                                     return niceNameDic.TryGetValue(x, out niceName) ? niceName : x.ToString();
                                                 });

                    case EnumConverterSortOrder.NiceNameInsertOrder:
                        return items.OrderBy(x =>
                                                 {
                                                     int position;
                                                     // Members without a caption get -1, so they come
                                                     // before all captioned ones. If captions are added
                                                     // for B and then A, the order is: members without
                                                     // captions, then B, then A.
                                                     return niceNameOrderDic.TryGetValue(x, out position) ? position : -1;
                                                 });
                    default:
                        throw new ArgumentOutOfRangeException("unhandled SortOrder: " + order);
                }
            }

            private void ListItemDeleted(EnumCaption ec, int index)
            {
                // EnumValue must be an exact member name, or this dictionary lookup throws
                // KeyNotFoundException.
                var value = dic[ec.EnumValue];
                niceNameDic.Remove(value);
                niceNameOrderDic.Remove(value);
                excludedDic.Remove(value);
            }

            private void ListItemAdded(EnumCaption ec, int index)
            {
                // A second caption for the same member overwrites the earlier text, position and
                // flag.
                var value = dic[ec.EnumValue];
                niceNameDic[value] = ec.Text;
                // The position is the list index at the time the caption was inserted.
                niceNameOrderDic[value] = index;
                excludedDic[value] = ec.ExcludeFromAllValues;
            }
        }

        /// <summary>
        /// Recovers the enum type from the helper's single generic argument. Returns null before
        /// EnumType is set.
        /// </summary>
        public Type EnumType
        {
            get
            {
                if (helper != null)
                {
                    var param = helper.GetType().GetGenericArguments();
                    if (param != null && param.Length == 1)
                        return param[0];
                }
                return null;
            }
            set
            {
                // Builds a new Helper for the given type and drops any earlier captions. A
                // non-enum type fails either when the generic type is made or in the helper's
                // constructor.
                var t = typeof(Helper<>).MakeGenericType(value);
                helper = (Helper)Activator.CreateInstance(t);
            }
        }

        public EnumConverterSortOrder SortOrder { get; set; }

        public IEnumerable<Enum> AllValues
        {
            // Sorting follows SortOrder at the time this property is read.
            get { return helper.GetAllValues(SortOrder); }
        }

        [DependsOn("EnumType")]
        public ObservableCollection<EnumCaption> NiceNameMapping
        {
            // This is null until EnumType is set, which is why it depends on EnumType in XAML.
            get { return helper == null ? null : helper._list; }
        }

        #region IValueConverter Members
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return helper.Convert(value, targetType, parameter);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return helper.ConvertBack(value, targetType, parameter);
        }

        #endregion

        #region IEnumTranslator members

        /// <summary>
        /// Takes the string path with no parameter, so the result is the caption or the member
        /// name, and null stays null.
        /// </summary>
        public string Translate(Enum value)
        {
            return (string)helper.Convert(value, typeof(string), null);
        }

        #endregion
    }
}
