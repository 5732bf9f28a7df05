/*
 * Computes P/L, theoretical value and greeks for option spreads at given underlying prices and
 * dates, either over a grid for charting or at one point. Each public entry point checks its
 * input, builds an OptionsComplexStruct from the underlying (copyAssetAttributes), the pricing
 * model (setModelType), the interest rate and the requested quantity, then sets AssetPrice and
 * calls calculateSlice or CalculatePoint. CalculatePoint prices every option leg with
 * Binominal.OptionsComplex_RAR and adds ratio- and contract-size-weighted results into an
 * OCCalcResults. Grid results go into GraphData's flat XData, YData and ZData arrays at index set
 * * Points + row. GetPriceRange derives the price span from strikes and last price, applies the
 * zoom and shift percentages, and updates the flags that gate later changes to XZoomPercent and
 * XShiftPercent.
 */
using System;
using System.Linq;
using AnalyzerInterface;
using AnalyzerInterface.Constant;
using OptionsComplex2010;

namespace MarketDataEngine
{
    /// <summary>
    /// Accumulator for one evaluation point; CalculatePoint adds into these fields rather than
    /// overwriting them, so a fresh instance is needed per point unless values are meant to be
    /// summed across spreads.
    /// </summary>
    public class OCCalcResults
    {
        public double PnL = 0.0;
        public double TV = 0.0;
        public double Delta = 0.0;
        public double Gamma = 0.0;
        public double Vega = 0.0;
        public double Theta = 0.0;
        public double Rho = 0.0;
        public double Extrinsic = 0.0;
        public double Intrinsic = 0.0;
        /// <summary>
        /// Set when a leg's volatility status is not OK while days remain, so that leg was priced
        /// as if expiring.
        /// </summary>
        public bool NotReliable = false;
    }

    public class GraphCalculator
    {
        /// <summary>
        /// Plotted values whose magnitude is below this threshold are written as exactly zero.
        /// </summary>
        private const double LowestPosibleVal = 0.0000000001;
        private double _interestRate;
        private PricingModelId _model;
        private ChartTypeId _graphType;
        private double _xShiftPercent;
        private double _xZoomPercent;
        private bool _useMidPrice;
        private IInstrumentsDataSet dataSet;

        /// <summary>
        /// Supplies the spread's reference price for CalculateProjectedPoint and
        /// CalculatePnLForPriceRange.
        /// </summary>
        private readonly PriceGetter _pg = new PriceGetter(); //priceTypeforGraphs

        /// <summary>
        /// Updated by GetPriceRange; false once the shifted low price had to be clamped at zero.
        /// </summary>
        private bool _allowRigtShift = true;
        /// <summary>
        /// Updated by GetPriceRange; false once the visible span falls below 5% of the high price.
        /// </summary>
        private bool _allowZoomIn = true;
        /// <summary>
        /// The grid loops read data.Points, not this value.
        /// </summary>
        private int _points = 300;        

        public double InterestRate
        {
            get { return _interestRate; }
            set { _interestRate = value; }
        }

        //=============================================
        public PricingModelId Model
        {
            get { return _model; }
            set { _model = value; }
        }

        //=============================================
        public ChartTypeId GraphType
        {
            get { return _graphType; }
            set { _graphType = value; }
        }
        //=============================================
        public IVolatilityStrategy VolatilityStrategy { get; set; }

        //=============================================
        public GraphCalculator(IInstrumentsDataSet ds)
        {
            dataSet = ds; 
        }

        public double XShiftPercent
        {
            get { return _xShiftPercent; }
            set
            {
                // A lower percentage is always accepted; a higher one, which moves the window
                // further down, only while _allowRigtShift is true.
                if (value < _xShiftPercent || _allowRigtShift)  //override
                    _xShiftPercent = value;

            }
        }
        public double XZoomPercent
        {
            get { return _xZoomPercent; }
            set
            {
                // A lower percentage is always accepted; a higher one, which narrows the window,
                // only while _allowZoomIn is true.
                if (value < _xZoomPercent || _allowZoomIn) //override
                    _xZoomPercent = value;
            }
        }

        public int Points
        {
            get { return _points; }
            set { _points = value; }
        }

        public bool UseMidPrice
        {
            get { return _useMidPrice; }
            set { _useMidPrice = value; }
        }

