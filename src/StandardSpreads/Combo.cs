/*
 * Recognises a two-leg option combo: one call and one put with the same expiration, the call
 * strike not above the put strike, and opposite ratios, with stock and index legs excluded.
 * GetSpreadSide does not reuse those checks. It reads the two legs in their stored order and maps
 * option type and ratio sign straight to a credit or debit side.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    /// <summary>
    /// there might be a problem to distinguish between the two straddle and combo types
    /// so you might want to check for two options with different strike price instead
    /// e.g. with two call options with different strike prices
    /// </summary>
    public class Combo : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.Combo;
        public virtual string SpreadName
        {
            get { return Name; }
        }
        public virtual bool StandardSpread
        {
            get { return true; }
        }
        public virtual int NumLegs
        {
            get { return 2; }
        }
        public virtual bool IsMultiStrike
        {
            get { return false; }
        }
        public virtual bool IsMultiExpiration
        {
            get { return false; }
        }

        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return false;

            //  stocks or index not allowed to take part in combo
            if (SpreadHelper.HasStockLeg(s) || SpreadHelper.HasIndexLeg(s))
                return false;

            IEnumerable<ISpreadLeg> call = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Call);

            IEnumerable<ISpreadLeg> put = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Put);

            // Exactly one call and one put are needed, so two calls or two puts fail here.
            if ((call.Count() != 1 || put.Count() != 1))
                return false;

            ISpreadLeg _call = call.First();
            ISpreadLeg _put = put.First();

            if (_call.DataRow.Expiration.Value != _put.DataRow.Expiration.Value)
                return false;

            // Equal strikes pass, so a call and a put at the same strike are accepted, as is a
            // call below the put.
            if (_call.DataRow.Strike.Value > _put.DataRow.Strike.Value)
                return false;

            if (_call.Ratio == 0)
                return false;

            // Ratios must be equal and opposite: a +2 call with a -2 put passes, while +1 with -2
            // fails.
            if (_call.Ratio == -_put.Ratio)
                return true;
            
            return false;
        }
        /// <summary>
        /// The result depends on leg order. [call +1, put -1] gives Debit, and [put -1, call +1]
        /// matches the long-strangle test and also gives Debit, while [put +1, call -1] gives
        /// Credit. Any pair whose ratios share a sign, or two legs of the same type, falls through
        /// to Undefined.
        /// </summary>
        public virtual Side GetSpreadSide(ISpread s)
        {
            Side ret = Side.Undefined;
            if (s.Legs.Count != NumLegs)
                return ret;
            OptionType ot1 = s.Legs[0].DataRow.OptType.Value;
            OptionType ot2 = s.Legs[1].DataRow.OptType.Value;
            int ratio1 = s.Legs[0].Ratio;
            int ratio2 = s.Legs[1].Ratio;
            //  short strangle
            if (ot1 == OptionType.Put && ratio1 > 0 && ot2 == OptionType.Call && ratio2 < 0)
                return Side.Credit;
            //  long strangle
            if (ot1 == OptionType.Put && ratio1 < 0 && ot2 == OptionType.Call && ratio2 > 0)
                return Side.Debit;
            //  long straddle
            if (ot1 == OptionType.Call && ratio1 > 0 && ot2 == OptionType.Put && ratio2 < 0)
                return Side.Debit;
            //  short straddle
            if (ot1 == OptionType.Call && ratio1 < 0 && ot2 == OptionType.Put && ratio2 > 0)
                return Side.Credit;
            return Side.Undefined;
        }
    }
}
