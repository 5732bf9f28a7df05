/*
 * Supplies display settings: fixed colours, the expiration date format, a places-and-pattern pair
 * for numbers such as greeks, and price formatters for spreads. Each price formatter takes its
 * decimal places from the spread's legs once, when it is made. It then formats the absolute price
 * in the current culture and wraps it in a positive or a negative template, so the sign or a CR
 * mark comes from the template, not from the number.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace AnalyzerInterface
{
    public static class Constants
    {
        public const string ExpirationFormat = "dd MMM yy";
        public static readonly Color UpColor = Color.Green;
        public static readonly Color DownColor = Color.Red;
        public static readonly Color BidUpdateColor = Color.RoyalBlue;
        public static readonly Color AskUpdateColor = Color.DarkOrange;
    }

    public interface IPriceFormatter
    {
        int Places { get; }
        string FormatPrice(double price);
    }

    /// <summary>Decimal places and the format string for a kind of number.</summary>
    public class NumberFormatProvider
    {
        public NumberFormatProvider(int places)
        {
            Places = places;
        }

        public int Places { get; set; }
        /// <summary>
        /// 2 places gives "#,0.00"; 0 or fewer gives "#,0" with no decimals; the comma groups
        /// thousands.
        /// </summary>
        public string Format => Places > 0 ? "#,0." + new string('0', Places) : "#,0";
    }

    public static class FormattersFactory
    {
        /// <summary>
        /// One shared instance, so setting Places on it changes greeks formatting everywhere it is
        /// read.
        /// </summary>
        public static NumberFormatProvider GreeksFormatProvider { get; } = new NumberFormatProvider(2);

        /// <summary>Prices with a minus sign when negative.</summary>
        public static IPriceFormatter GetPriceFormatterMinus(ISpread s) => new PriceFormatter(PlacesOf(s), "{0}", "-{0}");

        /// <summary>Prices with a sign either way.</summary>
        public static IPriceFormatter GetPriceFormatterPlusMinus(ISpread s) => new PriceFormatter(PlacesOf(s), "+{0}", "-{0}");

        /// <summary>Prices of debits as they are, credits marked CR.</summary>
        public static IPriceFormatter GetPriceFormatterCR(ISpread s) => new PriceFormatter(PlacesOf(s), "{0}", "{0} CR");

        /// <summary>Two places, or as many as the finest minimum move of the legs needs.</summary>
        private static int PlacesOf(ISpread s)
        {
            // At least 2 places; legs whose minimum move is 0 or negative don't count.
            var places = 2;
            foreach (var mm in s.Legs.Select(l => (decimal)l.DataRow.MinMove.Value).Where(m => m > 0))
                places = Math.Max(places, (decimal.GetBits(mm / 1.000000000000000000000000000000000m)[3] >> 16) & 0xFF);
            return places;
        }

        private class PriceFormatter : IPriceFormatter
        {
            private readonly string _positive;
            private readonly string _negative;

            public PriceFormatter(int places, string positive, string negative)
            {
                Places = places;
                _positive = positive;
                _negative = negative;
            }

            public int Places { get; }

            public string FormatPrice(double price)
            {
                var text = Math.Abs(price).ToString("#,0." + new string('0', Places), CultureInfo.CurrentCulture);
                // The template supplies the sign: at 2 places, -1.5 becomes "1.50 CR" or "-1.50",
                // +1.5 becomes "+1.50", and zero counts as positive.
                return string.Format(price < 0 ? _negative : _positive, text);
            }
        }
    }
}
