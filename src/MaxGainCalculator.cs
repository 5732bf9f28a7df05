/*
 * Turns a spread's legs into the leg array that MaxGainLoss expects, then passes it on to get the
 * maximum gain, maximum loss, the adjusted versions of both, or the break-even points. The public
 * methods share a single conversion step, the private extension ToOptionSpread, so every result is
 * computed from the same per-leg fields. Break-even points also carry a user price when the spread
 * has one.
 */
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OptionsComplex2010;

namespace MarketDataEngine {
    public static class MaxMinGainCalculator {

        public static double MaxGain(ISpreadWithValues spread) {
            return MaxGainLoss.MaxGain(spread.Spread.Legs.ToOptionSpread());
        }

        public static double MaxLoss(ISpreadWithValues spread) {
            return MaxGainLoss.MaxLoss(spread.Spread.Legs.ToOptionSpread());
        }

        public static double AdjustedMaxGain(ISpreadWithValues spread) {
            return MaxGainLoss.AdjustedMaxGain(spread.Spread.Legs.ToOptionSpread());
        }

        public static double AdjustedMaxLoss(ISpreadWithValues spread) {
            return MaxGainLoss.AdjustedMaxLoss(spread.Spread.Legs.ToOptionSpread());
        }

        public static MaxGainLoss.BEData[] CalculateBreakEvenPoints(ISpread spread) {
            // NaN is kept when the spread is not a UserPricedSpread, so a price is always passed
            // on.
            var userPrice = double.NaN;
            if (spread is UserPricedSpread)
                userPrice = ((UserPricedSpread)spread).UserPrice;
            return MaxGainLoss.CalculateBreakEvenPoints(spread.Legs.ToOptionSpread(), userPrice);
        }

        private static MaxGainLoss.OptionSpreadLeg[] ToOptionSpread(this List<ISpreadLeg> legs) {


            var optionLegs = new MaxGainLoss.OptionSpreadLeg[legs.Count];

            // The loop runs backwards, but leg i is always written to slot i, so the order of the
            // legs is kept. An empty list gives an empty array.
            for (var i = legs.Count - 1; i >= 0; i--) {
                var d = legs.ElementAt(i).DataRow;


                // The ratio comes from the leg itself, and the other values come from its DataRow.
                optionLegs[i] = new MaxGainLoss.OptionSpreadLeg(legs.ElementAt(i).Ratio,
                            d.Symbol.Value,
                            d.Root.Value,
                            d.Type.Value,
                            d.Strike.Value,
                            d.OptType.Value,
                            d.ContractSize.Value,
                            d.Ask.Value,
                            d.Bid.Value);


            }

            return optionLegs;

        }
    }
}
