/*
 * Single-leg classifier: valid when exactly one leg is present and its instrument type is an
 * option, and its side is that leg's own side.
 */
using System;
using AnalyzerInterface;

namespace MarketDataEngine.StandardSpreads
{
    public class Single : IStandardSpread
	{
		public static readonly string Name = Properties.Resources.Single;
		
		public Single()
		{
		}

        public virtual string SpreadName { get { return Name; } }

		public virtual int NumLegs { get { return 1; } }
		public virtual bool StandardSpread { get { return true; } }
		public virtual bool IsMultiStrike { get { return false; } }
		public virtual bool IsMultiExpiration { get { return false; } }
		

		public virtual Side GetSpreadSide(ISpread s)
		{
			return (s.Legs.Count != NumLegs) ? Side.Unknown : s.Legs[0].GetSide();
		}

		public virtual bool IsValidSpread(ISpread s)
		{
			if (s.Legs.Count != NumLegs) return false;
            // Stock or index legs fail this test, so a bare underlying is not classified as a
            // Single.
            return s.Legs[0].DataRow.Type.Value.IsOption();
		}
    }
}
