/*
 * Recognises a covered or married position made of one stock or stock-future leg and one option or
 * option-future leg. IsValidSpread ties them together by side and by size. With a call the two
 * legs must be on different sides, with a put on the same side, and the stock quantity must match
 * the option ratio times its contract size. GetSpreadSide takes the side from the stock leg.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class CoveredStock : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.CoveredMarriedStock;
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
            // Legs of other instrument types, such as an index, match neither filter and make the
            // counts below fail.
            IEnumerable<ISpreadLeg> stock = s.Legs.Where(l =>
            {
                return l.DataRow.Type.Value == InstrumentType.Stock ||
                       l.DataRow.Type.Value == InstrumentType.StockFuture;
            });
            IEnumerable<ISpreadLeg> option = s.Legs.Where(l =>
            {
                return l.DataRow.Type.Value == InstrumentType.Option ||
                       l.DataRow.Type.Value == InstrumentType.OptionFuture;
            });
            if (stock.Count() != 1 || option.Count() != 1)
                return false;
            ISpreadLeg stck = stock.First();
            ISpreadLeg opt = option.First();
            if (stck.Ratio == 0)
                return false;
            // The side comparison is skipped when the stock leg's side is Undefined, so such a
            // stock leg passes both the call test and the put test.
            if (OptionType.Call == opt.DataRow.OptType.Value && SpreadHelper.GetSide(stck) != Side.Undefined &&
                SpreadHelper.GetSide(stck) == SpreadHelper.GetSide(opt))
                return false;
            if (OptionType.Put == opt.DataRow.OptType.Value && SpreadHelper.GetSide(stck) != Side.Undefined &&
                SpreadHelper.GetSide(stck) != SpreadHelper.GetSide(opt))
                return false;
            // Sizes are compared in absolute value, so signs do not matter here. For example, 100
            // shares against one option of contract size 100 passes, while 200 shares against one
            // such option fails.
            if (Math.Abs(stck.Ratio) != Math.Abs(opt.Ratio * opt.DataRow.ContractSize.Value))
                return false;
            return true;
        }

        public virtual Side GetSpreadSide(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return Side.Undefined;
            IEnumerable<ISpreadLeg> stock = s.Legs.Where(l =>
            {
                return l.DataRow.Type.Value == InstrumentType.Stock ||
                       l.DataRow.Type.Value == InstrumentType.StockFuture;
            });
            IEnumerable<ISpreadLeg> option = s.Legs.Where(l =>
            {
                return l.DataRow.Type.Value == InstrumentType.Option ||
                       l.DataRow.Type.Value == InstrumentType.OptionFuture;
            });

            if (stock.Count() != 1 || option.Count() != 1)
                return Side.Undefined;

            ISpreadLeg stck = stock.First();
            ISpreadLeg opt = option.First();

            return SpreadHelper.GetSide(stck);
        }
    }
}
