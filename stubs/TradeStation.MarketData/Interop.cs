// Stand-in for the trading platform's market data service (CAL): the provider, its connection and the
// option chain look-up, over the market data files of one folder (see MarketDataFiles.cs and the README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using TradeStation.MarketData.Common;
using TradeStation.MarketData.Common.Interfaces;
using TradeStation.MarketData.Interop.CAL;

namespace TradeStation.MarketData.Interop.CAL
{
    /// <summary>The quote fields; the type of each value is the one MarketDataFiles gives it.</summary>
    public enum CALField
    {
        Symbol, SYMBOL = Symbol,
        UnderlyingSymbol,
        Root,
        Category,
        ExchangeListed,
        CountryCode,
        QuoteDescription,
        MinMove,
        BaseCode,
        SessionStateFlags,
        OptionType,
        OptionStyle,
        OptionSubsettype,
        OptionUnderlying,
        Expiry, EXPIRATION = Expiry,
        Strike, STRIKE = Strike,
        Divisor,
        Beta,
        LocalTimeOffset,
        ExchangeTimeOffset,
        MinutesDelayed,
        Bid,
        Ask,
        BidSize,
        AskSize,
        Last,
        Open,
        High,
        Low,
        ClosePrice,
        PreviousClose,
        High52Wk,
        Low52Wk,
        Volume,
        PrevVolume,
        PutVolume,
        CallVolume,
        OpenInterest,
    }

    public enum ConnectionStatus
    {
        Disconnected = 0,
        Connected = 1, Online = 1,
        Reconnecting = 2,
    }

    /// <summary>The link to the service: a status stream that starts Connected.</summary>
    public class CALConnection
    {
        private readonly BehaviorSubject<ConnectionStatus> _status = new BehaviorSubject<ConnectionStatus>(ConnectionStatus.Connected);

        internal CALConnection(CALMarketDataProvider provider)
        {
            Provider = provider;
        }

        internal CALMarketDataProvider Provider { get; }

        public IObservable<ConnectionStatus> Status => _status.AsObservable();

        public void Connect() => _status.OnNext(ConnectionStatus.Connected);

        public void Disconnect() => _status.OnNext(ConnectionStatus.Disconnected);

        /// <summary>The link drops and comes back: Reconnecting, then Connected.</summary>
        public void Reconnect()
        {
            _status.OnNext(ConnectionStatus.Reconnecting);
            _status.OnNext(ConnectionStatus.Connected);
        }
    }
}

namespace TradeStation.MarketData.Interop
{
    [Flags]
    public enum OptionChainMask
    {
        None = 0,
        Expiration = 1,
        Strike = 2,
    }

    [Flags]
    public enum SearchOptionsTypeMask
    {
        None = 0,
        Expiration = 1,
        Strike = 2,
    }

    public enum SearchOptionsPutCallMask
    {
        Call = 1,
        Put = 2,
        PutCall = 3,
    }

    public enum SymbolCategory
    {
        None,
        Future,
        StockOption,
        IndexOption,
        FuturesOption,
        ETF,
    }

    public enum LookupFilter
    {
        None,
        Full,
    }

    public class SymbolDyn
    {
        public Dictionary<CALField, object> Fields { get; set; }
    }

    /// <summary>What an option chain look-up asks: the category, how many expirations and strikes, puts and/or calls, and the fields.</summary>
    public class SymbolLookupCriteria
    {
        public OptionChainMask Mask { get; private set; }
        public AnalyzerInterface.OptionType PutCall { get; private set; }
        public int? Expirations { get; private set; }
        public int? Strikes { get; private set; }
        public SymbolCategory Category { get; set; }
        public LookupFilter Filter { get; set; }
        public CALField[] Fields { get; set; }

