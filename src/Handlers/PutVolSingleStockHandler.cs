/*
 * Reuses the base single-stock long-field lookup for the put-volume field, then reformats its
 * result as a grouped whole number.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class PutVolSingleStockHandler : SingleStockLongFieldHandler
    {
        public PutVolSingleStockHandler(string caption)
            : base(Instrument.Names.PutVol.FieldName)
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
