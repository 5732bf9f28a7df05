/*
 * Shows the volume value that LowestValueHandler returns for the Volume field as a grouped whole
 * number, e.g. "12,345".
 */
using AnalyzerInterface;

using OptionsCache;

namespace MarketDataEngine
{
	public class VolumeHandler : LowestValueHandler
	{
		public VolumeHandler(string caption)
			: base(Instrument.Names.Volume.FieldName)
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
