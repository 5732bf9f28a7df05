/*
 * Close column: a weighted sum of each leg's Close value, never divided by the ratio GCD.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class CloseHandler: ConfigurableWeightedSumHandler
    {
        public CloseHandler(string caption) : base(Instrument.Names.Close.FieldName, false)
        {
            Caption = caption;
        }
    }
}
