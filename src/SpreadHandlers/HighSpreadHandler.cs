/*
 * Session high column: a weighted sum of each leg's High value, never divided by the ratio GCD.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class HighSpreadHandler: ConfigurableWeightedSumHandler
    {
        public HighSpreadHandler(string caption) : base(Instrument.Names.High.FieldName, false)
        {
            Caption = caption;
        }
    }
}
