/*
 * Ratio-spread classifier whose expected leg ratios are 1 and -3, checked by the shared Ratios
 * logic.
 */
using AnalyzerInterface;

namespace MarketDataEngine.StandardSpreads
{
    public class RatioSprd1x3 : Ratios, IStandardSpread
    {
        public static readonly string Name = Properties.Resources.RatioSpread1x3;

        public override string SpreadName { get { return Name; } }

        protected override int[] LegRatios
        {
            get { return new [] { 1, -3 }; }
        }
    }
}
