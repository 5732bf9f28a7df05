/*
 * Declares the contracts between the engine and its callers: volatility strategies the caller
 * supplies, providers of instruments, beta weighting and volatility averages, and the result
 * shapes of chain loads, probability and option statistics. Volatility comes in two forms
 * throughout: a DataWithStatus with a status beside the number, and a plain double where
 * double.MaxValue stands for "no value". A spread strategy reaches its stock rule through
 * StockVolStrategy, so one object can be handed in for both. LoadCompletedEventArgs is fixed once
 * built, while ProbabilityResults and IVSkewItem are plain mutable holders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AnalyzerInterface
{
    /// <summary>
    /// Signals only that the sender's data changed, not what changed, so listeners must read the
    /// values again.
    /// </summary>
    public delegate void DataChangedEventHandler(object sender);
    /// <summary>
    /// Carries the new beta symbol along with the sender.
    /// </summary>
    public delegate void BetaSymbolChangedEventHandler(object sender, string betaSymbol);
    public delegate void OnDataDelegate(object data);

    /// <summary>Chooses the volatility of stocks (the caller hands it in).</summary>
    public interface IStockVolatilityStrategy
    {
        event DataChangedEventHandler DataChanged;
        /// <summary>The stock's volatility as a fraction; double.MaxValue when there is none.</summary>
        double GetStockVolatilityValue(IInstrument stock);
        /// <summary>
        /// Names the kind of volatility GetStockVolatilityValue returns, so the two must agree for
        /// the same stock.
        /// </summary>
        StockVolatilityTypeId GetStockVolatilityType(IInstrument stock);
    }

    /// <summary>Chooses the volatility of spreads and their legs (the caller hands it in).</summary>
    public interface IVolatilityStrategy
    {
        /// <summary>
        /// The stock rule that belongs to this spread rule; one object may implement both
        /// interfaces and return itself.
        /// </summary>
        IStockVolatilityStrategy StockVolStrategy { get; }
        OptionVolatilityTypeId GetSpreadVolatilityType(ISpread spread);
        /// <summary>
        /// Status form for a chosen volatility type: any status other than OK says why there is no
        /// number.
        /// </summary>
        DataWithStatus<double, IVStatus> GetSpreadVolatilityValue(OptionVolatilityTypeId type, ISpread spread);
        /// <summary>The volatility the models use for the spread, as a fraction; double.MaxValue when there is none.</summary>
        double GetSpreadVolatilityValue(ISpread spread, IInstrument underlying);
        /// <summary>
        /// A single leg's volatility in the same status form, from which a spread value can be
        /// built.
        /// </summary>
        DataWithStatus<double, IVStatus> GetLegVolatility(OptionVolatilityTypeId type, ISpreadLeg leg);
    }

    public interface IVolatilityApproximator
    {
        void Calculate(string underlyingSymbol);
    }

    public interface IVolatilityAverageProvider
    {
        /// <summary>
        /// Two lookups, one by option and one by an end date given as a double rather than a
        /// DateTime.
        /// </summary>
        double GetAverage(IInstrument option);
        double GetAverage(double endDate);
    }

    public interface IVolatilityAverageParameters
    {
        bool ExcludeZeroBids { get; set; }
        bool ExcludeZeroOpenInterest { get; set; }
        bool ExcludeOutsideStrikeProximity { get; set; }
        int StrikeProximity { get; set; }
        bool UseMidPrice { get; set; }
    }

    public interface IUseMidPrice
    {
        bool UseMidPoint { get; set; }
    }

    public interface ISymbolSearchProvider
    {
    }

    /// <summary>
    /// Loads instruments into DataSet and manages their live updates; IsLoaded and GetInstrument
    /// ask about a single symbol.
    /// </summary>
    public interface IInstrumentProvider
    {
        IInstrumentsDataSet DataSet { get; }
        bool IsLoaded(string symbol);
        IInstrument GetInstrument(string symbol);
        void LoadInstruments(string[] symbols);
        void SubscribeInstruments(IEnumerable<string> symbols);
        void UnsubscribeInstruments(IEnumerable<string> symbols);
    }

    public interface IBetaWeightingProvider
    {
        /// <summary>
        /// Raised with the new symbol when BetaSymbol changes.
        /// </summary>
        event BetaSymbolChangedEventHandler BetaSymbolChanged;
        string BetaSymbol { get; set; }
        /// <summary>
        /// For a spread, the position delta goes in and comes out as an NVP, a ready column value;
        /// the single-instrument form gives a plain number.
        /// </summary>
        NVP GetBetaWeightedDelta(ISpread s, NVP posDelta);
        double GetBetaWeightedDelta(IInstrument i);
    }

    public class LoadCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// userData is optional and defaults to null; none of the four values can change after
        /// construction.
        /// </summary>
        public LoadCompletedEventArgs(string symbol, bool cancelled, string error, object userData = null)
        {
            Symbol = symbol;
            Cancelled = cancelled;
            Error = error;
            UserData = userData;
        }

        public string Symbol { get; }
        public bool Cancelled { get; }
        /// <summary>The error text, null when the load succeeded.</summary>
        public string Error { get; }
        public object UserData { get; }
    }

    /// <summary>
    /// Filled in by IProbabilityOfProfitCalculator.Calculate through a ref parameter; a new struct
    /// starts with every field at 0.
    /// </summary>
    public struct ProbabilityResults
    {
        public double ProbabilityOfProfit;
        public double ProbWeightedAveProfit;
        public double ExpectedProfit;
        public double ProbabilityOfLoss;
        public double ProbWeightedAveLoss;
        public double ExpectedLoss;
        public double ExpectedResult;
        public double MathematicalAdvantage;
    }

    public interface IProbabilityOfProfitCalculator
    {
        int StandardDeviations { get; set; }
        double ProjectedStockPriceLow { get; set; }
        double ProjectedStockPriceHigh { get; set; }
        double CurrentStockPrice { get; set; }
        double ProjectedStockVolatility { get; set; }
        DateTime DateRequested { get; set; }
        IVolatilityStrategy VolatilityStrategy { get; set; }
        /// <summary>
        /// The results go into r, which the caller owns and passes by reference; the bool reports
        /// the outcome.
        /// </summary>
        bool Calculate(ISpread s, ref ProbabilityResults r);
        double CalculateProbabilityOfProjectedPrice(double projectedPrice, double currentPrice);
    }

    /// <summary>
    /// One point of the IV skew: a strike, its IV and whether it belongs to a call or a put.
    /// </summary>
    public class IVSkewItem
    {
        public double Strike { get; set; }
        public double IV { get; set; }
        public OptionType OType { get; set; }
    }

    /// <summary>
    /// Changes are announced through INotifyPropertyChanged; Synchronize lets a host supply an
    /// ISynchronizeInvoke so handlers can be marshalled to its thread.
    /// </summary>
    public interface IOptionsStatisticsCalculator : INotifyPropertyChanged
    {
        event OnDataDelegate OnExpirationIV;
        ISynchronizeInvoke Synchronize { get; set; }
        double PutVolume { get; }
        double TotalContractsVolume { get; }
        double CallVolume { get; }
        double PutCallRatio { get; }
        double PutOpenInterest { get; }
        double CallOpenInterest { get; }
        double PutCallOpenInterestRatio { get; }
        double AverageContractsVolume { get; }
        double AverageCallVolume { get; }
        double AveragePutVolume { get; }
        double BetaCorrelation { get; }
        IBindingList ChartHistoryBars { get; }
        ChartResolution ChartResolution { get; set; }
        double IV { get; }
        double IV52WkMax { get; }
        double IV52WkMin { get; }
        double IVNetChgPct { get; }
        double IVRank { get; }
        double IVRankNetChgPct { get; }
        List<IVSkewItem> IVSkew { get; }
        double LiquidityRank { get; }
        double IVPercentile { get; }
        double IVPercentileNetChgPct { get; }
        /// <summary>
        /// How the last calculation of the statistics ended, from not yet calculated through
        /// success to failure or timeout.
        /// </summary>
        CalculationCode CalculationStatus { get; }
        NVP Last { get; }
        NVP Change { get; }
        NVP Volume { get; }
        NVP Bid { get; }
        NVP Ask { get; }
        NVP High52Week { get; }
        NVP Low52Week { get; }
        /// <summary>
        /// IV per expiration date as date and value pairs; OnExpirationIV hands its data over as a
        /// plain object.
        /// </summary>
        KeyValuePair<DateTime, double>[] GetIVPerExpiration();
    }
}
