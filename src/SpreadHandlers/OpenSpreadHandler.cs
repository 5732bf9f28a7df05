/*
 * Open column: a weighted sum of each leg's Open value, never divided by the ratio GCD.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class OpenSpreadHandler: ConfigurableWeightedSumHandler
    {
        public OpenSpreadHandler(string caption) : base(Instrument.Names.Open.FieldName, false)
        {
            Caption = caption;
        }
    }
}
