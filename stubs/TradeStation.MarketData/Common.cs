// Stand-in for the trading platform's market data service (CAL): the quote, bar and session types
// the engine reads. The data comes from CSV files (see MarketDataFiles.cs and the README).
using System;
using System.Collections.Generic;
using TradeStation.MarketData.Interop.CAL;

namespace TradeStation.MarketData.Common
{
    public interface IMarketDataProvider2
    {
        IObservable<FullQuote> GetFullQuoteStream(string[] symbols);
        IObservable<T> GetBars<T>(string symbol, BarQueryCriteria criteria) where T : class;
    }

    /// <summary>The fields of one symbol asked for, or the error when the symbol is unknown.</summary>
    public class Quote
    {
        public string Symbol { get; set; }
        public string Error { get; set; }
        public Dictionary<CALField, object> Fields { get; set; } = new Dictionary<CALField, object>();
    }

    public class FullQuote
    {
        public string Symbol { get; set; }
        public string Error { get; set; }
        public decimal Ask { get; set; }
        public decimal Bid { get; set; }
        public uint AskSize { get; set; }
        public uint BidSize { get; set; }
        public decimal Last { get; set; }
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal PreviousClose { get; set; }
        public decimal NetChange { get; set; }
        /// <summary>Net change as a fraction of the previous close.</summary>
        public decimal NetChangePct { get; set; }
        public decimal High52Week { get; set; }
        public decimal Low52Week { get; set; }
        public uint Volume { get; set; }
        public uint PreviousVolume { get; set; }
        public int DailyOpenInterest { get; set; }
    }

    public class QuoteQueryCriteria
    {
        public QuoteQueryCriteria(CALField[] fields)
        {
            Fields = fields;
        }

        public CALField[] Fields { get; }
    }

    public enum ChartResolutionUnit
    {
        Second,
        Minute,
        Day,
    }

    public enum ChartType
    {
        Bar,
    }

    [Flags]
    public enum BarStatus
    {
        None = 0,
        IsRealtime = 1,
        EndOfSession = 2,
        Verified = 4,
    }

    public class BarQueryCriteria
    {
        public BarQueryCriteria(int interval, ChartResolutionUnit unit, ChartType chartType, DateTime? lastDate, int barsBack,
            DateTime? firstDate = null, int? daysBack = null, string sessionName = null, int startOffset = 0, int endOffset = 0, uint flags = 0)
        {
            Interval = interval;
            Unit = unit;
            BarsBack = barsBack;
        }

        public int Interval { get; }
        public ChartResolutionUnit Unit { get; }
        public int BarsBack { get; }
    }

    public class IntradayBar
    {
        /// <summary>UTC.</summary>
        public DateTime TimeStamp { get; set; }
        public BarStatus Status { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public long TotalVolume { get; set; }
    }

    /// <summary>A daily bar of the options statistics of an underlying.</summary>
    public class UnderlyingBar
    {
        public DateTime TimeStamp { get; set; }
        public BarStatus Status { get; set; }
        public int CallVolume { get; set; }
        public int PutVolume { get; set; }
        public int CallOpenInterest { get; set; }
        public int PutOpenInterest { get; set; }
        public double ImpliedVolatility { get; set; }
    }

    /// <summary>A trading session: start (UTC hour and minutes) and length in minutes.</summary>
    public class Session
    {
        public int Hour { get; set; }
        public int Minutes { get; set; }
        public int Duration { get; set; }
    }

    public class SessionCollection : List<Session>
    {
    }
}

namespace TradeStation.MarketData.Common.Interfaces
{
    public interface ISymbolDataProvider
    {
        IEnumerable<Interop.SymbolDyn> SymbolLookupDyn(string root, Interop.SymbolLookupCriteria criteria);
    }
}
