/*
 * Strangle classifier: exactly one put and one call with the same expiration, the put strike below
 * the call strike, and equal nonzero signed ratios. The side comes from the first leg.
 */
using System;
using System.Linq;
using AnalyzerInterface;

namespace MarketDataEngine.StandardSpreads
{
    public class Strangle : IStandardSpread
	{
		public static readonly string Name = Properties.Resources.Strangle;

        public Strangle()
		{

		}
		
		public virtual string SpreadName { get { return Name; } }
		public virtual int NumLegs { get { return 2; } }
		public virtual bool StandardSpread { get { return true; } }
		public virtual bool IsMultiStrike { get { return true; } }
		public virtual bool IsMultiExpiration { get { return false; } }

        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count != NumLegs) return false;
            //does not accept underlying assets
            if (s.HasStockLeg() || s.HasIndexLeg()) return false;
            var puts = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Put);
            var calls = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Call);
            // Two calls or two puts fail here, as does any leg whose option type is neither.
            if (puts.Count() != 1 || calls.Count() != 1) return false;
            var put = puts.First();
            var call = calls.First();
            if (put.DataRow.Expiration.Value != call.DataRow.Expiration.Value)
                return false;
            // The put must have the lower strike. For example, a 95 put with a 105 call passes,
            // while a 105 put with a 95 call is rejected, and equal strikes are rejected as well.
            if (put.DataRow.Strike.Value >= call.DataRow.Strike.Value) return false;
            if (put.Ratio == 0) return false;
            // Equal signed ratios mean both legs are bought or both are sold, for example +2 put
            // and +2 call.
            if (put.Ratio == call.Ratio) return true;
            return false;
        }

        public virtual Side GetSpreadSide(ISpread s)
		{
            Side sd = Side.Unknown;
			if (s.Legs.Count != NumLegs) return sd;
            // Both legs share a ratio sign, so the first leg's side stands for the whole spread.
            return s.Legs[0].GetSide();
		}
    }
}
