/*
 * Reports a put-to-call volume ratio from the legs' integer volume fields, overriding the base
 * processing entirely. Any leg that is not an underlying, or that lacks either volume, makes the
 * result null. With no legs the loop never runs and the result is 0.00.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class PutCallVolRatioSingleStockHandler : SingleStockLongFieldHandler
    {
        /// <summary>
        /// The field names are resolved once in the constructor and used as keys into each leg's
        /// field lookup.
        /// </summary>
        string putVolFildName;
        string callVolFildName;
        public PutCallVolRatioSingleStockHandler(string caption)
            : base(Instrument.Names.PutCallVolRatio.FieldName)
        {
            Caption = caption;
            putVolFildName = Instrument.Names.PutVol.FieldName;
            callVolFildName = Instrument.Names.CallVol.FieldName;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var value = 0.0;
            foreach (var leg in sw.Spread.Legs)
            {
                if (!InstrumentHelper.IsUnderlying(leg.DataRow))
                    return new NVP(FieldName, null);

                if (leg.DataRow[putVolFildName].Empty)
                    return new NVP(FieldName, null);
                if (leg.DataRow[callVolFildName].Empty)
                    return new NVP(FieldName, null);
                var putVol = (leg.DataRow[putVolFildName] as Synchronized<int>).Value;
                var callVol = (leg.DataRow[callVolFildName] as Synchronized<int>).Value;
                // Each leg overwrites the value, so only the last leg's ratio is reported. A call
                // volume of 0 gives 0 instead of dividing. Example: 1500 puts and 1000 calls give
                // 1.50.
                value = callVol != 0 ? (double)putVol / callVol : 0;
            }

            return new NVP(FieldName, value, "#,0.00");
        }
    }
}
