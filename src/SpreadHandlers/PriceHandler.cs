/*
 * Base for price columns. It sums each leg's price times its signed ratio, also scaled by contract
 * size for option legs, then divides by the last option contract size seen. A leg with a user-set
 * price uses that price as an absolute value. Otherwise long legs read the sell field and short
 * legs read the buy field. An empty field ends the loop with a null result, and a field error ends
 * it with the error's text.
 */
using System;
using OptionsCache;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public abstract class PriceHandler : HandlerBase
    {
        /// <summary>
        /// Names of the row fields read for legs with positive and negative ratios.
        /// </summary>
        private string sellField;
        private string buyField;

        public PriceHandler(string field, string sellField, string buyField)
            : base(field)
        {
            this.sellField = sellField;
            this.buyField = buyField;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            double sum = 0.0;
            int multiplier = 1;
                    
            foreach (var sl in sw.Spread.Legs)
            {
                double v = 0;
                if (sl is UserPricedLeg && (sl as UserPricedLeg).IsSet(UserPricedLeg.UserValue.Price))
                {
                    // The absolute value is taken so that the ratio alone decides the sign.
                    v = Math.Abs(((UserPricedLeg)sl).UserPrice);
                }
                else
                {
                    // A leg with ratio zero keeps v at 0 and adds nothing to the sum.
                    if (sl.Ratio < 0)
                    {
                        var fld = sl.DataRow[this.buyField] as ISynchronized<double>;
                        if (fld.Empty)
                            return new NVP(this.FieldName, null);
                        if (fld.Error != null)
                            return new NVP(this.FieldName, fld.Error.ToString());
                        v = fld.Value;
                    }
                    else if (sl.Ratio > 0)
                    {
                        var fld = sl.DataRow[this.sellField] as ISynchronized<double>;
                        if (fld.Empty)
                            return new NVP(this.FieldName, null);
                        if (fld.Error != null)
                            return new NVP(this.FieldName, fld.Error.ToString());
                        v = fld.Value;
                    }
                }

                if (sl.DataRow.IsOption())
                {
                    multiplier = sl.DataRow.ContractSize.Value;
                    // Each option leg overwrites multiplier, so with mixed contract sizes the last
                    // one is used.
                    sum += sl.Ratio * v * multiplier;
                }
                else if (sl.DataRow.IsUnderlying())
                {
                    sum += sl.Ratio * v;
                }
            }
            // Example: long 1 call at ask 3.20 and short 1 call at bid 1.10, size 100, give (320 -
            // 110) / 100 = 2.10. Adding a stock leg with ratio 100 at 50 makes it (210 + 5000) /
            // 100 = 52.10.
            sum /= multiplier;
            return new NVP(this.FieldName, sum);
        }
    }
}
