/*
 * Shows the break-even probability of a single option leg, picking one of two precomputed
 * instrument values according to the Volatility input. A spread that does not have exactly one
 * leg, a leg that is not an option, or a missing chosen value all give "N/A".
 */
using System.ComponentModel;
using AnalyzerInterface;
using MarketDataEngine.Properties;
using OptionsCache;

namespace MarketDataEngine
{
    public class ProbabilityBEHandler : HandlerBase
    {
        public ProbabilityBEHandler(string caption)
            : base(Instrument.Names.ProbabilityBE.FieldName)
        {
            Caption = caption;
        }

        /// <summary>
        /// This is an editable input. HSTVolatility selects the historical-volatility value; every
        /// other choice, including the default, selects the IV-based value.
        /// </summary>
        [Category("Inputs")]
        [CustomDescription(typeof(Resources), "VolatilityTypeDesc")]
        [CustomDisplayName(typeof(Resources), "Volatility")]
        [DefaultValue(VolatilityType.Default)]
        public VolatilityType Volatility
        {
            get { return GetProp<VolatilityType>(); }
            set { SetProp(value); }
        }

        public override NVP Process(ISpreadWithValues spreadCalculated)
        {
            double probability = 0.0;
            if (spreadCalculated.Spread.Legs.Count == 1 && InstrumentHelper.IsOption(spreadCalculated.Spread.Legs[0].DataRow))
            {
                IInstrument optionInstr = spreadCalculated.Spread.Legs[0].DataRow;
                if (Volatility == VolatilityType.HSTVolatility)
                {
                    if (optionInstr != null && !optionInstr.ProbabilityBE.Empty)
                        probability = optionInstr.ProbabilityBE.Value;
                    else
                        return new NVP(FieldName, "N/A");
                }
                else
                {
                    if (optionInstr != null && !optionInstr.ProbabilityBE_IV.Empty)
                        probability = optionInstr.ProbabilityBE_IV.Value;
                    else
                        return new NVP(FieldName, "N/A");
                }

                // P2 is the standard two-decimal percent format, so a stored 0.4312 shows as about
                // 43.12 percent.
                return new NVP(FieldName, probability, "P2");
            }

            return new NVP(FieldName, "N/A");
        }
    }
}
