/*
 * Shows the open interest value that LowestValueHandler returns for the OpIntst field as a grouped
 * whole number, e.g. "12,345".
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
	public class OpenInterestHandler : LowestValueHandler
	{
		public OpenInterestHandler(string caption)
			: base(Instrument.Names.OpIntst.FieldName)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = base.Process(sw);
			nvp.StringValue = nvp.FormatValue("#,0");
			return nvp;
		}
	}
}
