/*
 * Catch-all spread type that accepts any leg combination and never assigns a side.
 */
#region Using Directives

using AnalyzerInterface;

#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class Custom : IStandardSpread
    {
        public static readonly string Name = Properties.Resources.Custom;
        public virtual string SpreadName
        {
            get { return Name; }
        }
        /// <summary>
        /// Returns -1 rather than a leg count. IsValidSpread never reads it, so any number of legs,
        /// including none, is accepted.
        /// </summary>
        public virtual int NumLegs
        {
            get { return -1; }
        }
        public virtual bool StandardSpread
        {
            get { return false; }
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
            return true;
        }

        public virtual Side GetSpreadSide(ISpread s)
        {
            return Side.Undefined;
        }
    }
}
