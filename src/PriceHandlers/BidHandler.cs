/*
 * Produces the spread's bid price column. The shared price logic sums the leg prices, divides by
 * the ratio GCD if SingleSpreadPrice is set, and picks an up or down colour. This handler then
 * swaps that colour for a single bid-update colour whenever the value differs from the one already
 * stored for this field. Last, it rounds and formats the value.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class BidHandler : ConfigurablePriceHandler
    {
        /// <summary>
        /// The base receives the bid name as its sell field and the ask name as its buy field, so
        /// long legs are priced at the bid and short legs at the ask.
        /// </summary>
        public BidHandler(string caption, bool singleSpreadPrice = false)
            : base(Instrument.Names.Bid.FieldName, Instrument.Names.Bid.FieldName, Instrument.Names.Ask.FieldName)
        {
            this.Caption = caption;
            this.SingleSpreadPrice = singleSpreadPrice;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var nvp = base.Process(sw);
            if (nvp.Value == null || !(nvp.Value is double))
                return nvp;

            NVP prevNVP;
            if (sw.Values.TryGetValue(this.FieldName, out prevNVP) && prevNVP.Value != null && prevNVP.Value is double)
            {
                // If there is no earlier double value under this field, the colour chosen by the
                // base stays unchanged.
                if ((double)prevNVP.Value != (double)nvp.Value)
                    nvp.ForeColor = Constants.BidUpdateColor;
                else
                    nvp.UseForeColor = false;
            }
            return FormatValue(sw, nvp);
        }
    }
}
