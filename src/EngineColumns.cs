/*
 * Turns one spread into one displayed cell for each column: every handler's Process returns an NVP
 * holding the field name, a value and optionally a format string or preformatted text. Most
 * handlers first cast the spread to RealPositionSpread and return a null value when the cast
 * fails. Several return the text "Err" when TradeCost or TradeOpenPL holds double.MinValue. Some
 * handlers are built on others: the percent P/L handler divides the result of the closing P/L
 * handler, the ITM percent handler scales the ITM amount from its base class, and the ITM flag
 * handler owns a private ITM amount handler.
 */
using System;
using System.Diagnostics;
using AnalyzerInterface;
using AnalyzerInterface.Constant;
using System.Reactive.Linq;


namespace MarketDataEngine
{
    /// <summary>
    /// Shows the stock volatility of the spread's underlying, read through the engine's volatility
    /// strategy; the underlying is looked up from the first leg only.
    /// </summary>
    public class StockModelVolatilityValue : HandlerBase
    {
        /// <summary>
        /// Engine supplying the instrument data set and the graph calculator whose volatility
        /// strategy is queried.
        /// </summary>
        private readonly Engine engine;
        
        public StockModelVolatilityValue(string field, string caption, Engine e) : base(field) 
        {
            this.Caption = caption;
            engine = e;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            if (sw.Spread.Legs.Count == 0)
                return new NVP(FieldName, null);

            var ur = engine.DataSet.Instruments.GetUnderlying(sw.Spread.Legs[0].DataRow);
            double v = engine.GraphCalculator.VolatilityStrategy.StockVolStrategy.GetStockVolatilityValue(ur);
            // double.MaxValue means the strategy has no volatility for this underlying, so the
            // cell is left empty instead of showing a huge number.
            if (v == double.MaxValue)
                return new NVP(FieldName, null);

            // The value is a fraction, so 0.25 is shown as "25.00 %".
            return new NVP(FieldName, v, "0.00 %");
        }
    }

    public class RealSpreadTradePriceHandler : SpreadMktPriceHandler
    {
        public RealSpreadTradePriceHandler(string field, string caption) : base(field, caption)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);

