/*
 * Ratio spread variant that fixes its leg ratios at 2 and -3 and has its own display name.
 */
#region Using Directives

using AnalyzerInterface;


#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class RatioSprd2x3 : Ratios
    {
        public new static readonly string Name = Properties.Resources.RatioSpread2x3;
        public override string SpreadName
        {
            get { return Name; }
        }

        #region [Data Members]

        /// <summary>
        /// A new array is built on each read, so changing one returned array does not affect later
        /// reads.
        /// </summary>
        protected override int[] LegRatios => new[] {2, -3};

        #endregion
    }
}
