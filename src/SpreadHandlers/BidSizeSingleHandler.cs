/*
 * Bid size column with the same field mapping as BidSizeHandler, but it takes the minimum raw size
 * and ignores leg ratios.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class BidSizeSingleHandler: SingleSizeHandler
    {
        public BidSizeSingleHandler(string caption)
            : base(Instrument.Names.BidSize.FieldName, Instrument.Names.BidSize.FieldName, Instrument.Names.AskSize.FieldName)
        {
            Caption = caption;
        }
    }
}
