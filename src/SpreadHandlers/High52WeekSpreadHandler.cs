/*
 * 52-week high column: a weighted sum of each leg's High52Wk value, never divided by the ratio
 * GCD.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class High52WeekSpreadHandler: ConfigurableWeightedSumHandler
    {
        public High52WeekSpreadHandler(string caption) : base(Instrument.Names.High52Wk.FieldName, false)
        {
            Caption = caption;
        }
    }
}
