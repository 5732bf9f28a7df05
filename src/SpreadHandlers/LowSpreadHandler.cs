/*
 * Session low column: a weighted sum of each leg's Low value, never divided by the ratio GCD.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class LowSpreadHandler: ConfigurableWeightedSumHandler
    {
        public LowSpreadHandler(string caption) : base(Instrument.Names.Low.FieldName, false)
        {
            Caption = caption;
        }
    }
}
