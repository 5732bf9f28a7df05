/*
 * Resolves a symbol to its underlying instruments and their options in an instruments cache, and
 * sorts filtered options into expiration groups. OptionsForUnderlying builds on
 * UnderlyingsForSymbol, which expands internal future roots through FuturesForRoot.
 * QueryOptionsInExpirationsGroups narrows that option set with an IInstrumentFilter and groups it
 * by OptionExpirationGroupKey. Each query returns a materialized list or array, a snapshot of the
 * cache at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

namespace OptionsCache
{
    public interface IInstrumentFilter
    {
        bool Match(IInstrument instrument);
    }

    public enum ShowOptionCategory
    {
        Show_All,
        Show_Standard,
    }

    /// <summary>Options of a category: every option, or the standard ones only (the default).</summary>
    public class OptionCategoryFilter : IInstrumentFilter
    {
        private readonly ShowOptionCategory _category;

        public OptionCategoryFilter(ShowOptionCategory category = ShowOptionCategory.Show_Standard)
        {
            _category = category;
        }

        public bool Match(IInstrument i)
        {
            // Non-options never match; Show_All then accepts every option, and any other category
            // accepts only standard ones.
            return i.IsOption() && (_category == ShowOptionCategory.Show_All || i.IsStandardOption());
        }
    }

    /// <summary>The standard options the volatility index uses: those expiring on the given date or later.</summary>
    public class VIXCalculationOptionFilter : IInstrumentFilter
    {
        private readonly DateTime _firstExpiration;

        public VIXCalculationOptionFilter(DateTime firstExpiration)
        {
            // Time of day is dropped, so any option expiring on the first date matches, whatever
            // its hour.
            _firstExpiration = firstExpiration.Date;
        }

        /// <summary>
        /// The standard-option test runs first, so Expiration is read only for standard options.
        /// </summary>
        public bool Match(IInstrument i) => i.IsStandardOption() && i.Expiration.Value.Date >= _firstExpiration;
    }

    /// <summary>Options of one underlying and expiration: equal keys for equal underlying and expiration date.</summary>
    public class OptionExpirationGroupKey : IEquatable<OptionExpirationGroupKey>
    {
        public OptionExpirationGroupKey(IInstrument option)
        {
            Underlying = option.UnderlyingSymbol.Value;
            Expiration = option.Expiration.Value.Date;
        }

        public string Underlying { get; }
        public DateTime Expiration { get; }

        /// <summary>
        /// String == is ordinal, so underlyings that differ only in case form separate groups.
        /// </summary>
        public bool Equals(OptionExpirationGroupKey other) => other != null && other.Underlying == Underlying && other.Expiration == Expiration;
        public override bool Equals(object obj) => Equals(obj as OptionExpirationGroupKey);
        /// <summary>
        /// A null underlying hashes like an empty one; equal keys give equal hashes, which GroupBy
        /// relies on.
        /// </summary>
        public override int GetHashCode() => (Underlying ?? "").GetHashCode() ^ Expiration.GetHashCode();
    }

    /// <summary>Look-ups over the instruments; a symbol of a future root ("@ES") stands for every future of the root.</summary>
    public static class Queries
    {
        public static IEnumerable<IInstrument> FuturesForRoot(this IInstrumentsCache cache, string root)
        {
            var actual = InstrumentHelper.GetActualFutureRoot(root);
            return cache.Values.Where(i => i.IsFuture() && i.Root.Value == actual).OrderBy(i => i.Expiration.Value).ToList();
        }

        public static IEnumerable<IInstrument> UnderlyingsForSymbol(this IInstrumentsCache cache, string symbol)
        {
            // A future root such as "@ES" expands to all futures of that root; any other symbol
            // resolves to at most one instrument.
            if (InstrumentHelper.IsInternalFutureRoot(symbol))
                return FuturesForRoot(cache, symbol);
            var i = cache.BySymbol(symbol);
            // Unknown symbols, and instruments that are not underlyings, give an empty array,
            // never null.
            return i != null && i.IsUnderlying() ? new[] { i } : new IInstrument[0];
        }

        public static IEnumerable<IInstrument> OptionsForUnderlying(this IInstrumentsCache cache, string symbol)
        {
            // The queried string is added too, so options whose UnderlyingSymbol equals it match
            // even when the cache holds no underlying for it; the set ignores the duplicate when
            // it does.
            var underlyings = new HashSet<string>(UnderlyingsForSymbol(cache, symbol).Select(u => u.Symbol.Value)) { symbol };
            return cache.Values.Where(i => i.IsOption() && underlyings.Contains(i.UnderlyingSymbol.Value)).ToList();
        }

        public static IEnumerable<string> OptionSymbolsForUnderlying(this IInstrumentsCache cache, string symbol)
        {
            return OptionsForUnderlying(cache, symbol).Select(i => i.Symbol.Value).ToList();
        }

        /// <summary>The filtered options by expiration, nearest first; each group by strike, the put before the call.</summary>
        public static IEnumerable<IEnumerable<IInstrument>> QueryOptionsInExpirationsGroups(this IInstrumentsCache cache, string symbol, IInstrumentFilter filter)
        {
            // Groups run by expiration date, then by underlying, so options on two futures
            // expiring the same day stay apart. Within a group strikes ascend, with the put (key
            // 0) before the call (key 1): for example 95 put, 95 call, 100 put.
            return OptionsForUnderlying(cache, symbol)
                .Where(filter.Match)
                .GroupBy(o => new OptionExpirationGroupKey(o))
                .OrderBy(g => g.Key.Expiration).ThenBy(g => g.Key.Underlying)
                .Select(g => (IEnumerable<IInstrument>)g.OrderBy(o => o.Strike.Value).ThenBy(o => o.OptType.Value == OptionType.Put ? 0 : 1).ToList())
                .ToList();
        }
    }
}
