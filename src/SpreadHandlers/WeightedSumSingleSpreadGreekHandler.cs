/*
 * Computes a spread Greek. Option legs add ratio times field value times contract size. Stock legs
 * add ratio times the fixed value given at construction. The total is divided by the last contract
 * size and, when SingleSpreadValue is on, by the spread's quantity. The result uses the shared
 * Greeks format.
 */
using System.ComponentModel;
using OptionsCache;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public class WeightedSumSingleSpreadGreekHandler : HandlerBase
    {
        /// <summary>
        /// Value used for each unit of stock ratio, since stock legs read no field.
        /// </summary>
        private double stockFixedValue = 0;

        [Browsable(false)]
        public virtual bool SingleSpreadValue { get; set; }

        public WeightedSumSingleSpreadGreekHandler(string field, double dStockFixedValue)
            : base(field)
        {
            this.stockFixedValue = dStockFixedValue;

            // Per-spread division is on unless a caller turns it off.
            this.SingleSpreadValue = true;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double sum = 0.0;
            int multiplier = 1;
            int q = sw.Spread.Qty();

            foreach (var sl in sw.Spread.Legs)
            {
                if (sl.DataRow.IsOption())
                {
                    multiplier = sl.DataRow.ContractSize.Value;
                    
                    double v = 0;
                    // Only option legs need the field; an empty one makes the result null.
                    if (sl.DataRow[this.FieldName].Empty)
                        return new NVP(this.FieldName, null);
                    v = (sl.DataRow[this.FieldName] as Synchronized<double>).Value;

                    sum += sl.Ratio * v * multiplier;
                }
                else if (sl.DataRow.IsUnderlying())
                {
                    sum += sl.Ratio * this.stockFixedValue;
                }
            }
            sum /= multiplier;

            // The division is skipped when Qty is zero or negative. Example: an option part of 100
            // / 100 = 1.0 with quantity 2 becomes 0.5.
            if (this.SingleSpreadValue && q > 0)
                sum /= q;

            return new NVP(this.FieldName, sum, FormattersFactory.GreeksFormatProvider.Format);
        }
    }
}
