/*
 * Recognises a three-leg collar: one underlying leg, one call and one put, with the put struck
 * above the call in the same expiration and the leg ratios tied together through the call's
 * contract size. IsValidSpread applies these checks in order and stops at the first failure.
 * GetSpreadSide repeats only the leg-count and leg-type checks and takes the side from the
 * underlying leg.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class Collar : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.Collar;
        public virtual string SpreadName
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

        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return false;

            IEnumerable<ISpreadLeg> und = s.Legs.Where(l => InstrumentHelper.IsUnderlying(l.DataRow));
            IEnumerable<ISpreadLeg> call = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Call);
            IEnumerable<ISpreadLeg> put = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Put);

            // Exactly one leg of each kind is required, so a second call or put, or a missing
            // underlying leg, rejects the spread.
            if (und.Count() != 1 || call.Count() != 1 || put.Count() != 1)
                return false;

            ISpreadLeg _und = und.First();
            ISpreadLeg _call = call.First();
            ISpreadLeg _put = put.First();

            if (_und.Ratio == 0 || _call.Ratio == 0 || _put.Ratio == 0)
                return false;

            //  long_call.strike < short_put.strike required
            if (_put.DataRow.Strike.Value <= _call.DataRow.Strike.Value)
                return false;

            //  long_call.expiration == short_put.expiration required = same series
            if (_put.DataRow.Expiration.Value != _call.DataRow.Expiration.Value)
                return false;

            if (_call.Ratio == 0)
                return false;

            // The call and put ratios must be opposite, and the call ratio must equal the
            // underlying ratio divided by the call's contract size. For example, underlying 100,
            // call 1 and put -1 with contract size 100 pass, since 1 == -(-1) and 1 == 100 / 100.
            if (_call.Ratio == -_put.Ratio && _call.Ratio == _und.Ratio / _call.DataRow.ContractSize.Value)
                return true;

            return false;
        }
        /// <summary>
        /// Checks only the leg count and the one-of-each leg types, not strikes or ratios, then
        /// reports the underlying leg's side.
        /// </summary>
        public virtual Side GetSpreadSide(ISpread s)
        {
            if (s.Legs.Count != NumLegs)
                return Side.Undefined;

            IEnumerable<ISpreadLeg> und = s.Legs.Where(l => InstrumentHelper.IsUnderlying(l.DataRow));
            IEnumerable<ISpreadLeg> call = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Call);
            IEnumerable<ISpreadLeg> put = s.Legs.Where(l => l.DataRow.OptType.Value == OptionType.Put);

            if (und.Count() != 1 || call.Count() != 1 || put.Count() != 1)
                return Side.Undefined;

            return SpreadHelper.GetSide(und.First());
        }
    }
}
