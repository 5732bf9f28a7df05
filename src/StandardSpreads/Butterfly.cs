/*
 * Recognises a three-leg option spread as a butterfly and reports its side. IsValidSpread and
 * GetSpreadSide both work on the legs sorted by ascending strike, so the first leg is always the
 * lowest-strike wing.
 */
using System;
using System.Linq;
using AnalyzerInterface;
using OptionsType=AnalyzerInterface.OptionType;

namespace MarketDataEngine.StandardSpreads
{
	/// <summary>
	/// "Standard Butterfly Spread" is a series of three Options (multi strike).  The options must all be for the same underlier, 
	/// the same expiration and options type. The quantity ratios for Butterfly Spreads are 1:-2:1  Butterfly Spreads use 3 times 
	/// the Margin.
	/// </summary>
	public class Butterfly : IStandardSpread
	{
		public static readonly String Name = Properties.Resources.Butterfly;

		public Butterfly()
		{
		}

		public virtual String SpreadName
		{
			get { return Name; }
		}

		public virtual int NumLegs
		{
			get { return 3; }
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

		/// <summary>
		/// Rejects anything but exactly three non-underlying legs. It then requires one expiration,
		/// one option type, strictly rising strikes and a nonzero wing ratio, with the middle leg
		/// at minus twice each wing. For example, wings 1 and 1 with middle -2 pass, as do -3, 6,
		/// -3, while 1, -2, 2 fails.
		/// </summary>
		public virtual bool IsValidSpread(ISpread s)
		{
			if (s.Legs.Count != NumLegs)
				return false;

			if (s.Legs.Any(l => InstrumentHelper.IsUnderlying(l.DataRow)))
				return false;

			var legs = s.LegsByStrikeAsc();

			int ratio0 = legs[0].Ratio;
			int ratio1 = legs[1].Ratio;
			int ratio2 = legs[2].Ratio;

			DateTime exp0 = legs[0].DataRow.Expiration.Value;
			DateTime exp1 = legs[1].DataRow.Expiration.Value;
			DateTime exp2 = legs[2].DataRow.Expiration.Value;

			AnalyzerInterface.OptionType opttype0 = legs[0].DataRow.OptType.Value;
            AnalyzerInterface.OptionType opttype1 = legs[1].DataRow.OptType.Value;
            AnalyzerInterface.OptionType opttype2 = legs[2].DataRow.OptType.Value;

			double strike0 = legs[0].DataRow.Strike.Value;
			double strike1 = legs[1].DataRow.Strike.Value;
			double strike2 = legs[2].DataRow.Strike.Value;

			if (!(exp0 == exp1 && exp0 == exp2))
				return false;

			if (!(opttype0 == opttype1 && opttype0 == opttype2))
				return false;

			if (!(strike0 < strike1 && strike1 < strike2))
				return false;

			// A zero wing would let 0, 0, 0 pass the ratio test below, so it is rejected first.
			if (ratio0 == 0)
				return false;

			if (ratio0 == ratio2 && 2*ratio0 == -ratio1)
				return true;

			return false;
		}

		public virtual Side GetSpreadSide(ISpread s)
		{
			Side result = Side.None;

			var legs = s.LegsByStrikeAsc();

			if (legs.Count != NumLegs)
				return result;
			
			// The spread takes the side of its lowest-strike wing. A leg count other than three
			// gives Side.None.
			return legs[0].GetSide();
		}
	}
}
