/*
 * Base for columns that add an int field from stock legs only. Every leg, option or not, must have
 * the field filled or the result is null. The sum ignores ratios.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public abstract class SingleStockLongFieldHandler : HandlerBase
    {
        public SingleStockLongFieldHandler(string field) : base(field)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double s = 0;
            foreach (var sl in sw.Spread.Legs)
            {
                if (sl.DataRow[this.FieldName].Empty)
                    return new NVP(this.FieldName, null);
                // Every leg's field is cast, but only underlying legs are added. The total is
                // returned as a double.
                int v = (sl.DataRow[this.FieldName] as Synchronized<int>).Value;
                if (sl.DataRow.IsUnderlying())
                {
                    s += v;
                }
            }
            return new NVP(this.FieldName, s);
        }
    }
}
