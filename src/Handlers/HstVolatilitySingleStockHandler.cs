/*
 * Shows the precalculated, status-tagged historical volatility for a spread that has exactly one
 * leg. Any other leg count, or an empty field, gives null, and a NotAvailable status gives "--".
 * Other results have the stored number divided by 100, so 25 becomes 0.25.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class HstVolatilitySingleStockHandler : HandlerBase
    {
        public HstVolatilitySingleStockHandler(string caption)
            : base(Instrument.Names.HstVolatility.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            if (sw.Spread.Legs.Count != 1)
            {
                return new NVP(FieldName, null);
            }
            IInstrument inst = sw.Spread.Legs[0].DataRow;
            if (inst[FieldName].Empty)
            {
                return new NVP(FieldName, null);
            }
            DataWithStatus<double, CalcStatus> precalc = (inst[FieldName] as Synchronized<DataWithStatus<double, CalcStatus>>).Value;
            if (precalc.Status == CalcStatus.NotAvailable)
            {
                return new NVP(FieldName, "--");
            }

            NVP nvp = new NVP(FieldName, precalc.Data / 100);
            if (precalc.Status == CalcStatus.Estimated)
            {
                // For an Estimated status, Value itself becomes text such as "~ 25 %", so the
                // number is lost. The Accurate branch below sets only the display string, and any
                // other status is left unformatted.
                nvp.Value = string.Format("~ {0:0 %}", nvp.Value);
            }
            else if (precalc.Status == CalcStatus.Accurate)
            {
                nvp.StringValue = nvp.FormatValue("0.00 %");
            }
            return nvp;
        }
    }
}
