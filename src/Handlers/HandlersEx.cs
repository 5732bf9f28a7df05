/*
 * Specialised price and Greek handlers that each turn a spread with values into one named value
 * (NVP). The SingleSpread variants set their base handler's single-spread flag in the constructor
 * and hide it from property browsing. The mid variant also divides a numeric mid by the GCD of the
 * spread's ratios. The position handlers run an internal single-spread Greek handler, scale its
 * result by quantity and contract size, and return it under their own field name with the Greeks
 * formatter.
 */
using AnalyzerInterface;
using OptionsCache;
using MarketDataEngine.Properties;
using System.ComponentModel;

namespace MarketDataEngine
{
    public class BidHandlerSingleSpread : BidHandler
    {
        /// <summary>
        /// Browsable(false) keeps this flag out of property-grid editing; the constructor sets it
        /// to true.
        /// </summary>
        [Browsable(false)]
        [Category("Format")]
        [CustomDescription(typeof(Resources), "SingleSpreadPriceDesc")]
        [CustomDisplayName(typeof(Resources), "SingleSpreadPriceDispName")]
        public override bool SingleSpreadPrice { get; set; }

        public BidHandlerSingleSpread(string caption)
            : base(caption)
        {
            SingleSpreadPrice = true;
        }
    }

    public class AskHandlerSingleSpread : AskHandler
    {
        [Browsable(false)]
        [Category("Format")]
        [CustomDescription(typeof(Resources), "SingleSpreadPriceDesc")]
        [CustomDisplayName(typeof(Resources), "SingleSpreadPriceDispName")]
        public override bool SingleSpreadPrice { get; set; }

        public AskHandlerSingleSpread(string caption)
            : base(caption)
        {
            SingleSpreadPrice = true;
        }
    }

    public class MidHandlerSingleSpread : MIdHandler
    {
        public MidHandlerSingleSpread(string caption)
            : base(caption)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            // find mid price for incomnig spread
            NVP nvp = base.Process(sw);

            if (nvp.Value != null)
            {
                // Values that are not double are returned exactly as the base produced them,
                // skipping both the division and FormatValue.
                if (!(nvp.Value is double))
                    return nvp;

                int GCD = SpreadHelper.SpreadRatiosGCD(sw.Spread);

                // A GCD of 0 skips the division, which would otherwise give infinity or NaN. With
                // a GCD of 2, a mid of 6.0 becomes 3.0.
                if (GCD != 0)
                    nvp.Value = (double)nvp.Value / GCD;
            }

            return FormatValue(sw, nvp);
        }
    }


    public class PosDeltaHandler : HandlerBase
    {
        IBetaWeightingProvider _betaCalc;

        /// <summary>
        /// Per-unit delta source. Only the Value of its result is used, so its empty caption never
        /// reaches the returned NVP.
        /// </summary>
        DeltaSingleSpreadHandler _h = new DeltaSingleSpreadHandler("");


        public PosDeltaHandler(string field, string caption, IBetaWeightingProvider betaCalc)
            : base (field)
        {
            Caption = caption;
            _betaCalc = betaCalc;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            NVP nvp = _h.Process(sw);

            if (nvp.Value != null)
            {
                // Scales per-unit delta to the position: delta 0.5, quantity 2 and contract size
                // 100 give 100. Beta weighting, when a provider is set, works on this scaled
                // value.
                nvp.Value = (double)nvp.Value * SpreadHelper.Qty(sw.Spread) * SpreadHelper.GetContractSize(sw.Spread);

                if (_betaCalc != null)
                    nvp = _betaCalc.GetBetaWeightedDelta(sw.Spread, nvp);

            }

            return new NVP(FieldName, nvp.Value, FormattersFactory.GreeksFormatProvider.Format);
        }
    }


    public class DeltaSingleSpreadHandler : WeightedSumSingleSpreadGreekHandler
    {
        [Browsable(false)]
        public override bool SingleSpreadValue { get; set; }

        public DeltaSingleSpreadHandler(string caption)
            : base(((INamedField)Instrument.Names.Delta).FieldName, 1)
        {
            Caption = caption;
            SingleSpreadValue = true;
        }
    }


    public class PosThetaHandler : HandlerBase
    {
        ThetaSingleSpreadHandler _h = new ThetaSingleSpreadHandler("");


        public PosThetaHandler(string field, string caption)
            : base(field)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            NVP nvp = _h.Process(sw);

            if (nvp.Value != null)
            {
                nvp.Value = (double)nvp.Value *
                            SpreadHelper.Qty(sw.Spread) * SpreadHelper.GetContractSize(sw.Spread);
            }

            return new NVP(FieldName, nvp.Value, FormattersFactory.GreeksFormatProvider.Format);
        }
    }

    public class ThetaSingleSpreadHandler : WeightedSumSingleSpreadGreekHandler
    {
        public ThetaSingleSpreadHandler(string caption)
            : base(((INamedField)Instrument.Names.Theta).FieldName, 0d)
        {
            Caption = caption;
        }
    }
}
