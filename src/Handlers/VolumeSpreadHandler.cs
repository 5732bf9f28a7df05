/*
 * Shows the previous-volume value that LowestValueHandler returns for the PrevVolume field as a
 * grouped whole number, e.g. "12,345".
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
	public class PreviousVolumeSpreadHandler : LowestValueHandler
	{
		public PreviousVolumeSpreadHandler(string caption)
			: base(Instrument.Names.PrevVolume.FieldName)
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
