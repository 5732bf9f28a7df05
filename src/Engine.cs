/*
 * Engine ties one market data wrapper to a group of calculators that all read the wrapper's data
 * set, and exposes them as an instrument provider, a chain loader and a volatility-average
 * provider. Chain requests go to the wrapper. When a load completes, the type of its user state
 * decides whether it was a front load, which changes LoadedSymbol, swaps option subscriptions and
 * starts a background core calculation, or a back load, which only raises an event. A loaded chain
 * counts as cached for 20 minutes after its LoadTime. A timer thread drives the calculators'
 * periodic Tick calls, and static spread-calculator events are turned into subscribe and
 * unsubscribe calls. Dispose stops the timer, detaches those static handlers and disposes the
 * wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using System.Threading.Tasks;
using TradeStation.MarketData.Interop;
using AnalyzerInterface.Contract;

namespace MarketDataEngine
{
    /// <summary>
    /// Setting properties mostly forward values to the wrapper or fan them out to several
    /// calculators, so the engine keeps little state of its own.
    /// </summary>
    public class Engine : IInstrumentProvider, IChainLoader, IVolatilityAverageProvider, IDisposable
    {
        /// <summary>
        /// Kept here because the search engine and the calculators only receive a copy of the value
        /// when the setter runs.
        /// </summary>
        private int _proximityOnStrikes;
        private int _numExpirations;

        /// <summary>
        /// Holds the data set, connection status, loaded symbol and subscriptions; every calculator
        /// built in the constructor works on its DataSet.
        /// </summary>
        private MarketDataWrapper wrapper;
        /// <summary>
        /// Its OnTimer event calls m_thread_OnTimer, which is the only periodic driver of
        /// calculator ticks in this class.
        /// </summary>
        private MarketDataThread  m_thread;

        private CoreCalculator        m_coreCalc;
        private VIXCalculator         m_vixCalc;
        private HistoricalVolatilityCalculator m_histVolCalc;
        private GraphCalculator          m_graphCalc;
        private InterestRateCalculator m_irateCalc;

        /// <summary>
        /// Captured in the constructor and used to raise asynchronous graph results and wrapper
        /// callbacks on the constructing thread's context.
        /// </summary>
        private TaskScheduler          m_uiScheduler;

        public event EngineConnectionStatusEventHandler ConnectionStatus;
        public delegate void GraphCompletedEventHandler(object sender, GraphCompletedEventArgs e);
        public event GraphCompletedEventHandler GraphCompleted;

        private ISearchEngine          _search;
        private BetaWeightingCalculator _betaCalc;
        private OptionsStatisticsCalculator _optStatsCalc;

        public string LoadedSymbol { get { return wrapper.LoadedSymbol; } set { wrapper.LoadedSymbol = value; } }
        /// <summary>
        /// The getter reads only the core calculator, while the setter writes the graph, core and
        /// VIX calculators; the historical-volatility and interest-rate calculators are not
        /// touched.
        /// </summary>
        public double InterestRate { get { return m_coreCalc.InterestRate; } set { m_graphCalc.InterestRate = value; m_coreCalc.InterestRate = value; m_vixCalc.InterestRate = value; } }
        public int TimerInterval { get { return m_thread.TimerInterval; } set { m_thread.TimerInterval = value; } }
        public PricingModelId Model {
            get { return m_coreCalc.Model; }
            set
            {
                // Core and graph calculators and the search engine must agree on the pricing
                // model, so all three are set together.
                m_graphCalc.Model = m_coreCalc.Model = value;
                _search.Model = value;
            }
        }
        public int ProximityOnStrikes { 
            get { return _proximityOnStrikes;}
            // Also pushed to the search engine, and the historical, VIX and core calculators are
            // reset so they are recomputed with the new value.
            set { _proximityOnStrikes = value; _search.ProximityOnStrikes = value; ResetAllCalcs(); }
        }
        public int NumExpirations { 
            get { return _numExpirations;}
            set { _numExpirations = value; _search.NumExpirations = value; ResetAllCalcs(); }
        }
        public int BarsBack { 
            get { return wrapper.BarsBack; }
            // Does nothing when the value is unchanged; for example, setting 50 while BarsBack is
            // already 50 causes no reset. The historical calculator is only reset when a symbol is
            // loaded.
            set { if (wrapper.BarsBack != value) { wrapper.BarsBack = m_histVolCalc.BarsBack = value; if (!string.IsNullOrEmpty(LoadedSymbol)) m_histVolCalc.Reset(); } }
        }
        public int MaxFuturesLoad { 
            get { return wrapper.MaxFuturesLoad; }
            // Raising the limit first expires the futures lease so those chains are loaded again
            // from the backend on the next request; lowering it only stores the new value.
            set { if (wrapper.MaxFuturesLoad < value) ExpireFuturesLease(); wrapper.MaxFuturesLoad = value; }
        }
        public IVolatilityStrategy VolatilityStrategy { 
            get { return GraphCalculator.VolatilityStrategy; }
            // The getter reads the graph calculator's strategy, while the setter writes both the
            // graph and the core calculator.
            set { GraphCalculator.VolatilityStrategy = value; this.CoreCalculator.VolatilityStrategy = value; }
        }
        public int Timeout { get { return wrapper.Timeout; } set { wrapper.Timeout = value; } }
        /// <summary>
        /// Converted from the wrapper's status by numeric value.
        /// </summary>
        public EngineConnectionStatus CurrentConnectionStatus { get { return (EngineConnectionStatus)wrapper.CurrentConnectionStatus; } }
        public GraphCalculator GraphCalculator { get { return m_graphCalc; } }
        public CoreCalculator CoreCalculator { get { return m_coreCalc; } }

        public InterestRateCalculator RateCalculator { get { return m_irateCalc; } }
        public ISearchEngine Search { get { return _search; } }
        public IInstrumentsDataSet DataSet { get { return wrapper.DataSet; } }
        public ISymbolSearchProvider SymbolSearchProvider { get { return wrapper; } }
        public IBetaWeightingProvider BetaWeightCalculator { get { return _betaCalc; } }
        public IOptionsStatisticsCalculator StatisticsCalculator { get { return _optStatsCalc; } }

        /// <summary>
        /// Must run on a thread that has a SynchronizationContext, because
        /// TaskScheduler.FromCurrentSynchronizationContext throws InvalidOperationException when
        /// there is none.
        /// </summary>
        public Engine(CALMarketDataProvider mdp, IInstrumentsDataSet ds)
        {
            m_uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            wrapper = new MarketDataWrapper(mdp, ds);
            // Wrapper events are wired before any calculator exists; the handlers use the
            // calculator fields.
            wrapper.LoadChainCompleted += new System.ComponentModel.AsyncCompletedEventHandler(wrapper_LoadChainCompleted);
            wrapper.LoadHistoryCompleted += new System.ComponentModel.AsyncCompletedEventHandler(wrapper_LoadHistoryCompleted);

            wrapper.ConnectionStatus += new MarketDataWrapper.ConnectionStatusEventHandler(wrapper_ConnectionStatus);
            wrapper.UIScheduler = m_uiScheduler;

            m_coreCalc = new CoreCalculator(wrapper.DataSet);
            m_vixCalc = new VIXCalculator(wrapper.DataSet);
            m_histVolCalc = new HistoricalVolatilityCalculator(wrapper.DataSet);
            m_graphCalc = new GraphCalculator(wrapper.DataSet);
            m_irateCalc = new InterestRateCalculator(wrapper);
            // The search engine and the beta calculator receive the engine itself rather than the
            // data set, so they work through its public members.
            _search = new SpreadSearch(this);
            _betaCalc = new BetaWeightingCalculator(this);
            _optStatsCalc = new OptionsStatisticsCalculator(wrapper.DataSet);

            // These are static events, so each handler keeps this engine referenced until Dispose
            // removes it.
            MarketDataSpreadCalculator.SpreadAdded += new SpreadEventHandler(MarketDataSpreadCalculator_SpreadAdded);
            MarketDataSpreadCalculator.SpreadRemoving += new SpreadEventHandler(MarketDataSpreadCalculator_SpreadRemoving);
            MarketDataSpreadCalculator.AllSpreadsRemoving += new SpreadsEventHandler(MarketDataSpreadCalculator_AllSpreadsRemoving);
            MarketDataSpreadCalculator.SubscribeAllSymbols += new SpreadsEventHandler(MarketDataSpreadCalculator_SubscribeAllSymbols);
            MarketDataSpreadCalculator.UnsubscribeAllSymbols += new SpreadsEventHandler(MarketDataSpreadCalculator_UnsubscribeAllSymbols);

            m_thread = new MarketDataThread();
            m_thread.OnTimer += new MarketDataThread.OnTimerDelegate(m_thread_OnTimer);

        }

        /// <summary>
        /// Newly loaded history makes the historical-volatility results stale, so only that
        /// calculator is reset.
        /// </summary>
        private void wrapper_LoadHistoryCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            m_histVolCalc.Reset();
        }

        /// <summary>
        /// Resets only the historical, VIX and core calculators. The graph calculator is not reset
        /// here, and the options-statistics calculator is reset separately by switchToLoadedSymbol.
        /// </summary>
        public void ResetAllCalcs()
        {
            m_histVolCalc.Reset();
            m_vixCalc.Reset();
            m_coreCalc.Reset();
        }

        public virtual double GetAverage(IInstrument o)
        {
            return _optStatsCalc.GetAverage(o);
        }

        public virtual double GetAverage(double endDate)
        {
            return _optStatsCalc.GetAverage(endDate);
        }


        #region IInstrumentProvider Members
        /// <summary>
        /// True as soon as the instrument exists in the data set, whatever its chain's age; use
        /// IsChainLoaded to check whether the chain is still fresh.
        /// </summary>
        public bool IsLoaded(string symbol)
        {
            return wrapper.DataSet.Instruments.BySymbol(symbol) != null;
        }

        /// <summary>
        /// Asks the wrapper to load a missing symbol, then looks it up again and returns whatever
        /// that second lookup finds. A load failure is logged and passed on to the caller.
        /// </summary>
        public IInstrument GetInstrument(string symbol)
        {
            if (wrapper.DataSet.Instruments.BySymbol(symbol) == null)
            {
                try
                {
                    wrapper.LoadSymbol(symbol);
                }
                catch (System.Exception e)
                {
                    LogHelper.For(this).Error("FAILED TO LOAD SYMBOL: " + symbol, e);
                    throw e;
                }
            }

            return wrapper.DataSet.Instruments.BySymbol(symbol);
        }

        /// <summary>
        /// Does nothing when offline or when the array is empty, and requests only symbols not
        /// already in the data set. For example, ["A","B"] with A present calls LoadSymbols(["B"]).
        /// Errors are logged and not passed on.
        /// </summary>
        public void LoadInstruments(string[] symbols)
        {
            if (this.wrapper.CurrentConnectionStatus != TradeStation.MarketData.Interop.CAL.ConnectionStatus.Online ||
                symbols.Length == 0)
                return;

            List<string> toLoad = new List<string>();
            foreach (string symbol in symbols)
            {
                if (wrapper.DataSet.Instruments.BySymbol(symbol) == null)
                {
                    toLoad.Add(symbol);
                }
            }

            if (toLoad.Count == 0)
                return;
            
            try
            {
                wrapper.LoadSymbols(toLoad.ToArray());
            }
            catch (System.Exception e)
            {
                LogHelper.For(this).Error("FAILED TO LOAD SYMBOLS", e);
            }
        }

        public void SubscribeInstruments(IEnumerable<string> symbols)
        {
            wrapper.Subscribe(symbols);
        }

        public void UnsubscribeInstruments(IEnumerable<string> symbols)
        {
            wrapper.Unsubscribe(symbols);
        }

        #endregion

        #region IChainLoader Members
        /// <summary>
        /// Chain lease length in minutes, checked by needToLoadFromBackend.
        /// </summary>
        private int ChainLeaseTimeMin = 20; // 20 min
        public event LoadChainCompletedEventHandler BackLoadChainCompleted;
        public event LoadChainCompletedEventHandler LoadChainCompleted;

        /// <summary>
        /// The inverse of needToLoadFromBackend, so an instrument loaded more than 20 minutes ago
        /// reports false.
        /// </summary>
        public bool IsChainLoaded(string symbol)
        {
            return !needToLoadFromBackend(symbol);
        }

        /// <summary>
        /// When the cached chain is fresh, the symbol switch and the LoadChainCompleted event
        /// happen right away on the caller's thread. Otherwise the symbol is passed as the user
        /// state, which fireLoadChainCompleted reads back as a string.
        /// </summary>
        public void LoadChainAsync(string symbol)
        {
            LogHelper.For(this).InfoFormat("Request to load chain for: {0}", symbol);

            if (!needToLoadFromBackend(symbol))
            {
                LogHelper.For(this).InfoFormat("Using cached data for: {0}", symbol);
                switchToLoadedSymbol(symbol);
                return;
            }

            wrapper.LoadChain(symbol, symbol);
        }

        /// <summary>
        /// Never changes LoadedSymbol. A fresh cached chain raises BackLoadChainCompleted right
        /// away with no error. Otherwise the BackLoadChainTag user state is what routes the
        /// wrapper's completion here.
        /// </summary>
        public void BackLoadChainAsync(string symbol, object UserData)
        {
            LogHelper.For(this).InfoFormat("Request to back-load chain for: {0}", symbol);

            if (!needToLoadFromBackend(symbol))
            {
                LogHelper.For(this).InfoFormat("Using cached data for: {0}", symbol);
                fireBackLoadChainCompleted(wrapper, new System.ComponentModel.AsyncCompletedEventArgs(null, false, new BackLoadChainTag(symbol, UserData)));
                return;
            }

            wrapper.LoadChain(symbol, new BackLoadChainTag(symbol, UserData));
        }
        #endregion

        #region IGraphCalc Member
        /// <summary>
        /// Runs on the caller's thread and raises GraphCompleted before returning. Data is null
        /// when Calculate returns false or throws, and failure is set only in the throwing case.
        /// </summary>
        public void CalculateGraphSynch(IInstrument iUnderlier, DateTime[] dates, ISpread[] arrSpreads, object Tag)
        {
            GraphData data = new GraphData(dates.Length, m_graphCalc.Points);
            Exception failure = null;

            try
            {
                if (!m_graphCalc.Calculate(iUnderlier, dates, arrSpreads, data))
                    data = null;
            }
            catch (System.Exception error)
            {
                data = null;
                failure = error;
                LogHelper.For(this).Error("Exception calculating graph", error);
            }
            if (GraphCompleted != null)
                GraphCompleted(this, new GraphCompletedEventArgs(data, failure, Tag));
        }

        /// <summary>
        /// The calculation runs on a pool task, and a second task waits on it and turns any failure
        /// into a flattened exception. A continuation on the UI scheduler then raises
        /// GraphCompleted. The data variable is shared through the closures, so setting it to null
        /// inside them is what the event sees.
        /// </summary>
        public void CalculateGraphAsynch(IInstrument iUnderlier, DateTime[] dates, ISpread[] arrSpreads, object Tag)
        {
            GraphData data = new GraphData(dates.Length, m_graphCalc.Points);
            bool ok = true;
             

            Task T = Task.Factory.StartNew(() => 
            {
                ok = m_graphCalc.Calculate(iUnderlier, dates, arrSpreads, data);
                if (!ok)
                    data = null;
           
            });

            Task.Factory.StartNew<Exception>(() =>
            {
                try
                {
                    // Wait rethrows any exception from the calculation wrapped in an
                    // AggregateException.
                    T.Wait();
                }
                catch (AggregateException error)
                {
                    data = null;
                    LogHelper.For(this).Error("Exception calculating graph", error);
                    return error.Flatten();
                }
                return null;
            }).ContinueWith((tsk) =>
            {
                if (GraphCompleted != null)
                    GraphCompleted(this, new GraphCompletedEventArgs(data, tsk.Result, Tag));

            }, m_uiScheduler);

        }

        /// <summary>
        /// Fills the caller's GraphData for a single underlying price; no event is raised.
        /// </summary>
        public bool CalculateGraphYValues(IInstrument iUnderlier, DateTime[] dates, ISpread[] arrSpreads, double price, GraphData data)
        {
            return m_graphCalc.CalculateForPrice(iUnderlier, dates, arrSpreads, price, data);
        }


        public bool CalculatePriceSlice(IInstrument iUnderlier, ISpread[] arrSpreads, DateTime date, double price, OCCalcResults res)
        {
            return m_graphCalc.CalculatePriceSlice(iUnderlier, arrSpreads, date, price, res);
        }

        #endregion

        /// <summary>
        /// Data is null whenever the graph could not be produced, and Error is non-null only when
        /// an exception caused that.
        /// </summary>
        public class GraphCompletedEventArgs : System.EventArgs
        {
            private GraphData data;
            private Exception error;
            private object tag;

            public GraphCompletedEventArgs(GraphData data, Exception error, object tag)
            {
                this.data = data;
                this.error = error;
                this.tag = tag;

            }

            public GraphData Data { get { return data; } }
            public Exception Error { get { return error; } }
            public object Tag { get { return tag; } }
        }

        void MarketDataSpreadCalculator_SpreadAdded(object sender, SpreadEventArgs e)
        {
            // Leg symbols plus the underlying are gathered. Duplicates are not removed here,
            // unlike in the subscribe-all handler.
            List<string> symbols = e.Spread.Legs.Select<ISpreadLeg, string>((l) => { return l.DataRow.Symbol.Value; }).ToList<string>();

            IInstrument u = SpreadHelper.GetUnderlying(e.Spread);
            if (u != null)
            {
                symbols.Add(u.Symbol.Value);
            }

            if (symbols.Count > 0)
                SubscribeInstruments(symbols);
        }

        void MarketDataSpreadCalculator_SpreadRemoving(object sender, SpreadEventArgs e)
        {
            List<string> symbols = e.Spread.Legs.Select<ISpreadLeg, string>((l) => { return l.DataRow.Symbol.Value; }).ToList<string>();

            // Mirrors SpreadAdded: the same leg and underlying symbols are unsubscribed.
            IInstrument u = SpreadHelper.GetUnderlying(e.Spread);
            if (u != null)
            {
                symbols.Add(u.Symbol.Value);
            }

            if (symbols.Count > 0)
                UnsubscribeInstruments(symbols);
        }

        void MarketDataSpreadCalculator_AllSpreadsRemoving(object sender)
        {
            // NOTE: we are still in spreads list, so remove all
            IList<ISpreadWithValues> spreads = (sender as MarketDataSpreadCalculator).GetSpreads();

            List<string> symbols = spreads.SelectMany<ISpreadWithValues, string>(
                (s) => { return s.Spread.Legs.Select<ISpreadLeg, string>((l) => { return l.DataRow.Symbol.Value; }); }).ToList<string>();

            foreach (ISpreadWithValues s in spreads)
            {
                IInstrument u = SpreadHelper.GetUnderlying(s.Spread);
                if (u != null)
                    symbols.Add(u.Symbol.Value);
            }

            if (symbols.Count > 0)
                UnsubscribeInstruments(symbols);
        }

        void MarketDataSpreadCalculator_UnsubscribeAllSymbols(object sender)
        {
            // Unlike AllSpreadsRemoving, only leg symbols are included, with no underlyings, and
            // duplicates are removed before unsubscribing.
            IEnumerable<string> unsymbols =
                (sender as MarketDataSpreadCalculator).GetSpreads().SelectMany<ISpreadWithValues, string>(
                                    (s) => { return s.Spread.Legs.Select<ISpreadLeg, string>((l) => { return l.DataRow.Symbol.Value; }); }).ToList<string>();

            UnsubscribeInstruments(unsymbols.Distinct());
        }

        void MarketDataSpreadCalculator_SubscribeAllSymbols(object sender)
        {
            // Counterpart of the unsubscribe-all handler: the distinct leg symbols of every spread
            // are subscribed, without underlyings.
            IEnumerable<string> symbols =
                (sender as MarketDataSpreadCalculator).GetSpreads().SelectMany<ISpreadWithValues, string>(
                s => {  
                        return s.Spread.Legs.Select<ISpreadLeg, string>(l => l.DataRow.Symbol.Value); 
                      }).ToList<string>();

            SubscribeInstruments(symbols.Distinct());
        }

        /// <summary>
        /// The interest rate, spread, reader and core ticks run on every timer event. The
        /// historical, VIX and statistics ticks run only while a symbol is loaded.
        /// </summary>
        void m_thread_OnTimer()
        {
            m_irateCalc.Tick();
            MarketDataSpreadCalculator.Tick();
            MarketDataReader.Tick();
            m_coreCalc.Tick(LoadedSymbol, wrapper.GetSubscribedSymbols());
            if (string.IsNullOrEmpty(LoadedSymbol)) return;
            m_histVolCalc.Tick(LoadedSymbol);
            m_vixCalc.Tick(LoadedSymbol);
            _optStatsCalc.Tick(LoadedSymbol);
        }

        void wrapper_ConnectionStatus(object sender, TradeStation.MarketData.Interop.CAL.ConnectionStatus status)
        {
            // On reconnect, the interest-rate calculator's interval is set to 1 second.
            if(status == TradeStation.MarketData.Interop.CAL.ConnectionStatus.Online)
            {
                if(m_irateCalc != null)
                    m_irateCalc.IntervalSeconds = 1;
            }

            // Forwarded by numeric cast, the same as CurrentConnectionStatus.
            EngineConnectionStatus estatus = (EngineConnectionStatus)status;
            if (ConnectionStatus != null)
                ConnectionStatus(this, estatus);

        }

        void wrapper_LoadChainCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Only back loads carry a BackLoadChainTag; any other user state is treated as a front
            // load.
            if (e.UserState is BackLoadChainTag)
            {
                fireBackLoadChainCompleted(sender, e);
            }
            else
            {
                fireLoadChainCompleted(sender, e);
            }
        }

        /// <summary>
        /// On error, the inner exception's message is preferred. Logging and the event happen only
        /// when someone subscribes, and LoadedSymbol stays unchanged. On success, LoadTime is
        /// stamped first, starting the 20-minute lease, and then the symbol switches.
        /// </summary>
        private void fireLoadChainCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            string loadedSymbol = e.UserState as string;

            if (e.Error != null)
            {
                if (LoadChainCompleted != null)
                {
                    string errorMessage = "";
                    if (e.Error.InnerException != null)
                        errorMessage = e.Error.InnerException.Message;
                    else
                        errorMessage = e.Error.Message;

                    LogHelper.For(this).ErrorFormat("Failed to load chain for {0}: {1}", loadedSymbol, errorMessage);
                    LoadChainCompleted(this, new LoadCompletedEventArgs(loadedSymbol, e.Cancelled, errorMessage));
                }
            }
            else
            {
                LogHelper.For(this).InfoFormat("Chain Loaded for {0}", loadedSymbol);
                setLoadTime(loadedSymbol, DateTime.Now);

                switchToLoadedSymbol(loadedSymbol, e.Cancelled);
            }
        }

        private void fireBackLoadChainCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // With no subscriber, a successful back load also leaves LoadTime unset.
            if (BackLoadChainCompleted == null)
                return; // noone is listening, fuggedaboutit!

            string loadedSymbol = ((BackLoadChainTag)e.UserState).Symbol;
            object loadedTag = ((BackLoadChainTag)e.UserState).UserData;

            if (e.Error != null)
            {
                string errorMessage = "";
                if (e.Error.InnerException != null)
                    errorMessage = e.Error.InnerException.Message;
                else
                    errorMessage = e.Error.Message;

                LogHelper.For(this).ErrorFormat("Failed to back-load chain for {0}: {1}", loadedSymbol, errorMessage);
                BackLoadChainCompleted(this, new LoadCompletedEventArgs(loadedSymbol, e.Cancelled, errorMessage, loadedTag));
            }
            else
            {
                setLoadTime(loadedSymbol, DateTime.Now);

                LogHelper.For(this).InfoFormat("Chain Back-Loaded for {0}", loadedSymbol);
                BackLoadChainCompleted(this, new LoadCompletedEventArgs(loadedSymbol, e.Cancelled, null, loadedTag));
            }
        }

        /// <summary>
        /// Its type alone marks a load as a back load, and it carries the caller's object through
        /// to the completion event.
        /// </summary>
        private class BackLoadChainTag
        {
            public string Symbol { get; private set; }

            public object UserData { get; private set; }

            public BackLoadChainTag(string symbol, object userData)
            {
                Symbol = symbol;
                UserData = userData;
            }
        }

        #region private methods

        /// <summary>
        /// Setting LoadTime to DateTime.MinValue makes the elapsed minutes far exceed the lease, so
        /// every future and future root reloads on its next request.
        /// </summary>
        private void ExpireFuturesLease()
        {
            var arrFutures =
                from i in DataSet.Instruments.Values
                where InstrumentHelper.IsFuture(i) || InstrumentHelper.IsFutureRoot(i)
                select i;

            foreach (IInstrument f in arrFutures)
                f.LoadTime.Value = System.DateTime.MinValue;
        }

        /// <summary>
        /// Does nothing for a symbol missing from the data set.
        /// </summary>
        private void setLoadTime(string symbol, DateTime dt)
        {
            IInstrument iund = DataSet.Instruments.BySymbol(symbol);

            if (iund == null)
                return;

            iund.LoadTime.Value = dt;
        }

        /// <summary>
        /// Reloads when the instrument is missing, has no load time, or is older than the lease.
        /// For example, a chain loaded at 10:00 is cached at 10:15 and reloads at 10:21; exactly 20
        /// minutes still counts as fresh.
        /// </summary>
        private bool needToLoadFromBackend(string symbol)
        {
            IInstrument iund = DataSet.Instruments.BySymbol(symbol);

            if (iund == null)
            {
                return true;
            }

            if (iund.LoadTime.Empty)
            {
                return true;
            }

            if ((DateTime.Now - iund.LoadTime.Value).TotalMinutes > ChainLeaseTimeMin)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// The old symbol's VIX option symbols are unsubscribed before LoadedSymbol changes, and
        /// the new symbol's are subscribed after it. Then a background core calculation starts,
        /// LoadChainCompleted is raised, and the calculators and statistics are reset on this
        /// thread. calculateAllCore also resets the calculators on its own task.
        /// </summary>
        private void switchToLoadedSymbol(string symbol, bool cancelled = false)
        {
            if (!string.IsNullOrEmpty(LoadedSymbol))
            {
                List<string> optsymbols = m_vixCalc.GetOptionSymbolsForCalculation(LoadedSymbol);
                wrapper.Unsubscribe(optsymbols);
            }

            LoadedSymbol = symbol;

            if (!string.IsNullOrEmpty(LoadedSymbol))
            {
                List<string> optsymbols = m_vixCalc.GetOptionSymbolsForCalculation(LoadedSymbol);
                SubscribeInstruments(optsymbols);
            }

            Task.Factory.StartNew(() => 
            { 
                calculateAllCore();
            });

            if (LoadChainCompleted != null)
            {
                LoadChainCompleted(this, new LoadCompletedEventArgs(symbol, cancelled, null));
            }

            ResetAllCalcs();
            _optStatsCalc.Reset();
        }

        /// <summary>
        /// Feeds the core calculator the loaded underlying's option symbols from the options cache.
        /// Exceptions are logged and not rethrown, since the task is never awaited.
        /// </summary>
        private void calculateAllCore()
        {
            ResetAllCalcs();

            IEnumerable<string> symbols = OptionsCache.Queries.OptionSymbolsForUnderlying(DataSet.Instruments, LoadedSymbol);

            try
            { 
                m_coreCalc.Tick(LoadedSymbol, symbols);
            }
            catch (System.Exception e)
            {
                LogHelper.For(this).Error("Exception in Core calculation for: " + this.LoadedSymbol, e);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// GC.SuppressFinalize prevents the finalizer from running the same cleanup a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);           
        }

        ~Engine() 
        {
            Dispose(false);
        }

        /// <summary>
        /// Does the same work whether called from Dispose or the finalizer. The timer is stopped
        /// before the wrapper is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            m_thread.StopTimer();
            MarketDataSpreadCalculator.SpreadAdded -= MarketDataSpreadCalculator_SpreadAdded;
            MarketDataSpreadCalculator.SpreadRemoving -= MarketDataSpreadCalculator_SpreadRemoving;
            MarketDataSpreadCalculator.AllSpreadsRemoving -= MarketDataSpreadCalculator_AllSpreadsRemoving;
            MarketDataSpreadCalculator.SubscribeAllSymbols -= MarketDataSpreadCalculator_SubscribeAllSymbols;
            MarketDataSpreadCalculator.UnsubscribeAllSymbols -= MarketDataSpreadCalculator_UnsubscribeAllSymbols;
            wrapper.Dispose();
        }

        #endregion
    }


}
