/*
 * Prices a spread and derives money figures from that price. The market price handler formats the
 * price in the chosen display style, the plain price handler returns the total or per-unit price,
 * and the value handler scales the price by contract size. The gain and loss handlers adjust
 * MaxMinGainCalculator's extremes by the cost of entering at market. A double.MinValue price means
 * no price is available and becomes a null or zero result.
 */
using System;
using System.Linq;
using System.ComponentModel;

using AnalyzerInterface;

using OptionsCache;

namespace MarketDataEngine
{
	public class SpreadMktPriceHandler : HandlerBase, IUseMidPrice
	{
		private readonly PriceGetter _pg;

		[Browsable(false),
		Category("Inputs"),
		CustomDisplayName(typeof(Properties.Resources), "UseMidpointAsPriceRowCaption"),
		CustomDescription(typeof(Properties.Resources), "UseMidAsPriceDesc"),
		DefaultValue(false)]
		public virtual bool UseMidPoint
		{
			get { return GetProp<bool>(); }
			set { SetProp(value); }
		}

		[Browsable(false),
		Category("Format"),
		CustomDisplayName(typeof(Properties.Resources), "PriceFormatPropertyDispName"),
		CustomDescription(typeof(Properties.Resources), "PriceFormatPropertyDesc"),
		DefaultValue(SpreadPriceDisplayFormat.AsTraded)]
		public virtual SpreadPriceDisplayFormat SpreadPriceFormat
		{
			get { return GetProp<SpreadPriceDisplayFormat>(); }
			set
			{
				SetProp(value);
			}
		}

		public SpreadMktPriceHandler(string field, string caption) : base(field)
		{
			Caption = caption;
			_pg = new PriceGetter();
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			double price = sw.Spread.GetMarketPrice(UseMidPoint);
			var nvp = new NVP(FieldName, price);
			return FormatValue(sw, nvp);
		}

		protected virtual NVP FormatValue(ISpreadWithValues sw, NVP nvp)
		{
			double value = (double)nvp.Value;
			// double.MinValue marks a missing market price, so the row shows an empty value.
			if (value == double.MinValue)
				return new NVP(FieldName, null);

			// The GCD of the leg ratios turns a total price into a per-unit price; e.g. ratios 2
			// and 4 give 2, so 3.00 becomes 1.50, shown as "2 @ 1.50" in Standard.
			int gcd = sw.Spread.SpreadRatiosGCD();
			string text = "?";
			IPriceFormatter priceFormatter = FormattersFactory.GetPriceFormatterCR(sw.Spread);

			switch (SpreadPriceFormat)
			{
				case SpreadPriceDisplayFormat.Standard:
					// A GCD of zero leaves the value undivided.
					if (gcd != 0)
						value /= gcd;
					text = String.Format("{0} @ {1}", gcd, priceFormatter.FormatPrice(value));
					break;

				case SpreadPriceDisplayFormat.AsTraded:
					if (gcd != 0)
						value /= gcd;
					text = priceFormatter.FormatPrice(value);
					break;

				// AsQuote keeps the undivided total price.
				case SpreadPriceDisplayFormat.AsQuote:
					text = priceFormatter.FormatPrice(value);
					break;
			}

			// The numeric value follows the same division as the text; an unmatched format leaves
			// the text "?".
			nvp.Value = Math.Round(value, priceFormatter.Places);
			nvp.StringValue = text;
			return nvp;
		}
	}

	public class SpreadPriceHandler : HandlerBase, IUseMidPrice // accounts for ratio spreads and single strategies
	{
		private bool _singleSpread;
		protected readonly PriceGetter _pg;

		[Browsable(false)]
		public virtual bool UseMidPoint
		{
			get { return GetProp<bool>(); }
			set { SetProp(value); }
		}
		public SpreadPriceHandler(string field, string caption, bool SingleSpread = false) : base(field)
		{
			Caption = caption;
			_pg = new PriceGetter();
			_singleSpread = SingleSpread;
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			double price = sw.Spread.GetMarketPrice(UseMidPoint);
			if (price == double.MinValue)
				return new NVP(FieldName, null);

			// Per-unit price, e.g. 4.00 over a quantity of 2 gives 2.00.
			if (_singleSpread)
				price = price / sw.Spread.Qty();

			return new NVP(FieldName, price);
		}
	}

	public class SpreadMktValueHandler : SpreadPriceHandler
	{
		public SpreadMktValueHandler(string field, string caption) : base(field, caption, false)
		{
		}

