// Stand-in for the trading platform's market data service (CAL): the market data it serves, read from
// the CSV files of one folder. Each file starts with a header row; values hold no commas.
//   quotes.csv    one row a symbol; the columns are CALField names (Symbol, Category, Bid, Ask, Expiry, ...);
//                 an empty cell leaves the field out. Category: 0 future, 1 future option, 2 stock,
//                 3 stock option, 4 index, 8 index option. OptionType: 2 call, 1 put.
//   bars.csv      daily bars: Symbol,Date,Open,High,Low,Close,Volume[,CallVolume,PutVolume,CallOpenInterest,PutOpenInterest,ImpliedVolatility]
//   sessions.csv  trading sessions: Symbol,Hour,Minutes,Duration (start in UTC, length in minutes)
// A date is yyyy-MM-dd, or +N / -N days from today.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AnalyzerInterface;
using TradeStation.MarketData.Common;
using TradeStation.MarketData.Interop;
using TradeStation.MarketData.Interop.CAL;

namespace TradeStation.MarketData
{
    internal class MarketDataFiles
    {
        internal class DailyBar
        {
            public IntradayBar Bar;
            public UnderlyingBar Underlying;
        }

        private static readonly CALField[] Texts = { CALField.Symbol, CALField.UnderlyingSymbol, CALField.Root, CALField.ExchangeListed, CALField.CountryCode, CALField.OptionUnderlying, CALField.QuoteDescription };
        private static readonly CALField[] Counts = { CALField.Category, CALField.BaseCode, CALField.SessionStateFlags, CALField.AskSize, CALField.BidSize, CALField.Volume, CALField.PrevVolume, CALField.PutVolume, CALField.CallVolume };
        private static readonly CALField[] Codes = { CALField.OptionType, CALField.OptionStyle, CALField.OptionSubsettype, CALField.LocalTimeOffset, CALField.ExchangeTimeOffset, CALField.OpenInterest, CALField.MinutesDelayed };

        private const uint FutureCategory = 0, FutureOptionCategory = 1, StockOptionCategory = 3, IndexOptionCategory = 8;

        private readonly Dictionary<string, Dictionary<CALField, object>> _quotes = new Dictionary<string, Dictionary<CALField, object>>();
        private readonly Dictionary<string, List<DailyBar>> _bars = new Dictionary<string, List<DailyBar>>();
        private readonly Dictionary<string, List<Session>> _sessions = new Dictionary<string, List<Session>>();

        public MarketDataFiles(string folder)
        {
            foreach (var row in Read(Path.Combine(folder, "quotes.csv")))
            {
                var fields = row.Where(kv => kv.Value != "").ToDictionary(kv => (CALField)Enum.Parse(typeof(CALField), kv.Key), kv => kv.Value);
                _quotes[fields[CALField.Symbol]] = fields.ToDictionary(kv => kv.Key, kv => Parse(kv.Key, kv.Value));
            }
            foreach (var row in Read(Path.Combine(folder, "bars.csv")))
            {
                var time = DateTime.SpecifyKind(ParseDate(row["Date"]), DateTimeKind.Utc);
                Func<string, string> cell = k => row.TryGetValue(k, out var v) && v != "" ? v : "0";
                var bar = new DailyBar
                {
                    Bar = new IntradayBar { TimeStamp = time, Open = Number(cell("Open")), High = Number(cell("High")), Low = Number(cell("Low")), Close = Number(cell("Close")), TotalVolume = (long)Number(cell("Volume")) },
                    Underlying = new UnderlyingBar
                    {
                        TimeStamp = time, CallVolume = (int)Number(cell("CallVolume")), PutVolume = (int)Number(cell("PutVolume")),
                        CallOpenInterest = (int)Number(cell("CallOpenInterest")), PutOpenInterest = (int)Number(cell("PutOpenInterest")),
                        ImpliedVolatility = Number(cell("ImpliedVolatility")),
                    },
                };
                List<DailyBar> list;
                if (!_bars.TryGetValue(row["Symbol"], out list))
                    _bars[row["Symbol"]] = list = new List<DailyBar>();
                list.Add(bar);
            }
            foreach (var list in _bars.Values)
                list.Sort((a, b) => a.Bar.TimeStamp.CompareTo(b.Bar.TimeStamp));
            foreach (var row in Read(Path.Combine(folder, "sessions.csv")))
            {
                List<Session> list;
                if (!_sessions.TryGetValue(row["Symbol"], out list))
                    _sessions[row["Symbol"]] = list = new List<Session>();
                list.Add(new Session { Hour = (int)Number(row["Hour"]), Minutes = (int)Number(row["Minutes"]), Duration = (int)Number(row["Duration"]) });
            }
        }

        /// <summary>A copy of the symbol's fields, or null when the files do not hold it.</summary>
        public Dictionary<CALField, object> Fields(string symbol)
        {
            lock (_quotes)
            {
                Dictionary<CALField, object> f;
                return symbol != null && _quotes.TryGetValue(symbol, out f) ? new Dictionary<CALField, object>(f) : null;
            }
        }

