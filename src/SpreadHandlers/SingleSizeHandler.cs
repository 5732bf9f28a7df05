/*
 * Base for size columns that report the smallest raw quoted size among legs and ignore ratios.
 * Long legs read the sell size field and short legs read the buy size field. An empty field makes
 * the result null. The value is shown with #,0 grouping.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public abstract class SingleSizeHandler: HandlerBase
    {
        private string sellSizeField;
        private string buySizeField;

        public SingleSizeHandler(string field, string sellSizeField, string buySizeField)
            : base(field)
        {
            this.sellSizeField = sellSizeField;
            this.buySizeField = buySizeField;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            int Min = int.MaxValue;
            foreach (var sl in sw.Spread.Legs)
            {
                // A leg with ratio zero reads neither field, so its size of 0 becomes the minimum.
                int size = 0;
                if (sl.Ratio < 0)
                {
                    if (sl.DataRow[this.buySizeField].Empty)
                        return new NVP(this.FieldName, null);
                    size = (sl.DataRow[this.buySizeField] as Synchronized<int>).Value;
                }
                else if (sl.Ratio > 0)
                {
                    if (sl.DataRow[this.sellSizeField].Empty)
                        return new NVP(this.FieldName, null);
                    size = (sl.DataRow[this.sellSizeField] as Synchronized<int>).Value;
                }
                // With no legs the result stays int.MaxValue.
                Min = System.Math.Min(Min, size);
            }
            return new NVP(this.FieldName, Min, "#,0");
        }
    }
}
