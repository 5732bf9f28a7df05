/*
 * Ratio spread variant that fixes its leg ratios at 1 and -2 and has its own display name.
 */
#region Using Directives

using AnalyzerInterface;


#endregion

namespace MarketDataEngine.StandardSpreads
{
    public class RatioSprd1x2 : Ratios
    {
        public new static readonly string Name = Properties.Resources.RatioSpread1x2;
        public override string SpreadName
        {
            get { return Name; }
        }

        #region [Data Members]

        /// <summary>
        /// A new array is built on each read, so changing one returned array does not affect later
        /// reads.
        /// </summary>
        protected override int[] LegRatios => new[] {1, -2};

        #endregion
    }
}