		public override NVP Process(ISpreadWithValues sw)
		{
			double value = sw.Spread.GetMarketPrice(UseMidPoint);
			if (value == double.MinValue)
				return new NVP(FieldName, null);

			var contractSize = sw.Spread.GetContractSize();
			// Market value is price × contract size, e.g. 1.25 × 100 = 125.
			value = value * contractSize;

			var nvp = new NVP(FieldName, value);
			return FormatValue(sw, nvp);
		}

		protected virtual NVP FormatValue(ISpreadWithValues sw, NVP nvp)
		{
			// Null values are returned untouched; others take the spread's price formatter text.
			if (nvp.Value == null)
				return nvp;

			IPriceFormatter priceFormatter = FormattersFactory.GetPriceFormatterCR(sw.Spread);
			nvp.StringValue = priceFormatter.FormatPrice((double)nvp.Value);
			return nvp;
		}
	}

	public class MaxGainHandler : HandlerBase, IUseMidPrice
	{
		private readonly PriceGetter _pg;

		[Browsable(false)]
		public virtual bool UseMidPoint
		{
			get { return GetProp<bool>(); }
			set { SetProp(value); }
		}

		public MaxGainHandler(string caption, bool ApplyMktPrice = true) : base(Instrument.Names.MaxReward.FieldName)
		{
			Caption = caption;
			if (ApplyMktPrice)
				_pg = new PriceGetter();
		}

		public override NVP Process(ISpreadWithValues spreadCalculated)
		{
			// Extremes are not computed across several expirations, so "N/A" is shown.
			if (spreadCalculated.Spread.MultiExpirations())
			{
				return new NVP(FieldName, "N/A");
			}
			double val = MaxMinGainCalculator.MaxGain(spreadCalculated);
			// Positive infinity means unlimited gain and is passed through without adjustment.
			if (!double.IsPositiveInfinity(val))
			{
				double mult = 1;
				// The first option leg's contract size is the multiplier; with no option leg or an
				// empty size it stays 1.
				ISpreadLeg leg = spreadCalculated.Spread.Legs.Where(m =>
				{
					return m.DataRow.IsOption();
				}).FirstOrDefault();

				if (leg != null)
				{
					IInstrument instrument = leg.DataRow;

					if (instrument != null && !instrument.ContractSize.Empty)
					{
						mult = instrument.ContractSize.Value;
					}
				}

				// Only when built with ApplyMktPrice: e.g. max gain 500 minus price 2.00 × 100
				// gives 300; a missing price gives 0, and negative results are clamped to 0.
				if (_pg != null)
				{
					double price = _pg.GetPrice(spreadCalculated.Spread, UseMidPoint);
					if (price != double.MinValue)
						val = val - price * mult;
					else
						val = 0d;
					if (val < 0)
						val = 0d;
				}
			}

			return new NVP(FieldName, val, "#,0.00");
		}
	}

	public class MaxLossHandler : HandlerBase, IUseMidPrice
	{
		private readonly PriceGetter _pg;

		[Browsable(false)]
		public virtual bool UseMidPoint
		{
			get { return GetProp<bool>(); }
			set { SetProp(value); }
		}

		public MaxLossHandler(string caption, bool ApplyMktPrice = true) : base(Instrument.Names.MaxRisk.FieldName)
		{
			Caption = caption;
			if (ApplyMktPrice)
				_pg = new PriceGetter();
		}

		public override NVP Process(ISpreadWithValues spreadCalculated)
		{
			if (spreadCalculated.Spread.MultiExpirations())
			{
				return new NVP(FieldName, "N/A");
			}
			double val = MaxMinGainCalculator.MaxLoss(spreadCalculated);
			// Negative infinity means unlimited loss and is passed through without adjustment.
			if (!double.IsNegativeInfinity(val))
			{
				double mult = 1d;
				ISpreadLeg leg = spreadCalculated.Spread.Legs.Where(m =>
				{
					return m.DataRow.IsOption();
				}).FirstOrDefault();

				if (leg != null)
				{
					IInstrument instrument = leg.DataRow;

					if (instrument != null && !instrument.ContractSize.Empty)
					{
						mult = instrument.ContractSize.Value;
					}
				}

				// Example: max loss -300 minus price 2.00 × 100 gives -500; a missing price gives
				// 0, and positive results are clamped to 0.
				if (_pg != null)
				{
					double price = _pg.GetPrice(spreadCalculated.Spread, UseMidPoint);
					if (price != double.MinValue)
						val = val - price * mult;
					else
						val = 0d;
					if (val > 0)
						val = 0d;
				}
			}

			return new NVP(FieldName, val, "#,0.00");
		}
	}
}
