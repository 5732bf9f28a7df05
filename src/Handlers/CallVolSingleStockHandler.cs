/*
 * Reuses the base single-stock long-field lookup for the call-volume field, then reformats its
 * result as a grouped whole number.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class CallVolSingleStockHandler : SingleStockLongFieldHandler
    {
        public CallVolSingleStockHandler(string caption)
            : base(Instrument.Names.CallVol.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            NVP nvp = base.Process(sw);
            nvp.StringValue = nvp.FormatValue("#,0");
            return nvp;
        }
    }
}
