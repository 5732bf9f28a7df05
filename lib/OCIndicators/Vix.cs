/*
 * Computes a CBOE-style volatility index from two option chains. TermVariance estimates each
 * term's forward, then gathers out-of-the-money quotes outward from the strike at or below it
 * through Collect. It sums their strike-weighted contributions into that term's variance.
 * VolatilityIndex_VSE interpolates the two variances to 30 days and returns 100 times the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OCIndicators
{
    /// <summary>One strike of an expiration with its put and call quotes.</summary>
    public struct OptionsChainStruct
    {
        public double Strike;
        public double PutBid;
        public double PutAsk;
        public double CallBid;
        public double CallAsk;
    }

    /// <summary>The volatility index of an underlying by the CBOE method over two expirations.</summary>
    public static class Vix
    {
        private const double Days30 = 30.0 / 365.0;

        /// <summary>
        /// 100 × the square root of the 30-day variance interpolated between the near and next terms.
        /// lowUnderlyingPriceFlag is set when a term's at-the-money strike is its lowest strike.
        /// </summary>
        public static double VolatilityIndex_VSE(OptionsChainStruct[] near, double nearYears, OptionsChainStruct[] next, double nextYears,
            double rate, ref bool lowUnderlyingPriceFlag)
        {
            // The weight below divides by nextYears − nearYears, so equal terms would divide by
            // zero.
            if (nearYears <= 0 || nextYears <= nearYears)
                throw new ArgumentException("The next term must expire after the near term, both in the future");
            double v1 = TermVariance(near, nearYears, rate, ref lowUnderlyingPriceFlag);
            double v2 = TermVariance(next, nextYears, rate, ref lowUnderlyingPriceFlag);
            // Near-term weight; e.g. terms of 20 and 48 days give w1 = (48 − 30) / (48 − 20) ≈
            // 0.643, leaving 0.357 for the next term.
            double w1 = (nextYears - Days30) / (nextYears - nearYears);
            double variance = (nearYears * v1 * w1 + nextYears * v2 * (1 - w1)) / Days30;
            return 100 * Math.Sqrt(variance);
        }

        private static double TermVariance(OptionsChainStruct[] chain, double t, double rate, ref bool lowFlag)
        {
            var rows = chain.OrderBy(r => r.Strike).ToArray();
            if (rows.Length < 3)
                throw new ArgumentException("Too few strikes");
            double growth = Math.Exp(rate * t);
            // The at-the-money row is the strike whose call and put mids differ least; that strike
            // plus the grown call-put difference is the forward.
            var atm = rows.OrderBy(r => Math.Abs(Mid(r.CallBid, r.CallAsk) - Mid(r.PutBid, r.PutAsk))).First();
            double forward = atm.Strike + growth * (Mid(atm.CallBid, atm.CallAsk) - Mid(atm.PutBid, atm.PutAsk));
            // K0 is the highest strike not above the forward, falling back to the lowest strike,
            // which also sets the flag; the flag is only ever set, never cleared, so callers start
            // it false.
            int k0 = Array.FindLastIndex(rows, r => r.Strike <= forward);
            if (k0 < 0)
                k0 = 0;
            if (k0 == 0)
                lowFlag = true;

            // Out-of-the-money quotes, moving away from K0 until two strikes in a row have no bid.
            var used = new SortedDictionary<double, double> { [rows[k0].Strike] = (Mid(rows[k0].PutBid, rows[k0].PutAsk) + Mid(rows[k0].CallBid, rows[k0].CallAsk)) / 2 };
            Collect(rows, k0 - 1, -1, r => r.PutBid, r => Mid(r.PutBid, r.PutAsk), used);
            Collect(rows, k0 + 1, 1, r => r.CallBid, r => Mid(r.CallBid, r.CallAsk), used);

            var strikes = used.Keys.ToArray();
            double sum = 0;
            for (int i = 0; i < strikes.Length; i++)
            {
                // Strike spacing is half the gap between neighbours inside the range and the
                // single gap at each end; e.g. strikes 90, 95, 100, 110 give 5, 5, 7.5, 10.
                double dk = strikes.Length == 1 ? 0
                    : i == 0 ? strikes[1] - strikes[0]
                    : i == strikes.Length - 1 ? strikes[i] - strikes[i - 1]
                    : (strikes[i + 1] - strikes[i - 1]) / 2;
                sum += dk / (strikes[i] * strikes[i]) * growth * used[strikes[i]];
            }
            double k = rows[k0].Strike;
            // The variance is 2/T times the sum less (F/K0 − 1)²/T, the term for K0 lying below
            // the forward.
            return 2 / t * sum - (forward / k - 1) * (forward / k - 1) / t;
        }

        private static void Collect(OptionsChainStruct[] rows, int start, int step, Func<OptionsChainStruct, double> bid,
            Func<OptionsChainStruct, double> mid, SortedDictionary<double, double> used)
        {
            int zeroBids = 0;
            // A zero bid is skipped and counted; a quoted strike resets the count, and two zero
            // bids in a row end the walk.
            for (int i = start; i >= 0 && i < rows.Length && zeroBids < 2; i += step)
            {
                if (bid(rows[i]) <= 0) { zeroBids++; continue; }
                zeroBids = 0;
                used[rows[i].Strike] = mid(rows[i]);
            }
        }

        private static double Mid(double bid, double ask) => (bid + ask) / 2;
    }
}
