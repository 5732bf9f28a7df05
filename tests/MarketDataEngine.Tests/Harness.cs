/*
 * Builds the test fixture. MarketData writes quotes and daily bars as CSV files into a fresh temp
 * folder read by a CALMarketDataProvider, TestVolatility answers the engine's volatility queries,
 * and EngineHost wires an Engine to that provider and an InstrumentsDataSet. Tests build data
 * fluently, create a host, Load or LoadCalculated, assert with Near or polls of WaitUntil, then
 * dispose. Test parallelisation is disabled for the assembly, and each host sets and later
 * restores the thread's SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerInterface;
using AnalyzerInterface.Contract;
using OptionsCache;
using OptionsComplex2010;
using TradeStation.MarketData.Interop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketDataEngine.Tests
{
    /// <summary>Market data files for the stand-in, made by the test: quotes, daily bars, sessions.</summary>
    public class MarketData
    {
        public const double Rate = 0.03;
        public const double Vol = 0.25;

        /// <summary>
        /// Each quote maps column name to value; the columns differ between quotes and are unioned
        /// when written.
        /// </summary>
        private readonly List<Dictionary<string, object>> _quotes = new List<Dictionary<string, object>>();
        private readonly List<string> _bars = new List<string> { "Symbol,Date,Open,High,Low,Close,Volume,CallVolume,PutVolume,CallOpenInterest,PutOpenInterest,ImpliedVolatility" };

        public static string OptionSymbol(string underlying, DateTime expiry, OptionType type, double strike) =>
            string.Format(CultureInfo.InvariantCulture, "{0} {1:yyMMdd}{2}{3}", underlying, expiry, type == OptionType.Call ? "C" : "P", strike);

        /// <summary>The Friday on or after today + days: the engine's end of trading is that date at 00:00 UTC here.</summary>
        public static DateTime Expiry(int days)
        {
            var d = DateTime.Today.AddDays(days);
            // If today plus days lands on Wednesday, (5 − 3 + 7) % 7 = 2 days later is Friday. A
            // Saturday adds 6, and a Friday adds 0.
            return d.AddDays(((int)DayOfWeek.Friday - (int)d.DayOfWeek + 7) % 7);
        }

        /// <summary>
        /// Treats the expiry as midnight UTC and counts fractional days from now.
        /// </summary>
        public static double DaysLeft(DateTime expiry) =>
            (DateTime.SpecifyKind(expiry, DateTimeKind.Utc) - DateTime.UtcNow).TotalDays;

        /// <summary>The model's price (tree, American or European) of an option on a stock.</summary>
        public static double ModelPrice(double spot, OptionType type, double strike, DateTime expiry, double vol, bool american = false, double rate = Rate)
        {
            var ocs = new OptionsComplexStruct
            {
                AssetPrice = spot, StrikePrice = strike, OptionType = type == OptionType.Call ? OT.CALL : OT.PUT,
                OptionStyle = american ? osTRC.AMERICAN : osTRC.EUROPEAN, Rate = rate, Volatility = vol,
                DaysToSettlement = DaysLeft(expiry), infoRequested = InfoRequested.PL,
            };
            Binominal.OptionsComplex_RAR(ref ocs);
            return ocs.OptionPrice;
        }

        public MarketData Quote(string symbol, int category, params object[] fieldValues)
        {
            // Defaults every quote gets; pairs in fieldValues are read as name then value and
            // overwrite them.
            var q = new Dictionary<string, object> { ["Symbol"] = symbol, ["Category"] = category, ["MinMove"] = 0.01, ["BaseCode"] = 2,
                ["ExchangeTimeOffset"] = 0, ["LocalTimeOffset"] = 0, ["MinutesDelayed"] = 0, ["Divisor"] = 1 };
            for (int i = 0; i < fieldValues.Length; i += 2)
                q[(string)fieldValues[i]] = fieldValues[i + 1];
            _quotes.Add(q);
            return this;
        }

        public MarketData Stock(string symbol, double price, double beta = 1.0, int category = 2)
        {
            // A two-cent spread around price; the session and 52-week fields are set relative to
            // price.
            return Quote(symbol, category, "Root", symbol, "Bid", price - 0.01, "Ask", price + 0.01, "Last", price, "ClosePrice", price,
                "PreviousClose", price - 1, "Open", price - 0.5, "High", price + 1, "Low", price - 2, "High52Wk", price * 1.2, "Low52Wk", price * 0.8,
                "Volume", 100000, "PrevVolume", 90000, "BidSize", 300, "AskSize", 200, "Beta", beta, "PutVolume", 4000, "CallVolume", 5000);
        }

        /// <summary>Calls and puts of each expiration and strike, bid and ask a cent around the model's price at the volatility.</summary>
        public MarketData Options(string underlying, double spot, int[] days, double[] strikes, Func<double, double> volOfStrike = null, bool american = false, int category = 3, string root = null)
        {
            foreach (var expiry in days.Select(Expiry))
                foreach (var strike in strikes)
                    foreach (var type in new[] { OptionType.Call, OptionType.Put })
                    {
                        // Rounded to six places; the bid below is floored at 0 so cheap options
                        // never quote negative.
                        var p = Math.Round(ModelPrice(spot, type, strike, expiry, volOfStrike == null ? Vol : volOfStrike(strike), american), 6);
                        // OptionType code 2 is a call and 1 a put; style 1 is American and 2
                        // European.
                        Quote(OptionSymbol(underlying, expiry, type, strike), category, "UnderlyingSymbol", underlying, "Root", root ?? underlying,
                            "Expiry", expiry.ToString("yyyy-MM-dd"), "Strike", strike, "OptionType", type == OptionType.Call ? 2 : 1,
                            "OptionStyle", american ? 1 : 2, "OptionSubsettype", 1, "Divisor", 100, "SessionStateFlags", 0,
                            "Bid", Math.Max(p - 0.01, 0), "Ask", p + 0.01, "Last", p, "ClosePrice", p, "PreviousClose", p, "Open", p, "High", p, "Low", p,
                            "High52Wk", p, "Low52Wk", p, "Volume", 100, "PrevVolume", 100, "OpenInterest", 1000, "BidSize", 10, "AskSize", 20);
                    }
            return this;
        }

        /// <summary>Daily bars of the closes, oldest first, ending yesterday, each with the option statistics given.</summary>
        public MarketData Bars(string symbol, IList<double> closes, Func<int, double> impliedVolatility = null)
        {
            // The date column is the offset i − closes.Count, so the oldest bar is −Count and the
            // last is −1. Call volume is 100 + i, put volume 50 + i, and open interest 1000 + i
            // and 800 + i.
            for (int i = 0; i < closes.Count; i++)
                _bars.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{2},{2},{2},1000,{3},{4},{5},{6},{7}",
                    symbol, i - closes.Count, closes[i], 100 + i, 50 + i, 1000 + i, 800 + i, impliedVolatility == null ? 0 : impliedVolatility(i)));
            return this;
        }

        public CALMarketDataProvider Provider()
        {
            // A new folder per call, so hosts never share files.
            var folder = Path.Combine(Path.GetTempPath(), "mde-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Columns in first-seen order; a quote lacking a column writes an empty cell.
            var columns = _quotes.SelectMany(q => q.Keys).Distinct().ToList();
            File.WriteAllLines(Path.Combine(folder, "quotes.csv"), new[] { string.Join(",", columns) }.Concat(
                _quotes.Select(q => string.Join(",", columns.Select(c => q.TryGetValue(c, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "")))));
            File.WriteAllLines(Path.Combine(folder, "bars.csv"), _bars);
            return new CALMarketDataProvider(folder);
        }
    }

    /// <summary>The caller's volatility strategy: implied volatility (on the mid) for options, one fixed volatility for stocks.</summary>
    public class TestVolatility : IVolatilityStrategy, IStockVolatilityStrategy
    {
        public event DataChangedEventHandler DataChanged;
        /// <summary>
        /// A public field, so a test can change the stocks' volatility.
        /// </summary>
        public double StockVolatility = MarketData.Vol;

        public IStockVolatilityStrategy StockVolStrategy => this;
        public double GetStockVolatilityValue(IInstrument stock) => StockVolatility;
        public StockVolatilityTypeId GetStockVolatilityType(IInstrument stock) => StockVolatilityTypeId.Historical;
        public OptionVolatilityTypeId GetSpreadVolatilityType(ISpread spread) => OptionVolatilityTypeId.Implied;

        public DataWithStatus<double, IVStatus> GetLegVolatility(OptionVolatilityTypeId type, ISpreadLeg leg)
        {
            // Non-option legs use the stock volatility, marked OK.
            if (!leg.DataRow.IsOption())
                return new DataWithStatus<double, IVStatus>(StockVolatility, IVStatus.OK);
            // Option legs use IVOnMid; when it is empty the value is 0 with an Empty status.
            return leg.DataRow.IVOnMid.Empty ? new DataWithStatus<double, IVStatus>(0, IVStatus.Empty) : leg.DataRow.IVOnMid.Value;
        }

        public DataWithStatus<double, IVStatus> GetSpreadVolatilityValue(OptionVolatilityTypeId type, ISpread spread)
        {
            var legs = spread.Legs.Select(l => GetLegVolatility(type, l)).ToList();
            // bad is the first leg not OK. The average, e.g. 0.24 and 0.26 giving 0.25, is
            // returned only when there are legs and bad's status reads OK; otherwise bad itself is
            // returned.
            var bad = legs.FirstOrDefault(v => v.Status != IVStatus.OK);
            return legs.Count > 0 && bad.Status == IVStatus.OK ? new DataWithStatus<double, IVStatus>(legs.Average(v => v.Data), IVStatus.OK) : bad;
        }

        public double GetSpreadVolatilityValue(ISpread spread, IInstrument underlying)
        {
            var v = GetSpreadVolatilityValue(OptionVolatilityTypeId.Implied, spread);
            // double.MaxValue stands for no usable volatility in this overload.
            return v.Status == IVStatus.OK ? v.Data : double.MaxValue;
        }
    }

    /// <summary>An Engine over the stand-in, created as the analyzer creates it, with a synchronization context.</summary>
    public sealed class EngineHost : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can put it back.
        /// </summary>
        private readonly SynchronizationContext _previous = SynchronizationContext.Current;

        public EngineHost(MarketData data)
        {
            // Installed before the Engine is constructed, so the engine sees this context from its
            // construction onward.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            Provider = data.Provider();
            Engine = new Engine(Provider, DataSet) { VolatilityStrategy = Volatility, InterestRate = MarketData.Rate, TimerInterval = 200 };
        }

        public InstrumentsDataSet DataSet { get; } = new InstrumentsDataSet();
        public CALMarketDataProvider Provider { get; }
        public Engine Engine { get; }
        public TestVolatility Volatility { get; } = new TestVolatility();
        public MarketDataWrapper Wrapper => (MarketDataWrapper)Engine.SymbolSearchProvider;

        public IInstrument this[string symbol] => DataSet.Instruments.BySymbol(symbol);

        /// <summary>Loads the chain and waits for its completion; the load's tasks run on the scheduler given, if any.</summary>
        public LoadCompletedEventArgs Load(string symbol, bool back = false, object userData = null, TaskScheduler scheduler = null)
        {
            // TrySetResult lets a repeated completion pass without throwing.
            var done = new TaskCompletionSource<LoadCompletedEventArgs>();
            LoadChainCompletedEventHandler handler = (s, e) => done.TrySetResult(e);
            // The handler is attached before the load starts so an immediate completion is not
            // missed; back-loads use their own event.
            if (back) Engine.BackLoadChainCompleted += handler; else Engine.LoadChainCompleted += handler;
            Action load = () => { if (back) Engine.BackLoadChainAsync(symbol, userData); else Engine.LoadChainAsync(symbol); };
            // With a scheduler the load is started on it and waited on here.
            if (scheduler == null) load(); else Task.Factory.StartNew(load, CancellationToken.None, TaskCreationOptions.None, scheduler).Wait();
            // Fails the test if completion takes longer than 15 seconds.
            Assert.True(done.Task.Wait(15000), "the load did not complete");
            // Detached so handlers do not pile up across loads on the same host.
            if (back) Engine.BackLoadChainCompleted -= handler; else Engine.LoadChainCompleted -= handler;
            return done.Task.Result;
        }

        /// <summary>Loads the chain and waits until the engine's timer has calculated the option.</summary>
        public IInstrument LoadCalculated(string symbol, string option)
        {
            Assert.Null(Load(symbol).Error);
            // First the option must exist and have IVOnMid and ProbabilityITM_IV filled. Then
            // every option of the underlying must have PercentToDouble, taken as the whole chain
            // being calculated.
            WaitUntil(() => this[option] != null && !this[option].IVOnMid.Empty && !this[option].ProbabilityITM_IV.Empty);
            WaitUntil(() => DataSet.Instruments.OptionsForUnderlying(symbol).All(o => !o.PercentToDouble.Empty), "the whole chain");
            return this[option];
        }

        /// <summary>Values that move with the clock are compared within a tolerance, not by rounding.</summary>
        public static void Near(double expected, double actual, double tolerance) =>
            Assert.True(Math.Abs(expected - actual) <= tolerance, string.Format("{0} is not within {1} of {2}", actual, tolerance, expected));

        public static void WaitUntil(Func<bool> condition, string what = "", int milliseconds = 15000)
        {
            // Polls every 20 ms. The condition is checked before the deadline, so one that turns
            // true at the last poll still passes.
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The engine is disposed before the previous context is restored.
            Engine.Dispose();
            SynchronizationContext.SetSynchronizationContext(_previous);
        }
    }
}
