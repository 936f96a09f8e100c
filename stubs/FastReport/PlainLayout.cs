// Part of the FastReport .NET stand-in, in place of its report engine: lays out a business object
// data source as indented text lines, one block per row, with each public property as
// "Name: value", nested objects and list items indented below, pictures and binary data noted
// only, and loops back to an object already being laid out cut off.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace FastReport
{
    internal struct PreparedLine
    {
        public PreparedLine(int level, string text)
        {
            Level = level;
            Text = text;
        }

        public int Level { get; }

        public string Text { get; }
    }

    internal static class PlainLayout
    {
        private const int MaxDepth = 10;

        public static void AddDataSource(List<PreparedLine> lines, string name, IEnumerable rows)
        {
            lines.Add(new PreparedLine(0, name));
            AddItems(lines, 1, rows, new HashSet<object>(ReferenceComparer.Instance));
        }

        private static void AddItems(List<PreparedLine> lines, int level, IEnumerable items, HashSet<object> path)
        {
            var number = 0;
            foreach (var item in items)
            {
                number++;
                if (IsPlain(item))
                {
                    lines.Add(new PreparedLine(level, $"[{number}] {Format(item)}"));
                    continue;
                }

                lines.Add(new PreparedLine(level, $"[{number}]"));
                AddObject(lines, level + 1, item, path);
            }
        }

        private static void AddObject(List<PreparedLine> lines, int level, object obj, HashSet<object> path)
        {
            if (level > MaxDepth || !path.Add(obj))
                return;

            var properties = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0);
            foreach (var property in properties)
            {
                object value;
                try
                {
                    value = property.GetValue(obj, null);
                }
                catch (TargetInvocationException)
                {
                    continue; // a property that cannot be read now is left out, not the report
                }

                if (value is Image)
                    lines.Add(new PreparedLine(level, property.Name + ": (picture)"));
                else if (value is byte[] bytes)
                    lines.Add(new PreparedLine(level, $"{property.Name}: ({bytes.Length} bytes)"));
                else if (IsPlain(value))
                    lines.Add(new PreparedLine(level, property.Name + ": " + Format(value)));
                else if (value is IEnumerable items)
                {
                    lines.Add(new PreparedLine(level, property.Name));
                    if (level < MaxDepth)
                        AddItems(lines, level + 1, items, path);
                }
                else
                {
                    lines.Add(new PreparedLine(level, property.Name));
                    AddObject(lines, level + 1, value, path);
                }
            }

            path.Remove(obj);
        }

        /// <summary>
        /// Null, strings and framework values that are not lists print as their text; objects of
        /// other assemblies are laid out property by property.
        /// </summary>
        private static bool IsPlain(object value)
        {
            if (value == null || value is string)
                return true;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum)
                return true;
            if (value is IEnumerable)
                return false;
            var ns = type.Namespace ?? string.Empty;
            return ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal);
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}
