/*
 * Bid size column: the minimum over legs of bid size for long legs and ask size for short legs,
 * each divided by the leg's absolute ratio.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class BidSizeHandler: SizeHandler
    {
        public BidSizeHandler(string caption)
            : base(Instrument.Names.BidSize.FieldName, Instrument.Names.BidSize.FieldName, Instrument.Names.AskSize.FieldName)
        {
            Caption = caption;
        }
    }
}
