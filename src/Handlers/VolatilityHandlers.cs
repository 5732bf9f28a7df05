/*
 * These handlers turn a spread's volatility into a display value (an NVP) for one field, using an
 * IVolatilityStrategy. VolatilityHandler lets the strategy choose the volatility type and maps
 * each IVStatus to a number or text. ImpliedVolatilityHandler always asks for the implied value.
 * OptionModelVolatilityStrategy shows the chosen type's description and adds the formatted value
 * only when the status is not Ok. StockModelVolatilityStrategy reads the stock volatility through
 * the engine's graph-calculator strategy rather than a strategy passed to it.
 */
using System;
using AnalyzerInterface;
using AnalyzerInterface.Contract;

namespace MarketDataEngine
{
    /// <summary>
    /// Handler that show evaluated volatility - namely, volatility depending on the spread type
    /// </summary>
    public class VolatilityHandler: HandlerBase
    {
        /// <summary>
        /// Shared with subclasses, which call FormatVolatility with their own choice of volatility
        /// type.
        /// </summary>
        protected IVolatilityStrategy _volStrategy;

        public VolatilityHandler(string FieldName, string caption, IVolatilityStrategy volStrategy)
            : base(FieldName)
        {
            Caption = caption;
            _volStrategy = volStrategy;
        }

        /// <summary>
        /// Convert value to the output presentation
        /// </summary>
        public override NVP Process(ISpreadWithValues sw)
        {
            // The volatility type is chosen per spread by the strategy, then its value and status
            // are fetched for that type.
            OptionVolatilityTypeId typ = _volStrategy.GetSpreadVolatilityType(sw.Spread);
            DataWithStatus<double, IVStatus> res = _volStrategy.GetSpreadVolatilityValue(typ, sw.Spread);
            return FormatVolatility(sw, res);
        }

        /// <summary>
        /// Convert status to our presentation
        /// </summary>
        protected virtual NVP FormatVolatility(ISpreadWithValues sw, DataWithStatus<double, IVStatus> dWithStatus)
        {
            // Statuses that are Ok or unlisted give a numeric value with a percent format.
            // LowSpeacialCase gives text, so 0.1234 becomes "~12.34 %", because the percent
            // placeholder multiplies by 100.
            switch (dWithStatus.Status)
            {
                case IVStatus.Ok:
                    return new NVP(this.FieldName, dWithStatus.Data, "0.00 %");
                case IVStatus.LowSpeacialCase:
                    return new NVP(this.FieldName, "~" + string.Format("{0:0.00 %}", dWithStatus.Data));
                case IVStatus.NoMarket:
                    return new NVP(this.FieldName, "NE");
                case IVStatus.Overflow:
                    return new NVP(this.FieldName, ">1500 %");
                case IVStatus.Underflow_Long:
                case IVStatus.Underflow_Short:
                    // Only a single-leg spread shows the underflow text; multi-leg spreads still
                    // show the number.
                    if (sw.Spread.Legs.Count == 1)
                        return new NVP(this.FieldName, "~ 0 %");
                    else
                        return new NVP(this.FieldName, dWithStatus.Data, "0.00 %");
                case IVStatus.Paridty_Long:
                case IVStatus.Paridty_Short:
                    // Same split as underflow: parity text for one leg, the number otherwise.
                    if (sw.Spread.Legs.Count == 1)
                        return new NVP(this.FieldName, "Parity");
                    else
                        return new NVP(this.FieldName, dWithStatus.Data, "0.00 %");
                default:
                    return new NVP(this.FieldName, dWithStatus.Data, "0.00 %");
            }
        }
    }

    /// <summary>
    /// Shows the implied volatilty of the spread no matter
    /// if it will be the implied or not
    /// </summary>
    public class ImpliedVolatilityHandler : VolatilityHandler
    {
        public ImpliedVolatilityHandler(string FieldName, string caption, IVolatilityStrategy volStrategy)
            : base(FieldName, caption, volStrategy)
        { }

        public override NVP Process(ISpreadWithValues sw)
        {
            // Always uses the implied type, whatever the strategy would choose.
            DataWithStatus<double, IVStatus> res = _volStrategy.GetSpreadVolatilityValue(OptionVolatilityTypeId.Implied, sw.Spread);
            return FormatVolatility(sw, res);
        }
    }

    /// <summary>
    /// Shows the volatility that is used for a calcuations
    /// </summary>
    public class OptionModelVolatilityStrategy : VolatilityHandler
    {
        public OptionModelVolatilityStrategy(string FieldName, string caption, IVolatilityStrategy volStrategy)
            : base(FieldName, caption, volStrategy)
        { }

        public override NVP Process(ISpreadWithValues sw)
        {
            // A spread with no legs gives a null numeric value.
            if (sw.Spread.Legs.Count == 0)
            {
                return new NVP(this.FieldName, (Nullable<double>)null);
            }

            if (SpreadHelper.IsSingleStock(sw.Spread))
            {
                // A single-stock spread shows the stock volatility type of its first leg.
                StockVolatilityTypeId t = _volStrategy.StockVolStrategy.GetStockVolatilityType(sw.Spread.Legs[0].DataRow);
                return new NVP(this.FieldName, Enums.GetDescription(t));
            }
            else
            {
                OptionVolatilityTypeId typ = _volStrategy.GetSpreadVolatilityType(sw.Spread);
                string typName = typ.GetDescription();
                DataWithStatus<double, IVStatus> res = _volStrategy.GetSpreadVolatilityValue(typ, sw.Spread);
                // When the status is Ok, only the type's description is shown. Otherwise the
                // FormatVolatility text is added in parentheses after the description.
                if (res.Status == IVStatus.Ok)
                    return new NVP(this.FieldName, typName);
                NVP val = FormatVolatility(sw, res);
                return new NVP(this.FieldName, string.Format("{0} ({1})", typName, val.ToString()));
            }
        }
    }

    public class StockModelVolatilityStrategy : HandlerBase
    {
        private Engine engine;

        public StockModelVolatilityStrategy(string field, string caption, Engine e)
            : base(field)
        {
            this.Caption = caption;
            this.engine = e;
        }

        public override NVP Process(ISpreadWithValues sw)
        {
            if (sw.Spread.Legs.Count == 0)
            {
                return new NVP(this.FieldName, (Nullable<double>)null);
            }

            // The underlying of the first leg is used, and the strategy comes from the engine's
            // graph calculator, so it follows the engine's VolatilityStrategy setting.
            IInstrument iUnderlying = engine.DataSet.Instruments.GetUnderlying(sw.Spread.Legs[0].DataRow);
            StockVolatilityTypeId typ = engine.GraphCalculator.VolatilityStrategy.StockVolStrategy.GetStockVolatilityType(iUnderlying);
            double vol = engine.GraphCalculator.VolatilityStrategy.StockVolStrategy.GetStockVolatilityValue(iUnderlying);
            // The value is wrapped in an NVP with a percent format and put in parentheses after
            // the type description.
            string sVol = string.Format("{0} ({1})", typ.GetDescription(), new NVP(this.FieldName, vol, "0.00 %"));
            return new NVP(this.FieldName, sVol);        
        }
    }

}
