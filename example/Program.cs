// The caller's part of the engine, the plainest way: the market data stand-in over the files in data/,
// an instruments data set, Engine with a volatility strategy; load a chain, change a quote, read the values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AnalyzerInterface;
using MarketDataEngine;
using OptionsCache;
using TradeStation.MarketData.Interop;
using TradeStation.MarketData.Interop.CAL;

namespace Example
{
    /// <summary>Implied volatility for each option leg, historical volatility for the stock.</summary>
    internal class ImpliedAndHistoricalVolatility : IVolatilityStrategy, IStockVolatilityStrategy
    {
        public event DataChangedEventHandler DataChanged;

        /// <summary>
        /// Returns the object itself, so one instance serves as both the spread and the stock
        /// strategy.
        /// </summary>
        public IStockVolatilityStrategy StockVolStrategy => this;

        /// <summary>
        /// A null stock, or one whose historical volatility is empty or not Ok, gives
        /// double.MaxValue, the interface's "none" value; otherwise the percent field becomes a
        /// fraction, 25 giving 0.25.
        /// </summary>
        public double GetStockVolatilityValue(IInstrument stock) =>
            stock != null && InstrumentHelper.IsHistVolatilityOK(stock) ? InstrumentHelper.GetHistVolatility(stock) : double.MaxValue;

        public StockVolatilityTypeId GetStockVolatilityType(IInstrument stock) => StockVolatilityTypeId.Historical;

        public OptionVolatilityTypeId GetSpreadVolatilityType(ISpread spread) => OptionVolatilityTypeId.Implied;

        /// <summary>
        /// Option legs read implied volatility on the mid price: an empty field gives 0 with status
        /// Empty, and a filled one is returned with whatever status it carries. Other legs, such as
        /// the stock, take the historical value, and double.MaxValue becomes status Empty.
        /// </summary>
        public DataWithStatus<double, IVStatus> GetLegVolatility(OptionVolatilityTypeId type, ISpreadLeg leg)
        {
            if (leg.DataRow.IsOption())
                return leg.DataRow.IVOnMid.Empty ? new DataWithStatus<double, IVStatus>(0, IVStatus.Empty) : leg.DataRow.IVOnMid.Value;
            var v = GetStockVolatilityValue(leg.DataRow);
            return new DataWithStatus<double, IVStatus>(v, v == double.MaxValue ? IVStatus.Empty : IVStatus.OK);
        }

        /// <summary>
        /// Averages the legs: two OK legs at 0.30 and 0.20 give 0.25. With no legs the result is 0
        /// and Empty; otherwise the first leg whose status isn't OK becomes the result, so one
        /// unpriced leg blocks the whole spread.
        /// </summary>
        public DataWithStatus<double, IVStatus> GetSpreadVolatilityValue(OptionVolatilityTypeId type, ISpread spread)
        {
            var legs = spread.Legs.Select(l => GetLegVolatility(type, l)).ToList();
            if (legs.Count == 0 || legs.Any(v => v.Status != IVStatus.OK))
                return legs.Count == 0 ? new DataWithStatus<double, IVStatus>(0, IVStatus.Empty) : legs.First(v => v.Status != IVStatus.OK);
            return new DataWithStatus<double, IVStatus>(legs.Average(v => v.Data), IVStatus.OK);
        }

        public double GetSpreadVolatilityValue(ISpread spread, IInstrument underlying)
        {
            var v = GetSpreadVolatilityValue(GetSpreadVolatilityType(spread), spread);
            // The plain form for the models: any status other than OK becomes double.MaxValue.
            return v.Status == IVStatus.OK ? v.Data : double.MaxValue;
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The base SynchronizationContext runs posted callbacks on the thread pool; setting it
            // gives this console thread a context, where by default it has none.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            // The data folder is the first argument, else data beside the executable.
            var folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var provider = new CALMarketDataProvider(folder);
            var engine = new Engine(provider, new InstrumentsDataSet()) { VolatilityStrategy = new ImpliedAndHistoricalVolatility() };
            var rated = new ManualResetEventSlim();
            // Each rate the calculator reports is copied into the engine, and the signal records
            // that at least one has arrived, which the table below waits for.
            engine.RateCalculator.InterestRateChanged += rate => { engine.InterestRate = rate; rated.Set(); };

            var loaded = new ManualResetEventSlim();
            // Signalled whether the load succeeded or not; Error is null on success, so the
            // printed suffix is then empty.
            engine.LoadChainCompleted += (s, e) => { Console.WriteLine("Chain {0} loaded{1}", e.Symbol, e.Error == null ? "" : ": " + e.Error); loaded.Set(); };
            engine.LoadChainAsync("XYZ");
            // The chain is read only after the completion handler has run.
            loaded.Wait();
            Console.WriteLine("{0} options of {1}", engine.DataSet.Instruments.Values.Count(i => i.IsOption()), engine.LoadedSymbol);

            const string changed = "XYZ 16D C100";
            // The option is subscribed first; then the provider pushes a bid of 3.40 and an ask of
            // 3.60 for it, and the instrument is read back from the data set.
            engine.SubscribeInstruments(new[] { changed });
            provider.ChangeQuote(changed, new Dictionary<CALField, object> { { CALField.Bid, 3.40m }, { CALField.Ask, 3.60m } });
            var option = engine.DataSet.Instruments.BySymbol(changed);
            Console.WriteLine("{0} after the change: bid {1:0.00} ask {2:0.00}", changed, option.Bid.Value, option.Ask.Value);

            // The greeks table needs a rate, so wait for the first one, then let three timer
            // intervals pass (in milliseconds, as Thread.Sleep takes them) before reading values.
            rated.Wait();
            Thread.Sleep(3 * engine.TimerInterval);
            Console.WriteLine("Interest rate {0:0.00 %}", engine.InterestRate);
            Console.WriteLine("{0,-14} {1,8} {2,7} {3,7} {4,7} {5,7} {6,7}", "option", "IV", "delta", "gamma", "theta", "vega", "rho");
            // Options expiring within 20 days, sorted by strike and, at equal strikes, calls (1)
            // before puts (2). IV shows as a percent when OK, otherwise as the status name.
            foreach (var o in engine.DataSet.Instruments.Values.Where(i => i.IsOption() && i.Expiration.Value < DateTime.Today.AddDays(20)).OrderBy(i => i.Strike.Value).ThenBy(i => i.OptType.Value))
                Console.WriteLine("{0,-14} {1,8} {2,7:0.000} {3,7:0.000} {4,7:0.000} {5,7:0.000} {6,7:0.000}", o.Symbol.Value,
                    o.IVOnMid.Value.Status == IVStatus.OK ? o.IVOnMid.Value.Data.ToString("0.00 %") : o.IVOnMid.Value.Status.ToString(),
                    o.Delta.Value, o.Gamma.Value, o.Theta.Value, o.Vega.Value, o.Rho.Value);
            engine.Dispose();
        }
    }
}
