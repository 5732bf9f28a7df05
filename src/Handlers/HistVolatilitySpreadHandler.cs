/*
 * Shows historical volatility as a percentage: null passes through and zero becomes an empty
 * value; otherwise 23.456 rounds to 23.46, is divided by 100 and shows as "23.46 %".
 */
using System;
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
	public class HistVolatilitySpreadHandler : WeightedSumHandler
	{
		public HistVolatilitySpreadHandler(string caption)
			: base(Instrument.Names.HstVolatility.FieldName)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = base.Process(sw);

			if (nvp.Value == null)
				return nvp;

			if ((double)nvp.Value == 0d)
				return new NVP(FieldName, null);

			nvp.Value = Math.Round((double)nvp.Value, 2) / 100d;
			nvp.StringValue = nvp.FormatValue("0.00 %");

			return nvp;
		}
	}
}
