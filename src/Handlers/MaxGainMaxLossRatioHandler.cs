/*
 * Two handlers compare a spread's maximum gain and maximum loss: one divides gain by loss, the
 * other divides loss by gain, both on absolute values. Each owns an inner MaxGainHandler and
 * MaxLossHandler and runs both on the same calculated spread. A ratio is formed only when both
 * inner results are doubles. Spreads spanning several expirations, and non-double results, give
 * "N/A".
 */
using AnalyzerInterface;
using System;
using System.ComponentModel;

namespace MarketDataEngine
{
    public class MaxGainMaxLossRatioHandler : HandlerBase, IUseMidPrice
    {
        readonly MaxGainHandler _maxGainHandler;
        readonly MaxLossHandler _maxLossHandler;

        public MaxGainMaxLossRatioHandler(string field, string caption)
            : base(field)
        {
            // The inner handlers get empty field names; only their Value is read, so those names
            // never reach the output.
            _maxLossHandler = new MaxLossHandler("", true);
            _maxGainHandler = new MaxGainHandler("", true);
            Caption = caption;
        }

        [Browsable(false)]
        public virtual bool UseMidPoint
        {
            get { return GetProp<bool>(); }
            set { SetProp(value); }
        }

        public override NVP Process(ISpreadWithValues spreadCalculated)
        {
            if (!SpreadHelper.MultiExpirations(spreadCalculated.Spread))
            {
                double maxGain = 0;
                double maxLoss = 0;

                // The mid-point choice is pushed to both inner handlers on every call, so a
                // changed UseMidPoint applies on the next Process without rebuilding them.
                _maxGainHandler.UseMidPoint = _maxLossHandler.UseMidPoint = UseMidPoint;
                var maxGainRes = _maxGainHandler.Process(spreadCalculated);
                var maxLossRes = _maxLossHandler.Process(spreadCalculated);
                if (maxGainRes.Value is double && maxLossRes.Value is double) //if thre are nulls
                {
                    maxGain = (double)maxGainRes.Value;
                    maxLoss = (double)maxLossRes.Value;
                }
                else
                    return new NVP(FieldName, "N/A");

                // Example: a max gain of 300 and a max loss of -100 give 300/100 = 3.00.
                var res = Math.Abs(maxGain)/Math.Abs(maxLoss);
                return new NVP(FieldName, res, "#,0.00");
            }

            return new NVP(FieldName, "N/A");
        }
    }

    /// <summary>
    /// Inverse of the ratio above. It does not implement IUseMidPrice and never sets UseMidPoint on
    /// its inner handlers.
    /// </summary>
    public class MaxLossMaxGainRatioHandler : HandlerBase
    {
        readonly MaxGainHandler _maxGainHandler;
        readonly MaxLossHandler _maxLossHandler;

        public MaxLossMaxGainRatioHandler(string field, string caption)
            : base(field)
        {
            _maxLossHandler = new MaxLossHandler("", true);
            _maxGainHandler = new MaxGainHandler("", true);
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues spreadCalculated)
        {
            if (!SpreadHelper.MultiExpirations(spreadCalculated.Spread))
            {
                double maxGain = 0;
                double maxLoss = 0;

                var maxGainRes = _maxGainHandler.Process(spreadCalculated);
                var maxLossRes = _maxLossHandler.Process(spreadCalculated);
                if (maxGainRes.Value is double && maxLossRes.Value is double) //if thre are nulls
                {
                    maxGain = (double)maxGainRes.Value;
                    maxLoss = (double)maxLossRes.Value;
                }
                else
                    return new NVP(FieldName, "N/A");

                // Example: a max loss of -100 and a max gain of 300 give 100/300 ≈ 0.33.
                var res = Math.Abs(maxLoss)/Math.Abs(maxGain);
                return new NVP(FieldName, res, "#,0.00");
            }

            return new NVP(FieldName, "N/A");
        }
    }
}
