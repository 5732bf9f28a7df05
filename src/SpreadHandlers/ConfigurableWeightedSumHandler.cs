/*
 * Takes the weighted leg sum from its base and, if requested, divides it by the spread's ratio
 * GCD. It then rounds the result to the spread's price formatter precision and sets the display
 * string. Subclasses only choose the field and whether to divide.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class ConfigurableWeightedSumHandler : WeightedSumHandler
    {
        /// <summary>
        /// Private, and set only by the constructor.
        /// </summary>
        bool SingleSpreadPrice { get; set; }

        public ConfigurableWeightedSumHandler(string field, bool singleSpreadPrice = false)
            : base(field)
        {
            SingleSpreadPrice = singleSpreadPrice;
        }


        public override NVP Process(ISpreadWithValues sw)
        {
            var nvp = base.Process(sw);
            if (nvp.Value == null)
                return nvp;
            if (SingleSpreadPrice)
            {
                int numOfSpreads = sw.Spread.SpreadRatiosGCD();
                
                // A GCD of 0 skips the division instead of dividing by zero. Example: with a GCD
                // of 3, a sum of 4.50 becomes 1.50.
                if(numOfSpreads != 0)
                    nvp.Value = (double)nvp.Value / numOfSpreads;
            }

            return FormatValue(sw, nvp);
        }

        protected virtual NVP FormatValue(ISpreadWithValues sw, NVP nvp)
        {
            if (nvp.Value == null)
                return nvp;
            IPriceFormatter formatter = FormattersFactory.GetPriceFormatterMinus(sw.Spread);
            // Rounding comes before formatting, so Value and StringValue match.
            nvp.Value = System.Math.Round((double)nvp.Value, formatter.Places);
            nvp.StringValue = formatter.FormatPrice((double)nvp.Value);
            return nvp;
        }
    }
}
