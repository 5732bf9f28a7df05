/*
 * Describes an instrument as a bag of fields, each an ISynchronized carrying a value plus an Empty
 * flag and an error, so a field can exist while unset or failed. IInstrument groups the fields
 * into reference data, live quotes and calculated values, and the indexer reaches the same fields
 * by name. Instruments live in an IInstrumentsCache keyed by symbol, and each points back to its
 * cache so it can find its underlying. Daily history sits beside them in IHistory, and
 * IInstrumentsDataSet bundles the two.
 */
using System;
using System.Collections.Generic;

namespace AnalyzerInterface
{
    /// <summary>A field of an instrument: a value that may be empty or carry an error.</summary>
    public interface ISynchronized
    {
        /// <summary>
        /// Empty, not the value, tells whether the field holds data; a value of 0 on its own says
        /// nothing.
        /// </summary>
        bool Empty { get; set; }
        object Error { get; set; }
        /// <summary>
        /// The value boxed, for code that handles fields without knowing their type.
        /// </summary>
        object ValueAsObject { get; }
    }

    public interface ISynchronized<T> : ISynchronized
    {
        T Value { get; set; }
    }

    public interface INamedField
    {
        string FieldName { get; }
    }

    /// <summary>
    /// Immutable pair of a number and its status. Like any struct, its default has status 0, which
    /// is OK in IVStatus and Ok in CalcStatus, so an unset value reads as a valid zero; the field's
    /// Empty flag is what tells it is missing.
    /// </summary>
    public struct DataWithStatus<TData, TStatus>
    {
        public DataWithStatus(TData data, TStatus status)
        {
            Data = data;
            Status = status;
        }

        public TData Data { get; }
        public TStatus Status { get; }
    }

    public interface IInstrument
    {
        /// <summary>
        /// Back reference to the cache holding this instrument; InstrumentHelper.GetUnderlying
        /// returns null when it is null.
        /// </summary>
        IInstrumentsCache Cache { get; }
        /// <summary>
        /// The same fields looked up by name, without their type.
        /// </summary>
        ISynchronized this[string fieldName] { get; }

        ISynchronized<string> Symbol { get; }
        ISynchronized<string> UnderlyingSymbol { get; }
        ISynchronized<string> Root { get; }
        ISynchronized<InstrumentType> Type { get; }
        ISynchronized<string> Description { get; }
        ISynchronized<double> MinMove { get; }
        ISynchronized<short> BaseCode { get; }
        ISynchronized<int> ExchangeTimeOffset { get; }
        ISynchronized<int> LocalTimeOffset { get; }
        ISynchronized<DateTime> Session1Open { get; }
        ISynchronized<DateTime> Session1Close { get; }
        ISynchronized<int> MinutesDelayed { get; }
        ISynchronized<double> Beta { get; }
        ISynchronized<DateTime> Expiration { get; }
        ISynchronized<AmPmSettled> AmPmSettle { get; }
        ISynchronized<int> ContractSize { get; }
        ISynchronized<DateTime> EndTradingTime { get; }
        ISynchronized<OptionType> OptType { get; }
        ISynchronized<double> Strike { get; }
        ISynchronized<ExpiryType> ExpirType { get; }
        ISynchronized<ExpirationStyle> ExpirStyle { get; }
        ISynchronized<string> Deliverable { get; }
        ISynchronized<bool> MiniOption { get; }
        ISynchronized<DateTime> LoadTime { get; }
        ISynchronized<DateTime> CalculationTime { get; }

        /// <summary>
        /// Live quote fields.
        /// </summary>
        ISynchronized<double> Ask { get; }
        ISynchronized<double> Bid { get; }
        ISynchronized<int> AskSize { get; }
        ISynchronized<int> BidSize { get; }
        ISynchronized<double> Last { get; }
        ISynchronized<double> High { get; }
        ISynchronized<double> Low { get; }
        ISynchronized<double> Open { get; }
        ISynchronized<double> Close { get; }
        ISynchronized<double> PrevClose { get; }
        ISynchronized<int> Volume { get; }
        ISynchronized<double> PrevVolume { get; }
        ISynchronized<double> NetChg { get; }
        ISynchronized<double> NetChgPct { get; }
        ISynchronized<double> High52Wk { get; }
        ISynchronized<double> Low52Wk { get; }
        ISynchronized<int> OpIntst { get; }
        ISynchronized<int> PutVol { get; }
        ISynchronized<int> CallVol { get; }

