/*
 * Shows the probability-of-touch value only for a spread with exactly one leg, when that leg is an
 * option with a non-empty value, formatted as a two-decimal percent. A multi-leg spread, a
 * non-option leg or an empty value gives "N/A".
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class ProbabilityOfTouchHandler : HandlerBase
    {
        public ProbabilityOfTouchHandler(string caption)
            : base(Instrument.Names.ProbabilityOfTouch.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues spreadCalculated)
        {
            double probability = 0.0;
            if (spreadCalculated.Spread.Legs.Count == 1 && InstrumentHelper.IsOption(spreadCalculated.Spread.Legs[0].DataRow))
            {
                IInstrument optionInstr = spreadCalculated.Spread.Legs[0].DataRow;
                if (optionInstr != null && !optionInstr.ProbabilityOfTouch.Empty)
                {
                    probability = optionInstr.ProbabilityOfTouch.Value;
                    return new NVP(FieldName, probability, "P2");
                }
            }

            return new NVP(FieldName, "N/A");
        }
    }
}
