/*
 * Straddle classifier: two option legs, one call and one put, at the same strike and expiration
 * with identical signed ratios. The side comes from the first leg.
 */
using System;
using AnalyzerInterface;

namespace MarketDataEngine.StandardSpreads
{
    public class Straddle : IStandardSpread
	{
		public static readonly string Name = Properties.Resources.Straddle;

        public Straddle()
		{

		}
		
		public virtual string SpreadName { get { return Name; } }
		public virtual int NumLegs { get { return 2; } }
		public virtual bool StandardSpread { get { return true; } }		
		public virtual bool IsMultiStrike { get { return false; } }
		public virtual bool IsMultiExpiration { get { return false; } }
			
		public virtual bool IsValidSpread(ISpread s)
		{
            var legs = s.Legs;
			if (s.Legs.Count != NumLegs) return false;
			//does not accept underlying assets
            if (s.HasStockLeg() || s.HasIndexLeg()) return false;
			int
			r1 = legs[0].Ratio,
			r2 = legs[1].Ratio; 
			DateTime
			d1 = legs[0].DataRow.Expiration.Value,
			d2 = legs[1].DataRow.Expiration.Value;
			OptionType 
			t1 = legs[0].DataRow.OptType.Value,
			t2 = legs[1].DataRow.OptType.Value;
			double
			k1 = legs[0].DataRow.Strike.Value,
			k2 = legs[1].DataRow.Strike.Value;
			// A zero ratio is rejected here. Since r2 must equal r1, this also excludes the second
			// leg being zero.
			if (r1 == 0) return false;			
			// Equal signed ratios mean both legs are bought or both are sold. For example, +1 call
			// and +1 put at 100 on the same date pass, while +1 call and -1 put fail.
			if (r1 == r2 && d1 == d2 && k1 == k2 && t1 != t2) return true;
            return false;
		}

		public virtual Side GetSpreadSide(ISpread s)
		{
            Side sd = Side.Unknown;
			if (s.Legs.Count != NumLegs) return sd;
            return s.Legs[0].GetSide();
		}
    }
}
