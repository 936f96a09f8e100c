/*
 * Fills one named placeholder of a text template, such as a URI template: "{lang}" in
 * "http://host/{lang}/Topic-{topic}.html" becomes the given value, every occurrence of it. The
 * value is written in the invariant culture and not escaped, since templates also name files.
 */
using System;
using System.Globalization;

namespace SolriNix.Common
{
    public static class StringTemplateExtensions
    {
        public static string InjectSingleValue(this string template, string name, object value)
        {
            return template.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
