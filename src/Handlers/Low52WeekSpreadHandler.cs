/*
 * Supplies the 52-week low row from the Low52Wk field through the configurable weighted-sum base,
 * with the single-spread flag off.
 */
using AnalyzerInterface;

using OptionsCache;

namespace MarketDataEngine
{
	public class Low52WeekSpreadHandler : ConfigurableWeightedSumHandler
	{
		public Low52WeekSpreadHandler(string caption) : base(Instrument.Names.Low52Wk.FieldName, false)
		{
			Caption = caption;
		}
	}
}
