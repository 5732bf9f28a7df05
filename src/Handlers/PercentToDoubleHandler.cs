/*
 * Shows the percent-to-double value only for a spread with exactly one leg, when that leg is an
 * option with a non-empty value. The stored number is divided by 100 and percent-formatted, so 50
 * shows as 50.00 %. Every other case yields "N/A".
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class PercentToDoubleHandler : HandlerBase
    {
        public PercentToDoubleHandler(string caption)
            : base(Instrument.Names.PercentToDouble.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues spreadCalculated)
        {
            double p2d = 0.0;
            if (spreadCalculated.Spread.Legs.Count == 1 && InstrumentHelper.IsOption(spreadCalculated.Spread.Legs[0].DataRow))
            {
                IInstrument optionInstr = spreadCalculated.Spread.Legs[0].DataRow;
                if (optionInstr != null && !optionInstr.PercentToDouble.Empty)
                {
                    p2d = optionInstr.PercentToDouble.Value;
                    return new NVP(FieldName, p2d/100.0, "0.00 %");
                }
            }

            return new NVP(FieldName, "N/A");
        }
    }
}