        /// <summary>
        /// Calculated values: implied volatility on the mid price, the greeks, theoretical values
        /// and probabilities.
        /// </summary>
        ISynchronized<DataWithStatus<double, IVStatus>> IVOnMid { get; }
        ISynchronized<DataWithStatus<double, IVStatus>> Volatility { get; }
        ISynchronized<double> Delta { get; }
        ISynchronized<double> Gamma { get; }
        ISynchronized<double> Theta { get; }
        ISynchronized<double> Vega { get; }
        ISynchronized<double> Rho { get; }
        ISynchronized<double> TV { get; }
        ISynchronized<double> TV_IV { get; }
        ISynchronized<double> Intrinsic { get; }
        ISynchronized<double> Extrinsic { get; }
        ISynchronized<double> ProbabilityITM { get; }
        ISynchronized<double> ProbabilityBE { get; }
        ISynchronized<double> ProbabilityITM_IV { get; }
        ISynchronized<double> ProbabilityBE_IV { get; }
        ISynchronized<double> ProbabilityOfTouch { get; }
        ISynchronized<double> PercentToDouble { get; }
        ISynchronized<double> ApproximatedIV { get; }
        /// <summary>
        /// Historical and VIX volatility with a CalcStatus; HstVolatility is in percent points,
        /// which is why InstrumentHelper divides it by 100.
        /// </summary>
        ISynchronized<DataWithStatus<double, CalcStatus>> HstVolatility { get; }
        ISynchronized<DataWithStatus<double, CalcStatus>> VIXVolatility { get; }
    }

    /// <summary>The instruments by symbol.</summary>
    public interface IInstrumentsCache
    {
        /// <summary>
        /// The indexer and BySymbol both look an instrument up by its symbol.
        /// </summary>
        IInstrument this[string symbol] { get; }
        IEnumerable<IInstrument> Values { get; }
        IInstrument BySymbol(string symbol);
        void Add(IInstrument instrument);
        void Remove(string symbol);
        /// <summary>The instrument's underlying (itself for an underlying), or null when not loaded.</summary>
        IInstrument GetUnderlying(IInstrument instrument);
    }

    public interface IHistoryRecord
    {
        ISynchronized<int> HR_Barindex { get; }
        ISynchronized<string> HR_Symbol { get; }
        ISynchronized<DateTime> HR_TimeStamp { get; }
        ISynchronized<double> HR_Open { get; }
        ISynchronized<double> HR_High { get; }
        ISynchronized<double> HR_Low { get; }
        ISynchronized<double> HR_Close { get; }
        ISynchronized<int> HR_CallVolume { get; }
        ISynchronized<int> HR_PutVolume { get; }
        ISynchronized<int> HR_CallOpenInterest { get; }
        ISynchronized<int> HR_PutOpenInterest { get; }
        ISynchronized<double> HR_ImpliedVolatility { get; }
    }

    /// <summary>Daily history records by symbol.</summary>
    public interface IHistory
    {
        /// <summary>
        /// GetHistoryRecords and GetHistory return in opposite orders, so their first elements are
        /// the oldest record and the newest close.
        /// </summary>
        void Add(IHistoryRecord record);
        void RemoveHistory(string symbol);
        /// <summary>The records of the symbol, oldest first.</summary>
        IEnumerable<IHistoryRecord> GetHistoryRecords(string symbol);
        /// <summary>The closes of the symbol, newest first.</summary>
        IEnumerable<double> GetHistory(string symbol);
    }

    public interface IInstrumentsDataSet
    {
        IInstrumentsCache Instruments { get; }
        IHistory History { get; }
    }
}
