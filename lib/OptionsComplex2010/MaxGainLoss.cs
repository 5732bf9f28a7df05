/*
 * Evaluates a spread's payoff at expiration, which is piecewise linear in the underlying price
 * with kinks only at option strikes. Every extreme and zero crossing can therefore be found from
 * the kinks and the line beyond the last one. Kinks supplies price 0 and the strikes, Payoff and
 * SlopeAbove sum the legs there, and Extreme and CalculateBreakEvenPoints walk those points. Short
 * legs carry negative ratios, so their units, payoffs and premiums subtract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

namespace OptionsComplex2010
{
    /// <summary>
    /// The payoff of a spread's legs at expiration over every underlying price, in money (ratio × contract size).
    /// Max gain and loss leave the premium out; the adjusted ones and the break-even points take it in.
    /// </summary>
    public static class MaxGainLoss
    {
        public class OptionSpreadLeg
        {
            public OptionSpreadLeg(int ratio, string symbol, string root, InstrumentType type, double strike,
                OptionType optType, int contractSize, double ask, double bid)
            {
                Ratio = ratio;
                Symbol = symbol;
                Root = root;
                Type = type;
                Strike = strike;
                OptType = optType;
                // A size below 1 is raised to 1, so a nonzero ratio always gives nonzero units.
                ContractSize = Math.Max(1, contractSize);
                Ask = ask;
                Bid = bid;
            }

            public int Ratio { get; }
            public string Symbol { get; }
            public string Root { get; }
            public InstrumentType Type { get; }
            public double Strike { get; }
            public OptionType OptType { get; }
            public int ContractSize { get; }
            public double Ask { get; }
            public double Bid { get; }

            internal bool IsOption => Type.IsOption();
            internal double Units => Ratio * (double)ContractSize;

            internal double Payoff(double s)
            {
                // An underlying leg pays its price linearly and adds no kink.
                if (!IsOption)
                    return Units * s;
                return Units * Math.Max(0, OptType == OptionType.Call ? s - Strike : Strike - s);
            }

            /// <summary>Paid at the ask for a long leg, received at the bid for a short one.</summary>
            internal double Premium => Units * (Ratio > 0 ? Ask : Bid);
        }

        /// <summary>An underlying price where the P/L at expiration crosses zero.</summary>
        public struct BEData
        {
            public BEData(double price)
            {
                Price = price;
            }

            public double Price { get; }
        }

        public static double MaxGain(OptionSpreadLeg[] legs) => Extreme(legs, 1);

        public static double MaxLoss(OptionSpreadLeg[] legs) => Extreme(legs, -1);

        /// <summary>
        /// Premium sums to the net debit (positive) or credit (negative). A long call of 100 units
        /// at ask 5 gives 500, so its max loss of 0 adjusts to -500.
        /// </summary>
        public static double AdjustedMaxGain(OptionSpreadLeg[] legs) => MaxGain(legs) - legs.Sum(l => l.Premium);

        public static double AdjustedMaxLoss(OptionSpreadLeg[] legs) => MaxLoss(legs) - legs.Sum(l => l.Premium);

        /// <summary>Break-even prices, ascending; the cost is the user's price per spread where it is a number, else the premium.</summary>
        public static BEData[] CalculateBreakEvenPoints(OptionSpreadLeg[] legs, double userPrice)
        {
            double cost = legs.Sum(l => l.Premium);
            if (!double.IsNaN(userPrice))
            {
                var size = legs.Where(l => l.IsOption).Select(l => l.ContractSize).DefaultIfEmpty(1).First();
                // Quantity is the gcd of the ratios: ratios +2 and -4 with user price 1.5 and
                // contract size 100 give cost 1.5 × 2 × 100 = 300.
                cost = userPrice * Quantity(legs) * size;
            }
            var points = Kinks(legs);
            var result = new List<BEData>();
            for (int i = 0; i < points.Count; i++)
            {
                // A kink where payoff minus cost is exactly zero is a break-even itself; the
                // strict sign tests below never add it a second time.
                double a = points[i], fa = Payoff(legs, a) - cost;
                if (fa == 0 && (result.Count == 0 || result.Last().Price != a))
                    result.Add(new BEData(a));
                if (i + 1 < points.Count)
                {
                    double b = points[i + 1], fb = Payoff(legs, b) - cost;
                    // Between kinks the payoff is linear, so the interpolated crossing is exact
                    // and lies strictly inside the interval, which keeps the results ascending.
                    if (fa * fb < 0)
                        result.Add(new BEData(a + (b - a) * fa / (fa - fb)));
                }
                else
                {
                    // Above the last kink the payoff keeps this slope. For a long call of 100
                    // units, strike 100, cost 500: fa is -500 and slope is 100, so the break-even
                    // is 100 + 5 = 105.
                    double slope = SlopeAbove(legs, a);
                    if (fa * slope < 0)
                        result.Add(new BEData(a - fa / slope));
                }
            }
            return result.ToArray();
        }

        private static double Extreme(OptionSpreadLeg[] legs, int sign)
        {
            // No legs give 0 for both gain and loss.
            if (legs.Length == 0)
                return 0;
            var points = Kinks(legs);
            // If the payoff still moves in the sought direction above the highest strike, the
            // extreme is unbounded; otherwise it lies at a kink, price 0 included.
            if (sign * SlopeAbove(legs, points.Last()) > 0)
                return sign > 0 ? double.PositiveInfinity : double.NegativeInfinity;
            var values = points.Select(p => Payoff(legs, p));
            return sign > 0 ? values.Max() : values.Min();
        }

        private static List<double> Kinks(OptionSpreadLeg[] legs)
        {
            // Price 0 is included so the segment up to the lowest strike is checked; negative
            // prices are never considered.
            return new[] { 0.0 }.Concat(legs.Where(l => l.IsOption).Select(l => l.Strike)).Distinct().OrderBy(p => p).ToList();
        }

        private static double Payoff(OptionSpreadLeg[] legs, double s) => legs.Sum(l => l.Payoff(s));

        /// <summary>
        /// A one-unit difference is exact only where the payoff is linear across [s, s+1], as it is
        /// above the last kink.
        /// </summary>
        private static double SlopeAbove(OptionSpreadLeg[] legs, double s) => Payoff(legs, s + 1) - Payoff(legs, s);

        private static int Quantity(OptionSpreadLeg[] legs)
        {
            int gcd = 0;
            foreach (var r in legs.Select(l => Math.Abs(l.Ratio)).Where(r => r != 0))
            {
                int a = gcd, b = r;
                while (b != 0) { var t = a % b; a = b; b = t; }
                gcd = a;
            }
            // Zero ratios are skipped; with none left the quantity is 1.
            return Math.Max(1, gcd);
        }
    }
}