        public static SymbolLookupCriteria CreateOptionChain(OptionChainMask mask, AnalyzerInterface.OptionType putCall, int? expirations,
            DateTime? expirationBelow, DateTime? expirationAbove, int? strikes, int? strikesBelow, int? strikesAbove,
            bool includeNonStandard = false, bool includeWeeklies = false, CALField[] fields = null)
        {
            return new SymbolLookupCriteria { Mask = mask, PutCall = putCall, Expirations = expirations, Strikes = strikes, Fields = fields };
        }

        public static SymbolLookupCriteria CreateOptionChain(SearchOptionsTypeMask mask, AnalyzerInterface.OptionType putCall, int? expirations,
            DateTime? expirationBelow, DateTime? expirationAbove, int? strikes, int? strikesBelow, int? strikesAbove,
            bool includeNonStandard = false, bool includeWeeklies = false, CALField[] fields = null)
        {
            return CreateOptionChain((OptionChainMask)mask, putCall, expirations, expirationBelow, expirationAbove, strikes,
                strikesBelow, strikesAbove, includeNonStandard, includeWeeklies, fields);
        }
    }

    /// <summary>Option chain and futures look-ups over the provider's market data.</summary>
    public class CALSymbolDataProvider : ISymbolDataProvider
    {
        private readonly CALMarketDataProvider _provider;

        public CALSymbolDataProvider(CALConnection connection)
        {
            _provider = connection.Provider;
        }

        public IEnumerable<SymbolDyn> SymbolLookupDyn(string root, SymbolLookupCriteria criteria)
        {
            return _provider.Files.Lookup(root, criteria)
                .Select(fields => new SymbolDyn { Fields = MarketDataFiles.Select(fields, criteria.Fields) })
                .ToList();
        }
    }

    /// <summary>
    /// The platform's market data service, over the CSV files of one folder: quotes, full quotes and their streams,
    /// daily bars, realtime bars built from quote changes, trading sessions and the connection status.
    /// </summary>
    public class CALMarketDataProvider : IMarketDataProvider2
    {
        private event Action<string> QuoteChanged;

        public CALMarketDataProvider(string folder)
        {
            Files = new MarketDataFiles(folder);
            Connection = new CALConnection(this);
        }

        internal MarketDataFiles Files { get; }

        public CALConnection Connection { get; }

        public IList<Quote> GetQuote(QuoteQueryCriteria criteria, string[] symbols)
        {
            return symbols.Select(s =>
            {
                var fields = Files.Fields(s);
                return fields == null
                    ? new Quote { Symbol = s, Error = "Symbol not found" }
                    : new Quote { Symbol = s, Fields = MarketDataFiles.Select(fields, criteria.Fields) };
            }).ToList();
        }

        public IEnumerable<FullQuote> GetFullQuote(string[] symbols) => symbols.Select(FullQuoteOf).ToList();

        /// <summary>The current full quote of each symbol, then each change of it.</summary>
        public IObservable<FullQuote> GetFullQuoteStream(string[] symbols)
        {
            return Observable.Create<FullQuote>(observer =>
            {
                Action<string> changed = s => { if (symbols.Contains(s)) observer.OnNext(FullQuoteOf(s)); };
                QuoteChanged += changed;
                foreach (var s in symbols)
                    observer.OnNext(FullQuoteOf(s));
                return Disposable.Create(() => QuoteChanged -= changed);
            });
        }

        /// <summary>
        /// Daily bars (IntradayBar or UnderlyingBar): the last BarsBack of the file, oldest first, then the end.
        /// Bars of seconds or minutes: realtime bars built from the symbol's quote changes, as long as it is subscribed.
        /// </summary>
        public IObservable<T> GetBars<T>(string symbol, BarQueryCriteria criteria) where T : class
        {
            if (criteria.Unit == ChartResolutionUnit.Day)
            {
                var rows = Files.Bars(symbol).Skip(Math.Max(0, Files.Bars(symbol).Count - criteria.BarsBack));
                return rows.Select(r => (T)(typeof(T) == typeof(UnderlyingBar) ? (object)r.Underlying : r.Bar)).ToObservable();
            }
            if (typeof(T) != typeof(IntradayBar))
                return Observable.Empty<T>();
            var seconds = criteria.Interval * (criteria.Unit == ChartResolutionUnit.Minute ? 60 : 1);
            return Observable.Create<T>(observer =>
            {
                var builder = new RealtimeBarBuilder(Math.Max(1, seconds), FullQuoteOf(symbol).Volume);
                Action<string> changed = s =>
                {
                    var bar = s == symbol ? builder.Add(FullQuoteOf(s), DateTime.UtcNow) : null;
                    if (bar != null) observer.OnNext((T)(object)bar);
                };
                QuoteChanged += changed;
                return Disposable.Create(() => QuoteChanged -= changed);
            });
        }

