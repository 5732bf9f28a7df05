/*
 * Keeps instruments and their daily history in concurrent dictionaries keyed by symbol, and
 * InstrumentsDataSet holds one of each. InstrumentsCache keeps one instrument per symbol. History
 * appends records to a list per symbol and locks that list for each add or read, so callers get
 * sorted copies rather than the live list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;

namespace OptionsCache
{
    /// <summary>The instruments by symbol, safe to use from several threads.</summary>
    public class InstrumentsCache : IInstrumentsCache
    {
        private readonly ConcurrentDictionary<string, IInstrument> _bySymbol = new ConcurrentDictionary<string, IInstrument>();

        public IInstrument this[string symbol] => BySymbol(symbol);

        /// <summary>
        /// A snapshot list, so callers can enumerate while instruments are added or removed.
        /// </summary>
        public IEnumerable<IInstrument> Values => _bySymbol.Values.ToList();

        public IInstrument BySymbol(string symbol)
        {
            IInstrument i;
            // A null or unknown symbol yields null instead of throwing.
            return symbol != null && _bySymbol.TryGetValue(symbol, out i) ? i : null;
        }

        /// <summary>
        /// Keyed by the instrument's current Symbol value; adding another instrument with the same
        /// symbol replaces the earlier one.
        /// </summary>
        public void Add(IInstrument instrument) => _bySymbol[instrument.Symbol.Value] = instrument;

        public void Remove(string symbol)
        {
            IInstrument removed;
            _bySymbol.TryRemove(symbol, out removed);
        }

        /// <summary>
        /// Null when the underlying isn't cached.
        /// </summary>
        public IInstrument GetUnderlying(IInstrument instrument) => BySymbol(instrument.UnderlyingSymbol.Value);
    }

    public class HistoryRecord : IHistoryRecord
    {
        public ISynchronized<int> HR_Barindex { get; } = new Synchronized<int>();
        public ISynchronized<string> HR_Symbol { get; } = new Synchronized<string>();
        public ISynchronized<DateTime> HR_TimeStamp { get; } = new Synchronized<DateTime>();
        public ISynchronized<double> HR_Open { get; } = new Synchronized<double>();
        public ISynchronized<double> HR_High { get; } = new Synchronized<double>();
        public ISynchronized<double> HR_Low { get; } = new Synchronized<double>();
        public ISynchronized<double> HR_Close { get; } = new Synchronized<double>();
        public ISynchronized<int> HR_CallVolume { get; } = new Synchronized<int>();
        public ISynchronized<int> HR_PutVolume { get; } = new Synchronized<int>();
        public ISynchronized<int> HR_CallOpenInterest { get; } = new Synchronized<int>();
        public ISynchronized<int> HR_PutOpenInterest { get; } = new Synchronized<int>();
        public ISynchronized<double> HR_ImpliedVolatility { get; } = new Synchronized<double>();
    }

    /// <summary>Daily records by symbol.</summary>
    public class History : IHistory
    {
        private readonly ConcurrentDictionary<string, List<IHistoryRecord>> _bySymbol = new ConcurrentDictionary<string, List<IHistoryRecord>>();

        public void Add(IHistoryRecord record)
        {
            // GetOrAdd may run the factory more than once under contention, but only one list is
            // stored, so every record for a symbol lands in the same list.
            var list = _bySymbol.GetOrAdd(record.HR_Symbol.Value, s => new List<IHistoryRecord>());
            lock (list)
                list.Add(record);
        }

        public void RemoveHistory(string symbol)
        {
            List<IHistoryRecord> removed;
            _bySymbol.TryRemove(symbol, out removed);
        }

        public IEnumerable<IHistoryRecord> GetHistoryRecords(string symbol)
        {
            List<IHistoryRecord> list;
            if (!_bySymbol.TryGetValue(symbol, out list))
                return Enumerable.Empty<IHistoryRecord>();
            lock (list)
                return list.OrderBy(r => r.HR_TimeStamp.Value).ToList();
        }

        public IEnumerable<double> GetHistory(string symbol)
        {
            // Closes come back newest first, the reverse of GetHistoryRecords; e.g. three days'
            // closes 10, 11, 12 in time order come back as 12, 11, 10.
            return GetHistoryRecords(symbol).Reverse().Select(r => r.HR_Close.Value).ToList();
        }
    }

    public class InstrumentsDataSet : IInstrumentsDataSet
    {
        public IInstrumentsCache Instruments { get; } = new InstrumentsCache();
        public IHistory History { get; } = new History();
    }
}
