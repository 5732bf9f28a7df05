/*
 * Classifies instruments by type and answers common questions about them: option or underlying,
 * standard option, future-root symbols, the underlying, and whether IV or historical volatility
 * can be used. Each IInstrument overload reads Type.Value and defers to the InstrumentType rule,
 * so the two forms always agree. The volatility readers work in pairs: test with IsIvOK or
 * IsHistVolatilityOK, then read with GetIV or GetHistVolatility, which don't check.
 */
using System;

namespace AnalyzerInterface
{
    public static class InstrumentHelper
    {
        /// <summary>Prefix of a future root the user loads as one chain: "@ES" is every future of root "ES".</summary>
        public const string FutureRootPrefix = "@";

        public static bool IsOption(this InstrumentType t)
        {
            return t == InstrumentType.EquityOption || t == InstrumentType.IndexOption ||
                   t == InstrumentType.FutureOption || t == InstrumentType.CurrencyOption;
        }

        public static bool IsFuture(this InstrumentType t)
        {
            return t == InstrumentType.Future || t == InstrumentType.StockFuture;
        }

        public static bool IsStockOrIndex(this InstrumentType t)
        {
            // ETF counts with stocks and indices; FUTOPT, the future options root, is neither an
            // option nor an underlying.
            return t == InstrumentType.Stock || t == InstrumentType.Index || t == InstrumentType.ETF;
        }

        public static bool IsUnderlying(this InstrumentType t)
        {
            return t.IsStockOrIndex() || t.IsFuture();
        }

        public static bool IsOption(this IInstrument i) => i.Type.Value.IsOption();
        public static bool IsFuture(this IInstrument i) => i.Type.Value.IsFuture();
        public static bool IsStockOrIndex(this IInstrument i) => i.Type.Value.IsStockOrIndex();
        public static bool IsUnderlying(this IInstrument i) => i.Type.Value.IsUnderlying();
        public static bool IsFutureRoot(this IInstrument i) => i.Type.Value == InstrumentType.FUTOPT;

        /// <summary>An option of the standard kind: not a mini option, delivering its own underlying.</summary>
        public static bool IsStandardOption(this IInstrument i)
        {
            // A deliverable that is empty or equal to the underlying symbol counts as delivering
            // its own underlying.
            return i.IsOption() && !i.MiniOption.Value &&
                   (string.IsNullOrEmpty(i.Deliverable.Value) || i.Deliverable.Value == i.UnderlyingSymbol.Value);
        }

        public static bool IsInternalFutureRoot(string symbol)
        {
            // The bare prefix doesn't count: a root must follow it.
            return !string.IsNullOrEmpty(symbol) && symbol.Length > FutureRootPrefix.Length && symbol.StartsWith(FutureRootPrefix);
        }

        public static string GetActualFutureRoot(string symbol)
        {
            // "@ES" gives "ES"; anything else, "@" alone included, comes back unchanged.
            return IsInternalFutureRoot(symbol) ? symbol.Substring(FutureRootPrefix.Length) : symbol;
        }

        public static IInstrument GetUnderlying(this IInstrument i)
        {
            // With no cache there is no underlying, and the result is null, not an exception.
            return i.Cache == null ? null : i.Cache.GetUnderlying(i);
        }

        /// <summary>Implied volatility on the mid price was found.</summary>
        public static bool IsIvOK(this IInstrument i)
        {
            return !i.IVOnMid.Empty && i.IVOnMid.Value.Status == IVStatus.OK;
        }

        public static double GetIV(this IInstrument i) => i.IVOnMid.Value.Data;

        public static bool IsBidAskZero(this IInstrument i)
        {
            // True when either side is 0, for example bid 0 and ask 0.05.
            return i.Bid.Value == 0 || i.Ask.Value == 0;
        }

        /// <summary>Calendar days until expiration.</summary>
        public static double DaysLeft(this IInstrument i)
        {
            // Only the date part counts, so the time of day is ignored: expiring today or earlier
            // gives 0, and three days after today gives 3.
            return Math.Max(0, (i.Expiration.Value.Date - DateTime.Today).TotalDays);
        }

        public static bool IsHistVolatilityOK(IInstrument i)
        {
            // Needs a stored value whose status is Ok; WarmingUp (Estimated) and NoData both fail.
            return !i.HstVolatility.Empty && i.HstVolatility.Value.Status == CalcStatus.Ok;
        }

        /// <summary>Historical volatility as a fraction (HstVolatility holds percent points).</summary>
        public static double GetHistVolatility(IInstrument i) => i.HstVolatility.Value.Data / 100.0;
    }
}
