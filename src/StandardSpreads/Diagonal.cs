/*
 * Recognises a two-leg diagonal: options of one type at different strikes and different
 * expirations, held in equal and opposite ratios. GetSpreadSide derives a credit or debit from the
 * first leg's side and from whether that leg expires before or after the second.
 */
#region Using Directives

using System;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class Diagonal : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.Diagonal;
        public virtual string SpreadName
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
            get { return true; }
        }
        public virtual bool IsMultiExpiration
        {
            get { return true; }
        }

        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return false;

            //  stocks or index not allowed to take part in diagonal
            if (SpreadHelper.HasStockLeg(s) || SpreadHelper.HasIndexLeg(s))
                return false;

            if (s.Legs[0].Ratio == 0)
                return false;

            // The ratio test passes +1/-1 and -3/+3 but not +1/-2, and all four conditions must
            // hold together.
            if (s.Legs[0].Ratio == -s.Legs[1].Ratio && SpreadHelper.MultiExpirations(s) && SpreadHelper.MultiStrikes(s) && !SpreadHelper.MultiOptionTypes(s))
                return true;

            return false;
        }
        public virtual Side GetSpreadSide(ISpread s)
        {
            Side ret = Side.Undefined;

            if (s.Legs.Count != NumLegs)
                return ret;

            Side leg1Side = SpreadHelper.GetSide(s.Legs[0]);
            Side leg2Side = SpreadHelper.GetSide(s.Legs[1]);

            DateTime exp1 = s.Legs[0].DataRow.Expiration.Value;
            DateTime exp2 = s.Legs[1].DataRow.Expiration.Value;

            // Side.Call is treated like Credit and Side.Put like Debit. The four tests pair each
            // side group with opposite expiry comparisons, so at most one assignment takes effect,
            // and equal expirations leave Undefined. For example, leg 1 Credit expiring after leg
            // 2 gives Credit, and leg 1 Debit expiring after leg 2 gives Debit.
            if (leg1Side == Side.Credit || leg1Side == Side.Call)
            {
                if (exp1 > exp2)
                    ret = Side.Credit;
            }
            if (leg1Side == Side.Credit || leg1Side == Side.Call)
            {
                if (exp1 < exp2)
                    ret = Side.Debit;
            }
            if (leg1Side == Side.Debit || leg1Side == Side.Put)
            {
                if (exp1 < exp2)
                    ret = Side.Credit;
            }
            if (leg1Side == Side.Debit || leg1Side == Side.Put)
            {
                if (exp1 > exp2)
                    ret = Side.Debit;
            }
            return ret;
        }

    }
}
