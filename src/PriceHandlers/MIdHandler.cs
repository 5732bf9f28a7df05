/*
 * Computes a mid price as the average of two private bid and ask handlers run on the same spread.
 * All three handlers use the same single-spread setting. The result is then rounded and formatted.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
    public class MIdHandler: ConfigurablePriceHandler
    {
        /// <summary>
        /// The inner handlers have empty captions. Only their values are used, and the colours they
        /// set on their own results are discarded.
        /// </summary>
        BidHandler bidHandler = new BidHandler("");
        AskHandler askHandler = new AskHandler("");

        public MIdHandler(string caption, bool singleSpreadPrice = false)
            : base(Instrument.Names.Mid.FieldName, Instrument.Names.Bid.FieldName, Instrument.Names.Ask.FieldName)
        {
            this.Caption = caption;
            this.SingleSpreadPrice = singleSpreadPrice;
            // Both halves must be divided by the same GCD before averaging, or the mid would mix
            // per-spread and total prices.
            this.bidHandler.SingleSpreadPrice = singleSpreadPrice;
            this.askHandler.SingleSpreadPrice = singleSpreadPrice;
        }
        public override NVP Process(ISpreadWithValues sw)
        {
            var bidValue = bidHandler.Process(sw);
            var askValue = askHandler.Process(sw);

            if (bidValue == null || askValue == null || bidValue.Value == null || askValue.Value == null)
                return new NVP(this.FieldName, null);
            // A string value is the leg field error text passed up from PriceHandler; here it is
            // reported only as "Err".
            if (bidValue.Value is string || askValue.Value is string)
                return new NVP(this.FieldName, "Err");

            // Example: bid 1.20 and ask 1.30 give 1.25. The inputs were already rounded by the
            // inner handlers' FormatValue.
            double mid = ((double)bidValue.Value + (double)askValue.Value)/2;
            NVP nvp = new NVP(this.FieldName, mid);
            return FormatValue(sw, nvp);
        }
    }
}
