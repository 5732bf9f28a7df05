/*
 * Runs an option spread search for one underlying and fills a search data model with ranked result
 * rows. Init wires the data model and category builder, after which each chain load resets a
 * one-leg calculator whose ticks keep the model's asset price and stock volatility current. A
 * RunSearch event from the model builds candidate spreads on a background task, filters them,
 * prices each with shared handlers and probability and graph calculators, and ranks them. Finished
 * then runs on the scheduler captured at construction to publish results or an error and clear the
 * running flag. The public properties are mirrored into the model's settings whenever a model is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnalyzerInterface;

namespace MarketDataEngine
{
    public class SpreadSearch : ISearchEngine
    {
        /// <summary>
        /// Set by _searchDataModel_RunSearch and cleared only in Finished, so a second RunSearch
        /// event is ignored until the current search has published its results or its error.
        /// </summary>
        private bool _isRunning;
        private readonly Engine _engine;
        private PricingModelId _model;

        public IMarketOutlookCategoryBuilder MktOutlookCatBuilder
        {
            get { return _mktCatBuilder; }
        }

        public IVolatilityStrategy VolatilityStrategy { get; set;}
        /// <summary>
        /// Each of these setters stores the value locally and also copies it into the model's
        /// settings once Init has attached a model; values set before Init are copied by
        /// InitDataModel instead.
        /// </summary>
        public PricingModelId Model
        {
            get { return _model; }
            set
            {
                _model = value;
                if (_searchDataModel != null)
                {
                    _searchDataModel.Settings.PricingModel = _model;
                }
            }
        }

        private int _proximityOnStrikes;
        public int ProximityOnStrikes
        {
            get { return _proximityOnStrikes; }
            set
            {
                _proximityOnStrikes = value;
                if (_searchDataModel != null)
                {
                    _searchDataModel.Settings.StrikeProximity = _proximityOnStrikes;
                }
            }
        }

        private int _numExpirations;
        public int NumExpirations
        {
            get { return _numExpirations; }
            set
            {
                _numExpirations = value;
                if (_searchDataModel != null)
                {
                    _searchDataModel.Settings.ExpirationProximity = _numExpirations;
                }
            }
        }

        /// <summary>
        /// Mirrored to Settings.ExpInterval, which RunSearch passes to GetSpreads as the expiration
        /// interval.
        /// </summary>
        private int _expWidth;
        public int ExpWidth
        {
            get { return _expWidth; }
            set
            {
                _expWidth = value;
                if (_searchDataModel != null)
                {
                    _searchDataModel.Settings.ExpInterval = _expWidth;
                }
            }
        }


        #region Search Engine Member Variables

        /// <summary>
        /// These handler instances are created once and reused for every spread in every search,
        /// including from the Parallel.ForEach workers in RunSearch.
        /// </summary>
        private HandlerBase _mktPriceHandler = new SpreadPriceHandler("MktPrice", "", false);
        private HandlerBase _maxRiskHandler = new MaxLossHandler("Max Loss", true);
        private HandlerBase _maxRewardHandler = new MaxGainHandler("Max Profit", true);
        private HandlerBase _posVega = new PosVegaHandler("PosVega", "Vega");
        private HandlerBase _posTheta = new ThetaHandler("PosTheta", "Theta");
        private HandlerBase _posGamma = new PosGammaHandler("PosGamma", "Gamma");
        private HandlerBase _posRho = new PosRhoHandler("PosRho", "Rho");
        private HandlerBase _posDelta;
        private HandlerBase _stockVolatilityHandler;
        /// <summary>
        /// Watches the single one-leg spread built in SetupCalculator; its ticks drive
        /// _calc_SpreadTick.
        /// </summary>
        private MarketDataSpreadCalculator _calc = new MarketDataSpreadCalculator(true);
        private ProbabilityOfProfitCalculator _probOfProfit;

        private TaskScheduler _uiScheduler;
        private IMarketOutlookCategoryBuilder _mktCatBuilder;
        private ISearchControlDataModel _searchDataModel;

        #endregion

        #region Constructor and Member Functions

        public SpreadSearch(Engine engine)
        {
            // FromCurrentSynchronizationContext throws if the current thread has no
            // synchronization context, so the engine must be constructed on a thread that has one;
            // RunSearchAsynch schedules Finished on this scheduler.
            _uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            _engine = engine;
            // The delta handler and the stock volatility handler need the engine, so they are
            // built here rather than in field initializers.
            _posDelta = new DeltaHandler("PosDelta", "Delta", _engine.BetaWeightCalculator, false);
            _engine.LoadChainCompleted += _engine_LoadChainCompleted;
            _probOfProfit = new ProbabilityOfProfitCalculator(engine);
            _stockVolatilityHandler = new StockModelVolatilityValue("Stock Vol", "", _engine);
        }

        /// <summary>
        /// InitDataModel reads _mktCatBuilder, so both fields are assigned before it is called. The
        /// Last and stock volatility handlers are registered here, and their values come back
        /// through _calc_SpreadTick.
        /// </summary>
        public void Init(ISearchControlDataModel model, IMarketOutlookCategoryBuilder builder)
        {
            _mktCatBuilder = builder;
            _searchDataModel = model;
            InitDataModel();

            _calc.AddHandler(new LastHandler("Last", false), true);
            _calc.AddHandler(_stockVolatilityHandler, true);
            _calc.SpreadTick += _calc_SpreadTick;
        }

        /// <summary>
        /// Falls back to a volatility of zero when there is no asset or it is not an IInstrument;
        /// otherwise both the value and a bracketed description of its type come from
        /// VolatilityStrategy, which must be set by then.
        /// </summary>
        private void SetAssetVolatility()
        {
            if (_searchDataModel.Settings.Asset == null) {_searchDataModel.Settings.StockVolatility = 0.000; return; }

            var asset = _searchDataModel.Settings.Asset as IInstrument;
            if (asset == null) {_searchDataModel.Settings.StockVolatility = 0.000; return;}
            _searchDataModel.Settings.StockVolatility = VolatilityStrategy.StockVolStrategy.GetStockVolatilityValue(asset);
            StockVolatilityTypeId type = VolatilityStrategy.StockVolStrategy.GetStockVolatilityType(asset);
            _searchDataModel.Settings.StockVolatilityType = string.Format("({0})", type.GetDescription());

        }

        /// <summary>
        /// Null values are skipped. A stock volatility tick does not use the ticked value itself;
        /// it recomputes through SetAssetVolatility. A Last tick becomes the asset price that
        /// RunSearch hands to the probability calculator.
        /// </summary>
        void _calc_SpreadTick(DataTickEventArgs e)
        {
            foreach (NVP val in e.Values)
            {
                if (val.Value == null) continue;
                if (val.Field == _stockVolatilityHandler.FieldName)
                {
                    SetAssetVolatility();
                }
                else if (val.Field == "Last")
                {
                    _searchDataModel.Settings.AssetPrice = (double) val.Value;
                }
            }
        }

        private void _engine_LoadChainCompleted(object sender, LoadCompletedEventArgs e)
        {
            SetSymbol(e.Symbol);
        }

        /// <summary>
        /// Does nothing until Init has attached a model with settings. An unknown symbol or one
        /// that is not an underlying clears the model, but the calculator is reset in either case.
        /// </summary>
        public void SetSymbol(string symbol)
        {
            if (_searchDataModel == null
                || _searchDataModel.Settings==null) return;
            
            var asset = _engine.DataSet.Instruments.BySymbol(symbol);
            
            if(asset != null && asset.IsUnderlying())
            {
                _searchDataModel.Settings.Asset = asset;
            }
            else
            {
                _searchDataModel.Clear();
            }

            SetupCalculator(symbol);
        }

        private void InitDataModel()
        {
            _searchDataModel.Settings.PricingModel = _model;
            _searchDataModel.Settings.StrikeProximity = _proximityOnStrikes;

            // Defaults the ending date to one day ahead; RunSearch keeps only spreads whose
            // earliest expiration is on or after this date.
            _searchDataModel.Settings.EndingDate = DateTime.Now.AddDays(1);
            _searchDataModel.Settings.ExpirationProximity = _numExpirations;

            var treelist = new List<object>();
            // Categories go first, then individual strategies, and CategoriesRootCount tells the
            // model how many entries form the category roots.
            treelist.AddRange(_mktCatBuilder.GetAllMarketOutlookCategories());
            treelist.AddRange(_mktCatBuilder.GetAllOptionStrategies());
            _searchDataModel.SetStrategies(treelist, _mktCatBuilder.CategoriesRootCount);

            _searchDataModel.RunSearch += _searchDataModel_RunSearch;
        }

        /// <summary>
        /// Drops every spread the calculator tracked for the previous symbol. If the symbol
        /// resolves, a single long leg of quantity 1 on the instrument itself is added, so the Last
        /// and stock volatility handlers tick for the underlying.
        /// </summary>
        private void SetupCalculator(string asset)
        {
            _calc.RemoveAllSpreads();
            var instr = _engine.DataSet.Instruments.BySymbol(asset);
            if(instr!=null)
            {
                ISpread dummy = new Spread(0);
                dummy.Legs.Add(new Spread.Leg(instr, 1));
                _calc.AddSpread(dummy);
            }
        }

        void _searchDataModel_RunSearch(object sender)
        {
            if (_isRunning) return;

            _isRunning = true;
            // Reset before the new search; RunSearch later sets it to the number of rows that
            // passed filtering and pricing, before ranking trims the list.
            _allcount = 0;
            _searchDataModel.SearchStarted();
            RunSearchAsynch();
        }

        private void RunSearchSynch()
        {
            List<ISearchDataRow> results = RunSearch();
            Finished(results, null);
        }

        private void RunSearchAsynch()
        {
            // The UI culture is captured on the calling thread and handed to RunSearch, which
            // applies it to each worker thread that runs a spread.
            var ci = Thread.CurrentThread.CurrentUICulture;
            var searchtask = new Task<List<ISearchDataRow>>(()=> RunSearch(ci));
            // Reading tsk.Result on a faulted task throws an AggregateException, and its inner
            // exception is passed to Finished as the error; either way the continuation runs on
            // _uiScheduler, so Finished touches the model on that thread.
            searchtask.ContinueWith(tsk =>
                                        {
                                            try
                                            {
                                                Finished(tsk.Result, null);
                                            }
                                            catch (AggregateException ae)
                                            {
                                                Finished(null, ae.InnerException);
                                            }

                                        }, _uiScheduler);
            searchtask.Start();
        }

        int _allcount;

        /// <summary>
        /// Exactly one of SetError or SetResults is called, and the running flag is cleared
        /// afterwards, so a new search can start even after a failure.
        /// </summary>
        private void Finished(List<ISearchDataRow> results, Exception ex)
        {
            if (ex != null)
            {
                LogHelper.For(this).Error("Exception in Search: ", ex);
                _searchDataModel.SetError(ex.Message);
                
            }
            else
            {
                _searchDataModel.SetResults(results, _allcount);
            }
            _isRunning = false;
        }

        /// <summary>
        /// Returns an empty list when no strategy is selected. A market outlook category and a
        /// single option strategy take different GetSpreads overloads but the same width, interval,
        /// symbol and proximity arguments.
        /// </summary>
        private List<ISearchDataRow> RunSearch(CultureInfo ci=null)
        {
            var allSearch = new List<ISearchDataRow>();
            var useMidPrices = _engine.CoreCalculator.UseMidPrice;
            try
            {
                if (_searchDataModel.Settings.Strategy == null) return allSearch;

                IEnumerable<ISpread> spreads = null;

                if (_searchDataModel.Settings.Strategy is IMarketOutlookCategory)
                {
                    spreads = _mktCatBuilder.GetSpreads(_searchDataModel.Settings.Strategy as IMarketOutlookCategory,
                                                        _searchDataModel.Settings.SpreadWidth,
                                                        _searchDataModel.Settings.ExpInterval,
                                                        _searchDataModel.Settings.Asset.Symbol.Value,
                                                        ProximityOnStrikes, ProximityOnStrikes, NumExpirations);
                }
                else if (_searchDataModel.Settings.Strategy is IOptionStrategy)
                {
                    spreads = _mktCatBuilder.GetSpreads(_searchDataModel.Settings.Strategy as IOptionStrategy,
                                                        _searchDataModel.Settings.SpreadWidth,
                                                        _searchDataModel.Settings.ExpInterval,
                                                        _searchDataModel.Settings.Asset.Symbol.Value,
                                                        ProximityOnStrikes, ProximityOnStrikes, NumExpirations);
                }

                // The probability calculator is configured once per search, before the parallel
                // loop, and every spread is then evaluated against these shared inputs.
                _probOfProfit.ProjectedStockPriceLow = _searchDataModel.GeneratedInfo.StockPriceLow;
                _probOfProfit.ProjectedStockPriceHigh = _searchDataModel.GeneratedInfo.StockPriceHigh;
                _probOfProfit.CurrentStockPrice = _searchDataModel.Settings.AssetPrice;
                _probOfProfit.DateRequested = _searchDataModel.Settings.EndingDate;
                _probOfProfit.VolatilityStrategy = VolatilityStrategy;
                _probOfProfit.ProjectedStockVolatility = _searchDataModel.Settings.ProjectedStockVolatility;

                Parallel.ForEach(spreads, 
                    s =>
                        {
                            // Parallel.ForEach runs on pool threads that do not inherit the
                            // caller's culture, so each worker switches to the captured one when
                            // it differs.
                            if(ci!=null && Thread.CurrentThread.CurrentUICulture!=ci)
                                Thread.CurrentThread.CurrentUICulture = ci;

                            // The checks are short-circuited, from the cheapest to the most
                            // involved: expiration date, then quote quality, then the user's side
                            // and option type filters.
                            if (s.GetEarliestExpiration() >= _searchDataModel.Settings.EndingDate
                                && IsQuotesOK(s)
                                && ApplyFilter(s, _searchDataModel.Settings))
                            {
                                ISearchDataRow result = CalculateSpread(s, _searchDataModel.Settings);
                                if (result != null)
                                {
                                    // Workers add results concurrently, so List.Add is guarded by
                                    // locking the list itself.
                                    lock (allSearch)
                                        allSearch.Add(result);
                                }
                            }
                        } 
                    );
                 
                _allcount = allSearch.Count;
                allSearch = ApplyRanking(allSearch, _searchDataModel.Settings);
            }
            catch (AggregateException ae)
            {
                // Failures in the parallel loop arrive wrapped in an AggregateException; they are
                // rethrown under the first inner exception's message, which Finished then shows
                // through SetError.
                throw new Exception(ae.InnerException.Message, ae);
                
            }
            catch (Exception)
            {
                throw;
            }
            return allSearch;
        }

        /// <summary>
        /// A spread is usable only when IsIvOK holds and HasBidAskZero is false.
        /// </summary>
        private bool IsQuotesOK(ISpread spread)
        {
            return spread.IsIvOK() && spread.HasBidAskZero() == false;
        }

        /// <summary>
        /// Every ranking sorts in descending order and then keeps the first settings.NumResults
        /// rows. A RankBy value without a case here yields an empty list.
        /// </summary>
        private static List<ISearchDataRow> ApplyRanking(IList<ISearchDataRow> allResults, ISearchSettings settings)
        {
            IEnumerable<ISearchDataRow> results=null;
            switch (settings.RankBy)
            {
                case RankingField.ProbabilityOfProfit:
                    results = allResults.OrderByDescending(r => r.ProbabilityOfProfit);
                    break;

                case RankingField.ExpectedResult:
                    results = allResults.OrderByDescending(r => r.ExpectedResult);
                    break;

                case RankingField.ProbabilityOfLoss:
                    results = allResults.OrderByDescending(r => r.ProbabilityOfLoss);
                    break;

                case RankingField.MaxLoss:
                    // Values that are not doubles, such as a missing value, map to negative
                    // infinity and sort last.
                    results = allResults.OrderByDescending(r => r.MaxRisk.Value as double? ?? double.NegativeInfinity);
                    break;

                case RankingField.MaxProfit:
                    results = allResults.OrderByDescending(r => r.MaxReward.Value as double? ?? double.NegativeInfinity);
                    break;

                case RankingField.Ratio:
                    // The ratio can hold the string "N/A" from CalculateSpread, which this mapping
                    // also sends to the bottom.
                    results = allResults.OrderByDescending(r => r.RewardRiskRatio.Value as double? ?? double.NegativeInfinity);
                    break;

                case RankingField.OptionPrice:
                    results = allResults.OrderByDescending(r => r.MktPrice);
                    break;

                case RankingField.ProjOptionPrice:
                    results = allResults.OrderByDescending(r => r.ProjectedPrice);
                    break;
                    
                case RankingField.ProjectedPriceGain:
                    results = allResults.OrderByDescending(r => r.ProjectedProfit);
                    break;

                case RankingField.Delta:
                    results = allResults.OrderByDescending(r => r.Delta);
                    break;

                case RankingField.Gamma:
                    results = allResults.OrderByDescending(r => r.Gamma);
                    break;

                case RankingField.Rho:
                    results = allResults.OrderByDescending(r => r.Rho);
                    break;

                case RankingField.Theta:
                    results = allResults.OrderByDescending(r => r.Theta);
                    break;

                case RankingField.Vega:
                    results = allResults.OrderByDescending(r => r.Vega);
                    break;
            }

            if (results == null)
                return new List<ISearchDataRow>();
            return results.Take(settings.NumResults).ToList();
        }

        /// <summary>
        /// Side filters come first: long or buy spreads need IncludeLongStrategies, and short or
        /// sell spreads need IncludeShortStrategies.
        /// </summary>
        private static bool ApplyFilter(ISpread s, ISearchSettings settings)
        {
            if (s.Side == Side.Long || s.Side == Side.Buy)
            {
                if (settings.IncludeLongStrategies==false)
                    return false;
            }
            if (s.Side == Side.Short || s.Side == Side.Sell)
            {
                if (settings.IncludeShortStrategies == false)
                    return false;
            }

            // Multi-op types overrides single type filter (put/call)
            if (!s.MultiOptionTypes() && !s.IsSingleStock() && s.Legs.Count > 0)
            {
                // Only the first leg's option type is checked, because this branch handles spreads
                // whose legs all share one option type.
                if (settings.IncludePutStrategies == false && s.Legs[0].DataRow.OptType.Value == OptionType.Put)
                {
                    return false;
                }
                if (settings.IncludeCallStrategies == false && s.Legs[0].DataRow.OptType.Value == OptionType.Call)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null, dropping the spread, when the market price is not a double or the
        /// projected point cannot be calculated. A false result from the probability calculator
        /// only leaves the probability fields unset.
        /// </summary>
        private ISearchDataRow CalculateSpread(ISpread s, ISearchSettings settings)
        {
            ISearchDataRow result = new SearchDataRow();
            
            var s0 = new SpreadWithValues(s);
            var mp = _mktPriceHandler.Process(s0);
            // A market price that is not a double is treated as not priceable, and the spread is
            // left out of the results.
            if (mp.Value == null || (mp.Value is double)==false)
            {
                return null;
            }

            result.MktPrice = (double) mp.Value;
            result.MaxRisk = _maxRiskHandler.Process(s0);
            result.MaxReward = _maxRewardHandler.Process(s0);

            // Example: a max reward of 300 and a max risk of -150 give 300 / |-150| = 2.00. A zero
            // risk gives positive infinity, and a value that is not a double gives "N/A".
            if (result.MaxReward.Value is double && result.MaxRisk.Value is double)
            {
                if (((double)result.MaxRisk.Value) != 0.0)
                {
                    result.RewardRiskRatio = new NVP("RewardRiskRatio",
                                                     Math.Round(((double) result.MaxReward.Value)/
                                                                Math.Abs((double) result.MaxRisk.Value), 2));
                }
                else
                {
                    result.RewardRiskRatio = new NVP("RewardRiskRatio", Double.PositiveInfinity);
                }
            }
            else
            {
                result.RewardRiskRatio = new NVP("RewardRiskRatio", "N/A");
            }
            
             
            var res = new OCCalcResults();
            // The projection uses the settings' ending date and projected asset price with the
            // current volatility strategy, and writes the position's value and Greeks into res.
            if (_engine.GraphCalculator.CalculateProjectedPoint(s, settings.EndingDate, settings.ProjectedAssetPrice,
                                                                VolatilityStrategy, res, _engine.CoreCalculator.UseMidPrice) == false)
            {
                return null;
            }

            var probResults = new ProbabilityResults();
            if (_probOfProfit.Calculate(s, ref probResults))
            {
                // The calculator's fractions are scaled to percentages, so 0.62 is stored as 62.
                result.ProbabilityOfProfit = probResults.ProbabilityOfProfit*100;
                result.ProbWeightedAveProfit = probResults.ProbWeightedAveProfit;
                result.ExpectedProfit = probResults.ExpectedProfit;
                result.ProbabilityOfLoss = probResults.ProbabilityOfLoss*100;
                result.ProbWeightedAveLoss = probResults.ProbWeightedAveLoss;
                result.ExpectedLoss = probResults.ExpectedLoss;
                result.ExpectedResult = probResults.ExpectedResult;
                result.MathematicalAdvantage = probResults.MathematicalAdvantage;
            }

            // TV is divided by the contract size to put the projected price on the same scale as
            // MktPrice, as ProjectedProfit below relies on.
            result.ProjectedPrice = res.TV/s.GetContractSize();
            result.ProjectedPricePctReturn = CalculateProjectedPricePctReturn(result);
            result.Delta = new NVP("", res.Delta, FormattersFactory.GreeksFormatProvider.Format);
            result.Gamma = new NVP("", res.Gamma, FormattersFactory.GreeksFormatProvider.Format);
            result.Rho = new NVP("", res.Rho, FormattersFactory.GreeksFormatProvider.Format);
            result.Theta = new NVP("", res.Theta, FormattersFactory.GreeksFormatProvider.Format);
            result.Vega = new NVP("", res.Vega, FormattersFactory.GreeksFormatProvider.Format);

            result.PosDelta = _posDelta.Process(s0);
            result.PosGamma = _posGamma.Process(s0);
            result.PosVega = _posVega.Process(s0);
            result.PosRho = _posRho.Process(s0);
            result.PosTheta = _posTheta.Process(s0);

            // Example with a contract size of 100: a projected price of 2.50 against a market
            // price of 2.00 gives (2.50 - 2.00) * 100 = 50.
            result.ProjectedProfit = (result.ProjectedPrice - result.MktPrice)*
                                     s.GetContractSize();

            result.Description = s.GetDescription();
            result.Spread = s;
            result.Side = s.Side;
            result.Strategy = s.Name;
            result.Quantity = 1;
            return result;
        }

        /// <summary>
        /// Returns 0 when either price is missing or the market price is zero, which avoids a
        /// division by zero. Example: a projected price of 2.50 and a market price of 2.00 give
        /// (0.50 / 2.00) * 100 = 25, rounded to four decimals.
        /// </summary>
        private static double CalculateProjectedPricePctReturn(ISearchDataRow sdr)
        {
            //((projectedPrice - marketPrice) / marketPrice) * 100

            if (sdr.ProjectedPrice == null || sdr.MktPrice == null ||
                sdr.MktPrice.Value == 0)
            {
                return 0;
            }
            return Math.Round((sdr.ProjectedPrice.Value - sdr.MktPrice.Value)/(sdr.MktPrice.Value)*100, 4);
        }

        #endregion
    }
}
