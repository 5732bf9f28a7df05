/*
 * Tests the engine's analysis paths on a vertical spread over a chain loaded by SpreadColumnTests.
 * The spread is long one 100 call and short one 105 call. The paths covered are synchronous and
 * asynchronous risk graphs, price slices, projected points and price ranges, the max gain and loss
 * columns, break-evens, and probability of profit. Each test opens its own EngineHost in a using
 * block, so the engine is disposed after the test. Expected values are built from the legs' quoted
 * bid, ask, TV and Delta and from the closed-form payoff. They are compared within tolerances
 * because time to expiration moves with the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AnalyzerInterface;
using AnalyzerInterface.Constant;
using OptionsCache;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class AnalysisTests
    {
        private static string Opt(int days, OptionType type, double strike) => SpreadColumnTests.Opt(days, type, strike);

        /// <summary>
        /// Expiration value of the long 100 call less the short 105 call, times 100 per contract.
        /// For example, price 103 gives (3 - 0) * 100 = 300, and any price at or above 105 caps at
        /// 500.
        /// </summary>
        private static double Payoff(double price) => (Math.Max(price - 100, 0) - Math.Max(price - 105, 0)) * 100;

        [Fact]
        public void TheRiskGraphOfAVerticalIsItsPayoffLessItsPriceAtExpiration()
        {
            using (var host = SpreadColumnTests.Loaded())
            {
                IInstrument c1 = host[Opt(24, OptionType.Call, 100)], c2 = host[Opt(24, OptionType.Call, 105)], xyz = host["XYZ"];
                var v = SpreadColumnTests.Make(host, c1.Symbol.Value, 1, c2.Symbol.Value, -1);
                // Debit to open: buy the 100 call at its ask and sell the 105 call at its bid,
                // times 100. The expiration curve should be Payoff less this.
                double cost = (c1.Ask.Value - c2.Bid.Value) * 100;
                // Two dates make two sets of points, today and the legs' end of trading; the
                // second set is checked against the payoff.
                var dates = new[] { DateTime.Now, c1.EndTradingTime.Value };
                var graphs = new List<Engine.GraphCompletedEventArgs>();
                // The handler can run off the test thread once the asynchronous graph is requested
                // below, so the list is locked both here and where it is counted.
                host.Engine.GraphCompleted += (s, e) => { lock (graphs) graphs.Add(e); };

                host.Engine.CalculateGraphSynch(xyz, dates, new[] { v }, "pl");
                var pl = graphs.Single();
                Assert.Equal("pl", pl.Tag);
                var data = pl.Data;
                Assert.Equal(2, data.Sets);
                // The asserts expect x to span 100/1.2 to 105*1.2 (about 83.33 to 126) in 300
                // points per set. The last point plus one step of (126 - 83.33)/300 reaches the
                // upper bound.
                EngineHost.Near(100 / 1.2, data.XData[0], 0.00005);
                EngineHost.Near(105 * 1.2, data.XData[299] + (105 * 1.2 - 100 / 1.2) / 300, 0.0005);
                // Indices 300 to 599 are the second set, the expiration date. Every 37th point is
                // checked, and z carries that date as a float OLE date.
                for (int i = 300; i < 600; i += 37)
                {
                    Assert.Equal((float)dates[1].ToOADate(), data.ZData[i]);
                    EngineHost.Near(Payoff(data.XData[i]) - cost, data.YData[i], 0.05);
                }
                var now = new OCCalcResults();
                Assert.True(host.Engine.CalculatePriceSlice(xyz, new[] { v }, dates[0], 100, now));
                // FindY(100, 0) reads set 0 (today) at price 100 and must agree with the slice
                // within one dollar.
                Assert.InRange(data.FindY(100, 0) - now.PnL, -1, 1);
                Assert.InRange(now.TV - (c1.TV.Value - c2.TV.Value) * 100, -1, 1);
                EngineHost.Near(now.TV - cost, now.PnL, 1e-6);
                Assert.InRange(now.Delta - (c1.Delta.Value - c2.Delta.Value) * 100, -1, 1);

                var projected = new OCCalcResults();
                // Projected point at expiration and price 103, so PnL must be 300 less the debit.
                Assert.True(host.Engine.GraphCalculator.CalculateProjectedPoint(v, dates[1], 103, host.Volatility, projected, false));
                EngineHost.Near(Payoff(103) - cost, projected.PnL, 1e-6);
                // One set of 100 points over 90 to 110 is a step of 0.2. So index 40 is 90 + 40 *
                // 0.2 = 98, and index 90 is 108.
                var range = new GraphData(1, 100);
                Assert.True(host.Engine.GraphCalculator.CalculatePnLForPriceRange(v, 90, 110, new[] { dates[1] }, host.Volatility, range, true));
                EngineHost.Near(98, range.XData[40], 0.00005);
                // In this range call the subtracted cost is each leg's mid, (bid + ask) / 2 of the
                // long less that of the short, times 100, not the ask/bid debit.
                EngineHost.Near(Payoff(108) - (c1.Bid.Value + c1.Ask.Value - c2.Bid.Value - c2.Ask.Value) / 2 * 100, range.YData[90], 0.05);
                // Passing both dates into the same GraphData leaves it with two sets, so index 190
                // is the second set's point at 108.
                Assert.True(host.Engine.GraphCalculator.CalculatePnLForPriceRange(v, 90, 110, dates, host.Volatility, range, true));
                Assert.Equal(2, range.Sets);
                EngineHost.Near(Payoff(108) - (c1.Bid.Value + c1.Ask.Value - c2.Bid.Value - c2.Ask.Value) / 2 * 100, range.YData[190], 0.05);

                // Two sets of the calculator's Points each. Index 300 falls in the expiration set,
                // so it must match the payoff at 107 less the debit.
                var atPrice = new GraphData(2, host.Engine.GraphCalculator.Points);
                Assert.True(host.Engine.CalculateGraphYValues(xyz, dates, new[] { v }, 107, atPrice));
                EngineHost.Near(Payoff(107) - cost, atPrice.YData[300], 0.05);

                // GraphType is set before the asynchronous request. Its result arrives through
                // GraphCompleted, hence the wait on the locked count.
                host.Engine.GraphCalculator.GraphType = ChartTypeId.Delta;
                host.Engine.CalculateGraphAsynch(xyz, new[] { dates[0] }, new[] { v }, "delta");
                EngineHost.WaitUntil(() => { lock (graphs) return graphs.Count == 2; });
                var delta = graphs[1].Data;
                // Picks the graph point whose x is nearest 100, then prices a slice at exactly
                // that x so the deltas compare at the same price.
                int at100 = Enumerable.Range(0, 300).OrderBy(i => Math.Abs(delta.XData[i] - 100)).First();
                var slice = new OCCalcResults();
                host.Engine.CalculatePriceSlice(xyz, new[] { v }, dates[0], delta.XData[at100], slice);
                EngineHost.Near(slice.Delta, delta.YData[at100], 0.005);

                // With no spreads the synchronous call still raises GraphCompleted, carrying null
                // Data.
                host.Engine.CalculateGraphSynch(xyz, dates, new ISpread[0], "none");
                Assert.Null(graphs[2].Data);
            }
        }

        [Fact]
        public void MaxGainLossColumnsOfSpreadsWithSeveralExpirationsAreNotAvailable()
        {
            using (var host = SpreadColumnTests.Loaded())
            {
                // Short 24-day call and long 52-day call at one strike. The expirations differ, so
                // max loss and both ratios read "N/A".
                var calendar = SpreadColumnTests.Make(host, Opt(24, OptionType.Call, 100), -1, Opt(52, OptionType.Call, 100), 1);
                var sw = new SpreadWithValues(calendar);
                Assert.Equal("N/A", new MaxLossHandler("").Process(sw).Value);
                Assert.Equal("N/A", new MaxGainMaxLossRatioHandler("R", "").Process(sw).Value);
                Assert.Equal("N/A", new MaxLossMaxGainRatioHandler("R", "").Process(sw).Value);

                IInstrument c1 = host[Opt(24, OptionType.Call, 100)], c2 = host[Opt(24, OptionType.Call, 105)];
                var v = SpreadColumnTests.Make(host, c1.Symbol.Value, 1, c2.Symbol.Value, -1);
                double ask = c1.Ask.Value - c2.Bid.Value;
                // For the vertical, max loss is the debit ask * 100 and max gain is the width 500
                // less it. For example, a 2.00 debit gives 200 / 300 ≈ 0.667.
                EngineHost.Near(ask * 100 / (500 - ask * 100), (double)new MaxLossMaxGainRatioHandler("R", "").Process(new SpreadWithValues(v)).Value, 1e-6);
                // The single break-even of this call debit spread is the lower strike plus the
                // debit. Rounding and RoundedComparer absorb floating error.
                Assert.Equal(new[] { 100 + ask }, MaxMinGainCalculator.CalculateBreakEvenPoints(v).Select(b => Math.Round(b.Price, 9)).Select(p => Math.Round(p, 9)).ToArray(), new RoundedComparer());
            }
        }

        /// <summary>
        /// Treats doubles within 1e-6 as equal. GetHashCode returns 0 for every value so near-equal
        /// values are never split by hash.
        /// </summary>
        private class RoundedComparer : IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-6;
            public int GetHashCode(double obj) => 0;
        }

        [Fact]
        public void ProbabilityOfProfitOverTheProjectedRange()
        {
            using (var host = SpreadColumnTests.Loaded())
            {
                IInstrument c1 = host[Opt(24, OptionType.Call, 100)], c2 = host[Opt(24, OptionType.Call, 105)];
                var v = SpreadColumnTests.Make(host, c1.Symbol.Value, 1, c2.Symbol.Value, -1);
                // Projected range 60 to 160 around spot 100, at 25% volatility and three standard
                // deviations, ending at the legs' expiration.
                var pop = new ProbabilityOfProfitCalculator(host.Engine)
                {
                    ProjectedStockPriceLow = 60, ProjectedStockPriceHigh = 160, CurrentStockPrice = 100, ProjectedStockVolatility = 0.25,
                    DateRequested = c1.EndTradingTime.Value, VolatilityStrategy = host.Volatility, StandardDeviations = 3,
                };
                var r = new ProbabilityResults();
                Assert.True(pop.Calculate(v, ref r));
                double breakEven = 100 + c1.Ask.Value - c2.Bid.Value, days = c1.EndTradingTime.Value.ToOADate() - DateTime.Now.ToOADate();
                // Driftless lognormal distance of the break-even from spot, ln(BE/100)/(σ√T). The
                // chance of finishing above it is 0.5·erfc(z/√2), i.e. 1 − Φ(z), allowed 0.03 for
                // the cell grid.
                double z = Math.Log(breakEven / 100) / (0.25 * Math.Sqrt(days / 365));
                Assert.InRange(r.ProbabilityOfProfit - 0.5 * MathNet.Numerics.SpecialFunctions.Erfc(z / Math.Sqrt(2)), -0.03, 0.03); // 200 cells over the range
                EngineHost.Near(1 - r.ProbabilityOfProfit, r.ProbabilityOfLoss, 1e-9);
                Assert.True(r.ExpectedProfit > 0 && r.ExpectedLoss < 0);
                EngineHost.Near(r.ExpectedProfit + r.ExpectedLoss, r.ExpectedResult, 1e-6);
                // For 110 against 100 the method is expected to return the same z-score form,
                // ln(1.1)/(0.25√T), with ln(1.1) ≈ 0.0953.
                EngineHost.Near(Math.Log(1.1) / (0.25 * Math.Sqrt(days / 365)), pop.CalculateProbabilityOfProjectedPrice(110, 100), 0.0005);

                // With the high bound at 0, below the low of 60, Calculate returns false.
                pop.ProjectedStockPriceHigh = 0;
                Assert.False(pop.Calculate(v, ref r));
            }
        }
    }
}
