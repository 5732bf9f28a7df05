/*
 * Checks the option pricing and indicator routines against formulas and identities computed in the
 * tests themselves. PricingTests builds an OptionsComplexStruct with Ocs and runs it through
 * Binominal.OptionsComplex_RAR, which reads and writes the struct by ref. It compares the price,
 * greeks or implied volatility written back against a Black-Scholes closed form, put-call parity,
 * finite differences or a round trip. Implied-volatility results are split into a value and a
 * status with IVConverter. IndicatorTests checks historical volatility, probabilities, extrinsic
 * value, a volatility index and spread gain, loss and break-even figures against hand-worked
 * numbers.
 */
using System;
using System.Linq;
using AnalyzerInterface;
using OCIndicators;
using OptionsComplex2010;
using Xunit;

namespace MarketDataEngine.Tests
{
    public class PricingTests
    {
        /// <summary>
        /// Every case shares 90 days to settlement and asks for price output only. The defaults are
        /// an at-the-money stock option at 30% volatility and a 5% rate.
        /// </summary>
        private static OptionsComplexStruct Ocs(int model, int type, int style, double spot = 100, double strike = 100, double vol = 0.3, int asset = ataTRC.STOCK, double rate = 0.05) =>
            new OptionsComplexStruct { ModelType = model, OptionType = type, OptionStyle = style, AssetPrice = spot, StrikePrice = strike,
                                       Volatility = vol, AssetType = asset, Rate = rate, DaysToSettlement = 90, infoRequested = InfoRequested.PL };

        private static double Price(OptionsComplexStruct o)
        {
            // The struct is passed by ref, so the routine's outputs land in this local copy and
            // the caller's value is left as it was.
            Binominal.OptionsComplex_RAR(ref o);
            return o.OptionPrice;
        }

        /// <summary>
        /// Standard normal CDF from the complementary error function, N(x) = erfc(−x/√2)/2, so N(0)
        /// = 0.5.
        /// </summary>
        private static double N(double x) => 0.5 * MathNet.Numerics.SpecialFunctions.Erfc(-x / Math.Sqrt(2));

        /// <summary>
        /// Black-Scholes with cost of carry b, where b equals the rate for a stock and 0 for a
        /// future, which gives the futures form. For spot and strike 100, 30% volatility and 90
        /// days, t = 90/365 ≈ 0.2466 and sd ≈ 0.149.
        /// </summary>
        private static double ClosedForm(OptionsComplexStruct o)
        {
            double t = o.DaysToSettlement / 365, b = o.AssetType == ataTRC.FUTURE ? 0 : o.Rate, sd = o.Volatility * Math.Sqrt(t);
            double d1 = (Math.Log(o.AssetPrice / o.StrikePrice) + (b + o.Volatility * o.Volatility / 2) * t) / sd, d2 = d1 - sd;
            double carried = o.AssetPrice * Math.Exp((b - o.Rate) * t), discounted = o.StrikePrice * Math.Exp(-o.Rate * t);
            return o.OptionType == OT.CALL ? carried * N(d1) - discounted * N(d2) : discounted * N(-d2) - carried * N(-d1);
        }

        [Theory]
        [InlineData(mdTRC.CRR)]
        [InlineData(mdTRC.BS)]
        public void EuropeanPricesAgreeWithTheClosedFormForStocksAndFutures(int model)
        {
            foreach (var asset in new[] { ataTRC.STOCK, ataTRC.FUTURE })
                foreach (var type in new[] { OT.CALL, OT.PUT })
                    foreach (var strike in new[] { 80.0, 100, 125 })
                    {
                        var o = Ocs(model, type, osTRC.EUROPEAN, strike: strike, asset: asset);
                        // Prices must agree within two cents for both models, both asset types,
                        // calls and puts, and strikes 80, 100 and 125.
                        Assert.InRange(Price(o) - ClosedForm(o), -0.02, 0.02);
                    }
        }

