/*
 * Reports the beta of the first leg's instrument, ignoring any other legs, and shows "--" when
 * that value is empty or three decimals otherwise.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class BetaHandler : HandlerBase
    {
        public BetaHandler(string caption)
            : base(Instrument.Names.Beta.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            IInstrument inst = sw.Spread.Legs[0].DataRow;
            if (inst.Beta.Empty)
            {
                return new NVP(FieldName, "--");
            }
            return new NVP(FieldName, inst.Beta.Value, "#,0.000");
        }
    }
}
