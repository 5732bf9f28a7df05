/*
 * Recognises a four-leg condor: options only, one expiration, one option type, four distinct
 * ascending strikes, and ratios in the pattern r, -r, -r, r once the legs are ordered by
 * SpreadHelper.LegsByStrikeAsc. GetSpreadSide uses the same ordering and returns the side of the
 * first leg in it, without rechecking validity.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class Condor : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.Condor;
        public virtual string SpreadName
        {
            get { return Name; }
        }
        public virtual int NumLegs
        {
            get { return 4; }
        }
        public virtual bool StandardSpread
        {
            get { return true; }
        }
        public virtual bool IsMultiStrike
        {
            get { return true; }
        }
        public virtual bool IsMultiExpiration
        {
            get { return false; }
        }

        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return false;

            //  stocks or index not allowed to take part in condor
            if (SpreadHelper.HasStockLeg(s) || SpreadHelper.HasIndexLeg(s))
                return false;

            // Legs are read by position from this ordering, and the strict-ascent test below
            // rejects any repeated strike, so a valid condor has four different strikes.
            IList<ISpreadLeg> legs = SpreadHelper.LegsByStrikeAsc(s);
            int ratio1 = legs[0].Ratio;
            int ratio2 = legs[1].Ratio;
            int ratio3 = legs[2].Ratio;
            int ratio4 = legs[3].Ratio;


            DateTime exp1 = legs[0].DataRow.Expiration.Value;
            DateTime exp2 = legs[1].DataRow.Expiration.Value;
            DateTime exp3 = legs[2].DataRow.Expiration.Value;
            DateTime exp4 = legs[3].DataRow.Expiration.Value;

            OptionType ot1 = legs[0].DataRow.OptType.Value;
            OptionType ot2 = legs[1].DataRow.OptType.Value;
            OptionType ot3 = legs[2].DataRow.OptType.Value;
            OptionType ot4 = legs[3].DataRow.OptType.Value;

            double strike1 = legs[0].DataRow.Strike.Value;
            double strike2 = legs[1].DataRow.Strike.Value;
            double strike3 = legs[2].DataRow.Strike.Value;
            double strike4 = legs[3].DataRow.Strike.Value;

            //  all options need same expiration for a condor
            if (exp1 != exp2 || exp1 != exp3 || exp1 != exp4)
                return false;

            //  all options need to be of the same type for a condor
            if (ot1 != ot2 || ot1 != ot3 || ot1 != ot4)
                return false;

            // strike prices need to be ascending
            if (strike1 >= strike2 || strike2 >= strike3 || strike3 >= strike4)
                return false;

            // A zero first ratio would let 0, 0, 0, 0 satisfy the pattern test below, so it is
            // rejected first.
            if (ratio1 == 0)
                return false;
            
            // Ratios must run r, -r, -r, r. For example, 1, -1, -1, 1 passes, while 1, -2, -2, 1
            // fails because ratio1 != -ratio2.
            if (ratio1 == -ratio2 && ratio2 == ratio3 && ratio3 == -ratio4)
                return true;

            return false;
        }
        public virtual Side GetSpreadSide(ISpread s)
        {
            Side ret = Side.Undefined;

            IList<ISpreadLeg> legs = SpreadHelper.LegsByStrikeAsc(s);

            // The count here comes from the ordered list, not from s.Legs, and no other validity
            // test runs.
            if (legs.Count != NumLegs)
                return ret;

            return SpreadHelper.GetSide(legs[0]);
        }
    }
}
