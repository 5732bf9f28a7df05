/*
 * Base for columns that sum a double field across legs. Option legs are weighted by ratio times
 * contract size and stock legs by ratio alone. The total is divided by the last option contract
 * size seen, and any empty leg field makes the result null.
 */
using OptionsCache;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public abstract class WeightedSumHandler : HandlerBase
    {
        public WeightedSumHandler(string field) : base(field)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double sum = 0;
            int multiplier = 1;
            foreach (var sl in sw.Spread.Legs)
            {
                if (sl.DataRow[this.FieldName].Empty)
                    return new NVP(this.FieldName, null);
                var v = (sl.DataRow[this.FieldName] as Synchronized<double>).Value;
                if (sl.DataRow.IsOption())
                {
                    multiplier = sl.DataRow.ContractSize.Value;
                    sum += sl.Ratio * v * multiplier;
                }
                else if (sl.DataRow.IsUnderlying())
                {
                    sum += sl.Ratio * v;
                }
            }
            // Example: a call with ratio 1 at 4.0 and a put with ratio -1 at 1.5, both size 100,
            // give (400 - 150) / 100 = 2.5.
            sum /= multiplier;
            return new NVP(this.FieldName, sum);
        }
    }
}