        [Theory]
        [InlineData(mdTRC.CRR)]
        [InlineData(mdTRC.BS)]
        public void AnAmericanPutIsWorthAtLeastItsEuropeanTwinAndItsIntrinsicValue(int model)
        {
            // At strike 130 and spot 100 the put's intrinsic value is 30. The European put is
            // discounted below that, while the American put can be exercised for at least 30, so
            // it must also exceed the European.
            var american = Price(Ocs(model, OT.PUT, osTRC.AMERICAN, strike: 130));
            var european = Price(Ocs(model, OT.PUT, osTRC.EUROPEAN, strike: 130));
            Assert.True(european < 30, "a deep European put is worth less than exercising");
            Assert.True(american >= 30 - 1e-9 && american > european);
        }

        [Theory]
        [InlineData(mdTRC.CRR)]
        [InlineData(mdTRC.BS)]
        public void EuropeanCallLessPutIsTheDiscountedForward(int model)
        {
            var call = Price(Ocs(model, OT.CALL, osTRC.EUROPEAN, strike: 95));
            var put = Price(Ocs(model, OT.PUT, osTRC.EUROPEAN, strike: 95));
            // Call minus put must equal spot less the discounted strike: 100 − 95·e^(−0.05·90/365)
            // ≈ 100 − 93.84 = 6.16, checked to two decimals.
            Assert.Equal(100 - 95 * Math.Exp(-0.05 * 90 / 365), call - put, 2);
        }

        [Theory]
        [InlineData(mdTRC.CRR, osTRC.AMERICAN, OT.PUT)]
        [InlineData(mdTRC.CRR, osTRC.EUROPEAN, OT.CALL)]
        [InlineData(mdTRC.BS, osTRC.AMERICAN, OT.PUT)]
        [InlineData(mdTRC.BS, osTRC.EUROPEAN, OT.CALL)]
        [InlineData(mdTRC.CRR, osTRC.EUROPEAN, OT.CALL, 50, 45, 0.30, 189)]
        [InlineData(mdTRC.BS, osTRC.EUROPEAN, OT.CALL, 50, 45, 0.30, 189)]
        public void ImpliedVolatilityRoundTripsAPriceTheModelMade(int model, int style, int type, double spot = 100, double strike = 105, double vol = 0.37, int days = 90)
        {
            var o = Ocs(model, type, style, spot, strike, vol);
            // Prices at the given volatility, clears it and solves for IV from that price. The
            // result is written encoded into Volatility, and IVConverter splits it into a status
            // and a value that must match to four places.
            o.DaysToSettlement = days;
            o.OptionPrice = Price(o);
            o.Volatility = 0;
            o.infoRequested = InfoRequested.IV;
            Binominal.OptionsComplex_RAR(ref o);
            Assert.Equal(IVStatus.OK, IVConverter.GetIvStatus(o.Volatility));
            Assert.Equal(vol, IVConverter.GetIv(o.Volatility), 4);
        }

        /// <summary>
        /// Returns the raw Volatility field after solving for the given price, so callers decode it
        /// with IVConverter.
        /// </summary>
        private static double Solve(int type, double strike, double price, int style = osTRC.AMERICAN)
        {
            var o = Ocs(mdTRC.CRR, type, style, strike: strike);
            o.OptionPrice = price;
            o.infoRequested = 126;
            Binominal.OptionsComplex_RAR(ref o);
            return o.Volatility;
        }

