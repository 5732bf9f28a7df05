/*
 * Builds price-change rows whose values are coloured by direction. Last prices are compared with a
 * previous close, and net change is coloured by its sign. Percent change is derived from last and
 * net change. The last handler reuses a previous close already present in the spread's values
 * under the previous-close field name, and computes it only when absent.
 */
using AnalyzerInterface;
using OptionsCache;

namespace MarketDataEngine
{
	public class LastHandler : ConfigurableWeightedSumHandler
	{
		private PrevCloseHandler _prevCloseHandler;
		public LastHandler(string caption, bool singleSpreadPrice = false)
			: base(Instrument.Names.Last.FieldName, singleSpreadPrice)
		{
			Caption = caption;
			_prevCloseHandler = new PrevCloseHandler("", singleSpreadPrice);
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = base.Process(sw);

			NVP prevClose;
			// Reuses a previous close already computed for this spread; otherwise computes it
			// here.
			if (!sw.Values.TryGetValue(_prevCloseHandler.FieldName, out prevClose))
				prevClose = _prevCloseHandler.Process(sw);

			if (prevClose.Value != null && nvp.Value != null)
			{
				// Below the previous close gets the down colour, above it the up colour, and equal
				// turns colouring off.
				if ((double)prevClose.Value > (double)nvp.Value)
					nvp.ForeColor = Constants.DownColor;
				else if ((double)prevClose.Value < (double)nvp.Value)
					nvp.ForeColor = Constants.UpColor;
				else
					nvp.UseForeColor = false;
			}

			return nvp;
		}
	}

	public class UnderlyingLastHandler : ConfigurableWeightedSumHandler
	{
		public UnderlyingLastHandler(string caption)
			: base("UnderlyingLast", false)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			if (SpreadHelper.GetUnderlying(sw.Spread) == null)	//when underlying missing return proper "empty" value to not break extremes calculation
				return new NVP(FieldName, null);

			NVP nvp = new NVP(FieldName, SpreadHelper.GetUnderlying(sw.Spread).Last.Value);

			NVP prevClose = new NVP(FieldName, SpreadHelper.GetUnderlying(sw.Spread).PrevClose.Value);

			if (prevClose.Value != null && nvp.Value != null)
			{
				if ((double)prevClose.Value > (double)nvp.Value)
					nvp.ForeColor = Constants.DownColor;
				else if ((double)prevClose.Value < (double)nvp.Value)
					nvp.ForeColor = Constants.UpColor;
				else
					nvp.UseForeColor = false;
			}

			// The text is cleared while the numeric value and colour are kept.
			nvp.StringValue = "";

			return nvp;
		}
	}

	public class NetChangeHandler : ConfigurableWeightedSumHandler
	{
		public NetChangeHandler(string caption)
			: base(Instrument.Names.NetChg.FieldName, false)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			var nvp = base.Process(sw);

			if (nvp.Value != null)
			{
				if ((double)nvp.Value < 0)
					nvp.ForeColor = Constants.DownColor;
				else if ((double)nvp.Value > 0)
					nvp.ForeColor = Constants.UpColor;
				else
					nvp.UseForeColor = false;
			}

			return nvp;
		}
	}

	public class NetChgangePctHandler : HandlerBase
	{
		private NetChangeHandler _nch = new NetChangeHandler("");
		private LastHandler _lh = new LastHandler("");

		public NetChgangePctHandler(string caption)
			: base(Instrument.Names.NetChgPct.FieldName)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			// Uses private handlers instead of sw.Values, so last and net change are recomputed on
			// each call.
			var netLast = _lh.Process(sw);
			var netChg = _nch.Process(sw);

			// Missing or non-numeric inputs give an empty string.
			if (netLast.Value == null || netChg.Value == null || !(netLast.Value is double) 
				 || !(netChg.Value is double))
				return new NVP(FieldName, "");

			double val = 0;
			// Previous close is recovered as last minus net change; e.g. last 10.50 and change
			// 0.50 give 10.00, so val is 0.05, shown as "5.00 %".
			var prevClose = (double)netLast.Value - (double)netChg.Value;

			// A zero last or zero previous close leaves 0 instead of dividing by zero.
			if ((double)netLast.Value != 0 && prevClose != 0)
				val = (double)netChg.Value / prevClose;

			var nvp = new NVP(FieldName, val);

			if (nvp.Value != null)
			{
				if ((double)nvp.Value < 0)
					nvp.ForeColor = Constants.DownColor;
				else if ((double)nvp.Value > 0)
					nvp.ForeColor = Constants.UpColor;
				else
					nvp.UseForeColor = false;
			}

			nvp.StringValue = nvp.FormatValue("0.00 %");
			return nvp;
		}
	}
}