        //===========================================================
        /// <summary>
        /// GRAPH
        /// </summary>
        public bool Calculate(IInstrument iUnderlier, DateTime[] dates, ISpread[] arrSpreads, GraphData data)
        {
            // Draws a chart over the range from GetPriceRange for the current GraphType; fails for
            // no spreads, no underlier or a last price of zero.
            if (arrSpreads == null || arrSpreads.Length == 0)
                return false;

            if (iUnderlier == null)
                return false;

            double last = iUnderlier.Last.Value;
            if (last == 0) 
                return false;


            double dLowPrice = 0;
            double dHighPrice = 0;
            GetPriceRange(arrSpreads, last, ref dLowPrice, ref dHighPrice);

            return calculateForPriceRange(GraphType, iUnderlier, dLowPrice, dHighPrice, dates, arrSpreads, data);
        }

        public bool CalculateForPrice(IInstrument iUnderlier, DateTime[] dates, ISpread[] arrSpreads, double price, GraphData data)
        {
            if (arrSpreads == null || arrSpreads.Length == 0)
                return false;

            if (iUnderlier == null)
                return false;

            if (iUnderlier.Last.Value == 0)
            {
                return false;
            }
            
            // Low and high are the same price, so the step is zero and each date set holds the
            // same price repeated.
            return calculateForPriceRange(GraphType, iUnderlier, price, price, dates, arrSpreads, data);
        }