        [Fact]
        public void APriceNoVolatilityFitsCarriesItsStatus()
        {
            // With spot at 100, a zero price has no market, and a call at 80 or a put at 120
            // priced 19.5 sits below its intrinsic value of 20. A call priced 100.5 is above the
            // spot itself. A call at 80 priced 20.5, just above intrinsic, reports Underflow_Long
            // with a volatility of 0.
            Assert.Equal(IVStatus.NoMarket, IVConverter.GetIvStatus(Solve(OT.CALL, 100, 0)));
            Assert.Equal(IVStatus.Paridty_Long, IVConverter.GetIvStatus(Solve(OT.CALL, 80, 19.5)));
            Assert.Equal(IVStatus.Paridty_Short, IVConverter.GetIvStatus(Solve(OT.PUT, 120, 19.5)));
            Assert.Equal(IVStatus.Overflow, IVConverter.GetIvStatus(Solve(OT.CALL, 100, 100.5)));
            Assert.Equal(IVStatus.Underflow_Long, IVConverter.GetIvStatus(Solve(OT.CALL, 80, 20.5)));
            Assert.Equal(0, IVConverter.GetIv(Solve(OT.CALL, 80, 20.5)));

            // A price made at 0.5% volatility solves back to 0.005, but with the LowSpeacialCase
            // status rather than OK.
            var low = Solve(OT.CALL, 100, Price(Ocs(mdTRC.CRR, OT.CALL, osTRC.AMERICAN, vol: 0.005)));
            Assert.Equal(IVStatus.LowSpeacialCase, IVConverter.GetIvStatus(low));
            Assert.Equal(0.005, IVConverter.GetIv(low), 4);
        }

        [Theory]
        [InlineData(mdTRC.CRR)]
        [InlineData(mdTRC.BS)]
        public void GreeksAgreeWithFiniteDifferencesOfThePrice(int model)
        {
            var o = Ocs(model, OT.PUT, osTRC.AMERICAN, strike: 105);
            // Asks for every output except IV, so the greeks come back alongside the price.
            o.infoRequested = InfoRequested.ALL & ~InfoRequested.IV;
            Binominal.OptionsComplex_RAR(ref o);
            // Builds a fresh struct in a one-element array so that the lambda can change a field
            // of the array element in place, then prices it.
            Func<Action<OptionsComplexStruct[]>, double> bumped = change => { var a = new[] { Ocs(model, OT.PUT, osTRC.AMERICAN, strike: 105) }; change(a); return Price(a[0]); };
            // Spot moves of ±2 give central differences, delta = (up − down)/4 and gamma = (up −
            // 2·price + down)/2², so gamma is per unit of spot.
            double up = bumped(a => a[0].AssetPrice = 102), down = bumped(a => a[0].AssetPrice = 98);
            Assert.InRange(o.Delta - (up - down) / 4, -0.005, 0.005);
            Assert.InRange(o.Gamma - (up - 2 * o.OptionPrice + down) / 4, -0.002, 0.002);
            // Theta is one day of decay, 90 to 89 days, vega one volatility point, 0.30 to 0.31,
            // and rho one rate point, 0.05 to 0.06, each as a plain price difference.
            Assert.InRange(o.Theta - (bumped(a => a[0].DaysToSettlement = 89) - o.OptionPrice), -0.005, 0.005);
            Assert.InRange(o.Vega - (bumped(a => a[0].Volatility = 0.31) - o.OptionPrice), -0.005, 0.005);
            Assert.InRange(o.Rho - (bumped(a => a[0].Rate = 0.06) - o.OptionPrice), -0.01, 0.01);
        }

        [Theory]
        [InlineData(OT.CALL, 1)]
        [InlineData(OT.PUT, -1)]
        public void PercentToDoubleIsTheMoveThatDoublesTheValue(int type, int direction)
        {
            // The strike is 5 out of the money, 105 for the call and 95 for the put. Moving spot
            // by the returned percent in the option's favour must double the price to three
            // places.
            var o = Ocs(mdTRC.CRR, type, osTRC.AMERICAN, strike: 100 + 5 * direction);
            var percent = Binominal.PercentToDouble(ref o);
            var moved = Ocs(mdTRC.CRR, type, osTRC.AMERICAN, spot: 100 * (1 + direction * percent / 100), strike: 100 + 5 * direction);
            Assert.True(percent > 0);
            Assert.Equal(2 * Price(o), Price(moved), 3);
        }

