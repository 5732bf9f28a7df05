/*
 * Shows the probability that a single option leg finishes in the money. It picks the historical or
 * the IV-based precomputed value according to the Volatility input, where HSTVolatility selects
 * the historical value and every other choice the IV-based one. Spreads without exactly one option
 * leg, or with the chosen value missing, give "N/A".
 */
using System;
using System.ComponentModel;
using AnalyzerInterface;
using MarketDataEngine.Properties;
using OptionsCache;

namespace MarketDataEngine
{
    public class ProbabilityITMHandler : HandlerBase
    {
        public ProbabilityITMHandler(string caption)
            : base(Instrument.Names.ProbabilityITM.FieldName)
        {
            Caption = caption;
        }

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
                    if (optionInstr != null && !optionInstr.ProbabilityITM.Empty)
                        probability = optionInstr.ProbabilityITM.Value;
                    else
                        return new NVP(FieldName, "N/A");
                }
                else
                {
                    if (optionInstr != null && !optionInstr.ProbabilityITM_IV.Empty)
                        probability = optionInstr.ProbabilityITM_IV.Value;
                    else
                        return new NVP(FieldName, "N/A");
                }
				// Rounding to four places first makes anything within 0.00005 of 0 or 1 count as
				// exactly that in the check below; for example, 0.99996 becomes 1.
				probability = Math.Round(probability, 4);
				// These extremes are returned as text such as "~1" or "~0", not as a number, so
				// they read as approximate instead of 100.00 % or 0.00 %.
				if (probability == 1 || probability ==0)
					return new NVP(FieldName, string.Format("~{0}", probability));
				return new NVP(FieldName, probability, "P2");
            }

            return new NVP(FieldName, "N/A");
        }
    }
}
