/*
 * Turns a number into a short text scaled to its thousand group plus the localized group name, so
 * 1101596.0 becomes "1.102" and the name for 10^6. The static constructor loads the group names
 * once. Convert derives the group from the count of integer digits, rounds to four significant
 * digits and picks a format that keeps that precision. Converting back is unsupported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using SolriNix.WPF.Controls.Dictionaries;
namespace SolriNix.WPF.Controls.Converters {

    /// <summary>
	/// Problem: durch Bindungs-Fehler oder sehr schlecht ins UI
	/// integrierte Berechnungen führen manchmal zu vollkommen
	/// unleserlichen Zahlenwerten für zwischenzeitlich zu breite
	/// Spalten. Dieser Converter nutzt für die Darstellung nicht
	/// Potenzen von 10 sondern Tausendergruppen, d.h. zwischen
	/// 100000 und 1000000 wird typographisch "100 Tausend" für
	/// "100000" angezeigt.
	/// Der Converter toleriert Kommaanzeige, verwendet für die Bildung
	/// der Kommastellen aber die Gruppe an Stelle hinter dem Komma.
	/// 1101596.0 => "1.102 Millionen"
	/// 1000000.1 => "1.000 Millionen"
	/// 100000.1 => "100.0 Tausend"
    /// <para>
    /// usage:
    /// </para>
    /// <code><![CDATA[
    /// <TextBlock Text="{Binding Hours, Converter={StaticResource LargeNumberToTextConverter}}" />
    /// ]]></code>
    /// </summary>
    [ValueConversion(typeof (Decimal), typeof (String))]
    [ValueConversion(typeof(double),   typeof(string))]
    [ValueConversion(typeof(long),     typeof(string))]
    [ValueConversion(typeof(int),      typeof(string))]
    public class LargeNumberToTextConverter : IValueConverter {
        /// <summary>
        /// pro Tausender-Stelle ein Format-String
        /// </summary>
        private static readonly string[] formats = new [] { "0", "#.000", "##.00", "###.0" };

        /// <summary>
        /// mapping von 10er-Potenzen auf Zahlen-Namen
        /// </summary>
        private static readonly string[] names;

        /// <summary>
        /// names[i] holds the name for 10^(3(i+1)): names[0] is the thousands name and names[12]
        /// the one for 10^39. All are read in the UI culture at first use.
        /// </summary>
        static LargeNumberToTextConverter() {
            // http://de.wikipedia.org/wiki/Spezial:Suche?search=tausend&ns0=1
            var nameIds = new[] {
                Message.LargeNumberP3,
                Message.LargeNumberP6,
                Message.LargeNumberP9,
                Message.LargeNumberP12,
                Message.LargeNumberP15,
                Message.LargeNumberP18,
                Message.LargeNumberP21,
                Message.LargeNumberP24,
                Message.LargeNumberP27,
                Message.LargeNumberP30,
                Message.LargeNumberP33,
                Message.LargeNumberP36,
                Message.LargeNumberP39
            };
            names = new string[nameIds.Length];
            for (int i = 0; i < names.Length; i++) {
                names[i] = Messages.Get(nameIds[i]);
            }
        }

		public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture) {
            if (value == null) {
                return null;
            }
		    // Any value System.Convert can turn into a double is accepted, not only the four
		    // declared types. A null value yields null, so the target shows nothing.
		    Double inputValue = System.Convert.ToDouble(value);

            // http://stackoverflow.com/a/3756252/2168416
            var decimals = (int) Math.Ceiling(Math.Log10(Math.Abs(inputValue)+1));
            // wieviele Tausender-Gruppen müssen wir vor dem Komma anzeigen?
            var groups = (decimals - 1) / 3;
            var scales = 3*groups;
            // wieviele Stellen müssten wir vor dem Komma anzeigen?
            var decimalsBeforePoint = decimals - scales;
            // 1101596 / 10^6 = 1.101596, with 7 - 6 = 1 digit before the point.
            var scaled          = inputValue / Math.Pow(10, scales);
            // alles was mehr als eine Komma-Stelle hat, kann
            // abgeschnitten werden. 1111 wird zu 1.111, aber
            // 100 wird zu 100
            var roundedByDecimalsBeforePoint = Math.Round(scaled, 4-decimalsBeforePoint);

		    // Below 1000 the "0" format prints whole numbers, so 12.34 shows as "12". Otherwise
		    // the decimals match the rounding and keep trailing zeros, so 1000 prints as "1.000".
		    // The binding's culture supplies the separator.
		    String numberText = roundedByDecimalsBeforePoint.ToString(
                // "0.000" wird zu "1000.000", wir bevorzugen "1000"
                // also kein Komma, wenn keine Ziffern folgen
                formats[Math.Abs(inputValue) < 1000 ? 0 : decimalsBeforePoint],
                // mit CultureInfo vorm Spaces macht das Display auf
                // deutschen Systemen Deutsche leserlichere Zahlen raus
                culture
                );

		    // Group 2 selects names[1], the name for 10^6. Group 0 adds no suffix.
		    // Groups beyond the known names are shown as a power of ten.
		    String groupSuffix = (groups > names.Length) ? "E+" + scales.ToString(culture)
		        : (groups > 0) ? " " + names[groups-1] : String.Empty;

		    return numberText + groupSuffix;
		}

		/// <summary>
		/// One-way only: a binding that writes back receives NotSupportedException.
		/// </summary>
		public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}

}
