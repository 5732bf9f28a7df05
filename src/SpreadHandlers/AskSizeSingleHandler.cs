/*
 * Ask size column with the same field mapping as AskSizeHandler, but it takes the minimum raw size
 * and ignores leg ratios.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class AskSizeSingleHandler: SingleSizeHandler
    {
        public AskSizeSingleHandler(string caption)
            : base(Instrument.Names.AskSize.FieldName, Instrument.Names.AskSize.FieldName, Instrument.Names.BidSize.FieldName)
        {
            Caption = caption;
        }
    }
}
