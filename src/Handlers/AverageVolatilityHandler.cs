/*
 * Computes a ratio-weighted average volatility over a spread's legs, using approximated IV for
 * option legs and historical volatility for underlying legs. Option legs are weighted by ratio
 * times contract size, and underlying legs by ratio alone. If any option leg lacks IV, or any
 * underlying lacks usable historical volatility, the result is null at once; otherwise the average
 * is shown as a percentage.
 */
using AnalyzerInterface;
using OptionsCache;
using System;

namespace MarketDataEngine
{
    public class AverageVolatilityHandler : HandlerBase
    {
        public AverageVolatilityHandler(string caption)
            : base(Instrument.Names.ApproximatedIV.FieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double avVol = 0;
            int putOrCallContracts = 0;
            // The contract size is reset from each option leg; underlying legs do not use it.
            int contractSize = 1;
            foreach (ISpreadLeg leg in sw.Spread.Legs)
            {
                double iv = 0;

                if (InstrumentHelper.IsOption(leg.DataRow))
                {
                    contractSize = leg.DataRow.ContractSize.Value;
                    if (leg.DataRow.ApproximatedIV.Empty)
                    {
                        return new NVP(FieldName, null);
                    }
                    iv = leg.DataRow.ApproximatedIV.Value;
                    // Scaling IV by the contract size keeps the numerator in the same units as the
                    // contract count. Example: ratio 2, size 100 and IV 0.30 add 60 to the sum and
                    // 200 to the count, giving 0.30; adding an underlying leg with ratio 100 and
                    // volatility 0.20 gives (60+20)/300 ≈ 0.267.
                    iv = iv * contractSize;
                    putOrCallContracts += Math.Abs(leg.Ratio * contractSize);
                }
                else if (InstrumentHelper.IsUnderlying(leg.DataRow))
                {
                    if (!InstrumentHelper.IsHistVolatilityOK(leg.DataRow))
                        return new NVP(FieldName, null);

                    iv = InstrumentHelper.GetHistVolatility(leg.DataRow);
                    putOrCallContracts += Math.Abs(leg.Ratio);
                }
                
                avVol = avVol + Math.Abs((leg.Ratio * iv));
            };

            if (sw.Spread.Legs.Count > 0)
            {
                avVol = avVol / putOrCallContracts;
            }

            return new NVP(FieldName, avVol, "0.00 %");
        }
    }
}
