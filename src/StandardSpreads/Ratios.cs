/*
 * Base class for two-leg ratio and back spreads. IsValidSpread first applies the structural
 * filters in IsBackOrRatioSpread, then sorts the legs by strike according to option type and
 * compares their ratios with the subclass's LegRatios. GetSpreadSide reads the sign of the net
 * ratio.
 */
using System;
using System.Linq;
using AnalyzerInterface;
using MarketDataEngine.Utils;

namespace MarketDataEngine.StandardSpreads
{
    public abstract class Ratios : IStandardSpread
	{
		public static readonly string Name = Properties.Resources.Ratio_Back;

        public Ratios()
        {
        }

        public virtual string SpreadName { get { return ""; } }

        protected abstract int[] LegRatios { get; }

        public virtual int NumLegs { get { return 2; } }
		public virtual bool StandardSpread { get { return true; } }
		public virtual bool IsMultiStrike { get { return true; } }
		public virtual bool IsMultiExpiration { get { return false; } }

		public virtual bool IsValidSpread(ISpread s)
		{
            if (!IsBackOrRatioSpread(s)) return false;

            var type = s.Legs[0].DataRow.OptType.Value;
            ISpreadLeg[] ends = null;
            if (type == OptionType.Call)
                ends = s.LegsByStrikeAsc().ToArray();
            else if (type == OptionType.Put)
                ends = s.LegsByStrikeDsc().ToArray();

            // ends[0] is the lowest-strike call or the highest-strike put. It must have the same
            // sign as LegRatios[0], and cross-multiplying must give equal proportions. For a 1x3
            // spread with leg ratios 2 and -6: 2*1>0, and 2*-3 equals -6*1, so it is valid. With 1
            // and -2: 1*-3 is not -2*1, so it is rejected.
            if (ends[0].Ratio * LegRatios[0] > 0 &&
                ends[0].Ratio * LegRatios[1] == ends[1].Ratio * LegRatios[0])
                return true;

            return false;
		}

		public virtual Side GetSpreadSide(ISpread s)
		{
            var sd = Side.Unknown;
            if (s.Legs.Count != NumLegs) return sd;
            // The net ratio decides the side. For example, 1 and -3 sum to -2, which gives
            // Strong_Sell. Equal magnitudes cannot reach here from a valid spread.
            if (s.Legs[0].Ratio + s.Legs[1].Ratio > 0)
                return Side.Strong_Buy;
            if (s.Legs[0].Ratio + s.Legs[1].Ratio < 0)
                return Side.Strong_Sell;
            return Side.Unknown;
		}
		
		static void toRatio(ref int[] qts)
		{
			if (qts[0] == 0 || qts[1] == 0) return;
            int g = MathHelper.GCD(qts[0], qts[1]);
            qts[0] /= g;
            qts[1] /= g;			
		}
		
		protected bool IsBackSpread(int[] ratios)
		{
			// A positive net ratio marks a back spread. For example, {3,-1} gives true and {1,-3}
			// gives false.
			return (ratios[0] + ratios[1] > 0);
		}
		
		protected bool IsBackOrRatioSpread(ISpread s)
		{
			// two legs only!
			if (s.Legs.Count != NumLegs) return false;
			//does not accept underlying assets
            if (s.HasStockLeg() || s.HasIndexLeg()) return false;
            //all legs must have the same expirations
            if (s.MultiExpirations()) return false;
            //all legs must have the same type
            if (s.MultiOptionTypes()) return false;
			//all legs must have opposite side
			if (s.Legs[0].GetSide() == s.Legs[1].GetSide()) return false;
			//all strikes must differ
            if (!s.MultiStrikes()) return false;
            //ratios may not be equal
            if (Math.Abs(s.Legs[0].Ratio) == Math.Abs(s.Legs[1].Ratio)) return false;
			return true;
		}
    }
}