        [Fact]
        public void CumulativeNormalAndIntrinsicValue()
        {
            // CND_BL must match the erfc-based N to six places. Intrinsic value is spot over
            // strike for a call, here 100 − 90 = 10, and zero for an out-of-the-money put.
            Assert.Equal(0.5, OCClass2010.CND_BL(0), 7);
            Assert.Equal(N(1.96), OCClass2010.CND_BL(1.96), 6);
            Assert.Equal(N(-0.7), OCClass2010.CND_BL(-0.7), 6);
            Assert.Equal(10, OCClass2010.GetIntrinsicValue(100, OT.CALL, 90));
            Assert.Equal(0, OCClass2010.GetIntrinsicValue(100, OT.PUT, 90));
        }
    }

    public class IndicatorTests
    {
        [Fact]
        public void HistoricalVolatilityOfKnownLogReturnsInPercentPoints()
        {
            // Closes alternate between 100 and 100·e^0.01, so all 20 log returns are ±0.01 with
            // mean 0. The sample variance is 20·0.0001/19, annualised with 252 and shown in
            // percent points.
            var closes = Enumerable.Range(0, 21).Select(i => 100 * Math.Exp(i % 2 == 0 ? 0 : 0.01)).ToList();
            Assert.Equal(Math.Sqrt(252 * 20 / 19.0) * 0.01 * 100, OCTools.HistoricalVolatility(closes, 20, 252), 6);
        }

        [Fact]
        public void ProbabilitiesOfExpiringAndTouching()
        {
            // Setting the rate to σ²/2 removes the drift, so the chance of a call finishing above
            // 110 is N(−ln(1.1)/(σ√t)) and touching a level is twice finishing past it. A put with
            // its 110 strike above the 100 spot counts as already touched.
            double vol = 0.3, rate = vol * vol / 2, years = 0.25;
            var itm = OCTools.ProbabilityOfExpiring(OT.CALL, 100, 110, years, vol, rate);
            Assert.Equal(0.5 * MathNet.Numerics.SpecialFunctions.Erfc(Math.Log(110 / 100.0) / (vol * Math.Sqrt(years) * Math.Sqrt(2))), itm, 6);
            Assert.Equal(1 - itm, OCTools.ProbabilityOfExpiring(OT.PUT, 100, 110, years, vol, rate), 6);
            Assert.Equal(2 * itm, OCTools.ProbabilityOfTouch(OT.CALL, 100, 110, years, vol, rate), 6);
            Assert.Equal(2 * OCTools.ProbabilityOfExpiring(OT.PUT, 100, 90, years, vol, rate), OCTools.ProbabilityOfTouch(OT.PUT, 100, 90, years, vol, rate), 6);
            Assert.Equal(1, OCTools.ProbabilityOfTouch(OT.PUT, 100, 110, years, vol, rate));
        }

        [Fact]
        public void ExtrinsicValueOfACallAndAPut()
        {
            // Extrinsic value is price less intrinsic: 12 − 10 = 2 for the call at 90 and the put
            // at 110, and 3 − 0 = 3 for the out-of-the-money put at 90.
            Assert.Equal(2, OCTools.ExtrinsicValue(100, OT.CALL, 90, 12), 9);
            Assert.Equal(2, OCTools.ExtrinsicValue(100, OT.PUT, 110, 12), 9);
            Assert.Equal(3, OCTools.ExtrinsicValue(100, OT.PUT, 90, 3), 9);
        }

        [Fact]
        public void TheIndexOfAChainPricedAtOneVolatilityIsThatVolatility()
        {
            // Builds 85 strikes from 40 to 250 in steps of 2.5, each call and put priced at 30%
            // volatility with bid equal to ask, so the index from the 20-day and 50-day chains
            // should come out near 30.
            Func<double, OptionsChainStruct[]> chain = days => Enumerable.Range(0, 85).Select(i => 40 + 2.5 * i).Select(k =>
            {
                var call = new OptionsComplexStruct { ModelType = mdTRC.BS, OptionType = OT.CALL, OptionStyle = osTRC.EUROPEAN, AssetPrice = 100, StrikePrice = k, Volatility = 0.3, Rate = 0.03, DaysToSettlement = days, infoRequested = 1 };
                // Copying the struct before either side is priced gives the put the same inputs as
                // the call, differing only in type.
                var put = call;
                put.OptionType = OT.PUT;
                Binominal.OptionsComplex_RAR(ref call);
                Binominal.OptionsComplex_RAR(ref put);
                return new OptionsChainStruct { Strike = k, CallBid = call.OptionPrice, CallAsk = call.OptionPrice, PutBid = put.OptionPrice, PutAsk = put.OptionPrice };
            }).ToArray();
            bool low = false;
            Assert.InRange(Vix.VolatilityIndex_VSE(chain(20), 20 / 365.0, chain(50), 50 / 365.0, 0.03, ref low), 29.5, 30.5);
            Assert.False(low);
        }

