/*
 * Computes option analytics (implied volatility, Greeks, theoretical value, probabilities and
 * percent-to-double) and writes them back onto instruments from the data set. Tick is the entry
 * point and runs under _enabledLock. It first calculates the option symbols it is given. When a
 * current symbol is set, it then recalculates that symbol's whole option chain if a pricing
 * parameter has changed or an underlying's last price has moved. Parameter setters and the
 * volatility strategy's DataChanged event raise _needChainRecalc, and _dicPrices holds the price
 * snapshot used to detect moves. Calculate fills an OptionsComplexStruct through the helper
 * methods and calls Binominal.OptionsComplex_RAR several times per option, in parallel across
 * options.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

using OptionsComplex2010;

using OCIndicators;
using OptionsCache;
using AnalyzerInterface;
using AnalyzerInterface.Utils;


namespace MarketDataEngine
{
    public class CoreCalculator
    {

        /// <summary>
        /// Raised by Start, Reset, the volatility data event and any setter whose value actually
        /// changes. Tick clears it before a chain calculation and raises it again if that
        /// calculation is incomplete.
        /// </summary>
        bool _needChainRecalc = true;

        /// <summary>
        /// Snapshot of each underlying's Last value as last seen. IsPriceChanged compares Second
        /// against the live price and updates it.
        /// </summary>
        List<Pair<IInstrument, double>> _dicPrices = new List<Pair<IInstrument, double>>();

        bool _useMid = true;

        /// <summary>
        /// Calculate checks Expired once per batch to decide whether PercentToDouble is recomputed
        /// for every option or only for empty ones.
        /// </summary>
        TickTiming _percentToDoubleTimer = new TickTiming(10000);

        
        /// <summary>
        /// Shares the data set, and Tick runs it for the current symbol after each chain
        /// recalculation.
        /// </summary>
        VolatilityApproximator _volApproximator;
        /// <summary>
        /// Read and written only inside _enabledLock, so Start and Stop cannot interleave with a
        /// running Tick.
        /// </summary>
        object bEnabled = true;
        readonly object _enabledLock = new object();

        /// <summary>
        /// VolatilityStrategy must also be assigned before Tick reaches an option with quotes,
        /// because Calculate dereferences it.
        /// </summary>
        public CoreCalculator(IInstrumentsDataSet ds)
        {
            dataSet = ds;
            _volApproximator = new VolatilityApproximator(ds);
        }


        #region params

        const int CorePrecicion = 4;

        double _interestRate;
        /// <summary>
        /// Copied into OCS.Rate for every solve. Assigning the same value does not trigger a chain
        /// recalculation.
        /// </summary>
        public double InterestRate
        {
            get { return _interestRate; }
            set
            {
                if (_interestRate != value)
                {
                    _needChainRecalc = true;
                    _interestRate = value;
                }
            }
        }

        IVolatilityStrategy _volStrategy;
        /// <summary>
        /// The handler is detached from the previous strategy before it is attached to the new one,
        /// so a replaced strategy stops flagging recalculations. The new value must not be null,
        /// because its StockVolStrategy is dereferenced.
        /// </summary>
        public IVolatilityStrategy VolatilityStrategy       
        {
            get { return _volStrategy; }
            set
            {
                if (_volStrategy != null)
                    _volStrategy.StockVolStrategy.DataChanged -= _stockVolStrategy_DataChanged;
                _volStrategy = value;
                _volStrategy.StockVolStrategy.DataChanged += _stockVolStrategy_DataChanged;
            }
        }        

        private void _stockVolStrategy_DataChanged(object sender)
        {
            _needChainRecalc = true;
        }


        PricingModelId _model = PricingModelId.Binominal_Tree;
        double _stockPrice;
        IInstrumentsDataSet dataSet;

        #endregion params

        /// <summary>
        /// Called only when _dicPrices is empty, so each underlying is added once per Reset.
        /// </summary>
        private void InitPrices(IEnumerable<IInstrument> instrs)
        {
            foreach (IInstrument instr in instrs)
            {
                _dicPrices.Add(new Pair<IInstrument, double>(instr, instr.Last.Value));
            }
        }

        /// <summary>
        /// Returns true if any snapshot differs from the live Last value, and stores the new value
        /// for each changed entry so the next call reports only later moves. For example, snapshot
        /// 100 and last 101 returns true and stores 101, and a following call with last still 101
        /// returns false.
        /// </summary>
        bool IsPriceChanged()
        {
            bool ret = false;

            _dicPrices
                .Where(p => p.First.Last.Value != p.Second)
                .ToList()
                .ForEach(p =>
                    {
                        ret = true;
                        p.Second = p.First.Last.Value;
                    });
            
            return ret;
        }

        /// <summary>
        /// The next Tick that has a current symbol rebuilds the snapshot and recalculates the
        /// chain.
        /// </summary>
        public void Reset()
        {
            _dicPrices.Clear();
            _needChainRecalc = true;            
        }

        public PricingModelId Model
        {
            get { return _model; }
            set
            {
                if (_model != value)
                {
                    _needChainRecalc = true;
                    _model = value;
                }
            }
        }

        public double StockPrice
        {
            get { return _stockPrice; }
            set
            {
                if (value != _stockPrice)
                {
                    _needChainRecalc = true;
                    _stockPrice = value;
                }
            }
        }

        public bool UseMidPrice
        {
            get { return _useMid; }
            set 
            {
                if(value!=_useMid)
                {
                    _needChainRecalc = true;
                    _useMid = value;
                }
            }
        }

        public void Start()
		{
			lock (_enabledLock)
            {
                bEnabled = true;
                _needChainRecalc = true;
            }
        }

        /// <summary>
        /// StockPrice goes through its setter, so a nonzero price also raises _needChainRecalc,
        /// which Start raises anyway.
        /// </summary>
        public void Stop()
		{
			lock (_enabledLock)
            {
                bEnabled = false;
                StockPrice = 0;
            }
        }

		/// <summary>
		/// Options on CurrentSymbol are left out of the first pass because the chain pass below
		/// covers them.
		/// </summary>
		public void Tick(string CurrentSymbol, IEnumerable<string> OptionSymbols)
        {
			lock (_enabledLock)
			{
				if (!(bool)bEnabled) return;

				IEnumerable<string> symbols = null;
				if (string.IsNullOrEmpty(CurrentSymbol))
				{
					symbols = OptionSymbols;
				}
				else
				{
					// Where is lazy, so the lookups run inside Calculate. They run once for
					// Count() and again for each element in the parallel loop. Symbols that are
					// unknown or not options are dropped.
					symbols = OptionSymbols.Where(s => {
						IInstrument tmp = dataSet.Instruments.BySymbol(s);
						return tmp != null && InstrumentHelper.IsOption(tmp) && tmp.UnderlyingSymbol.Value != CurrentSymbol;
					});
				}
				
				Calculate(symbols);
				
				if (string.IsNullOrEmpty(CurrentSymbol)) return;    // К них нет смысла расчитывать/публиковать цены выше

				// On the first tick after construction or Reset, builds the underlying snapshot
				// for the symbol and forces a full chain calculation.
				if (_dicPrices.Count == 0)
				{
					IEnumerable<IInstrument> instrs = Queries.UnderlyingsForSymbol(dataSet.Instruments, CurrentSymbol);
					InitPrices(instrs);
                    _needChainRecalc = true;
				}


                // Пересчитывать цены надо в двух случаях:
                // 1. При изменении цены - для всех котов из символа.
                // 2. При изменении параметров. Тогда - для всех котов.
                if (!_needChainRecalc)
                {
                    // Prices are compared only when no recalculation is already pending. The
                    // comparison also refreshes the snapshot.
                    _needChainRecalc = IsPriceChanged();
                }


                if (_needChainRecalc)
				{
					IEnumerable<string> subsymb = Queries.OptionSymbolsForUnderlying(dataSet.Instruments, CurrentSymbol);
                    // Cleared before the calculation so that a batch with missing quotes or
                    // underlyings, or an empty chain, sets it back and is retried on the next
                    // tick.
                    _needChainRecalc = false;
                    if (!Calculate(subsymb)) _needChainRecalc = true;

                    // расчет с таким кол-вом параметров нужен, чтобы запись попала под фильтр "последние обновления"
                    _volApproximator.Calculate(CurrentSymbol);
                }
			}
        }

#region calculations



        /// <summary>
        /// Solves for implied volatility at a caller-supplied price without touching the
        /// instrument. If the underlying is not found, it returns 0 with Empty status.
        /// </summary>
        public DataWithStatus<double, IVStatus> CalculateOptionIV(IInstrument item, double OptionPrice)
        {
            IInstrument stockIns = dataSet.Instruments.BySymbol(item.UnderlyingSymbol.Value);
            if (stockIns == null) return new DataWithStatus<double, IVStatus>(0, IVStatus.Empty);

            OptionsComplexStruct OCS = new OptionsComplexStruct();
            _setModelType(ref OCS);
            _copyAssetAttributes(stockIns, ref OCS);
            _copyOptionAttributes(item, ref OCS);

            OCS.Rate = InterestRate;
            // ToOADate values are in days, so an expiration 2.5 days ahead gives 2.5.
            OCS.DaysToSettlement = OCS.ExpirationDate.ToOADate() - DateTime.Now.ToOADate();

            OCS.OptionPrice = OptionPrice;
            // Only this mode is calculated
            OCS.infoRequested = 64;
            Binominal.OptionsComplex_RAR(ref OCS);

            // The raw solver volatility is turned into both the value and its status by
            // IVConverter.
            return new DataWithStatus<double, IVStatus>(IVConverter.GetIv(OCS.Volatility), IVConverter.GetIvStatus(OCS.Volatility));
        }


        /// <summary>
        /// Returns false for a null or empty list, or when any option is skipped for missing bid,
        /// ask or underlying.
        /// </summary>
        bool Calculate(IEnumerable<string> OptionSymbols)
        {
            if (OptionSymbols == null || OptionSymbols.Count() == 0) return false;

            // One reference time for the whole batch keeps DaysToSettlement and T consistent
            // across options.
            var calcTime = DateTime.Now;
            bool allCalculatedFine = true;

            bool bCalculatePercentToDouble = _percentToDoubleTimer.Expired();

            // Each iteration builds its own struct, and iterations write only to their own option
            // and its underlying. allCalculatedFine is only ever set to false.
            Parallel.ForEach(OptionSymbols, (osymbol) =>
            {
                OptionsComplexStruct OCS = new OptionsComplexStruct();
                IInstrument item = dataSet.Instruments.BySymbol(osymbol);

                if (item != null && InstrumentHelper.IsOption(item))
                {
                    IInstrument stockIns = dataSet.Instruments.BySymbol(item.UnderlyingSymbol.Value);

                    // Clears the Greek, TV and volatility fields so stale values are not shown.
                    // Other fields keep their previous values.
                    if (item.Bid.Empty || item.Ask.Empty || stockIns == null)
                    {
                        setNull(item);
                        allCalculatedFine = false;
                        return;
                    }

                    // This strategy value is used below as the volatility input for TV, the
                    // probabilities and PercentToDouble, despite the variable name.
                    double stockPrice = VolatilityStrategy.StockVolStrategy.GetStockVolatilityValue(stockIns);

                    _setModelType(ref OCS);
                    _copyAssetAttributes(stockIns, ref OCS);
                    _copyOptionAttributes(item, ref OCS);

                    OCS.Rate = InterestRate;
                    OCS.DaysToSettlement = OCS.ExpirationDate.ToOADate() - calcTime.ToOADate();

                    // Bid 1.20 and ask 1.30 give a mid of 1.25. The premium is the mid or the ask,
                    // depending on UseMidPrice.
                    double midPrice = (item.Ask.Value + item.Bid.Value) / 2;
                    double premium = UseMidPrice ? midPrice : item.Ask.Value;

                    // Mid price calculation
                    OCS.OptionPrice = midPrice;
                    // Calculate Implied Volatility on Mid Price
                    OCS.infoRequested = UseMidPrice ? 126 : 64;
                    // The two infoRequested values swap with UseMidPrice, so the price selected as
                    // premium is solved with 126 and the other with 64.
                    Binominal.OptionsComplex_RAR(ref OCS);

                    double ivOnMid = IVConverter.GetIv(OCS.Volatility);
                    item.IVOnMid.Value = new DataWithStatus<double, IVStatus>(ivOnMid, IVConverter.GetIvStatus(OCS.Volatility));

                    OCS.OptionPrice = item.Ask.Value;
                    // Calculate Greeks on Ask Price
                    OCS.infoRequested = UseMidPrice ? 64 : 126;
                    // Greeks are read from this second call's output on the same struct.
                    Binominal.OptionsComplex_RAR(ref OCS);

                    double iv = IVConverter.GetIv(OCS.Volatility);
                    item.Volatility.Value = new DataWithStatus<double, IVStatus>(iv, IVConverter.GetIvStatus(OCS.Volatility));
                    item.Delta.Value = OCS.Delta;
                    item.Gamma.Value = OCS.Gamma;
                    item.Rho.Value = OCS.Rho;
                    item.Theta.Value = OCS.Theta;
                    item.Vega.Value = OCS.Vega;

                    // Replaces the solved volatility with the strategy value. Both IV results must
                    // already have been read at this point.
                    OCS.infoRequested = 1;
                    OCS.Volatility = stockPrice;
                    Binominal.OptionsComplex_RAR(ref OCS);

                    item.TV.Value = OCS.OptionPrice;
                    // AssetPrice here is the underlying's Close, copied in _copyAssetAttributes.
                    item.Intrinsic.Value = OCClass2010.GetIntrinsicValue(OCS.AssetPrice, OCS.OptionType, item.Strike.Value);
                    item.Extrinsic.Value = OCTools.ExtrinsicValue(OCS.AssetPrice, OCS.OptionType, item.Strike.Value, premium);

                    if (!item.Expiration.Empty)
                    {
                        // Converts days to years, so 73 days gives T = 0.2.
                        double T = (item.EndTradingTime.Value.ToOADate() - calcTime.ToOADate()) / 365;

                        item.ProbabilityITM.Value = OCTools.ProbabilityOfExpiring(OCS.OptionType, OCS.AssetPrice, item.Strike.Value, T, stockPrice, OCS.Rate);
                        item.ProbabilityOfTouch.Value = OCTools.ProbabilityOfTouch(OCS.OptionType, OCS.AssetPrice, item.Strike.Value, T, stockPrice, OCS.Rate);

                        
                        // OptionType 2 marks a call. With strike 50 and premium 2, a call breaks
                        // even at 52 and a put at 48.
                        double break_even = OCS.OptionType == 2 ? item.Strike.Value + premium : item.Strike.Value - premium;

                        item.ProbabilityBE.Value = OCTools.ProbabilityOfExpiring(OCS.OptionType, OCS.AssetPrice, break_even, T, stockPrice, OCS.Rate);

                        // IV-based probabilities and TV_IV are written only when the IV for the
                        // selected price has OK status. Otherwise they keep their earlier values.
                        var theIV = UseMidPrice ? item.IVOnMid.Value.Status : item.Volatility.Value.Status;
                        if (theIV == IVStatus.OK)
                        {
                            double theIVval = UseMidPrice ? item.IVOnMid.Value.Data : item.Volatility.Value.Data;

                            item.ProbabilityITM_IV.Value = OCTools.ProbabilityOfExpiring(OCS.OptionType, OCS.AssetPrice, item.Strike.Value, T, theIVval, OCS.Rate);

                            item.ProbabilityBE_IV.Value = OCTools.ProbabilityOfExpiring(OCS.OptionType, OCS.AssetPrice, break_even, T, theIVval, OCS.Rate);

                            // price with iv.
                            OCS.OptionPrice = item.Ask.Value;
                            OCS.infoRequested = 1;
                            OCS.Volatility = theIVval;
                            Binominal.OptionsComplex_RAR(ref OCS);

                            item.TV_IV.Value = OCS.OptionPrice;
                        }

                    }
                    

                    // OCS.Volatility is reset first because the IV block may have replaced it with
                    // the implied value.
                    if (bCalculatePercentToDouble || item.PercentToDouble.Empty)
                    {
                        OCS.Volatility = stockPrice;
                        double pToD = Binominal.PercentToDouble(ref OCS);
                        item.PercentToDouble.Value= pToD;
                    }
                    // Stamps the underlying with the current clock after each of its options, not
                    // with calcTime.
                    stockIns.CalculationTime.Value = DateTime.Now;
                }
            });

            return allCalculatedFine;
        }

        void setNull(IInstrument item)
        {
            item.TV.Empty = item.Delta.Empty = item.Gamma.Empty = item.Rho.Empty = item.Theta.Empty = item.Vega.Empty = item.Volatility.Empty = true;
        }


#region utilites
        /// <summary>
        /// Asset types other than stock, future and index leave AssetType unchanged.
        /// </summary>
        static void _copyAssetAttributes(IInstrument ur, ref OptionsComplexStruct OCS)
        {
            OCS.Session1Open = ur.Session1Open.Value;
            OCS.Session1Close = ur.Session1Close.Value;
            OCS.LocalTimeOffset = ur.LocalTimeOffset.Value;
            OCS.ExchangeTimeOffset = ur.ExchangeTimeOffset.Value;

            OCS.AssetPrice = ur.Close.Value;

            switch (ur.Type.Value)
            {
                case InstrumentType.Stock: OCS.AssetType = 0; break;
                case InstrumentType.Future: OCS.AssetType = 2; break;
                case InstrumentType.Index: OCS.AssetType = 3; break;
            }
        }

        /// <summary>
        /// American is tested first, so a style carrying both flags maps to 0. Unmatched styles and
        /// expiry types leave their fields unchanged.
        /// </summary>
        static void _copyOptionAttributes(IInstrument or, ref OptionsComplexStruct OCS)
        {
            ExpirationStyle style = or.ExpirStyle.Value;
            if ((style & ExpirationStyle.American) != 0) OCS.OptionStyle = 0;
            else if ((style & ExpirationStyle.European) != 0) OCS.OptionStyle = 1;

            ExpiryType type = or.ExpirType.Value;
            if (type == ExpiryType.Daily) OCS.OptionTerm = 0;
            else if (type == ExpiryType.Weekly) OCS.OptionTerm = 1;
            else if (type == ExpiryType.Regular) OCS.OptionTerm = 2;

            // Every non-call option type is sent as 3.
            OCS.OptionType = (or.OptType.Value == AnalyzerInterface.OptionType.Call) ? 2 : 3;

            OCS.ExpirationDate = or.EndTradingTime.Value;
            OCS.StrikePrice = or.Strike.Value;
        }

        /// <summary>
        /// Models other than the two listed leave ModelType unchanged.
        /// </summary>
        void _setModelType(ref OptionsComplexStruct OCS)
        {
            switch (Model)
            {
                case PricingModelId.Binominal_Tree: OCS.ModelType = 0; break;
                case PricingModelId.Crank_Nicolson_PDE: OCS.ModelType = 1; break;
                default: break;
            }
        }
        #endregion utilites
        #endregion calculations
    }
}