        public void Change(string symbol, IDictionary<CALField, object> values)
        {
            lock (_quotes)
            {
                var f = _quotes[symbol];
                foreach (var kv in values)
                    f[kv.Key] = Convert(kv.Key, kv.Value);
            }
        }

        public List<DailyBar> Bars(string symbol)
        {
            List<DailyBar> list;
            return _bars.TryGetValue(symbol, out list) ? list : new List<DailyBar>();
        }

        public IEnumerable<Session> Sessions(string symbol)
        {
            List<Session> list;
            return _sessions.TryGetValue(symbol, out list) ? list : Enumerable.Empty<Session>();
        }

        /// <summary>
        /// Futures of the root, or the options of the category whose root or underlying is the root:
        /// the nearest expirations asked, of each the strikes nearest the underlying's last price, puts and/or calls.
        /// </summary>
        public IEnumerable<Dictionary<CALField, object>> Lookup(string root, SymbolLookupCriteria c)
        {
            List<Dictionary<CALField, object>> rows;
            lock (_quotes)
                rows = _quotes.Values.Select(f => new Dictionary<CALField, object>(f)).ToList();
            Func<Dictionary<CALField, object>, CALField, string> text = (f, k) => f.TryGetValue(k, out var v) ? (string)v : "";
            if (c.Category == SymbolCategory.Future)
                return rows.Where(f => (uint)f[CALField.Category] == FutureCategory && text(f, CALField.Root) == root).ToList();

            uint category = c.Category == SymbolCategory.IndexOption ? IndexOptionCategory
                          : c.Category == SymbolCategory.FuturesOption ? FutureOptionCategory : StockOptionCategory;
            var today = DateTime.Today;
            var options = rows.Where(f => f.ContainsKey(CALField.Category) && (uint)f[CALField.Category] == category &&
                                          (text(f, CALField.Root) == root || text(f, CALField.UnderlyingSymbol) == root) &&
                                          f.ContainsKey(CALField.Expiry) && ((DateTime)f[CALField.Expiry]).Date >= today &&
                                          (c.PutCall == OptionType.All || c.PutCall == (f.ContainsKey(CALField.OptionType) && (int)f[CALField.OptionType] == 2 ? OptionType.Call : OptionType.Put)))
                              .ToList();
            var expirations = options.Select(f => ((DateTime)f[CALField.Expiry]).Date).Distinct().OrderBy(d => d).ToList();
            if ((c.Mask & OptionChainMask.Expiration) != 0 && c.Expirations.HasValue)
                expirations = expirations.Take(c.Expirations.Value).ToList();
            var result = new List<Dictionary<CALField, object>>();
            foreach (var expiration in expirations)
            {
                var ofExpiration = options.Where(f => ((DateTime)f[CALField.Expiry]).Date == expiration).ToList();
                if ((c.Mask & OptionChainMask.Strike) != 0 && c.Strikes.HasValue)
                {
                    var underlying = Fields(text(ofExpiration[0], CALField.UnderlyingSymbol));
                    var last = underlying != null && underlying.ContainsKey(CALField.Last) ? (decimal)underlying[CALField.Last] : 0m;
                    var strikes = ofExpiration.Select(f => (decimal)f[CALField.Strike]).Distinct()
                        .OrderBy(k => Math.Abs(k - last)).Take(c.Strikes.Value).ToList();
                    ofExpiration = ofExpiration.Where(f => strikes.Contains((decimal)f[CALField.Strike])).ToList();
                }
                result.AddRange(ofExpiration);
            }
            return result;
        }

        /// <summary>The fields asked for (all when none are named).</summary>
        public static Dictionary<CALField, object> Select(Dictionary<CALField, object> fields, CALField[] asked)
        {
            return asked == null ? fields : fields.Where(kv => asked.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        private static object Parse(CALField field, string text)
        {
            if (Texts.Contains(field)) return text;
            if (field == CALField.Expiry) return ParseDate(text);
            return Convert(field, decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        /// <summary>A value as the type the field holds: text, date, count (uint), code (int), Beta (double) or price (decimal).</summary>
        private static object Convert(CALField field, object value)
        {
            if (Texts.Contains(field)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (field == CALField.Expiry) return System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (Counts.Contains(field)) return System.Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            if (Codes.Contains(field)) return System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (field == CALField.Beta) return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string text)
        {
            if (text.StartsWith("+") || text.StartsWith("-"))
                return DateTime.Today.AddDays(int.Parse(text, CultureInfo.InvariantCulture));
            return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static IEnumerable<Dictionary<string, string>> Read(string path)
        {
            if (!File.Exists(path))
                yield break;
            string[] header = null;
            foreach (var line in File.ReadLines(path))
            {
                if (line.Trim() == "")
                    continue;
                var cells = line.Split(',').Select(s => s.Trim()).ToArray();
                if (header == null) { header = cells; continue; }
                yield return header.Select((h, i) => new { h, v = i < cells.Length ? cells[i] : "" }).ToDictionary(x => x.h, x => x.v);
            }
        }
    }
}
