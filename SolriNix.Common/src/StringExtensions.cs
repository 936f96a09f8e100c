/*
 * Extension and helper methods on strings, string sequences, readers, encodings, StringBuilder and
 * progress callbacks. The progress and StringBuilder helpers only format their arguments and pass
 * the text on. The string helpers cut, capitalise or strip HTML from single values. GetAllLines
 * yields lines lazily, and GetSqlGoBlocks groups such lines into batches split on separator lines.
 * A thread-local Random backs RandomString.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.Common
{
	public static class StringExtensions
	{
		[StringFormatMethod("format")]
		public static void SetProgressText(this IProgressCallback progress, string format, params object[] args)
		{
			progress.SetProgressText(string.Format(CultureInfo.CurrentCulture, format, args));
		}

		[StringFormatMethod("format")]
		public static void SetProgress(this IProgressCallback pc, double? progress, double? total, string format, params object[] args)
		{
			pc.SetProgress(progress, total, string.Format(CultureInfo.CurrentCulture, format, args));
		}

		/// <summary>
		/// Unlike the overloads above, this formats with the current thread culture implicitly and
		/// passes the percent after the text.
		/// </summary>
		[StringFormatMethod("format")]
		public static void SetSubstatus(this IJobCommunicator communicator, double? percent, string format, params object[] args)
		{
			communicator.SetSubstatus(string.Format(format, args), percent);
		}

		/// <summary>
		/// Keeps only the text after the first '?', then splits on '&amp;' and '='. A pair without
		/// '=', or with more than one '=', gets an empty value, so "a=1&amp;b&amp;c=x=y" gives a=1,
		/// b="" and c="". An empty query adds one entry with an empty key, and a null query throws
		/// NullReferenceException.
		/// </summary>
		public static NameValueCollection ParseQueryString(string query)
		{
			var result = new NameValueCollection();
			if (query.Contains("?"))
			{
				query = query.Substring(query.IndexOf('?') + 1);
			}

			foreach (var param in Regex.Split(query, "&"))
			{
				var keyValuePair = Regex.Split(param, "=");
				result.Add(keyValuePair[0], keyValuePair.Length == 2 ? keyValuePair[1] : string.Empty);
			}
			return result;
		}

		/// <summary>
		/// The suffix counts toward maxChars: "abcdefgh".LimitTo(5) gives "abc..". maxChars must be
		/// at least the suffix length, otherwise Substring throws. A null source is returned
		/// unchanged.
		/// </summary>
		public static string LimitTo(this string source, int maxChars, [NotNull] string overflowSuffix = "..")
		{
			if (overflowSuffix == null) throw new ArgumentNullException("overflowSuffix");
			if (source != null && source.Length > maxChars)
				return source.Substring(0, maxChars - overflowSuffix.Length) + overflowSuffix;

			return source;
		}
		public static string NullIfEmpty(this string source, bool trimWhitespace = false)
		{
			return trimWhitespace ? string.IsNullOrWhiteSpace(source) ? null : source : string.IsNullOrEmpty(source) ? null : source;
		}
		/// <summary>
		/// Takes the first character of each non-empty piece: "red green blue".GetInitials(' ')
		/// gives "rgb". Without split characters, String.Split separates on whitespace.
		/// </summary>
		public static string GetInitials(this string source, params char[] splitChars)
		{
			if (string.IsNullOrEmpty(source)) return source;

			string[] names = source.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);

			return new string(names.Select(s => s[0]).ToArray());
		}
		/// <summary>
		/// Encodes the text and decodes it again. Characters the encoding cannot represent come
		/// back different, so the comparison returns false.
		/// </summary>
		public static bool CanConvertLossless(this Encoding encoding, string data)
		{
			if (string.IsNullOrEmpty(data)) return true;
			byte[] buf = encoding.GetBytes(data);
			return encoding.GetString(buf, 0, buf.Length) == data;
		}

		public static string StringJoin(this IEnumerable<string> source, string separator)
		{
			return string.Join(separator, source.ToArray());
		}

		public static StringBuilder AppendFormat(this StringBuilder sb, IFormattable value, string format, IFormatProvider formatProvider = null)
		{
			return sb.Append(value.ToString(format, formatProvider));
		}

		[StringFormatMethod("format")]
		public static StringBuilder AppendFormatLine(this StringBuilder builder, string format, params object[] args)
		{
			return builder.AppendLine(string.Format(format, args));
		}

		[StringFormatMethod("format")]
		public static StringBuilder AppendFormatLine(this StringBuilder builder, IFormatProvider provider, string format, params object[] args)
		{
			return builder.AppendLine(string.Format(provider, format, args));
		}

		public static IEnumerable<string> GetSqlGoBlocks(this IEnumerable<string> source)
		{
			return GetSqlGoBlocks(source, false);
		}

		public static IEnumerable<string> GetSqlGoBlocks(this IEnumerable<string> source, bool stripEmptyLines)
		{
			return GetSqlGoBlocks(source, stripEmptyLines, "GO", StringComparison.OrdinalIgnoreCase);
		}

		public static string ToSingleString(this IEnumerable<string> source)
		{
			return source.StringJoin(Environment.NewLine);
		}

		public static IEnumerable<string> EnsureAllNonNull(this IEnumerable<string> source, string nullReplacement = "")
		{
			return source.Select(str => str ?? nullReplacement);
		}

		/// <summary>
		/// Null or empty input returns an empty string, not null. Only the first character changes,
		/// using the current culture.
		/// </summary>
		public static string ToUpperFirstLetter(this string source)
		{
			if (string.IsNullOrEmpty(source))
				return string.Empty;

			char[] letters = source.ToCharArray();
			letters[0] = char.ToUpper(letters[0]);
			return new string(letters);
		}

		/// <summary>
		/// truncInfo is used only if it is not blank and is shorter than maxLength, and it counts
		/// toward that length: Truncate("abcdefghijkl", 10, "...") gives "abcdefg...". Otherwise
		/// the text is cut hard at maxLength. A negative maxLength throws from Substring.
		/// </summary>
		public static string Truncate(this string source, int maxLength, string truncInfo = "")
		{
			if (string.IsNullOrEmpty(source))
				return source;

			if (source.Length <= maxLength)
				return source;

			if (!string.IsNullOrWhiteSpace(truncInfo) && truncInfo.Length < maxLength)
				return source.Substring(0, maxLength - truncInfo.Length) + truncInfo;


			return source.Substring(0, maxLength);


		}

		/// <summary>
		/// Removes Html tags and the head section, and decodes numeric character references.
		/// </summary>
		public static string StripHtmlTags(this string input)
		{
			MatchEvaluator matchEvaluator = m =>
			{
				int unicode;
				if (!int.TryParse(m.Groups["chr"].Value, out unicode))
					return m.Value;

				if (unicode > 0xFFFF && unicode <= 0x10FFFF)
					return char.ConvertFromUtf32(unicode);

				return ((char)unicode).ToString(CultureInfo.InvariantCulture);

			};

			// The match is greedy, so everything from the first "<head" to the last "/head>" is
			// removed.
			var sBody = Regex.Replace(input, "<head(.|\n)*/head>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

			var bufBody = sBody.Replace("&nbsp;", " ").Replace("&amp;", "&");
			var charArray = new char[bufBody.Length];

			// A single pass drops every character from '<' through the next '>'. Text is copied
			// only while outside a tag, so the output never outgrows the buffer sized to the
			// input.
			int iBodylen = 0;
			bool inside = false;
			foreach (var c in bufBody)
			{
				if (c == '<')
					inside = true;

				else if (c == '>')
					inside = false;

				else if (!inside)
				{
					charArray[iBodylen] = c;
					++iBodylen;
				}

			}
			string body = new string(charArray, 0, iBodylen);

			// Remove repeated Spaces & linefeeds
			body = Regex.Replace(body, @"(\r+)\s+\1", Environment.NewLine, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);

			// Numeric references are decoded only after tags are removed, so a decoded '<' such as
			// &#60; stays in the text. A reference without digits ("&#;") or too large for int
			// fails TryParse and is kept as is.
			body = Regex.Replace(body, @"&#(?<chr>\d*);", matchEvaluator);


			return body.Trim(new[] { '\r', '\n' });
		}

		/// <summary>
		/// Each thread gets its own Random, created on first use through CreateRandom, because one
		/// Random instance must not be shared between threads.
		/// </summary>
		private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>(CreateRandom);

		/// <summary>
		/// Locking and sleeping 100 ms serialises creation, so threads starting together get Random
		/// instances seeded from different clock values.
		/// </summary>
		private static Random CreateRandom()
		{
			lock (random)
			{
				Thread.Sleep(100);
				return new Random();
			}
		}

		public static string RandomString(int size, bool lowerCase)
		{
// Supress "ICA0002: The security of this random generator can be broken without knowing its used seed.  Consider using a random number generator provider (e.g. System.Random Class) of a more secure algorithm."
// Supress also "Call to an implicitly-typed method of a C++/CLI assembly."
// http://social.msdn.microsoft.com/Forums/en-GB/ildev/thread/a59b7096-2eff-4823-a8d9-fbfdc37b5816
#pragma warning disable 1911
// ReSharper disable once HeuristicUnreachableCode
#pragma warning disable 162
			var builder = new StringBuilder();
		
			for (var loop = 0; loop < size; loop++)
			{
				// 26 * NextDouble() + 65, floored, lies in 65..90, the codes of 'A' to 'Z'. For
				// example, 0.5 gives 78, which is 'N'.
				char ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.Value.NextDouble() + 65)));
				builder.Append(ch);
			}
			return lowerCase ? builder.ToString().ToLower() :builder.ToString();
