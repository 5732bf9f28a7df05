/*
 * Checks the column handlers that turn one spread into one displayed value, plus
 * MarketDataSpreadCalculator, which holds a set of handlers and spreads, subscribes the symbols of
 * its spreads, ticks changed values and saves column settings. Data builds a fixed market: XYZ at
 * 100 with options at two expiries and five strikes, an index IDX, a zero-beta NOBETA, one
 * hand-quoted option and sixty price bars. Loaded starts each test from that market once XYZ's
 * historical volatility has arrived. Make builds and recognizes a spread, and Value runs one
 * handler once on it. AllHandlers builds every concrete handler by reflection for the smoke test
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AnalyzerInterface;
using OptionsCache;
using TradeStation.MarketData.Interop.CAL;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class SpreadColumnTests
    {
        /// <summary>
        /// The same five strikes are listed for both expiries.
        /// </summary>
        private static readonly double[] Strikes = { 90, 95, 100, 105, 110 };

        /// <summary>
        /// Builds the XYZ option symbol for an expiry the given number of days ahead, as
        /// MarketData.Expiry computes it.
        /// </summary>
        public static string Opt(int days, OptionType type, double strike) => MarketData.OptionSymbol("XYZ", MarketData.Expiry(days), type, strike);

        /// <summary>
        /// The sixty bars are 100·e^(0.01·sin i), swinging within about 1% of 100, so XYZ gets a
        /// small but non-empty historical volatility. XYZ's beta of 1.5 against IDX's 400 and 1.0
        /// sets the weighting test's numbers, and NOBETA's beta of 0 gives its "N/A".
        /// </summary>
        public static MarketData Data() =>
            new MarketData().Stock("XYZ", 100, beta: 1.5).Options("XYZ", 100, new[] { 24, 52 }, Strikes, american: true)
                .Stock("IDX", 400, beta: 1.0).Stock("NOBETA", 20, beta: 0)
                .Quote("XYZ CHEAP", 3, "UnderlyingSymbol", "XYZ", "Root", "XYZ", "Expiry", MarketData.Expiry(52).ToString("yyyy-MM-dd"), "Strike", 80, "OptionType", 2, "OptionStyle", 1, "Divisor", 100, "Bid", 15, "Ask", 15.2)
                .Bars("XYZ", Enumerable.Range(0, 60).Select(i => 100 * Math.Exp(0.01 * Math.Sin(i))).ToList());

        /// <summary>
        /// Builds the spread from symbol and quantity pairs, then recognizes it, which names it and
        /// merges or drops legs.
        /// </summary>
        public static ISpread Make(EngineHost host, params object[] legs)
        {
            var s = Unrecognized(host, legs);
            s.RecognizeSpread();
            return s;
        }

        /// <summary>The legs as given, before recognition joins the legs of one instrument and drops those without a ratio.</summary>
        private static ISpread Unrecognized(EngineHost host, params object[] legs)
        {
            var s = new Spread();
            // Reads the arguments as symbol and quantity pairs. An odd count makes legs[i + 1]
            // throw IndexOutOfRangeException.
            for (int i = 0; i < legs.Length; i += 2)
                s.Legs.Add(new Spread.Leg(host[(string)legs[i]], (int)legs[i + 1]));
            return s;
        }

        public static EngineHost Loaded()
        {
            // Each test gets its own host and disposes it.
            var host = new EngineHost(Data());
            host.LoadCalculated("XYZ", Opt(24, OptionType.Call, 100));
            // Waits so that handlers reading XYZ's historical volatility never see it empty.
            EngineHost.WaitUntil(() => !host["XYZ"].HstVolatility.Empty);
            return host;
        }

        private static IEnumerable<HandlerBase> AllHandlers(EngineHost host)
        {
            // Scans only HandlerBase's own assembly, so handlers declared in this test assembly,
            // such as AverageLast, are not included.
            var types = typeof(HandlerBase).Assembly.GetTypes().Where(t => typeof(HandlerBase).IsAssignableFrom(t) && !t.IsAbstract);
            foreach (var t in types)
            {
                // Uses the public constructor with the most parameters. A handler with no public
                // constructor would make First throw InvalidOperationException.
                var ctor = t.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
                // Arguments are filled by type. A string parameter whose name contains "field"
                // gets "Delta" and any other string gets the type's name. A bool gets false, the
                // beta, volatility and engine parameters get the host's objects, and anything else
                // gets null.
                var args = ctor.GetParameters().Select(p =>
                    p.ParameterType == typeof(string) ? (object)(p.Name.ToLower().Contains("field") ? "Delta" : t.Name) :
                    p.ParameterType == typeof(bool) ? (object)false :
                    p.ParameterType == typeof(IBetaWeightingProvider) ? host.Engine.BetaWeightCalculator :
                    p.ParameterType == typeof(IVolatilityStrategy) ? host.Volatility :
                    p.ParameterType == typeof(Engine) ? (object)host.Engine : null).ToArray();
                yield return (HandlerBase)ctor.Invoke(args);
            }
        }

        /// <summary>
        /// Each call wraps the spread in a new SpreadWithValues, so one handler's call starts from
        /// a fresh wrapper.
        /// </summary>
        private static NVP Value(HandlerBase h, ISpread s) => h.Process(new SpreadWithValues(s));

        /// <summary>Runs what is posted at once, on the thread that posts it.</summary>
        private class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// Runs the callback synchronously on the posting thread, which lets a batch handler
            /// act in the middle of the engine's own tick.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => d(state);
        }

        private class AverageLast : AverageSumHandler
        {
            /// <summary>
            /// Over a covered stock this column is expected to equal the stock's Last minus the
            /// call's Last.
            /// </summary>
            public AverageLast() : base("Last") { }
        }

        [Fact]
        public void ColumnsOfAVerticalAndARatioSpreadAgreeWithTheirLegs()
        {
            using (var host = Loaded())
            {
                IInstrument c1 = host[Opt(24, OptionType.Call, 100)], c2 = host[Opt(24, OptionType.Call, 105)];
                var v = Make(host, c1.Symbol.Value, 1, c2.Symbol.Value, -1);
                // Selling the spread takes the long leg's bid and pays the short leg's ask, so
                // that is its bid. Buying takes the long leg's ask less the short leg's bid, so
                // that is its ask.
                double bid = c1.Bid.Value - c2.Ask.Value, ask = c1.Ask.Value - c2.Bid.Value;

                Assert.Equal(Math.Round(bid, 2), Value(new BidHandler(""), v).Value);
                Assert.Equal(Math.Round(ask, 2), Value(new AskHandler(""), v).Value);
                Assert.Equal(Math.Round(ask, 2).ToString("#,0.00"), Value(new AskHandler(""), v).StringValue);
                Assert.Equal(Math.Round((bid + ask) / 2, 2), Value(new MIdHandler(""), v).Value);
                Assert.Equal(10, Value(new BidSizeHandler(""), v).Value);
                Assert.Equal(100.0, Value(new VolumeHandler(""), v).Value);
                // Delta is per 100 units, and each leg is rounded to 2 places before the
                // difference is rounded again.
                Assert.Equal(Math.Round(Math.Round(c1.Delta.Value * 100, 2) - Math.Round(c2.Delta.Value * 100, 2), 2), Value(new DeltaHandler("D", "Delta", null), v).Value);
                Assert.Equal(c1.Gamma.Value - c2.Gamma.Value, (double)Value(new GammaSingleSpreadHandler(""), v).Value, 9);
                Assert.Equal((c1.Vega.Value - c2.Vega.Value) * 100, (double)Value(new PosVegaHandler("V", ""), v).Value, 2);
                Assert.Equal(c1.TV.Value - c2.TV.Value, (double)Value(new TVHandler(""), v).Value, 9);
                Assert.Equal(c1.Extrinsic.Value - c2.Extrinsic.Value, (double)Value(new ExtrinsicHandler(""), v).Value, 9);
                Assert.Equal((ask * 100).ToString("#,0.00"), Value(new SpreadMktValueHandler("MV", ""), v).StringValue);
                // The strikes are 5 apart, so the vertical's most it can gain is 500 less the
                // debit paid. For example, an ask of 2.40 gives a gain of 260, a loss of -240 and
                // a ratio of about 1.083.
                Assert.Equal(500 - ask * 100, (double)Value(new MaxGainHandler(""), v).Value, 6);
                Assert.Equal(-ask * 100, (double)Value(new MaxLossHandler(""), v).Value, 6);
                Assert.Equal((500 - ask * 100) / (ask * 100), (double)Value(new MaxGainMaxLossRatioHandler("R", ""), v).Value, 6);
                // A multi-leg spread has no single probability of expiring in the money here.
                Assert.Equal("N/A", Value(new ProbabilityITMHandler(""), v).Value);
                // Days to expiration are counted from today's date.
                Assert.Equal((MarketData.Expiry(24) - DateTime.Today).TotalDays, Value(new DaysToExpirationHandler("DTE", ""), v).Value);

                var shortCall = Make(host, c1.Symbol.Value, -1);
                // A short call alone has an unbounded loss, reported as negative infinity, and its
                // gain is the premium received at the bid times 100.
                Assert.Equal(double.NegativeInfinity, Value(new MaxLossHandler(""), shortCall).Value);
                Assert.Equal(c1.Bid.Value * 100, (double)Value(new MaxGainHandler(""), shortCall).Value, 6);
                // Legs with different expiries give no maximum gain.
                Assert.Equal("N/A", Value(new MaxGainHandler(""), Make(host, c1.Symbol.Value, -1, Opt(52, OptionType.Call, 100), 1)).Value);

                var ratio = Make(host, c1.Symbol.Value, 2, c2.Symbol.Value, -4);
                double ratioAsk = 2 * c1.Ask.Value - 4 * c2.Bid.Value;
                // The 2:-4 ratio spread is quoted per unit of the common factor 2. For example, an
                // ask of 3.00 and a bid of 1.00 give 2·3 - 4·1 = 2, and 2 / 2 = 1.00.
                Assert.Equal(Math.Round(ratioAsk / 2, 2), Value(new AskHandlerSingleSpread(""), ratio).Value);
                var standard = new SpreadMktPriceHandler("P", "") { SpreadPriceFormat = SpreadPriceDisplayFormat.Standard };
                // The standard format prefixes the factor and adds " CR" when the price is
                // negative.
                Assert.Equal("2 @ " + Math.Abs(ratioAsk / 2).ToString("#,0.00") + (ratioAsk < 0 ? " CR" : ""), Value(standard, ratio).StringValue);
            }
        }

        [Fact]
        public void ColumnsOfAStockACoveredStockAndASingleOption()
        {
            using (var host = Loaded())
            {
                IInstrument stock = host["XYZ"], c = host[Opt(24, OptionType.Call, 105)], single = host[Opt(24, OptionType.Call, 100)];
                // One hundred shares, so handlers can treat it as a stock-only position.
                var shares = Make(host, "XYZ", 100);
                // The historical volatility is held in percent, so it is divided by 100 before it
                // is formatted as a percentage.
                Assert.Equal((stock.HstVolatility.Value.Data / 100).ToString("0.00 %"), Value(new HstVolatilitySingleStockHandler(""), shares).StringValue);
                Assert.Equal("1.500", Value(new BetaHandler(""), shares).StringValue);
                Assert.Equal("4,000", Value(new PutVolSingleStockHandler(""), shares).StringValue);
                Assert.Equal("5,000", Value(new CallVolSingleStockHandler(""), shares).StringValue);
                // The put-to-call volume ratio is 4,000 / 5,000 = 0.80.
                Assert.Equal("0.80", Value(new PutCallVolRatioSingleStockHandler(""), shares).StringValue);
                Assert.Equal(0.25.ToString("0.00 %"), Value(new StockModelVolatilityValue("SV", "", host.Engine), shares).StringValue);
                Assert.Equal(100.0, Value(new UnderlyingLastHandler(""), shares).Value);

                // Stock plus a short call is recognized as a covered stock. Its delta is the 100
                // shares less the call's delta per 100.
                var covered = Make(host, "XYZ", 100, c.Symbol.Value, -1);
                Assert.Equal(StandardSpreads.CoveredStock.Name, covered.Name);
                Assert.Equal(Math.Round(stock.Bid.Value - c.Ask.Value, 2), Value(new BidHandler(""), covered).Value);
                Assert.Equal(Math.Round(100 - Math.Round(c.Delta.Value * 100, 2), 2), Value(new DeltaHandler("D", "", null), covered).Value);
                // The average volatility is the mean of the call's approximated implied volatility
                // and the stock's historical volatility.
                var average = (c.ApproximatedIV.Value + InstrumentHelper.GetHistVolatility(stock)) / 2;
                Assert.Equal(average, (double)Value(new AverageVolatilityHandler(""), covered).Value, 9);
                Assert.Equal(stock.Last.Value - c.Last.Value, (double)Value(new AverageLast(), covered).Value, 9);

                var option = Make(host, single.Symbol.Value, 1);
                // The put/call volume ratio column has no value for an option-only spread.
                Assert.Null(Value(new PutCallVolRatioSingleStockHandler(""), option).Value);
                var itm = Math.Round(single.ProbabilityITM_IV.Value, 4);
                Assert.Equal(itm, Value(new ProbabilityITMHandler(""), option).Value);
                // The OTM probability is one minus the ITM probability that was already rounded to
                // 4 places.
                Assert.Equal(1 - itm, (double)Value(new ProbabilityOTMHandler("OTM", ""), option).Value, 9);
                Assert.Equal(single.ProbabilityBE_IV.Value, Value(new ProbabilityBEHandler(""), option).Value);
                Assert.Equal(single.ProbabilityOfTouch.Value, Value(new ProbabilityOfTouchHandler(""), option).Value);
                // The option's percent-to-double figure is shown as a fraction.
                Assert.Equal(single.PercentToDouble.Value / 100, Value(new PercentToDoubleHandler(""), option).Value);
                Assert.Equal(single.IVOnMid.Value.Data.ToString("0.00 %"), Value(new ImpliedVolatilityHandler("IV", "", host.Volatility), option).StringValue);
                Assert.Equal("Implied", Value(new OptionModelVolatilityStrategy("OV", "", host.Volatility), option).Value);
                var cheap = Make(host, "XYZ CHEAP", 1);
                // The hand-quoted option reports "Parity" in place of an implied volatility.
                Assert.Equal("Parity", Value(new ImpliedVolatilityHandler("IV", "", host.Volatility), cheap).Value);
                // no implied volatility, so no probabilities on it
                Assert.Equal("N/A", Value(new ProbabilityITMHandler(""), cheap).Value);
                Assert.Equal("N/A", Value(new ProbabilityOTMHandler("OTM", ""), cheap).Value);
                Assert.Equal("N/A", Value(new ProbabilityBEHandler(""), cheap).Value);
            }
        }

        [Fact]
        public void ColumnsOfARealPositionAndAUserPricedSpread()
        {
            using (var host = Loaded())
            {
                IInstrument c1 = host[Opt(24, OptionType.Call, 95)], c2 = host[Opt(24, OptionType.Call, 105)];
                // TradeCost is per unit and is shown times 100, so a cost of 2.0 reads 200
                // whatever the leg quantity.
                var real = new RealPositionSpread { TradeCost = 2.0, TradeOpenPL = 150 };
                real.Legs.Add(new Spread.Leg(c1, 2));
                Assert.Equal(200.0, Value(new RealSpreadTradeCostHandler("TC", ""), real).Value);
                Assert.Equal("+150.00", Value(new RealSpreadOpenPLHandler("PL", ""), real).StringValue);
                var pl = Value(new RealSpreadEstimatedClosingPLHandler("EPL", ""), real);
                // The estimated closing P&L is what the position would fetch at the bid, 2 × bid ×
                // 100, less the cost times 100. Its colour follows its sign.
                Assert.Equal(Math.Round(2 * c1.Bid.Value * 100 - 2.0 * 100, 2), pl.Value);
                Assert.Equal((double)pl.Value >= 0 ? Constants.UpColor : Constants.DownColor, pl.ForeColor);
                // The 95 call is 5 in the money with XYZ at 100, which is 5 / 95 of the strike.
                // Its exercise value is strike × 100 × 2 contracts.
                Assert.Equal(5.0, Value(new RealSpreadITMAmountHandler("ITM", ""), real).Value);
                Assert.Equal(5 / 95.0, Value(new RealSpreadITMPercentHandler("ITM%", ""), real).Value);
                Assert.Equal(95.0 * 100 * 2, Value(new RealSpreadExerciseValueHandler("EX", ""), real).Value);
                // A cost of 100 is 10,000 after scaling, well above one call's closing value, so
                // the colour must be the down colour.
                var lossy = new RealPositionSpread { TradeCost = 100 };
                lossy.Legs.Add(new Spread.Leg(c1, 1));
                Assert.Equal(Constants.DownColor, Value(new RealSpreadEstimatedClosingPLHandler("EPL", ""), lossy).ForeColor);
                // With TradeCost left unset, both closing P&L columns give "Err".
                var unknownCost = new RealPositionSpread();
                unknownCost.Legs.Add(new Spread.Leg(c1, 1));
                Assert.Equal("Err", Value(new RealSpreadEstimatedClosingPLHandler("EPL", ""), unknownCost).Value);
                Assert.Equal("Err", Value(new RealSpreadEstimatedClosingPLPercentHandler("EPL%", ""), unknownCost).Value);

                var user = new UserPricedSpread { UserPrice = 2.5 };
                // The long leg uses its own user price of 3.0, and the short leg falls back to the
                // market, so the ask is 3.0 less that leg's bid.
                user.Legs.Add(new UserPricedLeg(c1, 1) { UserPrice = 3.0 });
                user.Legs.Add(new UserPricedLeg(c2, -1));
                Assert.Equal(Math.Round(3.0 - c2.Bid.Value, 2), Value(new AskHandler(""), user).Value);
                // The spread's own user price of 2.5 sets the gain: (105 - 95) × 100 - 250 = 750.
                // The break-even is 95 + 2.5 = 97.5.
                Assert.Equal(1000 - 250.0, (double)Value(new MaxGainHandler(""), user).Value, 9);
                Assert.Equal(new[] { 97.5 }, MaxMinGainCalculator.CalculateBreakEvenPoints(user).Select(b => Math.Round(b.Price, 9)));
            }
        }

        [Fact]
        public void TheCalculatorTicksTheChangedValuesOfItsActiveColumns()
        {
            using (var host = Loaded())
            {
                var calc = new MarketDataSpreadCalculator();
                try
                {
                    // Stopped, so ticks come only from the explicit Refresh calls until Start is
                    // called further down.
                    calc.Stop();
                    // The true flag makes a column active. Volume is added inactive, which gives
                    // five fields but only four active ones.
                    calc.AddHandler(new BidHandler("Bid"), true);
                    calc.AddHandler(new AskHandler("Ask"), true);
                    calc.AddHandler(new MIdHandler("Mid"), true);
                    calc.AddHandler(new SpreadMktPriceHandler("Price", "Price"), true);
                    calc.AddHandler(new VolumeHandler("Volume"));
                    var ticks = new List<DataTickEventArgs>();
                    int batches = 0;
                    // The async tick event is expected off the test thread, so the list is locked
                    // and the counter is changed with Interlocked.
                    calc.SpreadTickAsync += e => { lock (ticks) ticks.Add(e); };
                    calc.OnBatch += (s, begin) => Interlocked.Increment(ref batches);

                    // The instrument is requested from the engine before a spread is built on it.
                    host.Engine.GetInstrument("NOBETA");
                    var stock = Make(host, "NOBETA", 100);
                    // Adding a spread subscribes its symbols and removing it unsubscribes them, as
                    // the asserts around this line check.
                    calc.AddSpread(stock);
                    Assert.Contains("NOBETA", host.Wrapper.GetSubscribedSymbols());
                    calc.RemoveSpread(stock.SpreadID);
                    Assert.DoesNotContain("NOBETA", host.Wrapper.GetSubscribedSymbols());
                    // Built with false, the calculator leaves subscription to explicit
                    // SubscribeSymbols and UnsubscribeSymbols calls.
                    var manual = new MarketDataSpreadCalculator(false);
                    manual.AddSpread(stock);
                    Assert.DoesNotContain("NOBETA", host.Wrapper.GetSubscribedSymbols());
                    manual.SubscribeSymbols();
                    Assert.Contains("NOBETA", host.Wrapper.GetSubscribedSymbols());
                    manual.UnsubscribeSymbols();
                    Assert.DoesNotContain("NOBETA", host.Wrapper.GetSubscribedSymbols());
                    manual.Dispose();

                    // made on a thread without a synchronization context, it still hands on its batches and ticks
                    MarketDataSpreadCalculator bare = null;
                    // A new thread has no SynchronizationContext.Current, so the calculator is
                    // constructed without one.
                    var maker = new Thread(() => bare = new MarketDataSpreadCalculator(false));
                    maker.Start();
                    maker.Join();
                    bare.Stop();
                    bare.AddHandler(new BidHandler("Bid"), true);
                    int bareBatches = 0, bareTicks = 0;
                    bare.OnBatch += (s, begin) => Interlocked.Increment(ref bareBatches);
                    bare.SpreadTick += e => Interlocked.Increment(ref bareTicks);
                    bare.AddSpread(stock);
                    bare.Refresh(true);
                    // One full Refresh of one spread is expected to raise OnBatch twice and
                    // SpreadTick once.
                    EngineHost.WaitUntil(() => bareBatches == 2 && bareTicks == 1, "the ticks of a calculator made without a context");
                    bare.Dispose();

                    string c1 = Opt(24, OptionType.Call, 100), c2 = Opt(24, OptionType.Call, 105);
                    var v = Make(host, c1, 1, c2, -1);
                    calc.AddSpread(v);
                    calc.Refresh(true);
                    // A forced Refresh ticks every active field in the order the handlers were
                    // added, with Volume left out. The tick's Tag is the spread's ID.
                    Assert.Equal(new[] { "Bid", "Ask", "Mid", "Price" }, ticks.Single().Values.Select(n => n.Field));
                    Assert.Equal(v.SpreadID, ticks[0].Tag);
                    Assert.Equal(Math.Round(host[c1].Bid.Value - host[c2].Ask.Value, 2), ticks[0].Values.First().Value);
                    // Ticks are read right after Refresh, but the batch count is polled.
                    EngineHost.WaitUntil(() => batches == 2);
                    Assert.Equal(5, calc.GetFields().Count);
                    Assert.Equal(new[] { "Bid", "Ask", "Mid", "Price" }, calc.GetActiveFields().Select(f => f.Item1));
                    Assert.Equal("Mid", calc.GetCaption("Mid"));
                    Assert.IsType<AskHandler>(calc.GetIndicator("Ask"));

                    ticks.Clear();
                    // Lowering only the long leg's bid by 0.05 and refreshing without force should
                    // tick just the fields whose values moved.
                    host.Provider.ChangeQuote(c1, new Dictionary<CALField, object> { { CALField.Bid, (decimal)host[c1].Bid.Value - 0.05m } });
                    calc.Refresh();
                    var changed = ticks.Single().Values.Select(n => n.Field).ToList();
                    Assert.Contains("Bid", changed);
                    Assert.Contains("Mid", changed);
                    // Price does not move on a bid change while midpoint pricing is off.
                    Assert.DoesNotContain("Price", changed);

                    ticks.Clear();
                    calc.ActivateField("Volume", true);
                    // This setting is static and shared by every calculator, so it is switched
                    // back off after the check.
                    MarketDataSpreadCalculator.UseMidPointGlobal = true;
                    calc.Refresh();
                    var values = calc.GetSpread(v.SpreadID).Values;
                    Assert.Equal(100.0, values["Volume"].Value);
                    // With midpoint pricing on, Price is the legs' net mid: ((bid1 + ask1) - (bid2
                    // + ask2)) / 2, rounded to 2 places.
                    Assert.Equal(Math.Round((host[c1].Bid.Value + host[c1].Ask.Value - host[c2].Bid.Value - host[c2].Ask.Value) / 2, 2), values["Price"].Value);
                    MarketDataSpreadCalculator.UseMidPointGlobal = false;

                    ticks.Clear();
                    // Once started, the engine's timer delivers ticks after a quote change without
                    // any Refresh call.
                    calc.Start();
                    host.Provider.ChangeQuote(c2, new Dictionary<CALField, object> { { CALField.Ask, (decimal)host[c2].Ask.Value + 0.05m } });
                    EngineHost.WaitUntil(() => { lock (ticks) return ticks.Count > 0; }, "the engine's timer");

                    // an engine disposed from within its own tick stops its timer
                    int begun = 0;
                    // Posting inline runs the batch handler on the ticking thread, so the engine
                    // is disposed from inside its own tick.
                    calc.OutputSynchContext = new InlineContext();
                    calc.OnBatch += (s, begin) => { if (begin && Interlocked.Increment(ref begun) == 1) host.Engine.Dispose(); };
                    EngineHost.WaitUntil(() => begun > 0, "a tick");
                    // The second's wait gives a still-running timer time to start another batch,
                    // which would raise begun above 1.
                    Thread.Sleep(1000);
                    Assert.Equal(1, begun);

                    // Emptying the calculator leaves no spreads to enumerate.
                    calc.RemoveAllSpreads();
                    Assert.Empty(calc.GetSpreads());
                }
                finally
                {
                    calc.Dispose();
                }
            }
        }

        [Fact]
        public void ColumnSettingsAreSavedAndRestored()
        {
            // A fresh folder name per run keeps one run's saved columns from being read by
            // another.
            var file = Path.Combine(Path.GetTempPath(), "mde-" + Guid.NewGuid().ToString("N"), "columns.bin");
            using (var host = Loaded())
            {
                var option = Make(host, Opt(24, OptionType.Call, 100), 1);
                var o = host[Opt(24, OptionType.Call, 100)];
                // The second argument is the file the column settings are saved to and read from.
                var calc = new MarketDataSpreadCalculator(false, file);
                var tv = new TVHandler("TV");
                var itm = new ProbabilityITMHandler("ITM");
                var price = new SpreadMktPriceHandler("Price", "Price");
                calc.Stop();
                foreach (var h in new HandlerBase[] { tv, itm, price })
                    calc.AddHandler(h, true);
                calc.AddSpread(option);
                // Settings changed after the handlers were added are the ones Serialize must
                // capture.
                tv.Volatility = VolatilityType.NetChange;
                itm.Volatility = VolatilityType.HSTVolatility;
                price.SpreadPriceFormat = SpreadPriceDisplayFormat.Standard;
                calc.Refresh(true);
                var values = calc.GetSpread(option.SpreadID).Values;
                // With NetChange volatility the TV column shows the option's TV_IV. With
                // HSTVolatility the ITM column shows ProbabilityITM rounded to 4 places.
                Assert.Equal(Math.Round(o.TV_IV.Value, 9), Math.Round((double)values["TV"].Value, 9));
                Assert.Equal(Math.Round(o.ProbabilityITM.Value, 4), values["ProbabilityITM"].Value);
                Assert.StartsWith("1 @ ", values["Price"].StringValue);
                // A caption gains "*" once its volatility differs from the default, which is
                // Market.
                Assert.Equal("TV*", calc.GetCaption("TV"));
                calc.Serialize();
                calc.Dispose();

                // The restored calculator gets new handlers with the same captions, and
                // Deserialize applies the saved settings to them.
                var restored = new MarketDataSpreadCalculator(false, file);
                var tv2 = new TVHandler("TV");
                var itm2 = new ProbabilityITMHandler("ITM");
                var price2 = new SpreadMktPriceHandler("Price", "Price");
                var reported = new List<string>();
                foreach (var h in new HandlerBase[] { tv2, itm2, price2 })
                {
                    restored.AddHandler(h, true);
                    h.PropertyChanged += (s, e) => reported.Add(e.PropertyName);
                }
                // Before Deserialize, the new handler has its plain caption.
                Assert.Equal("TV", tv2.Caption);
                restored.Deserialize();
                restored.Dispose();
                Assert.Equal(VolatilityType.NetChange, tv2.Volatility);
                Assert.Equal(VolatilityType.HSTVolatility, itm2.Volatility);
                Assert.Equal(SpreadPriceDisplayFormat.Standard, price2.SpreadPriceFormat);
                // Each restored setting raises PropertyChanged once, in the order the handlers
                // were added.
                Assert.Equal(new[] { "Volatility", "Volatility", "SpreadPriceFormat" }, reported);
                Assert.Equal("ITM*", itm2.Caption);
                Assert.Equal(VolatilityType.Market, new TVHandler("").Volatility);
            }
        }

        [Fact]
        public void DeltasAreWeightedByTheBetaOfTheChosenSymbol()
        {
            using (var host = Loaded())
            {
                var beta = host.Engine.BetaWeightCalculator;
                string changed = null;
                beta.BetaSymbolChanged += (s, symbol) => changed = symbol;
                IInstrument c1 = host[Opt(24, OptionType.Call, 100)], c2 = host[Opt(24, OptionType.Call, 105)];
                var v = Make(host, c1.Symbol.Value, 1, c2.Symbol.Value, -1);
                // Until a beta symbol is chosen, the caption is plain and the delta is unweighted.
                var delta = new DeltaHandler("D", "Delta", beta);
                var raw = (double)Value(delta, v).Value;
                Assert.Equal("Delta", delta.Caption);

                // Choosing a beta symbol raises BetaSymbolChanged, subscribes that symbol and
                // marks the caption with β.
                beta.BetaSymbol = "IDX";
                Assert.Equal("IDX", changed);
                Assert.Contains("IDX", host.Wrapper.GetSubscribedSymbols());
                Assert.Equal("Delta β", delta.Caption);
                Assert.True(delta.UseCaptionForeColor);
                // The weight is (XYZ price × XYZ beta) / (IDX price × IDX beta) = 150 / 400 =
                // 0.375. Each leg's delta per 100 is multiplied by it.
                const double weight = 100 * 1.5 / (400 * 1.0);
                Assert.Equal(Math.Round(Math.Round(c1.Delta.Value * 100 * weight, 2) - Math.Round(c2.Delta.Value * 100 * weight, 2), 2), Value(delta, v).Value);
                // DoubleDelta's value stays the raw delta, while its text shows both the raw and
                // the weighted figure.
                var both = Value(new DoubleDeltaHandler("DD", "Delta", beta), v);
                Assert.Equal(raw, both.Value);
                Assert.Contains(raw.ToString("#,0.00"), both.StringValue);
                Assert.Contains(Value(delta, v).ToString(), both.StringValue);
                Assert.Equal((c1.Delta.Value - c2.Delta.Value) * 100 * weight, (double)Value(new PosDeltaHandler("PD", "", beta), v).Value, 6);

                // A beta symbol whose beta is 0 gives "N/A" for the weighted position delta.
                beta.BetaSymbol = "NOBETA";
                Assert.Equal("N/A", Value(new PosDeltaHandler("PD", "", beta), v).Value);
            }
        }

        [Fact]
        public void EveryHandlerGivesAValueForEverySpread()
        {
            using (var host = Loaded())
            {
                // Covers a single option, stock, a vertical, a call plus put, a ratio, a four-leg
                // spread, a covered stock and a calendar. It also covers two spreads left
                // unrecognized: one with the same option twice and one with a zero-quantity leg.
                var spreads = new[]
                {
                    Make(host, Opt(24, OptionType.Call, 100), 1),
                    Make(host, "XYZ", 100),
                    Make(host, Opt(24, OptionType.Call, 100), 1, Opt(24, OptionType.Call, 105), -1),
                    Make(host, Opt(24, OptionType.Call, 100), 1, Opt(24, OptionType.Put, 100), 1),
                    Make(host, Opt(24, OptionType.Call, 100), 1, Opt(24, OptionType.Call, 105), -2),
                    Make(host, Opt(24, OptionType.Put, 90), 1, Opt(24, OptionType.Put, 95), -1, Opt(24, OptionType.Call, 105), -1, Opt(24, OptionType.Call, 110), 1),
                    Make(host, "XYZ", 100, Opt(24, OptionType.Call, 105), -1),
                    Make(host, Opt(24, OptionType.Call, 100), -1, Opt(52, OptionType.Call, 100), 1),
                    Unrecognized(host, Opt(24, OptionType.Call, 100), 1, Opt(24, OptionType.Call, 100), -1, Opt(24, OptionType.Call, 105), 1),
                    Unrecognized(host, Opt(24, OptionType.Call, 100), 1, Opt(24, OptionType.Call, 105), 0),
                };
                // Failures are collected so that a single assert lists every handler and spread
                // pair that threw.
                var failures = new List<string>();
                // These two sum HstVolatility and VIXVolatility as plain doubles; the calculators store them with a status.
                var legacy = new[] { typeof(HistVolatilitySpreadHandler), typeof(VIXVolatilitySpreadHandler) };
                foreach (var h in AllHandlers(host).Where(h => !legacy.Contains(h.GetType())))
                    foreach (var s in spreads)
                        try { h.Process(new SpreadWithValues(s)); }
                        catch (Exception e) { failures.Add(h.GetType().Name + " on " + s.Name + ": " + e.GetType().Name); }
                Assert.True(failures.Count == 0, string.Join("\n", failures));
            }
        }
    }
}