            // Per-unit trade cost, not scaled by contract size; formatting comes from the
            // inherited SpreadMktPriceHandler.FormatValue.
            double tc = rs.TradeCost;
            NVP nvp = new NVP(FieldName, tc);
            return FormatValue(sw, nvp);
        }
    }

    public class RealSpreadTradeCostHandler : HandlerBase
    {
        public RealSpreadTradeCostHandler(string field, string caption) : base(field)
        {
            this.Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);

            double tc = rs.TradeCost;
            // The sentinel is tested before scaling, since multiplying double.MinValue by the
            // contract size would no longer match it.
            if (tc == double.MinValue)
                return new NVP(FieldName, "Err");

            var cs = SpreadHelper.GetContractSize(rs);
            // Converts per-unit cost to total cost, e.g. a trade cost of 1.25 with contract size
            // 100 gives 125.
            tc *= cs;
            return new NVP(FieldName, tc) {StringValue = FormattersFactory.GetPriceFormatterCR(sw.Spread).FormatPrice(tc)};
        }
    }

    public class RealSpreadOpenPLHandler : HandlerBase 
    {
        public RealSpreadOpenPLHandler(string field, string caption) : base(field)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);

            double op = rs.TradeOpenPL;
            if (op == double.MinValue)
                return new NVP(FieldName, "Err");

            // The plus/minus formatter shows the sign of the open P/L explicitly.
            return new NVP(FieldName, op) {StringValue = FormattersFactory.GetPriceFormatterPlusMinus(sw.Spread).FormatPrice(op)};
        }
    }

    public class RealSpreadEstimatedClosingPriceHandler : SpreadMktPriceHandler
    {
        public RealSpreadEstimatedClosingPriceHandler(string field, string caption) : 
            base(field, caption)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            // Returns the base market-price result unchanged; only the type and caption differ
            // from SpreadMktPriceHandler.
            var nvp = base.Process(sw);
            return nvp;
        }
    }

    public class RealSpreadEstimatedClosingCostHandler : SpreadMktValueHandler
    {
        public RealSpreadEstimatedClosingCostHandler(string field, string caption) :
            base(field, caption)
        {
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);

            // The closing cost is negated, so the column shows it with the opposite sign to what
            // GetClosingCost returns.
            double v = -SpreadHelper.GetClosingCost(rs, UseMidPoint);
            NVP nvp = new NVP(FieldName, v);
            return FormatValue(sw, nvp);
        }
    }

    /// <summary>
    /// Estimated closing P/L: the closing cost minus the total trade cost, rounded to cents and
    /// colored by sign.
    /// </summary>
    public class RealSpreadEstimatedClosingPLHandler : HandlerBase, IUseMidPrice 
    {
        public RealSpreadEstimatedClosingPLHandler(string FieldName, string caption) : base(FieldName)
        {
            Caption = caption;
        }

        /// <summary>
        /// Stored in the handler's property bag and hidden from property browsing; it picks mid or
        /// another price when estimating the closing cost.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual bool UseMidPoint
        {
            get { return GetProp<bool>("UseMidPoint"); }
            set { SetProp(value, "UseMidPoint"); }
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);

            double cc = SpreadHelper.GetClosingCost(rs, UseMidPoint); //Estimated Clsosing Cost
            double tc = rs.TradeCost * SpreadHelper.GetContractSize(rs); //Trade Cost

            // The check is made on the raw TradeCost; the product computed above is simply
            // discarded when it holds the sentinel.
            if (rs.TradeCost == double.MinValue)
                return new NVP(FieldName, "Err");

            // For example, a closing cost of 300 with trade cost 2.5 and contract size 100 gives
            // 300 - 250 = 50, shown as "+50.00".
            double pl = cc - tc;

            return FormatValue(pl);
        }
        /// <summary>
        /// Rounds to two decimals, always prints a sign, and colors zero and gains with UpColor and
        /// losses with DownColor; e.g. 1234.5 becomes "+1,234.50".
        /// </summary>
        protected virtual NVP FormatValue(double pl)
        {
            pl = Math.Round(pl, 2);

            var nvp = new NVP(FieldName, pl);
            nvp.StringValue = pl.ToString("+#,0.00;-#,0.00");
            if ((double)nvp.Value >= 0) 
                nvp.ForeColor = Constants.UpColor;
            else if ((double) nvp.Value < 0)
                nvp.ForeColor = Constants.DownColor; //red;
            return nvp;
        }
    }

    /// <summary>
    /// Closing P/L as a fraction of the absolute total trade cost.
    /// </summary>
    public class RealSpreadEstimatedClosingPLPercentHandler : RealSpreadEstimatedClosingPLHandler
    {
        private readonly PriceGetter _pg;
        public RealSpreadEstimatedClosingPLPercentHandler(string field, string caption) : base(field, caption)
        {
            Caption = caption;
            _pg = new PriceGetter();

        }
        public override NVP Process(ISpreadWithValues sw)
        {
            var rs = sw.Spread as RealPositionSpread;
            if (rs == null)
                return new NVP(FieldName, null);
            var closingPL = base.Process(sw).Value;
            // A non-double from the base, such as "Err", is passed through unchanged instead of
            // being divided.
            if (!(closingPL is double))
                return new NVP(FieldName, closingPL);
            var pl = CalculateValue((double)closingPL, Math.Abs(rs.TradeCost) * SpreadHelper.GetContractSize(rs));
            return new NVP(FieldName, pl, "0.00 %");
        }

        /// <summary>
        /// Trade cost is rounded to four decimals first; a zero P/L gives 0, a nonzero P/L over a
        /// zero cost gives the NA text, otherwise the ratio, e.g. 50 / 250 = 0.2 shown as "20.00
        /// %".
        /// </summary>
        public static object CalculateValue(double estClosingPL, double tradeCost)
        {
            var tc = Math.Round(tradeCost, 4);
            if (estClosingPL == 0 && tc == 0) return 0;

            if (estClosingPL == 0) return 0;

            if (estClosingPL != 0 && tc == 0) return Properties.Resources.NA;
            
            return (estClosingPL / tc);
        }
    }

    /// <summary>
    /// Sums each leg's intrinsic value against the underlying's last price; leg ratios and contract
    /// size are not applied.
    /// </summary>
    public class RealSpreadITMAmountHandler : HandlerBase
    {
        readonly PriceGetter _pg;
        public RealSpreadITMAmountHandler(string field, string caption) : base(field)
        {
            Caption = caption;
            _pg = new PriceGetter();
        }
        public override NVP Process(ISpreadWithValues sw)
        {
            var s = sw.Spread;
            // A missing spread or one with no legs yields 0 rather than null, so derived handlers
            // can still treat the value as a double.
            if (s == null)
                return new NVP(FieldName, 0d);
            if (s.Legs.Count == 0)
                return new NVP(FieldName, 0d);

            double inTheMoney = 0;

            foreach (var sl in s.Legs)
            {
                double last = SpreadHelper.GetUnderlying(s).Last.Value; 
                double strike = sl.DataRow.Strike.Value; 
                // Calls add last minus strike and puts add strike minus last, floored at zero;
                // legs of any other type add nothing. With last 105, a 100 call adds 5 and a 110
                // put adds 5, total 10.
                if (sl.DataRow.OptType.Value == OptionType.OT_CALL)
                    inTheMoney += Math.Max(last - strike, 0);
                else if (sl.DataRow.OptType.Value == OptionType.OT_PUT)
                    inTheMoney += Math.Max(strike - last, 0);
            }
            inTheMoney = Math.Round(inTheMoney,2);
            return new NVP(FieldName,inTheMoney, "#,0.00");
        }
    }

    /// <summary>
    /// ITM amount divided by the first leg's strike, shown as a percentage.
    /// </summary>
    public class RealSpreadITMPercentHandler : RealSpreadITMAmountHandler
    {
        readonly PriceGetter _pg;
        public RealSpreadITMPercentHandler(string field, string caption) : base(field, caption)
        {
            Caption = caption; 
            _pg = new PriceGetter();
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            var s = sw.Spread;
            if (s == null)
                return new NVP(FieldName, 0d);
            if (s.Legs.Count == 0)
                return new NVP(FieldName, 0d);

            var firstLeg = s.Legs[0];
            double inTheMoney = Convert.ToDouble(base.Process(sw).Value);
            // A zero amount returns early, which also skips dividing by the strike.
            if (inTheMoney == 0D)
                return new NVP(FieldName, 0d, "0.00 %");
            inTheMoney = Math.Round(inTheMoney, 2); 
            // With an ITM amount of 10 and first strike 100, the result is 0.10, shown as "10.00
            // %".
            return new NVP(FieldName, inTheMoney/firstLeg.DataRow.Strike.Value, "0.00 %");
        }
    }

    /// <summary>
    /// Exercise value from the first leg: blank for stock, absolute strike times contract size
    /// times quantity for standard options, and the NonStandard text otherwise.
    /// </summary>
    public class RealSpreadExerciseValueHandler : HandlerBase
    {
        public RealSpreadExerciseValueHandler(string field, string caption) : base(field)
        {
            Caption = caption;
        }
        public override NVP Process(ISpreadWithValues s)
        {
            if (s.Spread.Legs.Count == 0)
                return new NVP(FieldName, 0d);

            ISpreadLeg leg = s.Spread.Legs[0];

            if (leg.DataRow.Type.Value == InstrumentType.IT_STOCK)
            {
                return new NVP(FieldName, "");
            }

            if (InstrumentHelper.IsStandardOption(leg.DataRow))
            {
                double contractSize = SpreadHelper.GetContractSize(s.Spread);
                double qty = SpreadHelper.Qty(s.Spread);
                double strike = leg.DataRow.Strike.Value;

                // For example, strike 50, contract size 100 and quantity -2 give 10,000.00;
                // Math.Abs removes the sign of short quantities.
                return new NVP(FieldName, Math.Abs(strike * contractSize * qty), "#,0.00");
            }
            return new NVP(FieldName, Properties.Resources.NonStandard);
        }
    }

    /// <summary>
    /// Shows the ITM text when the summed intrinsic value is positive, otherwise an empty string.
    /// </summary>
    public class RealSpreadITMHandler : HandlerBase
    {
        private RealSpreadITMAmountHandler _itmAmountHandler;

        public RealSpreadITMHandler(string fieldName, string caption) : base(fieldName)
        {
            Caption = caption;
            // The inner handler gets the same field name and caption, so its NVP carries the same
            // field name.
            _itmAmountHandler = new RealSpreadITMAmountHandler(FieldName, Caption);
        }

        public override NVP Process(ISpreadWithValues s)
        {
            var amt = _itmAmountHandler.Process(s);
            if (amt.Value is double && Convert.ToDouble(amt.Value) > 0)
                return new NVP(FieldName, Properties.Resources.ITM);
            return new NVP(FieldName, "");
        }
    }

    public class DaysToExpirationHandler : HandlerBase
    {
        public DaysToExpirationHandler(string fieldName, string caption) : base(fieldName)
        {
            Caption = caption;
        }

        public override NVP Process(ISpreadWithValues s)
        {
            // DaysLeft is computed for every spread, but only spreads with an option leg show it;
            // others get null.
            double d = SpreadHelper.DaysLeft(s.Spread);
            if (!SpreadHelper.HasOptionLeg(s.Spread))
                return new NVP(FieldName, null);
            return new NVP(FieldName, d);
        }
    }
}
