/*
 * Adds two optional steps to the leg-summing price handler: division of the price by the spread's
 * ratio GCD, and up/down colouring against the value already stored under this field. FormatValue
 * rounds the value and sets its display text, but Process here does not call it; subclasses call
 * it after their own colouring.
 */
using System.ComponentModel;
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class ConfigurablePriceHandler : PriceHandler
    {
        /// <summary>
        /// Hidden from property grids. When true, the summed price is divided by the value
        /// SpreadRatiosGCD returns.
        /// </summary>
        [Browsable(false)]
        public virtual bool SingleSpreadPrice { get; set; }

        public ConfigurablePriceHandler(string field, string sellField, string buyField)
            : base(field, sellField, buyField)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var nvp = base.Process(sw);
            // Null values, and the error text that PriceHandler returns for a failed leg field,
            // pass through untouched.
            if (nvp.Value == null || !(nvp.Value is double))
                return nvp;

            if (this.SingleSpreadPrice)
            {
                // Example: if the GCD is 2, a summed price of 3.40 becomes 1.70. A GCD of 0 skips
                // the division and avoids dividing by zero.
                int q = sw.Spread.SpreadRatiosGCD();
                if (q != 0)
                    nvp.Value = (double)nvp.Value / q;
            }

            NVP prevNVP;
            // sw.Values holds the value shown last time under this field. A lower new value gets
            // DownColor, a higher one gets UpColor, and an equal one turns colour off.
            if (sw.Values.TryGetValue(this.FieldName, out prevNVP) && prevNVP.Value != null && prevNVP.Value is double)
            {
                if ((double)prevNVP.Value > (double)nvp.Value)
                {
                    nvp.ForeColor = Constants.DownColor;
                }
                else if ((double)prevNVP.Value < (double)nvp.Value)
                {
                    nvp.ForeColor = Constants.UpColor;
                }
                else
                    nvp.UseForeColor = false;
            }

            return nvp;
        }

        protected virtual NVP FormatValue(ISpreadWithValues sw, NVP nvp)
        {
            if (nvp.Value == null)
                return nvp;
            // The value is rounded to the formatter's Places before it is formatted, so the stored
            // double and the displayed string agree.
            IPriceFormatter formatter = FormattersFactory.GetPriceFormatterMinus(sw.Spread);
            nvp.Value = System.Math.Round((double)nvp.Value, formatter.Places);
            nvp.StringValue = formatter.FormatPrice((double)nvp.Value);
            return nvp;
        }
    }
}
