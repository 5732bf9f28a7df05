/*
 * Connects a CAL market data provider to an instruments dataset. It loads option chains, their
 * underlyings and daily history into the dataset, and it keeps streaming quote subscriptions that
 * write live prices into the dataset's instruments. A chain load runs on a worker task raced
 * against a timeout, and its completion event is posted through the UI scheduler; starting a new
 * load first cancels and waits out the previous one. Streams are kept in a symbol-keyed dictionary
 * with reference counts; the public subscription methods lock that dictionary, and the streams are
 * closed and rerun when the connection goes from reconnecting back to connected. Underlyings are
 * always written before options, because an option is only added once its underlying is already in
 * the dataset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Linq;                      // For LINQ queries

using TradeStation.MarketData.Common;
using TradeStation.MarketData.Interop;
using TradeStation.MarketData.Interop.CAL;
using CAL = TradeStation.MarketData.Interop.CAL;
using TradeStation.MarketData.Common.Interfaces;
using System.Threading;                  // For cancellation token
using System.Collections.Concurrent;
using OptionsCache;
using MarketDataEngine;
using System.Collections;
using AnalyzerInterface;
using AnalyzerInterface.Utils;

namespace MarketDataEngine
{
    /// <summary>
    /// Implements symbol search for callers and owns streaming subscriptions, so it must be
    /// disposed to release the connection-status subscription and close every open stream.
    /// </summary>
    public class MarketDataWrapper : ISymbolSearchProvider , IDisposable
    {
        /// <summary>
        /// Maps each subscribed symbol to its live stream. The stream's RefCnt counts how many
        /// subscribe calls are still outstanding. The dictionary itself is also the lock object for
        /// every subscription change and for chain deletion.
        /// </summary>
        private Dictionary<string, SymbolStream> _dicSubs = new Dictionary<string, SymbolStream>();
        /// <summary>
        /// Target of every write: quotes, chains, history and streamed updates all land in its
        /// Instruments and History collections, and lookups by symbol decide whether an underlying
        /// must still be fetched.
        /// </summary>
        private IInstrumentsDataSet dataSet = null;
        private CALMarketDataProvider mdp;
        /// <summary>
        /// Built on the provider's connection and used for symbol lookups: option chains and, for
        /// internal future roots, the list of futures contracts.
        /// </summary>
        private ISymbolDataProvider symDataProvider;
        /// <summary>
        /// Construct MarketData object
        /// </summary>
        /// <param name="mdp">CAL MarketDataProvider</param>
        public MarketDataWrapper(CALMarketDataProvider mdp, IInstrumentsDataSet dataSet)
        {
            this.dataSet = dataSet;
            this.mdp = mdp;
            this.symDataProvider = new CALSymbolDataProvider(mdp.Connection);
            // Every status push from the connection is stored and re-raised through
            // ConnectionStatus before the reconnect check runs, so handlers see the new status
            // first. Error and completion notifications from the status stream are ignored.
            _connectionWatcher = ((CALConnection)mdp.Connection).Status.Subscribe(
                status =>
                {
                    var prev = this.status;
                    this.status = status;

                    if (ConnectionStatus != null)
                    {
                        ConnectionStatus(this, status);
                    }
                    // Resubscribes only on the exact transition from Reconnecting to Connected,
                    // and only when streams exist. A change from Disconnected to Connected, or a
                    // reconnect with no subscriptions, leaves the streams as they are.
                    if ((prev == CAL.ConnectionStatus.Reconnecting) && (this.status == CAL.ConnectionStatus.Connected) && (_dicSubs.Count > 0))
                    {
                        //reconnected handler
                        this.reconnected();
                    }
                },
                ex => { },
                () => { }
                );
        }

        /// <summary>
        /// Each stream keeps the observable it built in Init, so Close followed by Run drops the
        /// old subscription and subscribes again on the same query. Reference counts and dictionary
        /// entries stay unchanged.
        /// </summary>
        private void reconnected()
        {
            lock (this._dicSubs)
            {
                foreach (var ct in this._dicSubs)
                {
                    ct.Value.Close();
                    ct.Value.Run();
                }
            }
        }

        #region properties
        private int barsBack = 100;
        public int BarsBack { get { return this.barsBack; } set { this.barsBack = value; } }
        /// <summary>
        /// Upper bound on strikes requested per chain lookup; it is passed straight into the option
        /// chain criteria in queryOptionChain.
        /// </summary>
        private int maxStrikesToLoad = 500;
        /// <summary>
        /// Expiration count requested for stock and index chains; futures chains use MaxFuturesLoad
        /// times four instead.
        /// </summary>
        private int maxExpirationsToLoad = 99;
        public CALMarketDataProvider Provider { get { return this.mdp; } }
        private int _proximityOnFutures = DefaultFutures;

        /// <summary>
        /// Number of nearest futures contracts loaded for an internal future root, and the base for
        /// the futures expiration count. The setter clamps to DefaultFutures, so setting 5 stores
        /// 9, while setting 12 stores 12.
        /// </summary>
        public int MaxFuturesLoad
        {
            get { return _proximityOnFutures; }
            set
            {
                if (value < MarketDataWrapper.DefaultFutures)
                    value = MarketDataWrapper.DefaultFutures;

                _proximityOnFutures = value;

            }
        }
        
        private bool _loadMiniOptions = true;
        public bool LoadMiniOptions
        {
            get {return _loadMiniOptions;}
            set {_loadMiniOptions = value; }
        }
        public IInstrumentsDataSet DataSet
        {
            get { return dataSet; }
            set { dataSet = value; }
        }
        /// <summary>
        /// Holds the default enum value until the first status arrives from the connection;
        /// LoadChain refuses to start unless this is Connected.
        /// </summary>
        public CAL.ConnectionStatus CurrentConnectionStatus
        {
            get { return this.status; }
        }

        private IDisposable _connectionWatcher;
        /// <summary>
        /// Raised from a continuation on UIScheduler. Error holds the exception returned by the
        /// load task, which is null on success. Cancelled is true only when that exception is an
        /// OperationCanceledException, so a timeout reports a TimeoutException and not a
        /// cancellation.
        /// </summary>
        public event AsyncCompletedEventHandler LoadChainCompleted;
        /// <summary>
        /// Raised on a worker thread after history is rebuilt, not through UIScheduler. Error is
        /// null on success and UserState is always null.
        /// </summary>
        public event AsyncCompletedEventHandler LoadHistoryCompleted;
        public event ConnectionStatusEventHandler ConnectionStatus;
        private CAL.ConnectionStatus status;
        /// <summary>
        /// Scheduler for the chain-completion continuation in LoadChain; it has to be set before
        /// the first chain load.
        /// </summary>
        private TaskScheduler m_uiScheduler;
        public TaskScheduler UIScheduler
        {
            get { return this.m_uiScheduler; }
            set { this.m_uiScheduler = value; }
        }
        /// <summary>
        /// Together with _pendingTask this tracks the single chain load in flight. LoadChain
        /// cancels and waits on it before starting a new one, and the completion continuation
        /// clears both only if they still refer to that same load.
        /// </summary>
        private CancellationTokenSource _pendingTokenSource = null;
        private Task<Exception> _pendingTask = null;

        /// <summary>
        /// Milliseconds the chain loader waits for the worker before cancelling it and reporting a
        /// TimeoutException; 45 * 1000 gives 45 seconds.
        /// </summary>
        private int _timeout = 45 * 1000;
        public int Timeout { get { return _timeout; } set { _timeout = value; } }

        /// <summary>
        /// Blocks the caller until the task ends while still processing dispatcher messages. A
        /// nested DispatcherFrame is pushed on the calling thread's dispatcher, and a continuation
        /// ends that frame when the task completes, so a UI thread stays responsive during the
        /// wait.
        /// </summary>
        private static void WaitWithPumping(Task task)
        {
            if (task == null) 
            {
                throw new ArgumentNullException("task");
            }

            var nestedFrame = new System.Windows.Threading.DispatcherFrame();

            // When the task is completed, 
            // signal the DispatcherFrame to exit.
            task.ContinueWith(_ => nestedFrame.Continue = false);

            // This starts the infinite message loop 
            System.Windows.Threading.Dispatcher.PushFrame(nestedFrame);

            // Runs only after the frame has exited, so the task is already finished here; Wait
            // then surfaces any fault as an AggregateException.
            task.Wait();
        }
        private string _currentSymbol = "";
        public string LoadedSymbol
        {
            get { return _currentSymbol; }
            set { _currentSymbol = value; }
        }

        /// <summary>
        /// Default and minimum value for MaxFuturesLoad.
        /// </summary>
        public const int DefaultFutures = 9;
        #endregion
        #region IDisposable Members

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~MarketDataWrapper()
        {
            Dispose(false);
        }
        /// <summary>
        /// Work happens only on the disposing path; the finalizer calls in with false and returns
        /// at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            // Disposes the connection watcher first so a late reconnect cannot rerun streams while
            // they are being closed. The streams are then closed and the map emptied, whatever
            // their reference counts.
            if (this.mdp != null)
            {
                this._connectionWatcher.Dispose();
                
                foreach (var kv in _dicSubs)
                {
                    kv.Value.Close();
                }
                _dicSubs.Clear();
            }
        }

        #endregion
        #region public methods
        /// <summary>
        /// Clears quotes and creates new asynch loader for the option chain
        /// </summary>
        /// <param name="Symbol"></param>
        public void LoadChain(string symbol, object tag)
        {
            try
            {
                // Cancels the load already in flight. Its worker notices at its next
                // ThrowIfCancellationRequested check, and the worker's result becomes an
                // OperationCanceledException.
                if(_pendingTokenSource != null)
                {
                    if(!_pendingTokenSource.IsCancellationRequested)
                        _pendingTokenSource.Cancel();
                }

                // Waits for the previous load to finish before a new one starts, so two workers
                // never write the same chain into the dataset at once. Pumping keeps the UI thread
                // processing messages during the wait.
                if (_pendingTask != null)
                {
                    WaitWithPumping(_pendingTask);
                    _pendingTask = null;
                }


                // When not connected, the completion event is raised synchronously with a
                // Disconnected error and Cancelled set to false, and no task is created.
                if (status != CAL.ConnectionStatus.Connected)
                {
                    LogHelper.For(this).Error("Can not load chain because application disconnected");
                    var e = new AsyncCompletedEventArgs(new Exception(MarketDataEngine.Properties.Resources.Disconnected), false, tag);
                    if (LoadChainCompleted != null)
                        LoadChainCompleted(this, e);
                    return;
                }

                // A fresh token source for each load, so cancelling a superseded load cannot
                // affect the new one.
                CancellationTokenSource _tokenSourceChain = new CancellationTokenSource();

                _pendingTask = loadChainFromBackendAsynch(symbol, _tokenSourceChain);
                _pendingTokenSource = _tokenSourceChain;

                // Runs after the whole load task, timeout race included, has ended. _pendingTask
                // is compared to tsk so that a newer LoadChain call, which has already replaced
                // the fields, is not cleared by this older completion.
                _pendingTask.ContinueWith((Task<Exception> tsk) =>
                {
                    // Notify any observers we're done loading, this must be on the UI thread to ensure no
                    // cross threading exception occurs.                    
                    if (_pendingTask == tsk)
                    {
                        _pendingTask = null;
                        _pendingTokenSource = null;
                    }
                    if(LoadChainCompleted != null)
                    {
                        // tsk.Result is the exception returned by the loader, never a thrown one.
                        // A user cancel therefore shows as OperationCanceledException, and a
                        // timeout shows as TimeoutException with Cancelled false.
                        var isCancelled = tsk.Result is OperationCanceledException;
                        try
                        {
                            LoadChainCompleted(this, new AsyncCompletedEventArgs(tsk.Result, isCancelled, tag));
                        }
                        catch(Exception ex)
                        {
                            LogHelper.For(this).ErrorFormat("Exception in Chain Completed: \n{0}", ex.ToString());
                        }
                    }
                    // NOTE: MUST be scheduled on the UI thread to ensure proper state machine or risk hanging the
                    // UI. This is because the UI must be in the annotating state for the chart when it is called.
                    // Currently we are using the generic completed event to also re-kick off history loading.

                }, m_uiScheduler); // Scheduled on UI thread
            }
            catch (Exception ex)
            {
                // Covers failures while scheduling the load, such as an exception from waiting on
                // the previous task; no completion event is raised for these.
                LogHelper.For(this).ErrorFormat("Exception Loading Chain: \n{0}", ex.ToString());
            }
        }
        /// <summary>
        /// Runs synchronously under the dictionary lock; each symbol either opens a new stream or
        /// adds one to an existing stream's count. An empty sequence returns before taking the
        /// lock.
        /// </summary>
        public void Subscribe(IEnumerable<string> symbols)
        {
            if (symbols.Count() == 0)
                return;
            lock(this._dicSubs)
            {
                foreach( var sym in symbols)
                    subscribe(sym);
            }
            LogHelper.For(this).DebugFormat("Num Opened Streams = {0}", this._dicSubs.Count);
        }

        /// <summary>
        /// Does the same work as Subscribe on a pool task and returns at once. A second task waits
        /// for the first, so a failure shows up only as a logged AggregateException and is never
        /// rethrown to the caller.
        /// </summary>
        public void SubscribeAsync(IEnumerable<string> symbols)
        {
            if (symbols.Count() == 0)
                return;
            var t = Task.Factory.StartNew(() =>
            {
                lock (this._dicSubs)
                {
                    foreach (var sym in symbols)
                        subscribe(sym);
                }
            });

            Task.Factory.StartNew(() =>
            {
                try
                {
                    t.Wait();
                    LogHelper.For(this).DebugFormat("Num Opened Streams = {0}", this._dicSubs.Count);
                }
                catch(AggregateException ex)
                {
                    LogHelper.For(this).Error("Exception in async subscribing symbols",ex);
                }
            });
        }

        /// <summary>
        /// Each symbol drops one reference; a stream closes only when its count reaches zero, and
        /// unknown symbols are ignored.
        /// </summary>
        public void Unsubscribe(IEnumerable<string> symbols)
        {
            if (symbols.Count() == 0)
                return;
            lock (this._dicSubs)
            {
                foreach (var sym in symbols)
                    unsubscribe(sym);
            }
        }
        /// <summary>
        /// Returns a copy of the keys taken under the lock, so the array does not change when
        /// subscriptions change later.
        /// </summary>
        public string[] GetSubscribedSymbols()
        {
            lock (this._dicSubs)
            {
                return this._dicSubs.Keys.ToArray();
            }
        }
        /// <summary>
        /// Closes and removes every stream regardless of reference count, so later Unsubscribe
        /// calls for these symbols find nothing and do nothing.
        /// </summary>
        public void DeleteAllSubscriptions()
        {
            lock (this._dicSubs)
            {
                foreach (var kv in _dicSubs)
                {
                    kv.Value.Close();
                }
                _dicSubs.Clear();
            }
        }
        /// <summary>
        /// Loads one symbol synchronously. An underlying is written directly; an option first
        /// fetches and writes its underlying if the dataset lacks it, because writeOptionQuote only
        /// adds options whose underlying is present.
        /// </summary>
        internal void LoadSymbol(string symbol)
        {
            // Syncronous
            if(string.IsNullOrEmpty(symbol))
            {
                throw new ArgumentException();
            }

            // Throws when the backend returns no quote or reports an error for the symbol, so
            // nothing is written for an invalid symbol.
            Quote quote = querySymbol(symbol);
            CALFieldAccessor qfa = new CALFieldAccessor(quote.Fields);
            
            InstrumentType type = qfa.Type;

            // Add to our canvas and dataset
            if (type.IsUnderlying())
            {
                writeUnderlyingQuote(quote);
            }
            else if(type.IsOption())
            {
                string undSymbol = qfa.UnderlyingSymbol;
                if (dataSet.Instruments.BySymbol(undSymbol) == null)
                {
                    Quote undQuote = querySymbol(undSymbol);
                    this.writeUnderlyingQuote(undQuote);
                }

                writeOptionQuote(quote);
            }
        }
        internal void LoadSymbols(string[] symbols)
        {
            this.loadSymbols(symbols);
        }
        /// <summary>
        /// Returns null when there is no provider or the request fails; an empty result makes First
        /// throw, and that is caught and logged the same way.
        /// </summary>
        internal FullQuote GetFullQuote(string name)
        {
            if (this.mdp == null)
                return null;
            try
            {
                return mdp.GetFullQuote(new string[] { name }).First();
            }
            catch (Exception ex)
            {
                LogHelper.For(this).Error("Exception Getting Full Quote for: " + name, ex);
            }
            return null;
        }

        /// <summary>
        /// Reloads history for the underlyings the dataset associates with the symbol.
        /// </summary>
        internal void LoadHistory(string symbol)
        {
            // Deferred query: it is evaluated against the dataset each time it is enumerated,
            // which happens inside the history task and not here.
            var undies = dataSet.Instruments.UnderlyingsForSymbol(symbol).Select(i => i.Symbol.Value);
            LoadHistory(undies);
        }
        /// <summary>
        /// Returns at once; the task deletes and rebuilds history, then raises LoadHistoryCompleted
        /// whether or not an error occurred.
        /// </summary>
        internal void LoadHistory(IEnumerable<string> symbols)
        {
            var task = Task.Factory.StartNew(() =>
            {
                Exception error = null;
                try
                {
                    // Old records are removed before querying, so a symbol whose bars fail to load
                    // ends up with no history rather than stale rows.
                    deleteHistorySync(symbols);

                    // Asks for 252 one-day bars per symbol.
                    queryHistoryAsync(symbols, 1, ChartResolutionUnit.Day, 252);
                }
                catch (Exception ex)
                {
                    error = ex;
                    LogHelper.For(this).Error("Exception loading history", ex);
                }

                if (LoadHistoryCompleted != null)
                    LoadHistoryCompleted(this, new AsyncCompletedEventArgs(error, false, null));
            });
        }

        /// <summary>
        /// Fetches price bars and option statistics bars for every symbol in parallel, then writes
        /// them from the calling thread. Because the collection is drained only after every fetch
        /// task has ended, the dataset is written by one thread.
        /// </summary>
        private void queryHistoryAsync(IEnumerable<string> symbols,int size, ChartResolutionUnit unit, int barsBack)
        {
            var barsReceived = new BlockingCollection<Tuple<string,
                                                            List<IntradayBar>,
                                                            List<UnderlyingBar>>>();
            var tasks = new List<Task>();

            foreach (var symbol in symbols)
            {

                // Each symbol gets its own long-running task so blocking backend queries do not
                // hold pool threads. A failure of either query is logged at debug level and
                // replaced by an empty list.
                tasks.Add(Task.Factory.StartNew(s =>
                {
                    List<IntradayBar> ibars = null;
                    List<UnderlyingBar> udies = null;

                    try
                    {
                        // The stream is read until the first bar with the Verified flag set, and
                        // that bar ends the sequence. The bars are then sorted by timestamp so
                        // that history indexes run from oldest to newest.
                        ibars = mdp.GetBars<IntradayBar>((string)s, new BarQueryCriteria(size, unit, ChartType.Bar, null, barsBack))
                            .TakeWhile(b => (b.Status & BarStatus.Verified) == 0)
                            .ToEnumerable()
                            .OrderBy(b => b.TimeStamp)
                            .ToList();
                    }
                    catch (Exception hex)
                    {
                        ibars = new List<IntradayBar>();
                        LogHelper.For(this).DebugFormat("Exception in loading history bars for {0}: {1}",s,hex.Message);
                    }
                    try
                    {
                        udies = mdp.GetBars<UnderlyingBar>((string)s, new BarQueryCriteria(size, unit, ChartType.Bar, null, barsBack))
                            .TakeWhile(b => (b.Status & BarStatus.Verified) == 0)
                            .ToEnumerable()
                            .OrderBy(b => b.TimeStamp)
                            .ToList();
                    }
                    catch (Exception uex)
                    {
                        udies = new List<UnderlyingBar>();
                        LogHelper.For(this).DebugFormat("Exception in loading Option Statistics Bars bars for {0}: {1}", s, uex.Message);
                    }

                    // The collection is not bounded, so TryAdd always succeeds here.
                    barsReceived.TryAdd(new Tuple<string, List<IntradayBar>, List<UnderlyingBar>>((string)s, ibars, udies));

                }, symbol, TaskCreationOptions.LongRunning));
            }

            // CompleteAdding runs only after every producer has added its tuple; this lets
            // GetConsumingEnumerable end instead of blocking forever.
            Task.WaitAll(tasks.ToArray());
            barsReceived.CompleteAdding();

            foreach (var kv in barsReceived.GetConsumingEnumerable())
            {
                var symbol = kv.Item1;
                var ibars = kv.Item2;
                var udies = kv.Item3;

                // The index restarts at zero for each symbol and advances for every price bar,
                // including bars that addHistoryItem rejects. For example, closes of 10, 0 and 12
                // give records with indexes 0 and 2.
                int index = 0;

                foreach (var ibar in ibars)
                {
                    // Statistics are matched by exact timestamp. If no bar matches, udie is null
                    // and the record keeps only price fields.
                    var udie = udies.FirstOrDefault(a => a.TimeStamp == ibar.TimeStamp);
                    this.addHistoryItem(ibar, udie, symbol, index++);
                }
            }
        }
        #endregion


        #region Market Data Events
        /// <summary>
        /// The lock is re-entrant, so callers that already hold it can call this safely. The first
        /// subscribe for a symbol opens a stream with RefCnt 1; each later one only increments the
        /// count.
        /// </summary>
        private void subscribe(string symbol)
        {
            lock (this._dicSubs)
            {
                var sub = this.findSubscription(symbol);

                if (sub == null)
                {
                    var newSub = createStream(symbol);
                    this._dicSubs.Add(symbol, newSub);
                }
                else
                {
                    sub.RefCnt++;
                }
            }
        }

        /// <summary>
        /// Pre-decrement: a stream with RefCnt 2 drops to 1 and stays open; at 1 it drops to 0,
        /// closes and leaves the dictionary.
        /// </summary>
        private void unsubscribe(string symbol)
        {
            lock(this._dicSubs)
            {
                var sub = findSubscription(symbol);
                if(sub != null)
                {
                    if (--sub.RefCnt == 0)
                    {
                        sub.Close();
                        _dicSubs.Remove(symbol);
                    }
                }
            }
        }
        /// <summary>
        /// Session lookup or dataset failures are logged and swallowed, so one bad underlying does
        /// not stop a batch load.
        /// </summary>
        private void writeUnderlyingQuote(Quote q)
        {
            CALFieldAccessor qfa = new CALFieldAccessor(q.Fields);
            string symbol = qfa.Symbol;
            InstrumentType type = qfa.Type;

            try
            {
                // Get possible sessions
                TimeSpan SessionOpenUTC = new TimeSpan();
                TimeSpan SessionCloseUTC = new TimeSpan();
                // When the symbol has no sessions, both times stay at zero and are passed on as
                // they are.
                querySessions(symbol, ref SessionOpenUTC, ref SessionCloseUTC);
                // Add to our canvas and dataset
                addUnderlying(q.Fields, SessionOpenUTC, SessionCloseUTC);
            }
            catch(Exception ex)
            {
                LogHelper.For(this).Error("Exception Quote for: " + symbol, ex);
            }
        }

        /// <summary>
        /// Adds the option only if its underlying is already in the dataset; otherwise it logs an
        /// error and writes nothing.
        /// </summary>
        private void writeOptionQuote(Quote q)
        {
            CALFieldAccessor qfa = new CALFieldAccessor(q.Fields);

            string undSymbol = qfa.UnderlyingSymbol;
            if (dataSet.Instruments.BySymbol(undSymbol) != null)
            {
                // Add to our canvas and dataset
                addOption(q.Fields);
            }
            else
            {
                string msg = string.Format("Load Symbols error: Underlying instrument \"{0}\" was not loaded", undSymbol);
                LogHelper.For(this).ErrorFormat(msg);
            }
        }

        /// <summary>
        /// Batch load done in three passes: underlyings are written as they are met and options are
        /// set aside; then the missing underlyings of those options are queried in one request;
        /// only then are the options written, once their underlyings exist.
        /// </summary>
        private void loadSymbols(string[] symbols)
        {
            if (symbols.Length == 0)
                return;

            // List of underlyings, used to check of they are already quoted
            List<string> undSymbols = new List<string>();

            // One backend request for all names; a quote that carries an error is logged and
            // skipped instead of failing the batch.
            IList<Quote> quotes = querySymbols(symbols);
            List<Quote> oquotes = new List<Quote>();

            // Make sure we have underlyings first
            // Because options require them to be present in the canvase dataset
            foreach (Quote q in quotes)
            {
                if (q.Error != null && q.Error.Length > 0)
                {
                    LogHelper.For(this).ErrorFormat("Can't load symbol:" + q.Error);
                    continue;
                }
                CALFieldAccessor qfa = new CALFieldAccessor(q.Fields);
                InstrumentType symbTye = qfa.Type;
                string undSymbol = qfa.Symbol;
                if (symbTye.IsUnderlying())
                {
                    // Since this is really just replacing the whole
                    // chart we can regenerate the whole canvas
                    this.writeUnderlyingQuote(q);
                    // Add to the list of underlyings
                    if (symbTye == InstrumentType.STK || symbTye == InstrumentType.IDX)
                        undSymbols.Add(undSymbol);
                }
                else if (symbTye.IsOption())
                {
                    // Add the option quote to the list
                    oquotes.Add(q);
                }
            }

            // Update options
            // Keeps a list of all underlyings
            List<string> ulines =  new List<string>();
            // Collects each option's underlying that the dataset lacks. An underlying shared by
            // three options is added three times here and queried once after Distinct.
            foreach (Quote oq in oquotes)
            {
                CALFieldAccessor qfa = new CALFieldAccessor(oq.Fields);
                string undSymbol = qfa.UnderlyingSymbol;
                InstrumentType undType = qfa.Type;
                if (String.IsNullOrEmpty(undSymbol))
                {
                    string msg = string.Format("Load Symbols error: Underlying symbol for {0} is empty!!!", oq.Symbol);
                    LogHelper.For(this).ErrorFormat(msg);
                }
                // Since it is not there we need to get it
                if (dataSet.Instruments.BySymbol(undSymbol) == null)
                {
                    // Add the symbol to list of underlyings
                    ulines.Add(undSymbol);
                    if (undType == InstrumentType.STK || undType == InstrumentType.IDX)
                        undSymbols.Add(undSymbol);
                }

            }
            // Retrieve and add the options underlyings
            if (ulines.Count > 0)
            {
                // These underlyings are written before the final option pass, which is what lets
                // writeOptionQuote accept the options.
                var oquotes2 = querySymbols(ulines.Distinct().ToArray());
                foreach (var oq in oquotes2)
                {
                    if (oq.Error != null && oq.Error.Length > 0)
                    {
                        LogHelper.For(this).ErrorFormat("Can't load symbol:" + oq.Error);
                        continue;
                    }
                    CALFieldAccessor qfa = new CALFieldAccessor(oq.Fields);
                    InstrumentType undType = qfa.Type;

                    this.writeUnderlyingQuote(oq);

                    if (undType == InstrumentType.STK || undType == InstrumentType.IDX)
                        undSymbols.Add(oq.Symbol);
                }

            }

            // Finally, update the option values
            foreach (Quote oq in oquotes)
            {
                // An option whose underlying still failed to load is logged and skipped by
                // writeOptionQuote.
                this.writeOptionQuote(oq);
            }
        }
        /// <summary>
        /// Returns null for an unknown symbol. Callers hold the dictionary lock, because
        /// TryGetValue is not safe against concurrent changes.
        /// </summary>
        private SymbolStream findSubscription(string symbol)
        {
            SymbolStream ret;
            if (this._dicSubs.TryGetValue(symbol, out ret))
            {
                return ret;
            }
            return null;
        }
        #endregion
        #region private methods
        // Synchronously Loads optionchain and all underlyings
        //
        private void doLoadChainFromBackendSynch(string symbol, CancellationTokenSource cts)
        {
            // The worker body of a chain load. It checks for cancellation between each backend
            // call and dataset step, so a cancel or timeout stops it at the next check and the
            // existing chain stays as it was until deleteChainSync runs.
            TimeSpan SessionOpenUTC = new TimeSpan();
            TimeSpan SessionCloseUTC = new TimeSpan();
            IEnumerable<SymbolDyn> chain= null;
            // For an internal future root this holds several futures contracts, nearest expiration
            // first; for any other symbol it holds the one quote.
            var quotes = getUnderlyingQuotes(symbol); // get a single quote if not symbol.Index: first quote = symbol
            if (quotes.Count() == 0) // something bad has happened
                return; 
            cts.Token.ThrowIfCancellationRequested();
            // Any per-symbol error aborts the whole load; the message joins all failing symbols
            // and shows the first error text, e.g. "A,B: <first error>".
            var err = quotes.Where(q => !string.IsNullOrEmpty(q.Error));
            if (err.Count() > 0)
            {
                string names = string.Join(",",err.Select(q => q.Symbol));
                throw new Exception(string.Format("{0}: {1}", names, err.First().Error));
            }

            InstrumentType symbType = InstrumentType.Unknown;
            // Only the first quote is examined: an underlying type breaks out of the loop, and
            // anything else throws. symbType then holds that first type.
            foreach (var q in quotes)
            {
                CALFieldAccessor qfa = new CALFieldAccessor(q.Fields);
                symbType = qfa.Type;
                if (symbType.IsUnderlying())
                    break;
                throw new ArgumentException(string.Format("Can't load option chain for \"{0}\": Symbol type ({1}) is not supported", symbol, symbType.GetDescription()));
            }

            cts.Token.ThrowIfCancellationRequested();
            // Assume first is the requested symbol
            var untySymbols = quotes.Select(q => (string)q.Fields[CALField.SYMBOL]);
            
            // Set underlying
            cts.Token.ThrowIfCancellationRequested();

            // Session times come from the first symbol and are applied to every underlying in this
            // load.
            this.querySessions(untySymbols.First(), ref SessionOpenUTC, ref SessionCloseUTC);
            cts.Token.ThrowIfCancellationRequested();
            // get the chain
            InstrumentType symbTypeChain = InstrumentHelper.IsInternalFutureRoot(symbol) ?
                InstrumentType.FUTOPT :
                symbType;
            // An internal future root forces a futures-option lookup, which also switches the
            // request to the actual root inside queryOptionChain.
            chain = queryOptionChain(symbol, symbTypeChain);

            cts.Token.ThrowIfCancellationRequested();

            // Clears the old chain before the new instruments are added; instruments that still
            // have live streams are kept so their updates keep landing.
            deleteChainSync(symbol);
            cts.Token.ThrowIfCancellationRequested();
            if(InstrumentHelper.IsInternalFutureRoot(symbol))
                this.addFutureRoot(symbol);
            // Every contract fetched for a future root is written as an underlying, which
            // addOption needs before it accepts the options.
            foreach (var q in quotes)
            {
                this.addUnderlying(q.Fields, SessionOpenUTC, SessionCloseUTC);
            }
            cts.Token.ThrowIfCancellationRequested();
            addOptionsToDataSet(chain, SessionOpenUTC, SessionCloseUTC);

            // Starts history reload on its own task; the chain load returns without waiting for
            // history.
            LoadHistory(untySymbols);
        }

        // Asynchronous loader of chain and underlyings
        // also handles timeout by running two separate
        // tasks and waiting on the first to complete
        //
        // Task.ContinueWith occurs on UI thread to notify observers was are complete and ready
        // Task.Factory.StartNew allows us to wait in this task, but still called on the LoadChainTimeout
        // thread, so we don't starve the UI thread, class member processing thread or queue.

        private Task<Exception> loadChainFromBackendAsynch(string symbol, CancellationTokenSource cts)
        {
            // The token source is passed only as task state and the worker ignores it, so this
            // task can never be cancelled before it starts. The worker returns its exception as a
            // result instead of throwing it.
            Task<Exception> taskContent = new Task<Exception>((object tsk) =>
            {
                try
                {
                    doLoadChainFromBackendSynch(symbol, cts);
                }
                catch (Exception ex)
                {
                    return ex;
                }
                return null;
            }, cts); // The task running the thread param for the token source 
            // We can create a task whose exception will hold whether we succeeded in completing loading,
            // or whether the thread timed out. It will return a timeout exception in the case of the task
            // completing due to timeout
            Task<Exception> taskResult = Task.Factory.StartNew<Exception>(() =>
            {
                try
                {
                    // Waits on the worker up to Timeout milliseconds. If the worker is still
                    // running, it is cancelled and a TimeoutException is reported while the worker
                    // winds down in the background.
                    if (!taskContent.Wait(this.Timeout)) // Wait for timeout
                    {
                        cts.Cancel(); // Stop the worker
                        return new TimeoutException("Timeout Loading Chain"); // We timed out
                    }
                }
                catch (Exception ex)
                {
                    return ex;
                }
                // The worker ran to completion: its returned exception, or null on success,
                // becomes the result that LoadChain reports.
                return taskContent.Result;
            });
            // The worker is started after the watcher task is scheduled; Wait blocks until the
            // task has both started and finished, so the order does not matter.
            taskContent.Start();

            return taskResult;
        }

        /// <summary>
        /// Deletes option chain for underlying from dataset
        /// </summary>
        private void deleteChain(string underlying)
        {
            var task = Task.Factory.StartNew(() =>
            {
                deleteChainSync(underlying);
            });

            task.Wait();
        }

        /// <summary>
        /// Drops one reference for every option the dataset lists under the underlying and one for
        /// the underlying itself, matching one SubscribeChain call. It does nothing when the
        /// underlying is empty or not loaded.
        /// </summary>
        internal void UnsubscribeChain(string underlying)
        {
            if (string.IsNullOrEmpty(underlying))
            {
                return;
            }
            if (DataSet.Instruments.BySymbol(underlying) == null)
            {
                return;
            }
            var osymb = dataSet.Instruments.OptionSymbolsForUnderlying(underlying);
            foreach (var symb in osymb)
                this.unsubscribe(symb);
            this.unsubscribe(underlying);
        }
        /// <summary>
        /// Subscribes the underlying and all its options in the background. The option list is
        /// taken from the dataset now, so options loaded later are not included.
        /// </summary>
        internal void SubscribeChain(string underlying)
        {
            var ss = dataSet.Instruments.OptionSymbolsForUnderlying(underlying).ToList();
            ss.Add(underlying);
            this.SubscribeAsync(ss);
        }
        /// <summary>
        /// Opens the stream immediately and starts it with one reference for the subscribe call
        /// that created it.
        /// </summary>
        private SymbolStream createStream(string symbol)
        {
            SymbolStream stream = new SymbolStream(symbol, this.UpdateMarketData, this.SetMarketDataError);
            stream.Init(this.mdp);
            stream.Run();

            stream.RefCnt = 1;
            return stream;
        }
        #endregion
        #region syncronous worker methods

        /// <summary>
        /// Deletes option chain for underlying from dataset
        /// </summary>
        private void deleteChainSync(string symbol)
        {

            // Runs under the subscription lock so that no stream can be opened or closed for these
            // instruments while removal is deciding which ones to keep.
            var iOpts = dataSet.Instruments.OptionsForUnderlying(symbol);
            lock (this._dicSubs)
            {
                foreach (IInstrument io in iOpts)
                {
                    // An option with a live subscription stays in the dataset, so its stream still
                    // has an instrument to update.
                    var sub = findSubscription(io.Symbol.Value);
                    if (sub== null)
                        DataSet.Instruments.Remove(io.Symbol.Value);
                }
                var und = dataSet.Instruments.UnderlyingsForSymbol(symbol);

                foreach (IInstrument iu in und)
                {
                    var sub = findSubscription(iu.Symbol.Value);
                    if(sub == null)
                        DataSet.Instruments.Remove(iu.Symbol.Value);
                }
            }
        }

        /// <summary>
        /// Removes all stored history for each underlying before new bars are added.
        /// </summary>
        private void deleteHistorySync(IEnumerable<string> underlyings)
        {
            foreach (var und in underlyings)
                dataSet.History.RemoveHistory(und);
        }

        /// <summary>
        /// Builds one history record from a price bar and an optional statistics bar. Bars with a
        /// non-positive close are rejected and return null. Other failures are rethrown with the
        /// symbol in the message.
        /// </summary>
        private HistoryRecord addHistoryItem(IntradayBar ibar, UnderlyingBar ubar, string underlier, int index)
        {
            // Filter bad bars
            if (ibar.Close <= 0)
            {
                return null;
            }

            try
            {
                HistoryRecord iHist = new HistoryRecord();

                iHist.HR_Barindex.Value = index;
                iHist.HR_Symbol.Value = underlier;
                iHist.HR_TimeStamp.Value = ibar.TimeStamp;
                iHist.HR_Close.Value = Convert.ToDouble(ibar.Close);
                iHist.HR_High.Value = Convert.ToDouble(ibar.High);
                iHist.HR_Low.Value = Convert.ToDouble(ibar.Low);
                iHist.HR_Open.Value = Convert.ToDouble(ibar.Open);
                // Null when no statistics bar matched the timestamp; the option statistics fields
                // are then left unset.
                if (ubar is UnderlyingBar)
                {
                    iHist.HR_CallOpenInterest.Value = ubar.CallOpenInterest;
                    iHist.HR_CallVolume.Value = ubar.CallVolume;
                    iHist.HR_ImpliedVolatility.Value = Convert.ToDouble(ubar.ImpliedVolatility);
                    iHist.HR_PutOpenInterest.Value = ubar.PutOpenInterest;
                    iHist.HR_PutVolume.Value = ubar.PutVolume;
                }

                dataSet.History.Add(iHist);

                return iHist;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to add history item {0}: {1}", underlier, ex.Message));
            }
        }

        // This function requests option chain from the backend
        private IEnumerable<SymbolDyn> queryOptionChain(string symbol, InstrumentType symbType)
        {

            try
            {
                // Stocks and indexes request maxExpirationsToLoad (99). Futures request four times
                // MaxFuturesLoad, so the default of 9 futures gives 36 expirations.
                var expirations = this.maxExpirationsToLoad;
                if (symbType == InstrumentType.FUT ||
                    symbType == InstrumentType.FUTOPT)
                {
                    expirations = this._proximityOnFutures*4;

                }
                // Create Lookup Criteria parameter for CAL request
                SymbolLookupCriteria symbLC = SymbolLookupCriteria.CreateOptionChain(
                    this.LoadMiniOptions? OptionChainMask.Expiration | OptionChainMask.Strike : OptionChainMask.Expiration, OptionType.All,
                    expirations,
                    null, null,
                    maxStrikesToLoad,
                    null, null, false, false, CALFieldAccessor.CALFieldsOptions);

                // Set SymbolcCategory
                if (symbType == InstrumentType.STK)
                {
                    symbLC.Category = SymbolCategory.StockOption;
                }
                else if (symbType == InstrumentType.IDX)
                {
                    symbLC.Category = SymbolCategory.IndexOption;
                }
                else if (symbType == InstrumentType.FUT)
                {
                    symbLC.Category = SymbolCategory.FuturesOption;
                    symbLC.Filter = LookupFilter.Full;
                }
                else if (symbType == InstrumentType.FUTOPT)
                {
                    // The internal root is replaced by the actual futures root before the lookup,
                    // since the backend is queried by that root.
                    symbol = InstrumentHelper.GetActualFutureRoot(symbol);
                    symbLC.Category = SymbolCategory.FuturesOption;
                    symbLC.Filter = LookupFilter.Full; 
                }
                // Failures are rethrown with the symbol in the message; for a future root that is
                // the actual root.
                return this.symDataProvider.SymbolLookupDyn(symbol, symbLC);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to load chain {0}: {1}", symbol, ex.Message));
            }
        }


        /// <summary>
        /// Requests the full field set for all names in one call.
        /// </summary>
        private IList<Quote> querySymbols(string[] names)
        {
                // Query for all the underlyings
            return mdp.GetQuote(new QuoteQueryCriteria(CALFieldAccessor.CALFields), names);
        }
        // This function requests single underlying
        private Quote querySymbol(string name)
        {

            // Throws when nothing comes back or when the first quote carries an error, so callers
            // get a usable quote or an exception.
            IList<Quote> uquotes = querySymbols(new string[] { name });

            if (uquotes.Count == 0)
            {
                throw new Exception(string.Format("Failed to load symbol {0}", name));
            }

            Quote uquote = uquotes[0];

            if (!String.IsNullOrEmpty(uquote.Error))
            {
                throw new Exception(string.Format("{0}: {1}", name, uquote.Error));
            }

            return uquote;
        }

        // This function requests session info from the backend
        private void querySessions(string name, ref TimeSpan SessionOpenUTC, ref TimeSpan SessionCloseUTC)
        {
            try
            {
                // Only the first session is used. Open is Hour:Minutes and close is open plus
                // Duration minutes: hour 9, minutes 30 and duration 390 give 09:30 to 16:00.
                SessionCollection Sessions = mdp.GetTradingSessions(name);

                foreach (Session s in Sessions)
                {
                    SessionOpenUTC = new System.TimeSpan(s.Hour, s.Minutes, 0);
                    SessionCloseUTC = SessionOpenUTC + new TimeSpan(0, s.Duration, 0);
                    break;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to load sessions for symbol {0}: {1}", name, ex.Message));
            }
        }
        #endregion
        #region software events
        /// <summary>
        /// Called on the stream's notification thread for each quote. Symbols no longer in the
        /// dataset are ignored, and each field is cast to the dataset's numeric type.
        /// </summary>
        private void UpdateMarketData(FullQuote q)
        {
            IInstrument iInstr = dataSet.Instruments.BySymbol(q.Symbol);
            if (iInstr == null)
            {
                return;
            }
            iInstr.Ask.Value = (double)q.Ask;
            iInstr.Bid.Value = (double)q.Bid;
            iInstr.AskSize.Value = (int)q.AskSize;
            iInstr.BidSize.Value = (int)q.BidSize;
            iInstr.Last.Value = (double)q.Last;
            iInstr.NetChg.Value = (double)q.NetChange;
            iInstr.High.Value = (double)q.High;
            iInstr.Low.Value = (double)q.Low;
            iInstr.High52Wk.Value = (double)q.High52Week;
            iInstr.Low52Wk.Value = (double)q.Low52Week;
            iInstr.NetChgPct.Value = (double)q.NetChangePct;
            iInstr.PrevVolume.Value = (double)q.PreviousVolume;
            iInstr.Volume.Value = (int)q.Volume;
            iInstr.Close.Value = (double)q.Close;
            iInstr.PrevClose.Value = (double)q.PreviousClose;
            iInstr.Open.Value = (double)q.Open;
            iInstr.OpIntst.Value = q.DailyOpenInterest;            
        }

        /// <summary>
        /// Called when a stream reports an error; the same error object is attached to every
        /// streamed field so each field shows it.
        /// </summary>
        private void SetMarketDataError(string symbol, object err)
        {
            IInstrument iInstr = dataSet.Instruments.BySymbol(symbol);
            if (iInstr == null)
            {
                return;
            }
            iInstr.Ask.Error = err;
            iInstr.Bid.Error = err;
            iInstr.AskSize.Error = err;
            iInstr.BidSize.Error = err;
            iInstr.Last.Error = err;
            iInstr.NetChg.Error = err;
            iInstr.High.Error = err;
            iInstr.Low.Error = err;
            iInstr.High52Wk.Error = err;
            iInstr.Low52Wk.Error = err;
            iInstr.NetChgPct.Error = err;
            iInstr.PrevVolume.Error = err;
            iInstr.Volume.Error = err;
            iInstr.Close.Error = err;
            iInstr.PrevClose.Error = err;
            iInstr.Open.Error = err;
            iInstr.OpIntst.Error = err;                        
        }

        private void ClearMarketData(string Symbol)
        {
            IInstrument iInstr = dataSet.Instruments.BySymbol(Symbol);
            if (iInstr == null)
            {
                return;
            }
            iInstr.Ask.Empty = true;
            iInstr.Bid.Empty = true;
            iInstr.AskSize.Empty = true;
            iInstr.BidSize.Empty = true;
            iInstr.Last.Empty = true;
            iInstr.NetChg.Empty = true;
            iInstr.High.Empty = true;
            iInstr.Low.Empty = true;
            iInstr.High52Wk.Empty = true;
            iInstr.Low52Wk.Empty = true;
            iInstr.NetChgPct.Empty = true;
            iInstr.PrevVolume.Empty = true;
            iInstr.Volume.Empty = true;
            iInstr.Close.Empty = true;
            iInstr.PrevClose.Empty = true;
            iInstr.PutVol.Empty = true;
            iInstr.CallVol.Empty = true;
            iInstr.Open.Empty = true;
            iInstr.OpIntst.Empty = true;
        }
        private bool isLoaded(string symbol)
        {
            if (dataSet.Instruments.BySymbol(symbol) != null)
                return true;
            return false;
        }
        #endregion
        #region Private methods used in separate thread

        /// <summary>
        /// Skips strikes below 1 whose symbol contains "0.". countOpts counts every option passed
        /// to addOption, and countWrongOpts counts those rejected because their underlying is
        /// missing.
        /// </summary>
        private void addOptionsToDataSet(IEnumerable<SymbolDyn> chain, TimeSpan SessionOpenUTC, TimeSpan SessionCloseUTC)
        {
            try
            {
                int countOpts = 0;
                int countWrongOpts = 0;
                // add options
                foreach (var symb in chain)
                {
                    string sss = (string)symb.Fields[CALField.SYMBOL];
                    if (decimal.ToDouble((decimal)symb.Fields[CALField.STRIKE]) < 1 && sss.Contains("0."))
                    {
                        continue;
                    }
                    var option = this.addOption(symb.Fields);
                    if (option == null) 
                        countWrongOpts++;

                    countOpts++;

                }
                LogHelper.For(typeof(Engine)).InfoFormat("Loaded {0} Options, discarded {1}", countOpts, countWrongOpts);
                
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to retrieve option chain : {0}", ex.Message));
            }
        }

        /// <summary>
        /// Inserts future root to instruments
        /// </summary>
        private IInstrument addFutureRoot(string froot)
        {
            // Upper-cased so the lookup matches symbols stored by addUnderlying and addOption. An
            // existing instrument is updated in place, and a new one is added only at the end,
            // after all its fields are set.
            var chainSymbol = froot.ToUpper();
            IInstrument iInstr = dataSet.Instruments.BySymbol(chainSymbol);

            bool exists = iInstr != null;

            try
            {
                if (!exists)
                {
                    iInstr = new OptionsCache.Instrument(dataSet.Instruments);
                }

                iInstr.Symbol.Value = chainSymbol;
                iInstr.Type.Value = InstrumentType.FUTOPT;
                iInstr.UnderlyingSymbol.Value = chainSymbol;

                if (!exists)
                    dataSet.Instruments.Add(iInstr);

                return iInstr;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to insert Future Option Root {0}: {1}", chainSymbol, ex.Message));
            }
        }

        /// <summary>
        /// Inserts underlying to intstruments
        /// </summary>
        private IInstrument addUnderlying(Dictionary<CALField, object> Fields, TimeSpan SessionOpenUTC, TimeSpan SessionCloseUTC)
        {
            // Creates or updates the instrument from quote fields, keyed by the upper-case symbol.
            // The underlying's symbol is set to itself so that chain lookups by underlying find
            // it.
            CALFieldAccessor qfa = new CALFieldAccessor(Fields);
            string chainSymbol = qfa.Symbol.ToUpper();
            InstrumentType type = qfa.Type;

            IInstrument iInstr = dataSet.Instruments.BySymbol(chainSymbol);
                
            bool exists = iInstr != null;

            try
            {
                if (!exists)
                {
                    iInstr = new OptionsCache.Instrument(dataSet.Instruments);
                }

                iInstr.Symbol.Value = chainSymbol;

                iInstr.Type.Value = type;
                iInstr.UnderlyingSymbol.Value = chainSymbol;
                iInstr.Root.Value = qfa.Root.ToUpper();
                iInstr.MinMove.Value = qfa.MinMove;
                iInstr.BaseCode.Value = qfa.BaseCode;
                iInstr.Description.Value = qfa.DescriptionEx;
                iInstr.ExchangeTimeOffset.Value = qfa.ExchangeTimeOffset;
                // Session times are converted to local times on today's date using the exchange
                // offset from the same quote.
                iInstr.Session1Open.Value = DateTimeHelper.GetSettlementInLocalTime(DateTime.Now.Date, SessionOpenUTC, qfa.ExchangeTimeOffset);
                iInstr.Session1Close.Value = DateTimeHelper.GetSettlementInLocalTime(DateTime.Now.Date, SessionCloseUTC, qfa.ExchangeTimeOffset);
                iInstr.LocalTimeOffset.Value = qfa.LocalTimeOffset;
                iInstr.MinutesDelayed.Value = qfa.MinutesDelayed;
                iInstr.Beta.Value = qfa.Beta;

                // Futures get expiration and settlement data. GetOptionEndOfTrade is handed this
                // instrument, so its session close and exchange offset must already be set above.
                if (iInstr.IsFuture())
                {
                    iInstr.Expiration.Value = qfa.Expiration.Date;
                    iInstr.AmPmSettle.Value = qfa.AmPmSettle;
                    iInstr.ContractSize.Value = qfa.ContractSize;
                    iInstr.EndTradingTime.Value = GetOptionEndOfTrade(qfa, iInstr);
                }
                else
                {
                    // Any underlying that is not a future has a contract size of 1.
                    iInstr.ContractSize.Value = 1;
                }
                AddMarketDataFields(qfa, iInstr);

                if (!exists)
                    dataSet.Instruments.Add(iInstr);

                return iInstr;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to insert underlying {0}: {1}", chainSymbol, ex.Message));
            }
        }

        /// <summary>
        /// Inserts option to intstruments
        /// </summary>
        private IInstrument addOption(Dictionary<CALField, object> Fields)
        {
            // Returns null when the underlying is not in the dataset, so nothing is added;
            // addOptionsToDataSet counts such options as discarded.
            CALFieldAccessor qfa = new CALFieldAccessor(Fields);
            string chainSymbol = qfa.Symbol.ToUpper();

            try
            {
                IInstrument iInstr = dataSet.Instruments.BySymbol(chainSymbol);
                bool exists = iInstr != null;
                string underlying = qfa.UnderlyingSymbol.ToUpper();


                // Make sure the underlying exists
                IInstrument iUnderlying = dataSet.Instruments.BySymbol(underlying);
                if (iUnderlying == null)
                {
                    return null;
                }

                if (!exists)
                {
                    iInstr = new OptionsCache.Instrument(dataSet.Instruments);
                }

                iInstr.Symbol.Value = chainSymbol;

                iInstr.Type.Value = qfa.Type;
                iInstr.UnderlyingSymbol.Value = underlying;
                iInstr.Root.Value = qfa.Root.ToUpper();
                iInstr.MinMove.Value = qfa.MinMove;
                iInstr.BaseCode.Value = qfa.BaseCode;
                iInstr.OptType.Value = qfa.OptType;
                iInstr.Expiration.Value = qfa.Expiration.Date;
                iInstr.Strike.Value = qfa.Strike;
                iInstr.ExpirType.Value = qfa.ExpirType;
                iInstr.ExpirStyle.Value = qfa.ExpirStyle;
                iInstr.AmPmSettle.Value = qfa.AmPmSettle;
                iInstr.ContractSize.Value = qfa.ContractSize;

                // The end of trading uses the underlying's session close and exchange offset, so
                // the underlying must have been written first.
                iInstr.EndTradingTime.Value = GetOptionEndOfTrade(qfa, iUnderlying);
                iInstr.Deliverable.Value = qfa.Deliverable;
                iInstr.MiniOption.Value = qfa.IsMiniOption;

                AddMarketDataFields(qfa, iInstr);

                if (!exists)
                    dataSet.Instruments.Add(iInstr);


                return iInstr;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failed to insert option {0}: {1}", chainSymbol, ex.Message));
            }
        }


        /// <summary>
        /// Copies the quote's market fields onto the instrument. Only options receive open interest
        /// here.
        /// </summary>
        private void AddMarketDataFields(CALFieldAccessor fa, IInstrument instr)
        {
            instr.Ask.Value = fa.Ask;
            instr.Bid.Value = fa.Bid;
            instr.AskSize.Value = fa.AskSize;
            instr.BidSize.Value = fa.BidSize;
            instr.Last.Value = fa.Last;
            instr.High.Value = fa.High;
            instr.Low.Value = fa.Low;
            instr.Close.Value = fa.Close;
            instr.PrevClose.Value = fa.PrevClose;
            instr.Volume.Value = fa.Volume;
            instr.PrevVolume.Value = fa.PrevVolume;
            instr.PrevClose.Value = fa.PrevClose;
            instr.Open.Value = fa.Open;
            instr.NetChg.Value = fa.NetChg;
            instr.NetChgPct.Value = fa.NetChgPct;
            instr.High52Wk.Value = fa.High52Wk;
            instr.Low52Wk.Value = fa.Low52Wk;
            instr.PutVol.Value = fa.PutVol;
            instr.CallVol.Value = fa.CallVol;

            if (instr.IsOption())
            {
                instr.OpIntst.Value = fa.OpIntst;
            }
        }

        /// <summary>
        /// Returns end of trade of option serie
        /// </summary>
        /// <param name="fa"></param>
        /// <param name="iUnderlying"></param>
        /// 
        /// <returns></returns>
        private DateTime GetOptionEndOfTrade(CALFieldAccessor fa, IInstrument iUnderlying)
        {
            // The settlement day is the expiration date, moved one day earlier for PM settlement
            // and then rolled back to Friday from a weekend. A PM-settled Monday expiry becomes
            // Sunday and then Friday; an AM Saturday expiry becomes Friday.
            DateTime settle = fa.Expiration.Date;
            if (fa.AmPmSettle == AmPmSettled.Pm)
            {
                settle = settle.AddDays(-1);
            }
            if (settle.DayOfWeek ==  DayOfWeek.Saturday)
            {
                settle = settle.AddDays(-1);
            }
            else if (settle.DayOfWeek == DayOfWeek.Sunday)
            {
                settle = settle.AddDays(-2);
            }
            // Get settlements time
            DateTime ss = DateTimeHelper.LocalToExchangeTime(iUnderlying.Session1Close.Value, iUnderlying.ExchangeTimeOffset.Value);
            // The underlying's local session close is turned into exchange time, its time of day
            // is added to the settlement date, and the sum is converted back to local time.
            return DateTimeHelper.ExchangeTimeToLocalTime(settle + ss.TimeOfDay, iUnderlying.ExchangeTimeOffset.Value);

        }

        /// <summary>
        /// Resolves the symbols whose quotes serve as underlyings for a chain. An internal future
        /// root expands to the nearest futures contracts, and anything else is quoted as it is.
        /// </summary>
        private IEnumerable<Quote> getUnderlyingQuotes(string symbol)
        {
            string[] names;
            if (InstrumentHelper.IsInternalFutureRoot(symbol))
            {
                string realFuture = InstrumentHelper.GetActualFutureRoot(symbol);
                // Requests the futures contracts under the actual root with only symbol and
                // expiration fields, enough to sort and pick names.
                var slc = SymbolLookupCriteria.CreateOptionChain(OptionChainMask.None, OptionType.All, 999, null, null, 999, null, null);
                slc.Category = SymbolCategory.Future;
                slc.Filter = LookupFilter.Full;
                slc.Fields = new CALField[] { CALField.SYMBOL, CALField.EXPIRATION};

                IEnumerable<SymbolDyn> query = symDataProvider.SymbolLookupDyn(realFuture, slc);
                // Sorting by expiration puts the nearest contract first, so Take below keeps the
                // front months.
                var qfut = from q in query
                                orderby (DateTime)q.Fields[CALField.EXPIRATION]
                                select (string)q.Fields[CALField.SYMBOL];

                // Empty names and names containing a dot are dropped, duplicates are removed, and
                // at most MaxFuturesLoad are kept; with the default of 9, twelve listed contracts
                // give the nine nearest.
                names = (from qs in qfut
                                 where !string.IsNullOrEmpty(qs) && !qs.Contains('.')
                                 select qs).Distinct().Take(_proximityOnFutures).ToArray();

                // No usable contracts makes the chain load fail with a message naming the symbol.
                if (names.Length == 0)
                {
                    throw new ArgumentException(string.Format("\"{0}\": No Futures Data Available", symbol));
                }
            }
            else
            {
                names = new string[] { symbol };
            }
            // Query for all the underlyings
            return querySymbols(names);
        }
        #endregion
        #region unused
        private IEnumerable<SymbolDyn> doSymbolLookup(
            string Root, 
            InstrumentType category,
            SearchOptionsTypeMask mask = SearchOptionsTypeMask.Expiration, 
            SearchOptionsPutCallMask otype = SearchOptionsPutCallMask.PutCall,
            int? expirations = null,
            DateTime? expDateBelow = null,
            DateTime? expDateAbove = null,
            int? strikes = null, 
            int? strikesBelow = null,
            int? strikesAbove = null,
            LookupFilter filter = LookupFilter.None,
            CALField[] fields = null)
        {


            SymbolCategory scat = SymbolCategory.None;

            if(category == InstrumentType.STK)
            {
                scat = SymbolCategory.StockOption;
            }
            else if(category == InstrumentType.IDX)
            {
                scat = SymbolCategory.IndexOption;
            }
            else if (category == InstrumentType.ETF)
            {
                scat = SymbolCategory.ETF;
            }
            else if (category == InstrumentType.FUTOPT)
            {
                scat = SymbolCategory.FuturesOption;
            }
            else if (category == InstrumentType.FUT)
            {
                scat = SymbolCategory.Future;
            }

            OptionType ostype = (OptionType)otype;
            SymbolLookupCriteria slc = SymbolLookupCriteria.CreateOptionChain(mask, ostype, expirations,
                                                                                expDateBelow, expDateAbove,
                                                                                strikes, strikesBelow, strikesAbove,
                                                                                false, false, fields);
            slc.Category = scat;
            return symDataProvider.SymbolLookupDyn(Root, slc);
        }
        #endregion

        /// <summary>
        /// One streaming subscription for a symbol: Init builds the observable, Run subscribes to
        /// it, and Close disposes the subscription but keeps the observable so Run can resubscribe
        /// later. RefCnt is maintained by the owning wrapper.
        /// </summary>
        private class SymbolStream
        {
            IObservable<FullQuote> streamQuery = null;
            string symbol = null;
            onquote quoteHandler = null;
            onerror errorHandler = null;
            IDisposable stream = null;

            int refCnt = 0;
            public int RefCnt { get { return this.refCnt; } set { this.refCnt = value; } }
            /// <summary>
            /// CTOR
            /// </summary>
            /// <param name="symbol"></param>
            /// <param name="oq"></param>
            /// <param name="oe"></param>
            public SymbolStream(string symbol, onquote oq, onerror oe)
            {
                this.symbol = symbol;
                quoteHandler = oq;
                errorHandler = oe;
            }

            /// <summary>
            /// Delegate types for events in which this class communicates
            /// </summary>
            public delegate void onerror(string symbol, object err);
            public delegate void onquote(FullQuote q);

            /// <summary>
            /// Does nothing when the symbol or the quote handler is missing, leaving the query null
            /// so that Run also does nothing.
            /// </summary>
            public void Init(IMarketDataProvider2 mdp)
            {
                if (symbol == null || quoteHandler == null)
                    return; // If we're being reset, we need to exit and not reinit
                // We use fullquotes because we access the fullquote fields and
                // the regular quotes don't contain these fields
                streamQuery = mdp.GetFullQuoteStream(new string[] { symbol });
            }
            /// <summary>
            /// This actually begins the request
            /// </summary>
            public void Run()
            {
                // Each call subscribes to the stored observable. Quotes and errors go to the
                // handlers on the provider's thread, and completion is ignored.
                if (streamQuery == null)
                    return;
                // Subscribe initiates the call
                // Result gets posted on separate thread
                stream = streamQuery.Subscribe(
                    q => quoteHandler(q),
                    ex => errorHandler(symbol, ex),
                    () => { }
                   );
            }

            /// <summary>
            /// Safe to call repeatedly; the subscription is released once and the reference is
            /// cleared.
            /// </summary>
            public void Close()
            {
                if(stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }
            /// <summary>
            /// This allows us to resubscribe after a backend error (dropped pipe or refused connection)
            /// </summary>
            private void handleReset()
            {
                Run();
            }
        }
        /// <summary>
        /// Signature of the ConnectionStatus event, which carries the new status pushed by the
        /// connection.
        /// </summary>
        public delegate void ConnectionStatusEventHandler(object sender, CAL.ConnectionStatus status);
    }
}
