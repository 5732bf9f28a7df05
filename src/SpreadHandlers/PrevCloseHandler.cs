/*
 * Previous close column: a weighted sum of each leg's PrevClose value. Unlike the other sum
 * columns, it passes the caller's single-spread choice to its base.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class PrevCloseHandler: ConfigurableWeightedSumHandler
    {
        public PrevCloseHandler(string caption, bool singleSpreadPrice = false) : base(Instrument.Names.PrevClose.FieldName, singleSpreadPrice)
        {
            Caption = caption;
        }
    }
}
