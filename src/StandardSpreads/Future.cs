/*
 * Recognises a position made only of futures legs and reports the one side they all share.
 */
#region Using Directives

using System;
using System.Linq;
using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class Future : IStandardSpread
    {
        /// <summary>
        /// Unlike the other spread names here, this one is a fixed literal rather than a resource
        /// string.
        /// </summary>
        public static readonly string Name = "Future";
        public virtual string SpreadName
        {
            get { return Name; }
        }
        public virtual int NumLegs
        {
            get { return 1; }
        }
        public virtual bool StandardSpread
        {
            get { return false; }
        }
        public virtual bool IsMultiStrike
        {
            get { return false; }
        }
        public virtual bool IsMultiExpiration
        {
            get { return false; }
        }

        /// <summary>
        /// Any non-empty set of legs passes when every leg is a future, even though NumLegs is 1;
        /// an empty spread fails.
        /// </summary>
        public virtual bool IsValidSpread(ISpread s)
        {
            if (s.Legs.Count == 0)
                return false;
            return s.Legs.All(l => InstrumentHelper.IsFuture(l.DataRow.Type.Value));
        }
        public virtual Side GetSpreadSide(ISpread s)
        {
            if (s.Legs.Count == 0)
                return Side.Undefined;
            Side ret = SpreadHelper.GetSide(s.Legs.First());
            // A single leg with a different side turns the whole result into Undefined.
            if (!s.Legs.All(l => SpreadHelper.GetSide(l) == ret))
                return Side.Undefined;
            return ret;
        }
    }
}
