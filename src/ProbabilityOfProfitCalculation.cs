/*
 * Estimates probability of profit and the expected profit and loss for a spread. It weights a P&L
 * curve with a lognormal price distribution. The engine's graph calculator fills the curve at 200
 * prices between the projected low and high for DateRequested. The curve, current price,
 * volatility and time to DateRequested then go to the static calculation, which adds up a
 * probability slice for each point. The properties must be set before calling, and a zero
 * ProjectedStockPriceHigh makes the call return false.
 */
using System;
using System.Linq;
using AnalyzerInterface;
using OptionsComplex2010;

namespace MarketDataEngine
{
    //The params that can be changed per spread leg should stay in the Calculate function
    public class ProbabilityOfProfitCalculator : IProbabilityOfProfitCalculator 
    {
        /// <summary>
        /// Number of price points requested from the graph calculator; it sets the lengths of the x
        /// and y arrays.
        /// </summary>
        const int NumCalculationPoints = 200;
        private Engine _engine = null;

        public ProbabilityOfProfitCalculator(Engine e)
        {
            this._engine = e;
        }

        public int StandardDeviations { get; set; }

        public double ProjectedStockPriceLow
        {
            get; set;
        }

        public double CurrentStockPrice
        {
            get; set;
        }

        public double ProjectedStockPriceHigh { get; set; }

        public double ProjectedStockVolatility { get; set; }

        public DateTime DateRequested
        {
            get; set;
        }

        public IVolatilityStrategy VolatilityStrategy
        {
            get;
            set;
        }

        /// <summary>
        /// Returns false and leaves r unchanged if the spread has no legs, the high price is zero,
        /// the first leg has no underlying, or the P&amp;L calculation fails.
        /// </summary>
        public virtual bool Calculate(ISpread s, ref ProbabilityResults r)
        {
            if (s.Legs.Count == 0)
            {
                return false;
            }

            if (ProjectedStockPriceHigh == 0)
            {
                return false;
            }

            var u = this._engine.DataSet.Instruments.GetUnderlying(s.Legs[0].DataRow);
            if (u == null)
            {
                return false;
            }

            GraphData gd = new GraphData(1, NumCalculationPoints);

            if (!this._engine.GraphCalculator.CalculatePnLForPriceRange(s, ProjectedStockPriceLow, ProjectedStockPriceHigh, new DateTime[] { DateRequested }, this.VolatilityStrategy, gd, false))
            {
                return false;//if the pricehistory is not enough for difference calculations in the strategies
            }
            // Days are the difference of OLE Automation dates, so they are fractional and negative
            // once DateRequested is past.
            Calculate(CurrentStockPrice, StandardDeviations, ProjectedStockVolatility, (DateRequested.ToOADate() - DateTime.Now.ToOADate()), gd.XData, gd.YData, ref r);

            return true;
        }

        public virtual double CalculateProbabilityOfProjectedPrice(double ProjectedPrice, double CurrentPrice)
        {
            // Returns the z-score of ProjectedPrice under the period volatility, not a
            // probability.
            return CalculateProbabilityOfPrice((DateRequested.ToOADate() - DateTime.Now.ToOADate()), ProjectedStockVolatility, ProjectedPrice, CurrentPrice);
        }

