/*
 * Polls an instruments cache for chosen symbols and fields and posts changes to subscribers
 * through a SynchronizationContext. Each reader joins a static list when constructed and leaves it
 * on Dispose. The static Tick refreshes every registered reader on the calling thread. An enabled
 * reader that holds symbols posts a batch-begin notice, copies each field of each symbol's cache
 * row into stored NVPs, and posts a DataTick with cloned values for changed symbols. It then posts
 * a batch-end notice. Locks are taken in the order static list, symbol list, field list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AnalyzerInterface;
using System.Threading;

namespace MarketDataEngine
{
	public class MarketDataReader
	{
		/// <summary>
		/// Per-symbol cache of the last NVP for each field name. The same NVP objects are reused
		/// across refreshes so their Dirty flags can mark changes.
		/// </summary>
		public class SymbolWithValues
		{
			string _s;
			Dictionary<string, NVP> _values;

			public string Symbol { get { return _s; } }

			public Dictionary<string, NVP> Values { get { return _values; } }
			
			public SymbolWithValues(string s)
			{
				_s = s;
				_values = new Dictionary<string, NVP>();
			}
		}


		public delegate void OnBatchEventHandler(object sender, bool begin);
		public event OnBatchEventHandler OnBatch;
		public event DataTickEventHandler DataTick;

		IInstrumentsCache dataTable;

		List<string> lstFields = new List<string>();

		List<SymbolWithValues> m_lstSymbols = new List<SymbolWithValues>();

		// all calcs
		static List<MarketDataReader> sListAllCalcs = new List<MarketDataReader>();

		/// <summary>
		/// Boxed bool, read and written only under _enabledLock.
		/// </summary>
		object bEnabled = false;
		readonly object _enabledLock = new object();

		SynchronizationContext m_outputSynchContext;

		IInstrument findRow(string key)
		{
			return dataTable.BySymbol(key);
		}

		public SynchronizationContext OutputSynchContext
		{
			get
			{
				return m_outputSynchContext;
			}

			set
			{
				m_outputSynchContext = value;
			}
		}

		public MarketDataReader(IInstrumentsCache table)
		{
            // Without a current context, a default SynchronizationContext posts callbacks to the
            // thread pool, so events then arrive on pool threads.
            m_outputSynchContext = SynchronizationContext.Current ?? new SynchronizationContext();

            dataTable = table;

			Start();

			lock (sListAllCalcs)
			{
				sListAllCalcs.Add(this);
			}
		}

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		~MarketDataReader()
		{
			Dispose(false);
		}
		protected virtual void Dispose(bool disposing)
		{
			lock (sListAllCalcs)
			{
				sListAllCalcs.Remove(this);
			}
		}

		public static void Tick()
		{
			// update on this thread only. 
			lock (sListAllCalcs)
			{
				// The list lock is held for the whole pass, so constructing or disposing a reader
				// on another thread waits until every refresh finishes.
				foreach (MarketDataReader mds in sListAllCalcs)
				{
					mds.Refresh();
				}
			}
		}

		protected void FireOnBatch(bool begin)
		{
			if (this.OnBatch == null)
				return;

			m_outputSynchContext.Post(state => this.OnBatch(this, begin), begin);
        }

        protected void FireUpdate(SymbolWithValues s)
        {
            if (this.DataTick == null)
                return;

            // copy current values into list and fire event
            IEnumerable<NVP> copy = s.Values.Values.Select(v => v.Clone()).ToList();

            // Cloning matters because Post runs the handler later, while the next refresh keeps
            // overwriting the same NVP objects.
            m_outputSynchContext.Post(state => this.DataTick(new DataTickEventArgs(s.Symbol, copy)), s);
        }

		public void Start()
		{
			lock (_enabledLock)
			{
				bEnabled = true;
			}
		}

		public void Stop()
		{
			lock (_enabledLock)
			{
				bEnabled = false;
			}
		}

		public string[] GetSymbols()
		{
			List<string> col = new List<string>();

			lock (m_lstSymbols)
			{
				foreach (SymbolWithValues it in m_lstSymbols)
				{
					col.Add(it.Symbol);
				}
			}

			return col.ToArray();
		}

		public string[] GetFields()
		{
			return lstFields.ToArray();
		}

		public void AddField(string fieldName)
		{
            lock (lstFields)
            {
                lstFields.Add(fieldName);
            }
		}

		public void RemoveField(string fieldName)
		{
            lock (lstFields)
            {
                lstFields.Remove(fieldName);
            }
		}

		public void RemoveAllSymbols()
		{
			lock (m_lstSymbols)
			{
				m_lstSymbols.Clear();
			}
		}

		/// <summary>
		/// Duplicates are not rejected; each copy is refreshed and reported separately.
		/// </summary>
		public void AddSymbol(string symbol)
		{
			lock (m_lstSymbols)
			{
				m_lstSymbols.Add(new SymbolWithValues(symbol));
			}
		}

		public void RemoveSymbol(string symbol)
		{
			// RemoveAll causes dynamic allocation. we don't want that because
			// threads which iterate values will lock on .Lock(). And now we need iteration
			// after each market data batch
			lock (m_lstSymbols)
			{				
				foreach (SymbolWithValues it in m_lstSymbols)
				{
					if (it.Symbol == symbol)
					{
						// Returning right after Remove is required, because continuing the foreach
						// over the modified list would throw. Only the first matching entry is
						// removed.
						m_lstSymbols.Remove(it);
						return;
					}
				}
			}
		}

		public void Refresh()
		{
			lock (_enabledLock)
			{
				if (!(bool)bEnabled)
					return;
			}

			// no work -> quit
			if (m_lstSymbols.Count() == 0)
				return;

			try
			{
				FireOnBatch(true);

				lock (m_lstSymbols)
				{
					foreach (SymbolWithValues s in m_lstSymbols)
					{
						Refresh(s);
					}
				}
			}
			catch (Exception ex)
			{
				AnalyzerInterface.LogHelper.For(this).Error("Exception in MarketDataReader {0}", ex);
			}
			finally
			{
				// Runs even when a refresh throws, so every posted begin notice is followed by an
				// end notice. The early returns above post neither.
				FireOnBatch(false);
			}
		}


		public void Refresh(SymbolWithValues s)
		{
			bool bDirty = false;

			IInstrument row = findRow(s.Symbol);

			// nothing to do. 
			if (row == null)
				return;

			lock (lstFields)
			{
				foreach (string fld in lstFields)
				{
					try
					{
						NVP val;

						if (s.Values.TryGetValue(fld, out val))
						{
							// Clearing Dirty first means a set flag after the assignment reflects
							// this refresh only.
							val.Dirty = false;

							val.Value = row[fld].ValueAsObject;

							if (val.Dirty)
								bDirty = true;
						}
						else
						{
							// A field seen for the first time always counts as a change.
							s.Values[fld] = new NVP(fld, row[fld].ValueAsObject);
							bDirty = true;
						}
					}
					catch (Exception ex)
					{
                        LogHelper.For(this).Error("Exception", ex);
						// On a read failure the field is reported with a null value and the symbol
						// is marked changed.
						s.Values[fld] = new NVP(fld, null);
						bDirty = true;
					}
				}
			}

			if (bDirty)
				FireUpdate(s);
		}
	}

	public class DataTickEventArgs
	{
		object _tag;

		IEnumerable<NVP> _vals;

		/// <summary>
		/// FireUpdate passes the symbol string as the tag.
		/// </summary>
		public object Tag { get { return _tag; } }

		public IEnumerable<NVP> Values { get { return _vals; } }

		public DataTickEventArgs(object tag, IEnumerable<NVP> vals)
		{
			_tag = tag;
			_vals = vals;
		}
	}


    public class SpreadEventArgs
    {
        ISpread _s;

        public ISpread Spread { get { return _s; } }

        public SpreadEventArgs(ISpread s)
        {
            _s = s;
        }
    }

    public delegate void DataTickEventHandler(DataTickEventArgs e);
    public delegate void SpreadEventHandler(object sender, SpreadEventArgs e);
    public delegate void SpreadsEventHandler(object sender);
}