        public bool CalculatePriceSlice(IInstrument iUnderlier, ISpread[] arrSpreads, DateTime date,
            double price, OCCalcResults res)
        {
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            if (arrSpreads == null || arrSpreads.Length == 0)
                return false;

            if (iUnderlier == null)
                return false;

            copyAssetAttributes(iUnderlier, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            OCS.infoRequested = InfoRequested.ALL;
            OCS.AssetPrice = price;
            // Uses the VolatilityStrategy property and requests all quantities; results for every
            // spread are summed into res.
            return calculateSlice(VolatilityStrategy, arrSpreads, OCS, date.ToOADate(), res, iUnderlier);
        }

        public bool CalculateProjectedPoint(ISpread s, DateTime date, double dAssetPrice, IVolatilityStrategy volStrategy,
             OCCalcResults res, bool bUseMid)
        {
            // Projects one spread at one price and date; P/L is measured against the spread price
            // from _pg, mid or not per bUseMid.
            if (s.Legs.Count == 0)
                return false;
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            IInstrument iUnderlier = SpreadHelper.GetUnderlying(s);
            if (iUnderlier == null)
                return false;

            copyAssetAttributes(iUnderlier, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            OCS.infoRequested = InfoRequested.ALL;
            OCS.AssetPrice = dAssetPrice;

            double dSpreadPrice = _pg.GetPrice(s, bUseMid);

            return CalculatePoint(volStrategy, s, OCS, date.ToOADate(), res, iUnderlier, dSpreadPrice);
        }

        /// <summary>
        /// Same as the other CalculatePriceSlice, but with a caller-supplied volatility strategy.
        /// </summary>
        public bool CalculatePriceSlice(IInstrument iUnderlier, ISpread[] arrSpreads, DateTime date,
            double price, IVolatilityStrategy volStrategy, OCCalcResults res)
        {
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            if (arrSpreads == null || arrSpreads.Length == 0)
                return false;

            if (iUnderlier == null)
                return false;

            copyAssetAttributes(iUnderlier, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            OCS.infoRequested = InfoRequested.ALL;
            OCS.AssetPrice = price;
            return calculateSlice(volStrategy, arrSpreads, OCS, date.ToOADate(), res, iUnderlier);
        }



        /// <summary>
        /// Builds a struct filled with asset attributes, model, rate and the quantity matching the
        /// chart type; AssetPrice is left for the caller.
        /// </summary>
        private OptionsComplexStruct CreateOCS(ChartTypeId chartType, IInstrument iUnderlier)
        {
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            copyAssetAttributes(iUnderlier, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            OCS.infoRequested = translateRequestType(chartType);
            return OCS;
        }


        /// <summary>
        /// P/L-only grid for a single spread; fails if it has no legs or no underlying.
        /// </summary>
        public bool CalculatePnLForPriceRange(ISpread spread, double dLowPrice, double dHighPrice, DateTime[] dates, 
            IVolatilityStrategy volStrategy, GraphData data,  bool bUseMid)
        {
            if (spread.Legs.Count == 0)
                return false;

            // Read once, so every grid point uses the same reference price for P/L.
            double spreadPrice =  _pg.GetPrice(spread, bUseMid);

            IInstrument ur = SpreadHelper.GetUnderlying(spread);
            if (ur == null)
                return false;

            OptionsComplexStruct OCS = new OptionsComplexStruct();
            copyAssetAttributes(ur, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            OCS.infoRequested = InfoRequested.PL;
            // The high price itself is not reached: with low 80, high 120 and 200 points the step
            // is 0.2 and the last X is 119.8.
            double dStep = (dHighPrice - dLowPrice) / data.Points;

            data.Sets = dates.Length;
            for (int set = 0; set < data.Sets; set++)
            {
                double dDatesValue = dates[set].ToOADate();
                for (int row = 0; row < data.Points; row++)
                {
                    // Date sets are laid out one after another, each holding data.Points price
                    // rows.
                    int index = set * data.Points + row;
                    double dPriceValue = dLowPrice + dStep * row;
                    data.XData[index] = (float)(dLowPrice + dStep * row);
                    data.ZData[index] = (float)dDatesValue;
                    // A new accumulator per point, because CalculatePoint adds into it.
                    OCCalcResults results = new OCCalcResults();
                    OCS.AssetPrice = dPriceValue;
                    if (CalculatePoint(volStrategy, spread, OCS, dDatesValue, results, ur, spreadPrice))
                    {
                        data.YData[index] =
                            (float)(Math.Abs(results.PnL) < LowestPosibleVal ? 0 : results.PnL);
                    }
                    else
                    {
                        // On failure, both counts are reset to zero and the method returns false.
                        data.Sets = 0;
                        data.Points = 0;
                        return false;
                    }
                } // dPriceValue
                
            }

            return true;
        }

        /// <summary>
        /// Same grid as CalculatePnLForPriceRange, but sums all spreads at each point and plots the
        /// quantity chosen by the chart type.
        /// </summary>
        private bool calculateForPriceRange(ChartTypeId chartType, IInstrument iUnderlier, double dLowPrice,
            double dHighPrice, DateTime[] dates, ISpread[] arrSpreads, GraphData data)
        {
            OptionsComplexStruct OCS = new OptionsComplexStruct();
            copyAssetAttributes(iUnderlier, ref OCS);
            setModelType(ref OCS);
            OCS.Rate = InterestRate;
            // For chart types outside the mapped list this yields 127, which matches no case
            // below, so those YData entries are not written.
            OCS.infoRequested = translateRequestType(chartType);
            
            double dStep = (dHighPrice - dLowPrice) / data.Points;
            
            data.Sets = dates.Length; 
            for (int set = 0; set < data.Sets; set++)
            {
                double dDatesValue = dates[set].ToOADate();
                for (int row = 0; row < data.Points; row++)
                {
                    int index = set * data.Points + row;
                    double dPriceValue = dLowPrice + dStep * row;
                    data.XData[index] = (float)(dLowPrice + dStep * row);
                    data.ZData[index] = (float)dDatesValue;
                    OCCalcResults results = new OCCalcResults();
                    OCS.AssetPrice = dPriceValue;
                    if (calculateSlice(VolatilityStrategy, arrSpreads, OCS, dDatesValue, results, iUnderlier))
                    {
                        // Only the one requested result field is copied into YData, with the same
                        // near-zero clamping as P/L.
                        switch (OCS.infoRequested)
                        {
                            case InfoRequested.PL:
                                data.YData[index] =
                                    (float)(Math.Abs(results.PnL) < LowestPosibleVal ? 0 : results.PnL);
                                break;
                            case InfoRequested.DELTA:
                                data.YData[index] =
                                    (float)(Math.Abs(results.Delta) < LowestPosibleVal ? 0 : results.Delta);
                                break;
                            case InfoRequested.GAMMA:
                                data.YData[index] =
                                    (float)(Math.Abs(results.Gamma) < LowestPosibleVal ? 0 : results.Gamma);
                                break;
                            case InfoRequested.RHO:
                                data.YData[index] =
                                    (float)(Math.Abs(results.Rho) < LowestPosibleVal ? 0 : results.Rho);
                                break;
                            case InfoRequested.THETA:
                                data.YData[index] =
                                    (float)(Math.Abs(results.Theta) < LowestPosibleVal ? 0 : results.Theta);
                                break;
                            case InfoRequested.VEGA:
                                data.YData[index] =
                                    (float)(Math.Abs(results.Vega) < LowestPosibleVal ? 0 : results.Vega);
                                break;
                            default:
                                // Does not occur
                                break;
                        }
                    }
                    else
                    {
                        data.Sets = 0;
                        data.Points = 0;
                        return false;
                    }
                } // dPriceValue


            }

            return true;
        }

        /// <summary>
        /// Prices every option leg at the struct's AssetPrice and the target date, adding greeks,
        /// value and P/L into results; underlying legs add their ratio to delta and ratio times
        /// price to value; other legs are ignored. Always returns true.
        /// </summary>
        private static bool CalculatePoint(IVolatilityStrategy volStrategy, ISpread s, OptionsComplexStruct OCS, 
            double dTargetDate, OCCalcResults results, IInstrument underlying, double dSpreadPrice)
        {
            OptionVolatilityTypeId volType = volStrategy.GetSpreadVolatilityType(s);
            // Stays 1 when the spread has no option leg; otherwise it ends as the contract size of
            // the last option leg, which scales the reference price below.
            int contractSize = 1;

            double spreadPriceSummation = 0;
            foreach (ISpreadLeg sl in s.Legs)
            {
                if (InstrumentHelper.IsOption(sl.DataRow))
                {
                    IInstrument option = sl.DataRow;

                    copyOptionAttributes(option, ref OCS);

                    // OA dates are in days, so an expiry 10.5 days after the target date gives
                    // 10.5.
                    OCS.DaysToSettlement = OCS.ExpirationDate.ToOADate() - dTargetDate;

                    DataWithStatus<double, IVStatus> volat = volStrategy.GetLegVolatility(volType, sl);
                        
                    if (OCS.DaysToSettlement < 0)
                    {
                        OCS.DaysToSettlement = 0;
                    }
                        
                    // Without usable volatility, a leg with time left is priced as at expiry and
                    // the point is flagged not reliable.
                    if (volat.Status != IVStatus.OK)
                    {
                        if (OCS.DaysToSettlement > 0)
                        {
                            OCS.DaysToSettlement = 0;
                            results.NotReliable = true;
                        }
                    }
                    OCS.Volatility = volat.Data;

                    Binominal.OptionsComplex_RAR(ref OCS);

                    contractSize = option.ContractSize.Value;

                    // Each greek is weighted by the leg ratio and its contract size; a negative
                    // ratio subtracts the leg.
                    results.Delta += sl.Ratio*OCS.Delta*contractSize;
                    results.Gamma += sl.Ratio*OCS.Gamma*contractSize;
                    results.Rho += sl.Ratio*OCS.Rho*contractSize;
                    results.Theta += sl.Ratio*OCS.Theta*contractSize;
                    results.Vega += sl.Ratio*OCS.Vega*contractSize;

                    spreadPriceSummation += sl.Ratio*OCS.OptionPrice*contractSize;
                }
                else if (InstrumentHelper.IsUnderlying(sl.DataRow))
                {
                    results.Delta += sl.Ratio;

                    // Underlying legs add their ratio times the asset price without a
                    // contract-size factor.
                    spreadPriceSummation += sl.Ratio*OCS.AssetPrice;
                }
            }
            results.TV += spreadPriceSummation;


            // double.MinValue means no reference price, so the value is added but P/L is not; e.g.
            // one long call, size 100, model price 3.2 and spread price 2.5 give TV 320 and PnL
            // 320 - 250 = 70.
            if (dSpreadPrice != double.MinValue)
            {
                results.PnL += (spreadPriceSummation - dSpreadPrice*contractSize);
            }
            return true;
        }

        /// <summary>
        /// Each spread gets its own reference price, mid or not per UseMidPrice, and all are summed
        /// into the same results; always returns true.
        /// </summary>
        private bool calculateSlice(IVolatilityStrategy volStrategy, ISpread[] arr, OptionsComplexStruct OCS, double dTargetDate,
            OCCalcResults results, IInstrument underlying)
        {
            foreach (ISpread s in arr)
            {
                var pg = new PriceGetter();
                double dSpreadPrice = pg.GetPrice(s, UseMidPrice);
                CalculatePoint(volStrategy, s, OCS,  dTargetDate, results, underlying, dSpreadPrice);
            }
            return true;
        }

        /// <summary>
        /// Copies session times, time offsets and asset type; a type other than stock, index or
        /// future leaves AssetType as it was.
        /// </summary>
        private static void copyAssetAttributes(IInstrument ur, ref OptionsComplexStruct OCS)
        {
            OCS.Session1Open = ur.Session1Open.Value;
            OCS.Session1Close = ur.Session1Close.Value;
            OCS.LocalTimeOffset = ur.LocalTimeOffset.Value;
            OCS.ExchangeTimeOffset = ur.ExchangeTimeOffset.Value;
            switch (ur.Type.Value)
            {
                case InstrumentType.IT_STOCK:
                    OCS.AssetType = ataTRC.STOCK;
                    break;
                case InstrumentType.IT_INDEX:
                    OCS.AssetType = ataTRC.INDEX;
                    break;
                case InstrumentType.IT_FUTURE:
                    OCS.AssetType = ataTRC.FUTURE;
                    break;
            }
        }

        private static void copyOptionAttributes(IInstrument or, ref OptionsComplexStruct OCS)
        {
            ExpirationStyle es = or.ExpirStyle.Value;
            // The American flag is tested first, so a style with both flags is priced as American;
            // with neither flag OptionStyle is unchanged.
            if ((es & ExpirationStyle.ES_AMER) != 0)
            {
                OCS.OptionStyle = osTRC.AMERICAN;
            }
            else if ((es & ExpirationStyle.ES_EUR) != 0)
            {
                OCS.OptionStyle = osTRC.EUROPEAN;
            }

            ExpiryType et = or.ExpirType.Value;
            if (et == ExpiryType.ET_PM)
            {
                OCS.OptionTerm = otTRC.TERM_PM;
            }
            else if (et == ExpiryType.ET_AM)
            {
                OCS.OptionTerm = otTRC.TERM_AM;
            }
            else if (et == ExpiryType.ET_WM)
            {
                OCS.OptionTerm = otTRC.TERM_WM;
            }

            // Any option type other than put is priced as a call.
            OCS.OptionType = or.OptType.Value == OptionType.OT_PUT ? OT.PUT : OT.CALL;
            OCS.ExpirationDate = or.EndTradingTime.Value;
            OCS.StrikePrice = or.Strike.Value;
        }

        /// <summary>
        /// Example: last 100 with strikes 90 and 110 gives 75 to 132 after the 1.2 factors; a 10%
        /// zoom trims 5.7 from each end to give 80.7 to 126.3, and a zero shift leaves that as is.
        /// </summary>
        private void GetPriceRange(ISpread[] arrSpreads, double dLast, ref double dLow, ref double dHigh)
        {
            double min = dLast;
            double max = dLast;
            foreach (ISpread s in arrSpreads)
            {
                foreach (ISpreadLeg sl in s.Legs)
                {
                    if (InstrumentHelper.IsOption(sl.DataRow))
                    {
                        IInstrument od = sl.DataRow;
                        min = Math.Min(min, od.Strike.Value);
                        max = Math.Max(max, od.Strike.Value);
                    }
                }
            }

            if (dLast < min)
                min = dLast;
            else if (dLast > max)
                max = dLast;

            // Dividing rather than multiplying by 0.8 keeps the lower margin proportional to the
            // upper one: 90 / 1.2 = 75.
            min /= 1.2;
            if (min < 0)
                min = 0;

            max *= 1.2;

            dLow = min;
            dHigh = max;

            double dZoomPlus = (dHigh - dLow)*(XZoomPercent/100);
            dLow = dLow + dZoomPlus;
            dHigh = dHigh - dZoomPlus;

            // Further zoom-in is blocked once the span is under 5% of the high price.
            if (dHigh - dLow < dHigh*0.05)
                _allowZoomIn = false;
            else
                _allowZoomIn = true;

            // A positive shift moves both ends down by a share of the current span; the span width
            // stays the same unless the low end is clamped.
            double dShift = (dHigh - dLow)*(XShiftPercent/100);
            dLow = dLow - dShift;
            dHigh = dHigh - dShift;

            if (dLow < 0)
            {
                dLow = 0;
                _allowRigtShift = false;
            }
            else
            {
                _allowRigtShift = true;
            }
        }

        /// <summary>
        /// Maps a chart type to the quantity the pricing struct is asked for.
        /// </summary>
        private static int translateRequestType(ChartTypeId chartType)
        {
            switch (chartType)
            {
                case ChartTypeId.ProfitAndLoss:
                    return InfoRequested.PL;
                case ChartTypeId.Delta:
                    return InfoRequested.DELTA;
                case ChartTypeId.Gamma:
                    return InfoRequested.GAMMA;
                case ChartTypeId.Rho:
                    return InfoRequested.RHO;
                case ChartTypeId.Theta:
                    return InfoRequested.THETA;
                case ChartTypeId.Vega:
                    return InfoRequested.VEGA;
                default:
                    return 127;
            }
        }

        /// <summary>
        /// model switch
        /// </summary>
        private void setModelType(ref OptionsComplexStruct OCS)
        {
            switch (Model)
            {
                case PricingModelId.BlackScholes:
                    OCS.ModelType = mdTRC.BS;
                    break;
                case PricingModelId.Binominal:
                    OCS.ModelType = mdTRC.CRR;
                    break;
            }
        }
    }
}