#pragma warning restore 162
#pragma warning restore 1911

		}

		public static IEnumerable<string> GetAllLines(this string source)
		{
			// A null source yields nothing. The reader is disposed when enumeration ends or is
			// abandoned.
			if(source != null)
				using (var stringReader = new StringReader(source))
					foreach (var line in GetAllLines(stringReader))
						yield return line;
		}

		public static IEnumerable<string> GetAllLines(this TextReader source)
		{
			while(true)
			{
				string line = source.ReadLine();
				if (line == null) yield break;
				yield return line;
			}
// ReSharper disable once FunctionNeverReturns
		}

		/// <summary>
		/// A line equal to the whole token (case-insensitive by default) ends a batch and is
		/// dropped. Empty batches are never yielded, and empty lines before a batch's first text
		/// are skipped. For "", "SELECT 1", "GO", "GO", "SELECT 2" it yields "SELECT 1" and "SELECT
		/// 2", each ending in a newline. Because this is an iterator, the null check runs only when
		/// enumeration starts.
		/// </summary>
		public static IEnumerable<string> GetSqlGoBlocks(
			this IEnumerable<string> source,
			bool stripEmptyLines,
			[NotNull] string token,
			StringComparison comparison)
		{
			if(token == null) throw new ArgumentNullException("token");

			var sb = new StringBuilder();
			foreach(string line in source)
			{
				if(string.Equals(token, line, comparison))
				{
					if(sb.Length > 0)
						yield return sb.ToString();
					sb.Length = 0;
				}
				else
				{
					// stripEmptyLines drops every empty line. Without it, empty lines are kept
					// once a batch has text.
					if (!stripEmptyLines || line.Length > 0)
						if (line.Length > 0 || sb.Length > 0)
							sb.AppendLine(line);
				}
			}

			// The last batch needs no trailing token.
			if(sb.Length > 0)
				yield return sb.ToString();
			sb.Length = 0;
		}
	}
}