        public SessionCollection GetTradingSessions(string symbol)
        {
            var sessions = new SessionCollection();
            sessions.AddRange(Files.Sessions(symbol));
            return sessions;
        }

        /// <summary>Changes fields of a symbol's quote and sends the change to its streams.</summary>
        public void ChangeQuote(string symbol, IDictionary<CALField, object> values)
        {
            Files.Change(symbol, values);
            QuoteChanged?.Invoke(symbol);
        }

        private FullQuote FullQuoteOf(string symbol)
        {
            var f = Files.Fields(symbol);
            if (f == null)
                return new FullQuote { Symbol = symbol, Error = "Symbol not found" };
            Func<CALField, decimal> dec = k => f.ContainsKey(k) ? (decimal)f[k] : 0m;
            Func<CALField, uint> num = k => f.ContainsKey(k) ? (uint)f[k] : 0u;
            var q = new FullQuote
            {
                Symbol = symbol,
                Ask = dec(CALField.Ask), Bid = dec(CALField.Bid), AskSize = num(CALField.AskSize), BidSize = num(CALField.BidSize),
                Last = dec(CALField.Last), Open = dec(CALField.Open), High = dec(CALField.High), Low = dec(CALField.Low),
                Close = dec(CALField.ClosePrice), PreviousClose = dec(CALField.PreviousClose),
                High52Week = dec(CALField.High52Wk), Low52Week = dec(CALField.Low52Wk),
                Volume = num(CALField.Volume), PreviousVolume = num(CALField.PrevVolume),
                DailyOpenInterest = f.ContainsKey(CALField.OpenInterest) ? (int)f[CALField.OpenInterest] : 0,
            };
            q.NetChange = q.Last - q.PreviousClose;
            q.NetChangePct = q.PreviousClose != 0 ? q.NetChange / q.PreviousClose : 0;
            return q;
        }

        /// <summary>
        /// One bar per interval of seconds from the last prices of the changes; its volume from the change in the day's volume.
        /// A bar is sent once, finished, by the first change that falls in a later interval.
        /// </summary>
        private class RealtimeBarBuilder
        {
            private readonly int _seconds;
            private IntradayBar _bar;
            private long _volumeBefore;

            public RealtimeBarBuilder(int seconds, uint volume)
            {
                _seconds = seconds;
                _volumeBefore = volume;
            }

            public IntradayBar Add(FullQuote q, DateTime utcNow)
            {
                if (q.Error != null || q.Last <= 0)
                    return null;
                var last = (double)q.Last;
                var start = new DateTime(utcNow.Ticks - utcNow.Ticks % (_seconds * TimeSpan.TicksPerSecond), DateTimeKind.Utc);
                IntradayBar finished = null;
                if (_bar != null && _bar.TimeStamp != start)
                {
                    finished = _bar;
                    _volumeBefore += finished.TotalVolume;
                }
                if (_bar == null || finished != null)
                    _bar = new IntradayBar { TimeStamp = start, Status = BarStatus.IsRealtime, Open = last, High = last, Low = last };
                _bar.High = Math.Max(_bar.High, last);
                _bar.Low = Math.Min(_bar.Low, last);
                _bar.Close = last;
                _bar.TotalVolume = q.Volume - _volumeBefore;
                return finished;
            }
        }
    }
}
