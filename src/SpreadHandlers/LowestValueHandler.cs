/*
 * Base for columns that report the smallest value per unit of ratio among legs. Each leg's field
 * value is scaled by contract size for options and divided by the absolute ratio. The minimum is
 * then divided by the last contract size seen.
 */
using OptionsCache;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public abstract class LowestValueHandler : HandlerBase
    {
        public LowestValueHandler(string field) : base(field)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double Min = double.MaxValue;
            int multiplier = 1;
            foreach (var sl in sw.Spread.Legs)
            {
                if (sl.DataRow[this.FieldName].Empty)
                    return new NVP(this.FieldName, null);
                var v = System.Convert.ToDouble(sl.DataRow[this.FieldName].ValueAsObject);
                if (sl.DataRow.IsOption())
                {
                    multiplier = sl.DataRow.ContractSize.Value;
                    v *= multiplier;
                }
                // Example: two option legs of size 100 with values 2.0 (ratio 1) and 5.0 (ratio
                // -2) give 200 and 250. The minimum, 200, divided by 100 is 2.0.
                Min = System.Math.Min(Min, v / System.Math.Abs(sl.Ratio));
            }
            // With no option legs the multiplier stays 1. An empty leg list returns
            // double.MaxValue.
            Min /= multiplier;
            return new NVP(this.FieldName, Min);
        }
    }
}
