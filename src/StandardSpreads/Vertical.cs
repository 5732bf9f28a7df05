/*
 * Vertical classifier: two option legs of one type and expiration at different strikes, with
 * opposite ratios of equal size. Its side is taken from the leg a buyer of the spread holds long,
 * and is reported as a strong side.
 */
using AnalyzerInterface;

namespace MarketDataEngine.StandardSpreads
{
	public class Vertical : IStandardSpread
	{
        public static readonly string Name = Properties.Resources.Vertical;

        public Vertical()
		{
		}
		
		public virtual string SpreadName { get { return Name; } }
		public virtual int NumLegs { get { return 2; } }
		public virtual bool StandardSpread { get { return true; } }
		public virtual bool IsMultiStrike { get { return true; } }
		public virtual bool IsMultiExpiration { get { return false; } }
		
				
		public virtual bool IsValidSpread(ISpread s)
		{
			var legs = s.Legs;
			if (s.Legs.Count != NumLegs) return false;
			//does not accept underlying assets			
            if (s.HasStockLeg() || s.HasIndexLeg()) return false;
			if (legs[0].Ratio == 0) return false;
            // Opposite equal ratios are required, for example +1 and -1, while +1 and -2 fail. The
            // strikes must differ.
            if (!s.MultiExpirations() && !s.MultiOptionTypes() && legs[0].Ratio == -legs[1].Ratio && s.MultiStrikes()) return true; 
            return false;
		}

		public virtual Side GetSpreadSide(ISpread s)
		{
            Side sd = Side.Unknown;
			if (s.Legs.Count != NumLegs) return sd;
			var legs = s.Legs;
            var sd1 = legs[0].GetSide();
            var sd2 = legs[1].GetSide(); 
            var strike0 = legs[0].DataRow.Strike.Value;
            var strike1 = legs[1].DataRow.Strike.Value;
			var type0 = legs[0].DataRow.OptType.Value;
            var type1 = legs[1].DataRow.OptType.Value;
            // The option type is read from the first leg only. For puts, the higher-strike leg
            // sets the side, and for calls the lower-strike leg does. Equal strikes leave the side
            // Unknown.
            if (type0 == OptionType.Put)
            {
                if (strike0 < strike1) sd = sd2;
                else if (strike0 > strike1) sd = sd1;
            }
            else if (type0 == OptionType.Call)
            {
                if (strike0 < strike1) sd = sd1;
                else if (strike0 > strike1) sd = sd2;
            }
            if (sd == Side.Unknown) return sd;
            // The result is upgraded to a strong side. For example, buying a 100 call and selling
            // a 110 call makes the 100 leg a Buy, so the spread returns Strong_Buy.
            if (sd == Side.Buy || sd == Side.Strong_Buy)
                sd = Side.Strong_Buy;
            else if (sd == Side.Sell || sd == Side.Strong_Sell)
                sd = Side.Strong_Sell;
            return sd;
		}
	}
}
