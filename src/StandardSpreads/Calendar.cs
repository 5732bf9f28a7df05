using System;
using AnalyzerInterface;
using OptionsType=AnalyzerInterface.OptionType;

namespace MarketDataEngine.StandardSpreads
{
	/// <summary>
	/// "Standard Calendar Spread" is a multi expiration Option Spread.  The Spread consists of two options with an identical option type, 
	/// underlier, and strike price. One is shorted (sold) and the other is longed (bought).  For example, one could long a Calendar Spread 
	/// by selling 10 July 690 S&P Put and buying 10 December 690 S&P Put options. Calendar Spreads have a ratio of 1:1.  They have a Margin 
	/// that is equal to the Margin for the options being traded.
	/// </summary>
	public class Calendar : IStandardSpread
	{

		public static readonly String Name = Properties.Resources.Calendar;

		public Calendar()
		{
		}

		public virtual String SpreadName
		{
			get { return Name; }
		}

		public virtual int NumLegs
		{
			get { return 2; }
		}

		public virtual bool StandardSpread
		{
			get { return true; }
		}

		public virtual bool IsMultiStrike
		{
			get { return false; }
		}

		public virtual bool IsMultiExpiration
		{
			get { return true; }
		}

		public virtual bool IsValidSpread(ISpread s)
		{
			if (s.Legs.Count != NumLegs)
				return false;

			// Only option legs qualify; the option fields are read through .Value below.
			if (s.HasStockLeg() || s.HasIndexLeg() || s.HasFutureLeg())
				return false;

			// After sorting, legs[0] is the near expiration, so exp0 < exp1 below also rejects
			// equal expirations.
			var legs = s.LegsByExpirationAsc();

			if (legs.Count != NumLegs)
				return false;

			int ratio0 = legs[0].Ratio;
			int ratio1 = legs[1].Ratio;

			DateTime exp0 = legs[0].DataRow.Expiration.Value;
			DateTime exp1 = legs[1].DataRow.Expiration.Value;

			AnalyzerInterface.OptionType opttype0 = legs[0].DataRow.OptType.Value;
            AnalyzerInterface.OptionType opttype1 = legs[1].DataRow.OptType.Value;

			double strike0 = legs[0].DataRow.Strike.Value;
			double strike1 = legs[1].DataRow.Strike.Value;

			// Without this, ratios 0 and 0 would pass ratio0 == -ratio1.
			if (ratio0 == 0)
				return false;

			if (ratio0 == -ratio1 && exp0 < exp1 && strike0 == strike1 && opttype0 == opttype1)
				return true;

			return false;
		}

		public virtual Side GetSpreadSide(ISpread s)
		{
			Side result = Side.None;

			// Uses Legs in their given order, not sorted by expiration.
			if (s.Legs.Count != NumLegs)
				return result;

			var side0 = s.Legs[0].GetSide();
			var side1 = s.Legs[1].GetSide();

			var exp0 = (DateTime)s.Legs[0].DataRow.Expiration.Value;
            var exp1 = (DateTime)s.Legs[1].DataRow.Expiration.Value;

			// Buying the far leg or selling the near leg gives Cover. Buying the near leg or
			// selling the far leg gives Short. Equal expirations, or any other first-leg side,
			// give None.
			if (side0 == Side.Buy || side0 == Side.Cover)
				if (exp0 > exp1)
				{
					result = Side.Cover;
					return result;
				}

			if (side0 == Side.Buy || side0 == Side.Cover)
				if (exp0 < exp1)
				{
					result = Side.Short;
					return result;
				}

			if (side0 == Side.Sell || side0 == Side.Short)
				if (exp0 < exp1)
				{
					result = Side.Cover;
					return result;
				}

			if (side0 == Side.Sell || side0 == Side.Short)
				if (exp0 > exp1)
				{
					result = Side.Short;
					return result;
				}

			return result;
		}
	}
}
