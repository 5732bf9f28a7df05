/*
 * Ask size column: the minimum over legs of ask size for long legs and bid size for short legs,
 * each divided by the leg's absolute ratio.
 */
using OptionsCache;

namespace MarketDataEngine
{
    public class AskSizeHandler: SizeHandler
    {
        public AskSizeHandler(string caption)
            : base(Instrument.Names.AskSize.FieldName, Instrument.Names.AskSize.FieldName, Instrument.Names.BidSize.FieldName)
        {
            Caption = caption;
        }
    }
}
