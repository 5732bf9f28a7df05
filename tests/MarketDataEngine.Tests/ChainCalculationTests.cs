/*
 * Checks the engine's per-option calculations over synthetic chains built with MarketData. These
 * cover the timer-driven volatilities, greeks, intrinsic and extrinsic values and probabilities,
 * and how they follow settings, model and price changes and missing bids. The file also covers
 * historical volatility from bars, the volatility index, smile fitting, and the options statistics
 * of an underlying. Expected values come from running the same binomial routine directly through
 * Model or Price, or from OCTools closed forms, on spot 100 and the chain's 0.25 volatility.
 * Results arrive from the engine's timer, so most checks poll with EngineHost.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OCIndicators;
using OptionsCache;
using OptionsComplex2010;
using TradeStation.MarketData.Interop.CAL;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class ChainCalculationTests
    {
        /// <summary>
        /// 19 strikes from 60 to 150, step 5.
        /// </summary>
        private static readonly double[] WideStrikes = Enumerable.Range(12, 19).Select(i => 5.0 * i).ToArray();
        /// <summary>
        /// The 40-day 95 call, 5 in the money at spot 100.
        /// </summary>
        private static readonly string Call = MarketData.OptionSymbol("XYZ", MarketData.Expiry(40), OptionType.Call, 95);

        /// <summary>
        /// Expirations of nearDays and 40. The 252 closes cycle 100 to 104, and the bar implied
        /// volatility rises from 0.2002 by 0.001 per bar to 0.4512.
        /// </summary>
        private static MarketData WideChain(int nearDays = 10) =>
            new MarketData().Stock("XYZ", 100).Options("XYZ", 100, new[] { nearDays, 40 }, WideStrikes)
                .Bars("XYZ", Enumerable.Range(0, 252).Select(i => 100.0 + i % 5).ToList(), i => 0.2002 + i / 1000.0);

        /// <summary>
        /// Time left on a 365-day year, measured from now, so it shrinks while a test runs.
        /// </summary>
        private static double Years(IInstrument o) => (o.EndTradingTime.Value - DateTime.Now).TotalDays / 365;

        /// <summary>
        /// Prices the option as European on spot 100 with its own strike and time left. info is a
        /// bit set choosing which outputs the routine fills.
        /// </summary>
        private static OptionsComplexStruct Model(IInstrument o, double vol, int info)
        {
            var ocs = new OptionsComplexStruct { AssetPrice = 100, StrikePrice = o.Strike.Value, OptionType = o.OptType.Value == OptionType.Call ? OT.CALL : OT.PUT,
                OptionStyle = osTRC.EUROPEAN, Rate = MarketData.Rate, Volatility = vol, DaysToSettlement = Years(o) * 365, infoRequested = info };
            Binominal.OptionsComplex_RAR(ref ocs);
            return ocs;
        }

        [Fact]
        public void TheTimerCalculatesTheOptionValuesOfTheLoadedChain()
        {
            using (var host = new EngineHost(WideChain()))
            {
                var o = host.LoadCalculated("XYZ", Call);
                // Every output but IV, at the volatility the quotes were built from.
                var model = Model(o, MarketData.Vol, InfoRequested.ALL & ~InfoRequested.IV);
                double mid = (o.Bid.Value + o.Ask.Value) / 2, t = Years(o);

                EngineHost.Near(MarketData.Vol, o.IVOnMid.Value.Data, 0.0005);
                Assert.Equal(IVStatus.OK, o.Volatility.Value.Status);
                Assert.True(o.Volatility.Value.Data > o.IVOnMid.Value.Data, "the ask's volatility is above the mid's");
                EngineHost.Near(model.Delta, o.Delta.Value, 0.005);
                EngineHost.Near(model.Gamma, o.Gamma.Value, 0.0005);
                EngineHost.Near(model.Theta, o.Theta.Value, 0.0005);
                EngineHost.Near(model.OptionPrice, o.TV.Value, 0.005);
                EngineHost.Near(o.TV.Value, o.TV_IV.Value, 0.005);
                // The 95 call at spot 100 has intrinsic 5, so its extrinsic is the mid less 5.
                EngineHost.Near(5, o.Intrinsic.Value, 1e-9);
                EngineHost.Near(mid - 5, o.Extrinsic.Value, 1e-9);
                EngineHost.Near(OCTools.ProbabilityOfExpiring(OT.CALL, 100, 95, t, MarketData.Vol, MarketData.Rate), o.ProbabilityITM.Value, 0.0005);
                // Break-even for the probability is the strike plus the mid premium.
                EngineHost.Near(OCTools.ProbabilityOfExpiring(OT.CALL, 100, 95 + mid, t, MarketData.Vol, MarketData.Rate), o.ProbabilityBE.Value, 0.0005);
                EngineHost.Near(o.ProbabilityITM.Value, o.ProbabilityITM_IV.Value, 0.005);
                // The option is already in the money, so its probability of touch is exactly 1.
                Assert.Equal(1, o.ProbabilityOfTouch.Value);
                var otm = host[MarketData.OptionSymbol("XYZ", MarketData.Expiry(40), OptionType.Put, 90)];
                EngineHost.Near(OCTools.ProbabilityOfTouch(OT.PUT, 100, 90, Years(otm), MarketData.Vol, MarketData.Rate), otm.ProbabilityOfTouch.Value, 0.0005);
                // Raises spot by PercentToDouble percent; for example, 20 would make it 120. The
                // model price there must be twice today's.
                var doubled = Model(o, MarketData.Vol, InfoRequested.PL);
                doubled.AssetPrice = 100 * (1 + o.PercentToDouble.Value / 100);
                EngineHost.Near(2 * model.OptionPrice, Price(doubled), 0.005);

                var iv = host.Engine.CoreCalculator.CalculateOptionIV(o, model.OptionPrice);
                Assert.Equal(IVStatus.OK, iv.Status);
                EngineHost.Near(MarketData.Vol, iv.Data, 0.0005);
                // A price of 4.5 is under the intrinsic 5, so no volatility fits and the status
                // says so.
                Assert.Equal(IVStatus.Paridty_Long, host.Engine.CoreCalculator.CalculateOptionIV(o, 4.5).Status);

                // Without mid prices the extrinsic is taken from the ask, so every option of the
                // chain is polled until extrinsic equals ask less intrinsic.
                host.Engine.CoreCalculator.UseMidPrice = false;
                var chain = host.DataSet.Instruments.OptionsForUnderlying("XYZ").ToList();
                EngineHost.WaitUntil(() => chain.All(c => Math.Abs(c.Extrinsic.Value - (c.Ask.Value - c.Intrinsic.Value)) < 1e-9), "ask premium");
                // Delta then follows the volatility on the ask.
                EngineHost.Near(Model(o, o.Volatility.Value.Data, InfoRequested.DELTA).Delta, o.Delta.Value, 0.005);

                // Emptying IVOnMid lets the wait see the recalculation under Black-Scholes. The
                // quotes come from a European tree, so 0.25 is recovered within tolerance.
                o.IVOnMid.Empty = true;
                host.Engine.Model = PricingModelId.BlackScholes;
                EngineHost.WaitUntil(() => !o.IVOnMid.Empty, "model");
                EngineHost.Near(MarketData.Vol, o.IVOnMid.Value.Data, 0.0005);

                // Subscribing lets the quote change reach the engine; spot 101 lifts the 95 call's
                // intrinsic from 5 to 6.
                host.Engine.SubscribeInstruments(new[] { "XYZ" });
                host.Provider.ChangeQuote("XYZ", new Dictionary<CALField, object> { { CALField.Last, 101m }, { CALField.ClosePrice, 101m } });
                EngineHost.WaitUntil(() => o.Intrinsic.Value == 6, "price " + o.Intrinsic.Value);
                Assert.True(o.IVOnMid.Value.Data < 0.24, "the same price is a lower volatility above");
                // the break-even is the strike plus the premium paid, the ask here
                EngineHost.WaitUntil(() => Math.Abs(OCTools.ProbabilityOfExpiring(OT.CALL, 101, 95 + o.Ask.Value, Years(o), MarketData.Vol, MarketData.Rate) - o.ProbabilityBE.Value) < 0.0005, "break-even on the premium");
            }
        }

        /// <summary>
        /// The struct is passed by value, so the routine fills this copy and the caller's struct is
        /// left as it was.
        /// </summary>
        private static double Price(OptionsComplexStruct o)
        {
            Binominal.OptionsComplex_RAR(ref o);
            return o.OptionPrice;
        }

        [Fact]
        public void OptionsWithoutAMarketAreEmptiedAndUnfittablePricesCarryTheirStatus()
        {
            var expiry = MarketData.Expiry(40).ToString("yyyy-MM-dd");
            // An 80 call quoted at 15 to 15.2, below its intrinsic of 20, so no volatility fits.
            // Codes 2 and 2 match what Options writes for a European call.
            var data = WideChain()
                .Quote("XYZ CHEAP", 3, "UnderlyingSymbol", "XYZ", "Root", "XYZ", "Expiry", expiry, "Strike", 80, "OptionType", 2, "OptionStyle", 2, "Divisor", 100, "Bid", 15, "Ask", 15.2);
            using (var host = new EngineHost(data))
            {
                host.Load("XYZ");
                var cheap = host["XYZ CHEAP"];
                EngineHost.WaitUntil(() => !cheap.IVOnMid.Empty);
                Assert.Equal(IVStatus.Paridty_Long, cheap.IVOnMid.Value.Status);
                // An unfittable price carries its status with a volatility of 0.
                Assert.Equal(0, cheap.IVOnMid.Value.Data);
                var noBid = host[Call];
                EngineHost.WaitUntil(() => !noBid.TV.Empty);
                // Emptying the bid and changing the rate prompts a recalculation. The option
                // without a bid then has TV, Delta and Volatility emptied rather than kept.
                noBid.Bid.Empty = true;
                host.Engine.InterestRate = 0.031;
                EngineHost.WaitUntil(() => noBid.TV.Empty && noBid.Delta.Empty && noBid.Volatility.Empty, "the option without a bid emptied");
            }
        }

        [Fact]
        public void HistoricalVolatilityOfTheLatestClosesWarmsUpOverTwentyBars()
        {
            // 150 closes wobbling about 1% around 100 through exp(0.01 sin i).
            var closes = Enumerable.Range(0, 150).Select(i => 100 * Math.Exp(0.01 * Math.Sin(i))).ToList();
            // Annualised sample standard deviation, in percent, of the n − 1 log returns of the
            // last n closes on 252 trading days. For example, n = 100 uses 99 returns.
            Func<int, double> expected = n =>
            {
                var recent = closes.Skip(closes.Count - n).ToList();
                var r = recent.Skip(1).Select((c, i) => Math.Log(c / recent[i])).ToList();
                return Math.Sqrt(r.Sum(x => (x - r.Average()) * (x - r.Average())) / (r.Count - 1) * 252) * 100;
            };
            // NEW has only 10 bars, short of the 20-bar warm-up, and NONE has no bars at all.
            var data = new MarketData().Stock("XYZ", 100).Bars("XYZ", closes).Stock("NEW", 20).Bars("NEW", closes.Take(10).ToList()).Stock("NONE", 30);
            using (var host = new EngineHost(data))
            {
                host.Load("XYZ");
                EngineHost.WaitUntil(() => !host["XYZ"].HstVolatility.Empty);
                Assert.Equal(CalcStatus.Ok, host["XYZ"].HstVolatility.Value.Status);
                // With the default settings the engine's value matches the last 100 closes.
                EngineHost.Near(expected(100), host["XYZ"].HstVolatility.Value.Data, 1e-6);

                // Changing BarsBack recomputes asynchronously: first to the 50-close figure, then
                // back to 100.
                host.Engine.BarsBack = 50;
                Assert.Equal(50, host.Engine.BarsBack);
                EngineHost.WaitUntil(() => Math.Abs(host["XYZ"].HstVolatility.Value.Data - expected(50)) < 1e-6);
                host.Engine.BarsBack = 100;
                EngineHost.WaitUntil(() => Math.Abs(host["XYZ"].HstVolatility.Value.Data - expected(100)) < 1e-6);

                host.Load("NEW");
                EngineHost.WaitUntil(() => !host["NEW"].HstVolatility.Empty);
                Assert.Equal(CalcStatus.WarmingUp, host["NEW"].HstVolatility.Value.Status);
                host.Load("NONE");
                EngineHost.WaitUntil(() => !host["NONE"].HstVolatility.Empty);
                Assert.Equal(CalcStatus.NoData, host["NONE"].HstVolatility.Value.Status);
            }
        }

        [Fact]
        public void TheVolatilityIndexOfAFlatChainIsItsVolatilityAndNeedsTwoExpirations()
        {
            // XYZ has 24- and 40-day expirations. ONE's near expiration is Expiry(0), the Friday
            // on or after today, which leaves it without the index.
            var data = WideChain(24).Stock("ONE", 100).Options("ONE", 100, new[] { 0, 40 }, WideStrikes);
            using (var host = new EngineHost(data))
            {
                host.Load("XYZ");
                EngineHost.WaitUntil(() => !host["XYZ"].VIXVolatility.Empty && host["XYZ"].VIXVolatility.Value.Status == CalcStatus.Good);
                Assert.InRange(host["XYZ"].VIXVolatility.Value.Data, 24.5, 26.5); // strikes 5 apart add about 1 point

                host.Load("ONE");
                EngineHost.WaitUntil(() => !host["ONE"].VIXVolatility.Empty);
                Assert.Equal(CalcStatus.Unaviailable, host["ONE"].VIXVolatility.Value.Status);
            }
        }

        [Fact]
        public void TheSmileIsFittedAcrossStrikes()
        {
            // Nine strikes, 80 to 120.
            var strikes = Enumerable.Range(16, 9).Select(i => 5.0 * i).ToArray();
            // For example, 90 gives 0.26 and 120 gives 0.29, while 100 alone jumps to 0.30 off the
            // curve.
            Func<double, double> smile = k => k == 100 ? 0.30 : 0.25 + 0.0001 * (k - 100) * (k - 100);
            var expiry = MarketData.Expiry(40);
            // A 125 call quoted alone, with no put, at the smile's 0.25 + 0.0001 * 625 = 0.3125.
            var callOnly = Math.Round(MarketData.ModelPrice(100, OptionType.Call, 125, expiry, smile(125)), 6);
            var data = new MarketData().Stock("XYZ", 100).Options("XYZ", 100, new[] { 40 }, strikes, smile)
                .Quote(MarketData.OptionSymbol("XYZ", expiry, OptionType.Call, 125), 3, "UnderlyingSymbol", "XYZ", "Root", "XYZ", "Expiry", expiry.ToString("yyyy-MM-dd"),
                    "Strike", 125, "OptionType", 2, "OptionStyle", 2, "Divisor", 100, "Bid", callOnly - 0.01, "Ask", callOnly + 0.01);
            using (var host = new EngineHost(data))
            {
                host.LoadCalculated("XYZ", Call);
                var calls = strikes.Select(k => host[MarketData.OptionSymbol("XYZ", expiry, OptionType.Call, k)]).ToList();
                var puts = strikes.Select(k => host[MarketData.OptionSymbol("XYZ", expiry, OptionType.Put, k)]).ToList();
                // a strike with a call and no put leaves the puts fitted too
                EngineHost.WaitUntil(() => calls.All(c => !c.ApproximatedIV.Empty) && puts.All(p => !p.ApproximatedIV.Empty));
                // Of the strikes up to 80, only the 80 call exists here; its fitted value matches
                // its mid IV to two decimals.
                Assert.All(calls.Where(c => c.Strike.Value <= 80), c => Assert.Equal(c.IVOnMid.Value.Data, c.ApproximatedIV.Value, 2));
                var atm = calls.Single(c => c.Strike.Value == 100);
                // The 0.30 spike at 100 is fitted down toward its neighbours' curve.
                Assert.InRange(atm.ApproximatedIV.Value, 0.25, 0.29);
            }
        }

        [Fact]
        public void OptionsStatisticsOfTheUnderlyingAndItsIVPerExpiration()
        {
            // XYZ has two expirations of seven strikes and bars with implied volatility. ABC has
            // one strike and no bars.
            var data = new MarketData().Stock("XYZ", 100).Options("XYZ", 100, new[] { 24, 52 }, new double[] { 85, 90, 95, 100, 105, 110, 115 })
                .Bars("XYZ", Enumerable.Range(0, 252).Select(i => 100.0 + i % 5).ToList(), i => 0.2002 + i / 1000.0)
                .Stock("ABC", 50).Options("ABC", 50, new[] { 24 }, new double[] { 50 });
            using (var host = new EngineHost(data))
            {
                var o = host.LoadCalculated("XYZ", MarketData.OptionSymbol("XYZ", MarketData.Expiry(52), OptionType.Call, 95));
                var stats = host.Engine.StatisticsCalculator;
                int raised = 0;
                stats.OnExpirationIV += x => raised++;
                EngineHost.WaitUntil(() => stats.CalculationStatus == CalculationCode.CalculatedSuccessfully && stats.GetIVPerExpiration().Length == 2);

                // Values are in percent: 0.25 becomes 25.0.
                Assert.Equal(25.0, stats.IV);
                // Over the 252 bars, the highest IV is 0.2002 + 0.251 = 0.4512 and the lowest
                // 0.2002.
                Assert.Equal(45.1, stats.IV52WkMax);
                Assert.Equal(20.0, stats.IV52WkMin);
                // Rank is (current − min) / (max − min) = (0.25 − 0.2002) / 0.251 ≈ 19.8%.
                Assert.Equal(Math.Round((0.25 - 0.2002) / 0.251 * 100, 1), stats.IVRank);
                // Bars 0 to 49 have IV under 0.25, so 50 of 252 bars, about 19.8%.
                Assert.Equal(Math.Round(50 / 252.0 * 100, 1), stats.IVPercentile);
                // There are 14 options of each type (7 strikes × 2 expirations) at volume 100 and
                // open interest 1000.
                Assert.Equal(1400, stats.PutVolume);
                Assert.Equal(1400, stats.CallVolume);
                Assert.Equal(2800, stats.TotalContractsVolume);
                Assert.Equal(1, stats.PutCallRatio);
                Assert.Equal(14000, stats.PutOpenInterest);
                // Across all 252 bars, put volume 50 + i averages 175.5 and call volume 100 + i
                // averages 225.5, read as 176 and 226.
                Assert.Equal(176, stats.AveragePutVolume);
                Assert.Equal(226, stats.AverageCallVolume);
                Assert.Equal(402, stats.AverageContractsVolume);
                EngineHost.WaitUntil(() => stats.Last != null && stats.Bid != null);
                Assert.Equal(100.0, stats.Last.Value);
                Assert.Equal(99.99, stats.Bid.Value);

                Assert.All(stats.GetIVPerExpiration(), kv => Assert.Equal(0.25, kv.Value, 3));
                Assert.Equal(new[] { MarketData.Expiry(24), MarketData.Expiry(52) }, stats.GetIVPerExpiration().Select(kv => kv.Key));
                // For an option this is its expiration's average IV, and a date between the
                // expirations also gives 0.25 on this flat chain. The stock gets double.MaxValue.
                EngineHost.Near(0.25, host.Engine.GetAverage(o), 0.0005);
                EngineHost.Near(0.25, host.Engine.GetAverage(MarketData.Expiry(26).ToOADate()), 0.0005);
                Assert.Equal(double.MaxValue, host.Engine.GetAverage(host["XYZ"]));
                EngineHost.WaitUntil(() => raised > 0);

                var put = host[MarketData.OptionSymbol("XYZ", MarketData.Expiry(52), OptionType.Put, 115)];
                // A call and a put of the same expiration share one group key and hash.
                Assert.Equal(new OptionExpirationGroupKey(o), new OptionExpirationGroupKey(put));
                Assert.Equal(new OptionExpirationGroupKey(o).GetHashCode(), new OptionExpirationGroupKey(put).GetHashCode());

                // an underlying without options statistics history shows none of the previous one's
                Assert.NotEqual(0, stats.IVRankNetChgPct);
                // Before ABC loads, XYZ's net changes are non-zero, so the reset below is
                // observable.
                Assert.NotEqual(0, stats.IVPercentileNetChgPct);
                Assert.Null(host.Load("ABC").Error);
                EngineHost.WaitUntil(() => stats.IV == 0, "the statistics to reset");
                Assert.Equal(new[] { 0.0, 0, 0, 0 }, new[] { stats.IV, stats.IVRank, stats.IVRankNetChgPct, stats.IVPercentileNetChgPct });
            }
        }
    }
}
