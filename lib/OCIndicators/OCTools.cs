using System;
using System.Collections.Generic;
using System.Linq;
using OptionsComplex2010;

namespace OCIndicators
{
    /// <summary>Indicators of options and their underlyings. Option type codes are OptionsComplexStruct's: 2 call, 3 put.</summary>
    public static class OCTools
    {
        /// <summary>Annualised standard deviation of the n log returns of the closes, in percent points.</summary>
        public static double HistoricalVolatility(IList<double> closes, int n, int periodsPerYear)
        {
            n = Math.Min(n, closes.Count - 1);
            if (n < 2)
                return 0;
            var returns = Enumerable.Range(0, n).Select(i => Math.Log(closes[i] / closes[i + 1])).ToList();
            double mean = returns.Average();
            double variance = returns.Sum(r => (r - mean) * (r - mean)) / (n - 1);
            return Math.Sqrt(variance * periodsPerYear) * 100;
        }

        /// <summary>Lognormal probability of expiring in the money: above the strike for a call, below it for a put.</summary>
        public static double ProbabilityOfExpiring(int optionType, double assetPrice, double strike, double years, double volatility, double rate)
        {
            bool call = optionType == OT.CALL;
            if (years <= 0 || volatility <= 0)
                return (call ? assetPrice > strike : assetPrice < strike) ? 1 : 0;
            double d2 = (Math.Log(assetPrice / strike) + (rate - volatility * volatility / 2) * years) / (volatility * Math.Sqrt(years));
            return OCClass2010.CND_BL(call ? d2 : -d2);
        }

        /// <summary>
        /// Probability that the lognormal price touches the strike before expiration (first passage):
        /// rising to it for a call, falling to it for a put; 1 when already there.
        /// </summary>
        public static double ProbabilityOfTouch(int optionType, double assetPrice, double strike, double years, double volatility, double rate)
        {
            bool call = optionType == OT.CALL;
            if (call ? assetPrice >= strike : assetPrice <= strike)
                return 1;
            if (years <= 0 || volatility <= 0)
                return 0;
            double b = Math.Log(strike / assetPrice), mu = rate - volatility * volatility / 2, sd = volatility * Math.Sqrt(years);
            double sign = call ? 1 : -1;
            double p = OCClass2010.CND_BL(sign * (-b + mu * years) / sd) +
                       Math.Exp(2 * mu * b / (volatility * volatility)) * OCClass2010.CND_BL(sign * (-b - mu * years) / sd);
            return Math.Min(1, Math.Max(0, p));
        }

        /// <summary>Premium less intrinsic value.</summary>
        public static double ExtrinsicValue(double assetPrice, int optionType, double strike, double premium)
        {
            return premium - OCClass2010.GetIntrinsicValue(assetPrice, optionType, strike);
        }
    }
}