        /// <summary>
        /// The 100 passed to each leg scales per-share figures, as the 1000 maximum gain of a
        /// 10-point spread shows. Buying is costed at the ask and selling at the bid.
        /// </summary>
        private static MaxGainLoss.OptionSpreadLeg Leg(int ratio, OptionType type, double strike, double ask, double bid) =>
            new MaxGainLoss.OptionSpreadLeg(ratio, "X", "X", InstrumentType.EquityOption, strike, type, 100, ask, bid);

        [Fact]
        public void MaxGainLossAndBreakEvenAtExpiration()
        {
            // Long the 100 call and short the 110 call, the unadjusted maximum gain is the
            // 10-point width × 100 = 1000 and the maximum loss is 0. Paying the 5 ask and
            // receiving the 1 bid costs 400, giving 600 and −400 and a break-even of 104, and
            // passing 3 in place of NaN gives 103.
            var vertical = new[] { Leg(1, OptionType.Call, 100, 5, 4.8), Leg(-1, OptionType.Call, 110, 1.2, 1) };
            Assert.Equal(1000, MaxGainLoss.MaxGain(vertical));
            Assert.Equal(0, MaxGainLoss.MaxLoss(vertical));
            Assert.Equal(600, MaxGainLoss.AdjustedMaxGain(vertical), 9);
            Assert.Equal(-400, MaxGainLoss.AdjustedMaxLoss(vertical), 9);
            Assert.Equal(new[] { 104.0 }, MaxGainLoss.CalculateBreakEvenPoints(vertical, double.NaN).Select(b => Math.Round(b.Price, 9)));
            Assert.Equal(new[] { 103.0 }, MaxGainLoss.CalculateBreakEvenPoints(vertical, 3).Select(b => Math.Round(b.Price, 9)));

            // A naked short call has unbounded loss and a long call unbounded gain. The long call
            // breaks even at its strike plus its 3.6 ask.
            var shortCall = new[] { Leg(-1, OptionType.Call, 100, 3.6, 3.4) };
            Assert.Equal(double.NegativeInfinity, MaxGainLoss.MaxLoss(shortCall));
            Assert.Equal(0, MaxGainLoss.MaxGain(shortCall));
            Assert.Equal(double.PositiveInfinity, MaxGainLoss.MaxGain(new[] { Leg(1, OptionType.Call, 100, 3.6, 3.4) }));
            Assert.Equal(new[] { 103.6 }, MaxGainLoss.CalculateBreakEvenPoints(new[] { Leg(1, OptionType.Call, 100, 3.6, 3.4) }, double.NaN).Select(b => Math.Round(b.Price, 9)));

            // The straddle costs 3 + 2 = 5 at the asks, so it breaks even 5 either side of 100 and
            // can lose at most 500.
            var straddle = new[] { Leg(1, OptionType.Call, 100, 3, 2.9), Leg(1, OptionType.Put, 100, 2, 1.9) };
            Assert.Equal(new[] { 95.0, 105.0 }, MaxGainLoss.CalculateBreakEvenPoints(straddle, double.NaN).Select(b => Math.Round(b.Price, 9)));
            Assert.Equal(-500, MaxGainLoss.AdjustedMaxLoss(straddle), 9);
        }
    }
}