        public static ProbabilityResults Calculate(double last, int numofTestSigmas, double HistVol, double days, float[] x, float[] y, ref ProbabilityResults r)
        {
            double totalProbability = 0;
            double expectedResult = 0;
            double profitProbability = 0;
            double expectedLoss = 0;
            double expectedProfit = 0;

            // Example: 3 sigmas over 200 points gives slices of 6/200 = 0.03 z units. This width
            // is used only for the first point.
            int testRange = numofTestSigmas * 2; // this is the distance from/end end point in +/- sigmas
            int NumPoints = x.Length; // the number of lines to calculate loss, profit, and zero line

            double PeriodVol = ConvertFromAnnualToPeriodVolatility(HistVol, days);
            double incrementvalue = (double)testRange / (double)NumPoints;

            double previousvalue = 0.0;

            for (int i = 0; i < x.Length; i++)
            {
                // Each price is turned into a z-score, and the difference between consecutive
                // CND_BL values is taken as the probability mass of the slice ending at x[i].
                double zscoreProb = zScoreProb(x[i], last, PeriodVol);

                double cnd_int = OCClass2010.CND_BL(zscoreProb);

                double cnd_diff = 0.0;
                // The first point has no predecessor, so its slice reaches one increment below its
                // own z-score.
                if (i == 0)
                {
                    cnd_diff = cnd_int - OCClass2010.CND_BL(zscoreProb - incrementvalue);
                }
                else
                {
                    cnd_diff = cnd_int - previousvalue;
                }

                previousvalue = cnd_int;

                double yval = y[i];
                // A P&L of zero counts with the losses, not the profits.
                if (yval > 0)
                {
                    profitProbability = profitProbability + cnd_diff;
                    expectedProfit = expectedProfit + (cnd_diff * yval);
                }
                else
                {
                    expectedLoss = expectedLoss + (cnd_diff * yval);
                }

                totalProbability = totalProbability + cnd_diff;
                expectedResult = expectedResult + (cnd_diff * yval);
            }

            // Dividing by totalProbability measures profit probability only within the sampled
            // price range. Example: slice masses of 0.6 in profit out of 0.9 in total give 0.667.
            double ProbabilityOfProfit = profitProbability / totalProbability;
            double oneMinusPoP = 1.0 - ProbabilityOfProfit;
            // These averages are conditional on loss or profit; a zero divisor gives 0 instead.
            double ProbWeightedAveLoss = oneMinusPoP != 0 ? expectedLoss / (oneMinusPoP) : 0.0;
            double ProbWeightedAveProfit = ProbabilityOfProfit != 0 ? expectedProfit / ProbabilityOfProfit : 0.0;
            // Uses the unnormalised profitProbability. Example: 0.5, average profit 200, average
            // loss -100 give 0.5 * (2 + 1) - 1 = 0.5.
            double MathematicalAdvantage = ProbWeightedAveLoss != 0 ? profitProbability * (ProbWeightedAveProfit / Math.Abs(ProbWeightedAveLoss) + 1) - 1 : 0.0;

            r.ProbabilityOfProfit = ProbabilityOfProfit;
            r.ProbWeightedAveProfit = ProbWeightedAveProfit;
            r.ExpectedProfit = expectedProfit;
            r.ProbabilityOfLoss = oneMinusPoP;
            r.ProbWeightedAveLoss = ProbWeightedAveLoss;
            r.ExpectedLoss = expectedLoss;
            r.MathematicalAdvantage = MathematicalAdvantage;
            r.ExpectedResult = expectedResult;

            return r;
        }

        public static double ConvertFromAnnualToPeriodVolatility(double AnnualVolatility, double DaysOut)
        {
            // Example: 30% annual volatility over 91.25 days gives 0.30 * sqrt(0.25) = 0.15.
            return AnnualVolatility * Math.Sqrt(DaysOut / 365);
        }

        public static double CalcFuturePrice(double S_CurrentPrice, double Z_stdDevs, double periodVol)
        {
            // Example: price 100, z = 1, period volatility 0.15 give 100 * e^0.15 ≈ 116.18.
            return S_CurrentPrice * Math.Exp(Z_stdDevs * periodVol);
        }

        public static double zScoreProb(double TargetPrice, double CurrentPrice, double periodVol)
        {
            // Zero volatility returns 0, which avoids dividing by zero. Example: target 110,
            // current 100, volatility 0.15 give ln(1.1) / 0.15 ≈ 0.635.
            if (periodVol == 0)
                return 0;
            else
                return Math.Log(TargetPrice / CurrentPrice) / periodVol;
        }

        public static double CalculateProbabilityOfPrice(double days, double AnnualVolatility, double ProjectedPrice, double CurrentPrice)
        {
            double PeriodVol = ConvertFromAnnualToPeriodVolatility(AnnualVolatility, days);
            return zScoreProb(ProjectedPrice, CurrentPrice, PeriodVol);
        }
    }
}
