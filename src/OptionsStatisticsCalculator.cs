/*
 * Computes implied-volatility and volume statistics for one underlying symbol from its option
 * chain and its stored daily history, and publishes them through change-notifying properties. Tick
 * drives everything. It switches the subscribed symbol when the symbol changes, and refreshes the
 * quote spread whose ticks feed Last, Bid, Ask and the other NVP properties. It also rebuilds the
 * per-expiration volatility map every few seconds and recalculates the statistics on timers
 * governed by CalculationStatus. The per-expiration map is shared state: GetIVPerExpiration and
 * both GetAverage overloads read it, and OnExpirationIV announces its changes. Both IV averages
 * weight each option by its volume times the squared distance of its moneyness from 0.25.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using AnalyzerInterface;
using OCIndicators;
using OptionsCache;

// note: the IV Rank and IV percentile stats are not the t+1 (shifted) but the actual

namespace MarketDataEngine
{
    /// <summary>
    /// Serves as an IVolatilityAverageProvider by answering from the per-expiration map, and
    /// returns double.MaxValue whenever no value applies.
    /// </summary>
    internal class OptionsStatisticsCalculator : NotifyPropertyChangeImpl, IOptionsStatisticsCalculator, IVolatilityAverageProvider
    {
        /// <summary>
        /// Totals gathered by CalculateUndrlyingIvBackEnd in one pass over the chain;
        /// ImpliedVolatility stays 0 when IVOptionsCalculated is 0.
        /// </summary>
        struct StatsStruct
        {
            public double PutOpInterest;
            public double CallOpInterest;
            public int PutVolume;
            public int CallVolume;
            public double ImpliedVolatility;
            public int IVOptionsCalculated;
        };        
        private IInstrumentsDataSet dataSet;
        /// <summary>
        /// Quote calculator for the single underlying-only spread. It is created stopped in the
        /// constructor, refreshed from Tick, and delivers its values through Calc_SpreadTickAsync.
        /// </summary>
        MarketDataSpreadCalculator calc = new MarketDataSpreadCalculator(true, null);

        /// <summary>
        /// Interval between statistics recalculations once a calculation has succeeded.
        /// </summary>
        private const int RecalcStatisticsFrequencySec = 20;
        /// <summary>
        /// How long an Unsettled result keeps being retried, counted from the first attempt, before
        /// the status becomes NoHistory.
        /// </summary>
        private const int WaitForHistorySec = 60;
        private DateTime LastStatisticsRecalcTime;

        /// <summary>
        /// Minimum interval between rebuilds of the per-expiration IV map.
        /// </summary>
        private const int RecalcExpirationIVsFrequencySec = 5;
        private DateTime LastExpirationIVsRecalcTime;

        /// <summary>
        /// Days-to-expiration window for options used in the underlying IV; the per-expiration
        /// calculation does not apply it.
        /// </summary>
        private const double MinDaysToExpiration = 8.0;
        private const double MaxDaysToExpiration = 270.0;
        /// <summary>
        /// Option side codes passed to OCTools.ExtrinsicValue; puts get BuyPut and every other
        /// option type gets BuyCall.
        /// </summary>
        private const int BuyPut = 3;
        private const int BuyCall = 2;

        /// <summary>
        /// Raised with this instance as argument after the per-expiration map is rebuilt or
        /// cleared, possibly on the Synchronize thread.
        /// </summary>
        public event OnDataDelegate OnExpirationIV;

        #region IOptionsStatisticsCalculator properties

        public double PutVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double TotalContractsVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double CallVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double PutCallRatio { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double PutOpenInterest { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double CallOpenInterest { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double PutCallOpenInterestRatio { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double AverageContractsVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double AverageCallVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double AveragePutVolume { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double BetaCorrelation { get { return GetValue<double>(); } private set { SetValue(value); } }
        /// <summary>
        /// Always null; this class keeps no chart bars.
        /// </summary>
        public IBindingList ChartHistoryBars { get { return null; } }
        public ChartResolution ChartResolution { get { return GetValue<ChartResolution>(); } set { SetValue(value); } }
        public double IV { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double IV52WkMax { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double IV52WkMin { get { return GetValue<double>(); } private set { SetValue(value); } }
        /// <summary>
        /// IVNetChgPct, IVRankNetChgPct and IVPercentileNetChgPct hold plain fractions (0.05 for
        /// five percent), while IV, IVRank and IVPercentile are stored multiplied by 100.
        /// </summary>
        public double IVNetChgPct { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double IVRank { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double IVRankNetChgPct { get { return GetValue<double>(); } private set { SetValue(value); } }
        /// <summary>
        /// Hands out the same list instance that BuildIVSkew clears and refills.
        /// </summary>
        public List<IVSkewItem> IVSkew { get { return _lstIVSkew; } }
        public double LiquidityRank { get { return GetValue<double>(); } private set { SetValue(value); } }

        public double IVPercentile { get { return GetValue<double>(); } private set { SetValue(value); } }
        public double IVPercentileNetChgPct { get { return GetValue<double>(); } private set { SetValue(value); } }
        public CalculationCode CalculationStatus { get { return GetValue<CalculationCode>(); } private set { SetValue(value); } }

        public NVP Last { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP Change { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP Volume { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP Bid { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP Ask { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP High52Week { get { return GetValue<NVP>(); } private set { SetValue(value); } }
        public NVP Low52Week { get { return GetValue<NVP>(); } private set { SetValue(value); } }

        /// <summary>
        /// Passes through to the base Synchronize, which RaiseExpirationIVEvent uses to marshal the
        /// event.
        /// </summary>
        ISynchronizeInvoke IOptionsStatisticsCalculator.Synchronize { get { return base.Synchronize; } set { base.Synchronize = value; } }
        #endregion

        public double IVMedian { get { return GetValue<double>(); } private set { SetValue(value); } }

        readonly List<IVSkewItem> _lstIVSkew = new List<IVSkewItem>();

        readonly ConcurrentDictionary<OptionExpirationGroupKey, double> _volAverageValuesMap = new ConcurrentDictionary<OptionExpirationGroupKey, double>(); // Holds the averaged implied volatility per expiration group


        public OptionsStatisticsCalculator(IInstrumentsDataSet dataSet)
        {
            this.dataSet = dataSet;
            CalculationStatus = CalculationCode.NotCalculatedYet;

            // Handlers are registered while the calculator is stopped; SubscribeSymbol later
            // supplies the spread they price, and Tick calls Refresh.
            calc.Stop();
            calc.AddHandler(new LastHandler(Instrument.Names.Last.FieldName, false), true);
            calc.AddHandler(new BidHandler(Instrument.Names.Bid.FieldName, false), true);
            calc.AddHandler(new AskHandler(Instrument.Names.Ask.FieldName, false), true);
            calc.AddHandler(new VolumeHandler(Instrument.Names.Volume.FieldName), true);
            calc.AddHandler(new NetChangeHandler(Instrument.Names.NetChg.FieldName), true);
            calc.AddHandler(new High52WeekSpreadHandler(Instrument.Names.High52Wk.FieldName), true);
            calc.AddHandler(new Low52WeekSpreadHandler(Instrument.Names.Low52Wk.FieldName), true);

            calc.SpreadTickAsync += Calc_SpreadTickAsync;
        }

        /// <summary>
        /// Stores a clone of each incoming value in the NVP property whose field name matches, and
        /// ignores other fields. An exception is logged at debug level and drops the rest of that
        /// batch.
        /// </summary>
        private void Calc_SpreadTickAsync(DataTickEventArgs e)
        {
            try
            {
                var tag = (int)e.Tag;
                foreach (var ss in e.Values)
                {
                    if (ss.Field == Instrument.Names.Last.FieldName)
                    {
                        Last = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.Bid.FieldName)
                    {
                        Bid = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.Ask.FieldName)
                    {
                        Ask = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.Volume.FieldName)
                    {
                        Volume = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.NetChg.FieldName)
                    {
                        Change = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.High52Wk.FieldName)
                    {
                        High52Week = ss.Clone();
                        continue;
                    }
                    if (ss.Field == Instrument.Names.Low52Wk.FieldName)
                    {
                        Low52Week = ss.Clone();
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.For(this).Debug("Exception Updaiting underlying row.", ex);
            }
        }

        /// <summary>
        /// Assigning a different symbol resets all statistics and the expiration map, then replaces
        /// the calculator's spreads with one for the new underlying. Assigning the same symbol does
        /// nothing.
        /// </summary>
        private string Symbol {
            get => symbol;
            set
            {
                if (symbol == null || symbol != value)
                {
                    Reset();
                    symbol = value;
                    UnsubscribeSymbol();
                    SubscribeSymbol();
                }
            }
        }

        private void SubscribeSymbol()
        {
            // If the symbol is not in the data set, no spread is added, and the quote properties
            // keep whatever they last held, since Reset does not clear them.
            IInstrument underlying = dataSet.Instruments.BySymbol(symbol);
            if (underlying != null)
            {
                // A one-leg spread with ratio 1, tagged with SpreadType.Underlying;
                // Calc_SpreadTickAsync casts that tag back to int.
                Spread spread = new Spread((int)SpreadType.Underlying);
                spread.Legs.Add(new Spread.Leg(underlying, 1));
                calc.AddSpread(spread);
            }
        }

        private void UnsubscribeSymbol()
        {
            calc.RemoveAllSpreads();
        }



        /// <summary>
        /// Returns every statistic to zero and the status to NotCalculatedYet. It clears the
        /// expiration map before raising OnExpirationIV, so listeners see the empty map. The quote
        /// NVP properties and the skew list are left unchanged.
        /// </summary>
        public void Reset()
        {
            CalculationStatus = CalculationCode.NotCalculatedYet;
            _volAverageValuesMap.Clear();
            RaiseExpirationIVEvent();

            IV = 0;
            IVMedian = 0;
            IV52WkMax = 0.0;
            IV52WkMin = 0.0;
            IVNetChgPct = 0.0;
            IVPercentile = 0.0;
            IVRank = 0.0;
            IVRankNetChgPct = 0.0;
            IVPercentileNetChgPct = 0.0;
            TotalContractsVolume = 0;
            PutVolume = 0;
            CallVolume = 0;
            PutCallOpenInterestRatio = 0.0;
            PutCallRatio = 0.0;
            PutOpenInterest = 0;
            CallOpenInterest = 0;
            AverageContractsVolume = 0.0;
            AverageCallVolume = 0;
            AveragePutVolume = 0;
        }

        private string symbol;

        /// <summary>
        /// State machine over CalculationStatus. Failed and Timeout stop every later call until
        /// something else calls Reset, because these checks come before Symbol is reassigned.
        /// </summary>
        public void Tick(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return;

            if (CalculationStatus == CalculationCode.Failed)
                return;

            if (CalculationStatus == CalculationCode.Timeout)
                return;

            // A symbol unknown to the data set marks the calculation Failed.
            IInstrument ur = dataSet.Instruments.BySymbol(symbol);
            if (ur == null)
            {
                CalculationStatus = CalculationCode.Failed;
                return;
            }
            Symbol = symbol;
            calc.Refresh(false);
            IInstrument[] AllOptions = OptionsCache.Queries.OptionsForUnderlying(dataSet.Instruments, symbol).ToArray();
            // An underlying with no options ends in Timeout.
            if (AllOptions.Length == 0)
            {
                CalculationStatus = CalculationCode.Timeout;
                return;
            }
            // The expiration map is rebuilt on the first pass and then at most every five seconds,
            // independently of the statistics timer.
            if (CalculationStatus == CalculationCode.NotCalculatedYet || ((DateTime.Now - LastExpirationIVsRecalcTime).TotalSeconds > RecalcExpirationIVsFrequencySec))
            {
                CalculateVolatilityPerExpiration(ur, AllOptions);
                LastExpirationIVsRecalcTime = DateTime.Now;
                RaiseExpirationIVEvent();
            }
            if (CalculationStatus == CalculationCode.NotCalculatedYet)
            {
                // First pass. If the result is Unsettled, this timestamp starts the
                // WaitForHistorySec window.
                CalculationStatus = CalculateOptionsStatistics(ur, AllOptions);
                LastStatisticsRecalcTime = DateTime.Now;

                return;
            }

            if (CalculationStatus == CalculationCode.CalculatedSuccessfully)
            {
                // A successful result is recalculated only after RecalcStatisticsFrequencySec has
                // passed; earlier ticks change nothing here.
                if ((DateTime.Now - LastStatisticsRecalcTime).TotalSeconds > RecalcStatisticsFrequencySec)
                {
                    CalculationStatus = CalculateOptionsStatistics(ur, AllOptions);
                    LastStatisticsRecalcTime = DateTime.Now;

                    return;
                }
            }
            if (CalculationStatus == CalculationCode.Unsettled)
            {
                // Unsettled is retried on every tick, because LastStatisticsRecalcTime is not
                // updated here, until 60 seconds after the first attempt. The status then becomes
                // NoHistory, which no branch handles, so from then on only the expiration map
                // keeps updating.
                if ((int)(DateTime.Now - LastStatisticsRecalcTime).TotalSeconds < WaitForHistorySec)
                {
                    CalculationStatus = CalculateOptionsStatistics(ur, AllOptions);
                }
                else
                {
                    CalculationStatus = CalculationCode.NoHistory;
                }
                return;
            }
        }

        /// <summary>
        /// Returns DownColor when the value fell, UpColor when it rose, and Color.Empty when it is
        /// unchanged.
        /// </summary>
        private Color GetDirectionColor(double OldVal, double NewVal)
        {
            if (OldVal > NewVal)
                return Constants.DownColor;

            if (OldVal < NewVal)
                return Constants.UpColor;

            return Color.Empty;
        }

        private CalculationCode CalculateOptionsStatistics(IInstrument ur, IInstrument[] AllOptions)
        {
            // History for the underlying, sorted by timestamp and limited to bars with a positive
            // IV; fewer than two such bars yield Unsettled.
            List<IHistoryRecord> hrlist = dataSet.History.GetHistoryRecords(ur.Symbol.Value)
                .OrderBy(hr => hr.HR_TimeStamp.Value)
                .Where(hr => hr.HR_ImpliedVolatility.Value > 0.0).ToList();

            if (hrlist.Count <= 1)
                return CalculationCode.Unsettled;

            // get underlying IV
            double UnderlyingPrice = ur.Close.Value;
            // Uses the underlying's Close as the reference price. When no option passes the
            // filters, the current IV falls back to the last history bar's IV.
            var vs = CalculateUndrlyingIvBackEnd(UnderlyingPrice, AllOptions);
            double dCurrentIV = vs.ImpliedVolatility;
            IHistoryRecord lastbar = hrlist.Last();
            if (vs.IVOptionsCalculated == 0 && hrlist.Count > 0)
                dCurrentIV = lastbar.HR_ImpliedVolatility.Value;


            // calculate Rank and percentiles for current IV
            var iMinIV = hrlist.Min(hr => hr.HR_ImpliedVolatility.Value);
            // Rank is clamped to 0 below the historical range and to 1 above it. Example: min
            // 0.20, max 0.40 and current 0.25 give (0.25-0.20)/0.20 = 0.25, published as IVRank
            // 25.0.
            var iMaxIV = hrlist.Max(hr => hr.HR_ImpliedVolatility.Value);
            double dIVRank;
            if (dCurrentIV < iMinIV)
                dIVRank = 0.0;
            else if (dCurrentIV > iMaxIV)
                dIVRank = 1.0;
            else
                dIVRank = (dCurrentIV - iMinIV) / (iMaxIV - iMinIV); // wanted numbers as %

            // Percentile is the share of bars strictly below the current IV: 3 of 10 bars lower
            // gives 0.3, published as 30.0.
            double dIVpercentile =
                hrlist.Where(hr => hr.HR_ImpliedVolatility.Value < dCurrentIV).Count() /
                (double)(hrlist.Count);


            // calculate rank and percentile for last close IV -> will do the difference (variation) between 0 and last close to calculate the T-1 data
            double dPrevIVRank;
            // The same rank and percentile for the last bar's IV, which serve as the baseline for
            // the net-change fractions.
            if (lastbar.HR_ImpliedVolatility.Value < iMinIV)
                dPrevIVRank = 0.0;
            else if (lastbar.HR_ImpliedVolatility.Value > iMaxIV)
                dPrevIVRank = 1.0;
            else
                dPrevIVRank = (lastbar.HR_ImpliedVolatility.Value - iMinIV) / (iMaxIV - iMinIV);

            var dPrevIVpercentile =
                hrlist.Where(hr => hr.HR_ImpliedVolatility.Value < lastbar.HR_ImpliedVolatility.Value).Count() /
                (double)(hrlist.Count);

            // IV-style values are scaled to percent and rounded to one decimal.
            IV = Math.Round(dCurrentIV * 100, 1);
            IV52WkMax = Math.Round(iMaxIV * 100, 1);
            IV52WkMin = Math.Round(iMinIV * 100, 1);
            IVRank = Math.Round(dIVRank * 100, 1);
            IVPercentile = Math.Round(dIVpercentile * 100, 1);

            CallVolume = vs.CallVolume;
            PutVolume = vs.PutVolume;
            TotalContractsVolume = (vs.CallVolume + vs.PutVolume);
            // Ratios come from the current chain's totals, rounded to two decimals: 300 puts
            // against 200 calls gives 1.5.
            PutCallRatio = Math.Round((double)vs.PutVolume / (double)vs.CallVolume, 2);
            PutOpenInterest = vs.PutOpInterest;
            CallOpenInterest = vs.CallOpInterest;
            PutCallOpenInterestRatio = Math.Round(vs.PutOpInterest / vs.CallOpInterest, 2);
            // History averages are rounded to whole contracts, and their total is built from the
            // rounded values.
            AveragePutVolume = Math.Round(hrlist.Average(hr => hr.HR_PutVolume.Value), 0);
            AverageCallVolume = Math.Round(hrlist.Average(hr => hr.HR_CallVolume.Value), 0);
            AverageContractsVolume = Math.Round(AveragePutVolume + AverageCallVolume, 0);

            // Every bar in hrlist has a positive IV, so this change is always set. The rank and
            // percentile changes are skipped when their baseline is zero, and then keep their
            // previous values.
            if (lastbar.HR_ImpliedVolatility.Value != 0)
                IVNetChgPct = (dCurrentIV - (double)lastbar.HR_ImpliedVolatility.Value) / (double)lastbar.HR_ImpliedVolatility.Value;

            if (dPrevIVRank != 0)
                IVRankNetChgPct = (dIVRank - dPrevIVRank) / dPrevIVRank;

            if (dPrevIVpercentile != 0)
                IVPercentileNetChgPct = (dIVpercentile - dPrevIVpercentile) / dPrevIVpercentile;

            // calculate IVMedian
            var ss = hrlist.OrderBy(hr => hr.HR_ImpliedVolatility.Value).ToArray();
            // Takes index Length/2 of the IV-sorted bars: the third of 5 bars, or the upper of the
            // two middle bars out of 4.
            var med = ss[ss.Length / 2].HR_ImpliedVolatility.Value;
            IVMedian = Math.Round(med * 100, 1);

            return CalculationCode.CalculatedSuccessfully;
        }

        /// <summary>
        /// One pass over the chain. Put and call open interest and volume are totalled for every
        /// option before any filter, while only options passing every check below enter the
        /// weighted IV.
        /// </summary>
        private StatsStruct CalculateUndrlyingIvBackEnd(double UnderlyingPrice, IEnumerable<IInstrument> options)
        {
            double dWIVTotal = 0.0;
            double dIVTotalSum = 0.0;
            int nIVOptionscCalculated = 0;
            double PutOpInterest = 0.0;
            double CallOpInterest = 0.0;
            int PutVolume = 0;
            int CallVolume = 0;

            foreach (IInstrument o in options)
            {
                int nVolume = o.Volume.Value;

                if (o.OptType.Value == OptionType.P)
                {
                    PutOpInterest += o.OpIntst.Value;
                    PutVolume += nVolume;
                }
                else if (o.OptType.Value == OptionType.C)
                {
                    CallOpInterest += o.OpIntst.Value;
                    CallVolume += nVolume;
                }

                // Zero volume would add no weight, and a zero price is skipped because moneyness
                // divides by it.
                if (nVolume == 0 || UnderlyingPrice == 0.0)
                    continue;

                // skip options with strike more than 25% away from underlying's price
                double dMoneyness = Math.Abs(o.Strike.Value - UnderlyingPrice) / UnderlyingPrice;
                // Keeps strikes within 25% of the price: at a price of 100, strikes from 75 to
                // 125.
                if (dMoneyness > (0.25))
                    continue;

                // don't use options outside requested expiration date range
                double dDaysTillExpiration = (o.Expiration.Value - DateTime.Now).TotalDays;
                int buysell;
                if ((dDaysTillExpiration < MinDaysToExpiration) || (dDaysTillExpiration > MaxDaysToExpiration))
                    continue;

                if (o.OptType.Value == OptionType.P)
                    buysell = BuyPut;
                else
                    buysell = BuyCall;

                // skip low-priced options with no extrinsic value
                double dExtrinsicValue = OCTools.ExtrinsicValue(UnderlyingPrice, buysell, o.Strike.Value, (o.Bid.Value + o.Ask.Value) / 2.0);
                // An option priced on the mid must carry at least 0.25 of extrinsic value for
                // underlyings under 5 and 0.50 otherwise.
                double dMinExtrinsic = (UnderlyingPrice < 5.0 ? 0.25 : 0.50);
                if (dExtrinsicValue < dMinExtrinsic)
                    continue;

                // skip options with zero prices on bid or ask
                if (o.Bid.Value == 0.0 || o.Ask.Value == 0.0)
                    continue;

                // skip options with wide and flakey spreads
                if ((o.Ask.Value - o.Bid.Value) >= 5.0)
                    continue;

                var volatility = o.IVOnMid.Value;
                if (volatility.Status != IVStatus.OK)
                    continue;

                double dIvValue = volatility.Data;

                // apply moneyness factor
                double dMnessFactor = (dMoneyness - 0.25) * (dMoneyness - 0.25);

                // calculate beginning component for this option (which is moneyness factor*volume)
                double dWIV1 = dMnessFactor * nVolume;

                // update running total for this option
                dWIVTotal += dWIV1;
                // Example at a price of 100 with volume 10: strike 100 has moneyness 0 and weight
                // 0.0625*10 = 0.625, and strike 110 has (0.1-0.25)^2*10 = 0.225. With IVs of 0.30
                // and 0.40, the mean is (0.1875+0.09)/0.85 ≈ 0.326.
                dIVTotalSum += dIvValue * dWIV1;
                nIVOptionscCalculated++;
            }

            var st = new StatsStruct {PutOpInterest = PutOpInterest, CallOpInterest = CallOpInterest, PutVolume = PutVolume, CallVolume = CallVolume, IVOptionsCalculated = nIVOptionscCalculated};
            // With no accumulated weight, ImpliedVolatility stays 0.
            if (dWIVTotal != 0.0)
                st.ImpliedVolatility = dIVTotalSum / dWIVTotal;
            return st;
        }
        /// <summary>
        /// Rebuilds one map entry per expiration group from the options cache query. Nothing is
        /// removed here, so a group that yields no value keeps its earlier entry.
        /// </summary>
        private void CalculateVolatilityPerExpiration(IInstrument ur, IInstrument[] AllOptions)
        {
            IInstrumentFilter filter = new OptionCategoryFilter();
            foreach (IEnumerable<IInstrument> options in OptionsCache.Queries.QueryOptionsInExpirationsGroups(dataSet.Instruments,ur.Symbol.Value, filter))
            {
                var expOptions = options.ToArray();
                CalculateExpirationVolatility(ur.Close.Value, expOptions);
            }
        }
        private void CalculateExpirationVolatility(double UnderlyingPrice, IInstrument[] options)
        {
            if (options.Length == 0 || UnderlyingPrice == 0)
                return;

            // The first option stands for the whole group: its EndTradingTime decides whether the
            // group is skipped, and its key names the map entry.
            IInstrument representingOption = options[0];

            if (representingOption.EndTradingTime.Value < DateTime.Now) // Expired Already
                return;

            double TotalWeightedVolatility = 0;
            double WSum = 0;
            int nIVOptionscCalculated = 0;
            // Uses the same moneyness-and-volume weighting as the underlying IV, but applies no
            // day-range, bid/ask or spread checks and accepts any positive extrinsic value.
            foreach (IInstrument o in options)
            {
                int nVolume = o.Volume.Value;
                if (nVolume == 0)
                    continue;

                // skip options outside a certain moneyness range
                double dMoneyness = Math.Abs(o.Strike.Value - UnderlyingPrice) / UnderlyingPrice;
                if (dMoneyness > (0.25))
                    continue;

                // skip low-priced options with no extrinsic value
                int buySellCP = o.OptType.Value == OptionType.P ? BuyPut : BuyCall;
                double dExtrinsicValue = OCTools.ExtrinsicValue(UnderlyingPrice, buySellCP, o.Strike.Value, (o.Bid.Value + o.Ask.Value) / 2.0);
                if (dExtrinsicValue <= 0.0 || o.IVOnMid.Value.Status != IVStatus.OK)
                    continue;


                double dIvValue = o.IVOnMid.Value.Data;
                // apply moneyness factor
                double factor = (dMoneyness - 0.25) * (dMoneyness - 0.25);

                // apply volume component for this option
                double dWIV1 = factor * nVolume;

                // update running total for this option
                TotalWeightedVolatility += dWIV1;
                WSum += dIvValue * dWIV1;
                nIVOptionscCalculated++;

            }


            // calculate average implied vol with options volume as weighting factor
            if (nIVOptionscCalculated > 4)
            {
                // Five or more qualifying options give the volume-weighted mean. WSum carries the
                // IV-times-weight sum and TotalWeightedVolatility the weight total, so their
                // quotient is the mean.
                WSum = WSum / TotalWeightedVolatility;
            }
            else
            {
                // With four or fewer, the result is a plain mean of the IVs of up to four options
                // with a valid IV nearest the price, regardless of volume or the other filters. If
                // none has a valid IV, the map is left untouched.
                var iOrderedByDistInstruments = options
                    .Where(i => i.IVOnMid.Value.Status == IVStatus.OK)
                    .OrderBy(o => Math.Abs(o.Strike.Value - UnderlyingPrice)).ToList();
                if (iOrderedByDistInstruments.Count == 0)
                    return;
                if (iOrderedByDistInstruments.Count >= 4)
                    iOrderedByDistInstruments = iOrderedByDistInstruments.Take(4).ToList();
                WSum = iOrderedByDistInstruments.Average(o => o.IVOnMid.Value.Data);
            }

            // store results
            var expox = new OptionExpirationGroupKey(representingOption);
            // Overwrites any earlier value for this group.
            _volAverageValuesMap.AddOrUpdate(expox, WSum, (k, v) => WSum);

        }
        /// <summary>
        /// Returns the map values keyed by expiration date in ascending order. When several group
        /// keys share an expiration, only the first one enumerated is kept.
        /// </summary>
        public KeyValuePair<DateTime, double>[] GetIVPerExpiration()
        {
            var pairs = _volAverageValuesMap.Select(kvp => new KeyValuePair<DateTime, double>(kvp.Key.Expiration, kvp.Value)).ToList();
            var distinctPairs = pairs.GroupBy(x => x.Key).Select(y => y.First());
            var res = distinctPairs.OrderBy(t => t.Key);
            return res.ToArray();
        }
        /// <summary>
        /// Does nothing without subscribers. When Synchronize reports another thread, the handler
        /// is queued through BeginInvoke and this method returns before it runs; otherwise the
        /// handler is called directly.
        /// </summary>
        private void RaiseExpirationIVEvent()
        {
            if (OnExpirationIV == null)
                return;

            if (Synchronize != null && Synchronize.InvokeRequired)
            {
                System.Action<object> d = o =>
                    { OnExpirationIV(o); };
                Synchronize.BeginInvoke(d, new object[] { this });
                return;
            }

            OnExpirationIV(this);
        }
        /// <summary>
        /// Refills the skew list for one expiration date with puts struck below the underlying's
        /// Last, then calls struck above it, each in ascending strike order, keeping only options
        /// with a valid mid IV. Strikes exactly at Last are left out, and the list stays empty if
        /// that date has no options.
        /// </summary>
        private void BuildIVSkew(IInstrument underlying, DateTime exp)
        {
            _lstIVSkew.Clear();
            var allOptionsInExpiration = OptionsCache.Queries.OptionsForUnderlying(dataSet.Instruments, underlying.Symbol.Value).Where(o => o.Expiration.Value.Date == exp.Date);

            if (allOptionsInExpiration.Count() == 0)
                return;

            var putsOrderedByStrike = allOptionsInExpiration.Where(o => o.OptType.Value == OptionType.P && o.Strike.Value < underlying.Last.Value).OrderBy(o => o.Strike.Value);
            var callsOrderedByStrike = allOptionsInExpiration.Where(o => o.OptType.Value == OptionType.C && o.Strike.Value > underlying.Last.Value).OrderBy(o => o.Strike.Value);
            foreach (var p in putsOrderedByStrike)
            {
                if (p.IVOnMid.Value.Status == IVStatus.OK)
                {
                    _lstIVSkew.Add(new IVSkewItem
                    {
                        Strike = p.Strike.Value,
                        IV = p.IVOnMid.Value.Data,
                        OType = p.OptType.Value
                    });
                }
            }

            foreach (var c in callsOrderedByStrike)
            {
                if (c.IVOnMid.Value.Status == IVStatus.OK)
                {
                    _lstIVSkew.Add(new IVSkewItem
                    {
                        Strike = c.Strike.Value,
                        IV = c.IVOnMid.Value.Data,
                        OType = c.OptType.Value
                    });
                }
            }
        }
        /// <summary>
        /// Looks up the averaged IV for the option's expiration group; non-options and groups
        /// without an entry get double.MaxValue.
        /// </summary>
        public virtual double GetAverage(IInstrument o)
        {
            if (!InstrumentHelper.IsOption(o))
                return double.MaxValue;

            var expox = new OptionExpirationGroupKey(o);
            if (_volAverageValuesMap.ContainsKey(expox))
                return _volAverageValuesMap[expox];

            return double.MaxValue;
        }
        /// <summary>
        /// Treats endDate as an OLE Automation date and returns the entry whose expiration is
        /// nearest in days, or double.MaxValue when the map is empty. Example: with entries 10 and
        /// 40 days ahead and endDate 30 days ahead, the distances are 20 and 10, so the 40-day
        /// entry wins. On a tie, the first key enumerated wins.
        /// </summary>
        public virtual double GetAverage(double endDate)
        {
            if (_volAverageValuesMap.Count == 0)
                return double.MaxValue;

            // get closest interpolation
            var ClosestDistance = _volAverageValuesMap.Min(kvp => Math.Abs(kvp.Key.Expiration.ToOADate() - endDate));
            var pos = _volAverageValuesMap.Keys.FirstOrDefault(k => (Math.Abs(k.Expiration.ToOADate() - endDate) == ClosestDistance));
            if (pos != null && _volAverageValuesMap.ContainsKey(pos))
                return _volAverageValuesMap[pos];

            return double.MaxValue;
        }
    }
}
