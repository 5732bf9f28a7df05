/*
 * Turns a spread's legs into display values for greeks and for intrinsic, extrinsic and
 * theoretical value. Delta and theta are computed leg by leg as greek × contract size × ratio.
 * Each leg and the total are rounded to the greeks format's decimal places, and the total is
 * optionally divided by the spread's contract size. The Pos* handlers wrap a per-spread handler
 * and scale its value up to the position. DoubleDeltaHandler runs the delta path first, then
 * recomputes an unweighted delta and merges both figures into one string.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;

using AnalyzerInterface;

using OptionsCache;

namespace MarketDataEngine
{
	public class DeltaHandler : HandlerBase
	{
		/// <summary>
		/// When set, every leg's delta comes from this provider instead of the row's own delta; the
		/// caption and its colour change only when it also reports a beta symbol.
		/// </summary>
		protected IBetaWeightingProvider _betaCalc;
		/// <summary>
		/// True divides the summed value by the spread's contract size, giving a per-contract
		/// figure instead of a position figure.
		/// </summary>
		protected bool _bSingle;
		/// <summary>
		/// Undecorated caption, kept so the Caption getter can rebuild the β and * suffixes on
		/// every read.
		/// </summary>
		protected string _caption;

		[Browsable(false)]
		public bool IsBetaWeighted
		{
			get { return _betaCalc != null && _betaCalc.BetaSymbol != null; }
		}

		public override string Caption
		{
			get
			{
				// Example: "Delta" with a beta symbol reads "Delta β", and with overrides as well
				// it reads "Delta β*".
				string caption = IsBetaWeighted ? String.Format("{0} β", _caption) : _caption;
				
				if (HasOverrides())
					caption = String.Format("{0}*", caption);

				return caption;
			}
		}
		public override System.Drawing.Color CaptionForeColor
		{
			get
			{
				if (!IsBetaWeighted)
					return base.CaptionForeColor;

				return System.Drawing.Color.Goldenrod;
			}
		}

		public override bool UseCaptionForeColor
		{
			get
			{
				return IsBetaWeighted;
			}
		}

		public DeltaHandler(string field, string caption, IBetaWeightingProvider betaCalc, bool SingleSpread = false) : base(field)
		{
			// Stored in _caption as well, because the overriding getter builds its text from
			// _caption.
			Caption = caption;
			_caption = caption;
			_betaCalc = betaCalc;
			_bSingle = SingleSpread;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			// A spread without legs shows "--" instead of 0.
			if (sw.Spread.Legs.Count == 0)
				return new NVP(FieldName, "--");

			var delta = 0d;
			foreach (var leg in sw.Spread.Legs)
			{
				double legValue;

				// The provider takes precedence for every leg, the underlying included, and its
				// result is multiplied only by the ratio, not by contract size.
				if (_betaCalc != null)
				{
					legValue = _betaCalc.GetBetaWeightedDelta(leg.DataRow) * leg.Ratio;
				}
				else if (leg.DataRow.IsUnderlying()) //underlying delta needs to be treated differently
				{
					// An underlying counts as delta 1 per unit, so a ratio of 100 shares adds 100.
					legValue = leg.Ratio * 1;
				}
				else
				{
					// Example: delta 0.45 × contract size 100 × ratio -2 gives -90.
					legValue = leg.DataRow.Delta.Value * leg.DataRow.ContractSize.Value * leg.Ratio;
				}

				// NaN legs are skipped so one missing value does not blank the total; each leg is
				// rounded before adding, so the total can differ slightly from rounding the raw
				// sum.
				if (!double.IsNaN(legValue))
					delta += Math.Round(legValue, FormattersFactory.GreeksFormatProvider.Places);
			}

			// Example: a total of 90 over a contract size of 100 gives 0.9.
			if (_bSingle)
				delta = delta / sw.Spread.GetContractSize();

			delta = Math.Round(delta, FormattersFactory.GreeksFormatProvider.Places);

			return new NVP(FieldName, delta, FormattersFactory.GreeksFormatProvider.Format);
		}
	}

	public class DoubleDeltaHandler : DeltaHandler
	{
		[Category("Customize"),
		Browsable(true),
		CustomDisplayName("Show Weighted and Unweighted Deltas"),
		CustomDescription("Select to show both Beta Weighted and Unweighted Deltas"),
		DefaultValue(true)]
		public bool ShowBoth
		{
			get { return GetProp<bool>(); }
			set { SetProp(value); }
		}

		public DoubleDeltaHandler(string field, string caption, IBetaWeightingProvider betaCalc, bool SingleSpread = false)
			: base(field, caption, betaCalc, SingleSpread)
		{ }

		public override NVP Process(ISpreadWithValues sw)
		{
			var nvp = base.Process(sw);
			// Returns the weighted result as is when there is no beta symbol, when ShowBoth is
			// off, or when the base produced a non-numeric value such as "--".
			if (!IsBetaWeighted || !ShowBoth || !(nvp.Value is double))
				return nvp;

			var unweightedDelta = 0d;
			// Same per-leg rule as the base, with the provider branch left out.
			foreach (var leg in sw.Spread.Legs)
			{
				double legValue;

				if (leg.DataRow.IsUnderlying())
				{
					legValue = leg.Ratio * 1;
				}
				else
				{
					legValue = leg.DataRow.Delta.Value * leg.DataRow.ContractSize.Value * leg.Ratio;
				}
				if (!double.IsNaN(legValue))
					unweightedDelta += Math.Round(legValue, FormattersFactory.GreeksFormatProvider.Places);
			}

			if (_bSingle)
				 unweightedDelta = unweightedDelta / sw.Spread.GetContractSize();

			unweightedDelta = Math.Round(unweightedDelta, FormattersFactory.GreeksFormatProvider.Places);

			var delta1 = nvp.ToString();
			var delta2 = new NVP(FieldName, unweightedDelta, FormattersFactory.GreeksFormatProvider.Format).ToString();

			// The weighted figure is wrapped in a color tag using the caption colour, followed by
			// the unweighted figure; the number carried is the unweighted delta.
			var caption = String.Format("<color={0}>{1}</color>  {2}", System.Drawing.ColorTranslator.ToHtml(CaptionForeColor), delta1, delta2);
			return new NVP(FieldName, caption, unweightedDelta);
		}
	}

	public class ThetaHandler : HandlerBase
	{
		private bool _bSingle;

		public ThetaHandler(string field, string caption, bool SingleSpread = false) : base(field)
		{
			Caption = caption;
			_bSingle = SingleSpread;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			var theta = 0d;
			foreach (var leg in sw.Spread.Legs)
			{
				// Theta per leg is theta × contract size × ratio, rounded to the greeks places
				// before summing.
				var legTheta = leg.DataRow.Theta.Value * leg.DataRow.ContractSize.Value * leg.Ratio;
				theta += Math.Round(legTheta, FormattersFactory.GreeksFormatProvider.Places);
			}

			if (_bSingle)
				theta = theta / sw.Spread.GetContractSize();

			theta = Math.Round(theta, FormattersFactory.GreeksFormatProvider.Places);

			return new NVP(FieldName, theta, FormattersFactory.GreeksFormatProvider.Format);
		}
	}

	public class PosGammaHandler : HandlerBase
	{
		private GammaSingleSpreadHandler _h = new GammaSingleSpreadHandler("");

		public PosGammaHandler(string field, string caption) : base(field)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = _h.Process(sw);

			// Gamma shows at least three decimals even when the greeks format uses fewer; exactly
			// three selects "#,0.000" and any higher count selects "#,0.0000".
			int format = FormattersFactory.GreeksFormatProvider.Places;
			if (format < 3)
				format = 3;

			if (nvp.Value != null)
				nvp.Value = Math.Round((double)nvp.Value * sw.Spread.Qty() * (double)sw.Spread.GetContractSize(), format);

			return new NVP(FieldName, nvp.Value, format == 3 ? "#,0.000" : "#,0.0000");
		}
	}

	public class GammaSingleSpreadHandler : WeightedSumSingleSpreadGreekHandler
	{
		public GammaSingleSpreadHandler(string caption) : base(Instrument.Names.Gamma.FieldName, 0)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			var nvp = base.Process(sw);
			int format = FormattersFactory.GreeksFormatProvider.Places;
			if (format < 3)
				format = 3;

			return new NVP(FieldName, nvp.Value, format == 3 ? "#,0.000" : "#,0.0000");
		}
	}

	public class PosRhoHandler : HandlerBase
	{
		private RhoSingleSpreadHandler _h = new RhoSingleSpreadHandler("");

		public PosRhoHandler(string field, string caption) : base(field)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = _h.Process(sw);

			if (nvp.Value != null)
				nvp.Value = Math.Round((double)nvp.Value * sw.Spread.Qty() * (double)sw.Spread.GetContractSize(), FormattersFactory.GreeksFormatProvider.Places);

			return new NVP(FieldName, nvp.Value, FormattersFactory.GreeksFormatProvider.Format);
		}

	}

	public class RhoSingleSpreadHandler : WeightedSumSingleSpreadGreekHandler
	{
		public RhoSingleSpreadHandler(string caption) : base(Instrument.Names.Rho.FieldName, 0)
		{
			Caption = caption;
		}
	}

	public class PosVegaHandler : HandlerBase
	{
		private VegaSingleSpreadHandler _h = new VegaSingleSpreadHandler("");

		public PosVegaHandler(string field, string caption) : base(field)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = _h.Process(sw);

			if (nvp.Value != null)
				nvp.Value = Math.Round((double)nvp.Value * sw.Spread.Qty() * (double)sw.Spread.GetContractSize(), FormattersFactory.GreeksFormatProvider.Places);

			return new NVP(FieldName, nvp.Value, FormattersFactory.GreeksFormatProvider.Format);
		}
	}

	public class VegaSingleSpreadHandler : WeightedSumSingleSpreadGreekHandler
	{
		public VegaSingleSpreadHandler(string caption) : base(Instrument.Names.Vega.FieldName, 0)
		{
			Caption = caption;
		}
	}

	public class ExtrinsicHandler : WeightedSumSingleSpreadGreekHandler
	{
		public ExtrinsicHandler(string caption) : base(Instrument.Names.Extrinsic.FieldName, 0)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = base.Process(sw);

			// Tiny nonzero values that would print as 0.00 keep their sign as a label; e.g. 0.003
			// shows "~ +0.00" and -0.003 shows "~ -0.00".
			if (nvp.Value != null && (double)nvp.Value > 0 && (double)nvp.Value < 0.005)
				return new NVP(FieldName, "~ +0.00");

			if (nvp.Value != null && (double)nvp.Value < 0 && (double)nvp.Value > -0.005)
				return new NVP(FieldName, "~ -0.00");

			nvp.StringValue = nvp.FormatValue("#,0.00");
			return nvp;
		}
	}

	public class IntrinsicHandler : WeightedSumSingleSpreadGreekHandler
	{
		public IntrinsicHandler(string caption) : base(Instrument.Names.Intrinsic.FieldName, 0)
		{
			Caption = caption;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp = base.Process(sw);

			nvp.StringValue = nvp.FormatValue("#,0.00");
			return nvp;
		}
	}

	public class TVHandler : HandlerBase
	{
		/// <summary>
		/// Two weighted-sum sources, one for each volatility basis; Process picks one per call.
		/// </summary>
		private WeightedSumSingleSpreadGreekHandler _tvHandler = new WeightedSumSingleSpreadGreekHandler(Instrument.Names.TV.FieldName, 0);
		private WeightedSumSingleSpreadGreekHandler _tvIvHandler = new WeightedSumSingleSpreadGreekHandler(Instrument.Names.TV_IV.FieldName, 0);

		public TVHandler(string caption) : base(Instrument.Names.TV.FieldName)
		{
			Caption = caption;
		}

		[Category("Inputs"),
		CustomDisplayName(typeof(Properties.Resources), "Volatility"),
		CustomDescription(typeof(Properties.Resources), "VolatilityTypeDesc"),
		DefaultValue(VolatilityType.Market)]
		public VolatilityType Volatility
		{
			get { return GetProp<VolatilityType>(); }
			set { SetProp(value); }
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			NVP nvp;

			// NetChange volatility reads the TV_IV field; any other setting reads TV.
			if (Volatility == VolatilityType.NetChange)
				nvp = _tvIvHandler.Process(sw);
			else
				nvp = _tvHandler.Process(sw);

			// Re-keys the result under this handler's TV field name and shows it with two
			// decimals.
			nvp = new NVP(FieldName, nvp.Value, "#,0.00");

			return nvp;
		}
	}
}
