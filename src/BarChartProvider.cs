/*
 * Keeps a date-sorted list of real-time bars for one symbol, fed by a bar stream from a market
 * data provider. BarChartProvider holds one BarStream at a time. Changing the symbol, the bar
 * count or the resolution closes that stream, clears the list and starts a new one through Init
 * and then Run. Bars flagged as real-time become ChartBar objects and are applied on the thread
 * that created the provider, either directly or by posting to the captured synchronization
 * context.
 */
using AnalyzerInterface;
using AnalyzerInterface.Historical;
using log4net;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System;
using System.Threading;
using AnalyzerInterface.CAL;
using TradeStation.MarketData.Interop;
using CALMarketDataProvider2 = TradeStation.MarketData.Common.IMarketDataProvider2;
using IntradayBar = TradeStation.MarketData.Common.IntradayBar;
using System.Reactive.Linq;
using TradeStation.MarketData.Common;
using TradeStation.MarketData.Interop.CAL;

namespace MarketDataEngine
{
    /// <summary>
    /// Wraps one bar subscription. Init builds the query, Run subscribes to it and Close disposes
    /// the subscription.
    /// </summary>
    internal class BarStream
    {
        public delegate void onbar(IntradayBar q);
        public delegate void onerror(string symbol, object err);
        private IObservable<IntradayBar> streamQuery;
        private string symbol;
        private onbar barHandler;
        private onerror errorHandler;
        private IDisposable stream;
        private int refCnt;

        public int RefCnt { get { return refCnt; } set { refCnt = value; } }

        public BarStream(string symbol, onbar oq, onerror oe)
        {
            this.symbol = symbol;
            barHandler = oq;
            errorHandler = oe;
        }

        /// <summary>
        /// Asks for BarsBack bars of `size` seconds each. If the symbol or the bar handler is null,
        /// no query is built and Run then does nothing, because streamQuery stays null.
        /// </summary>
        public void Init(CALMarketDataProvider2 mdp, int BarsBack, int size)
        {
            if (symbol == null || barHandler == null) return;
            streamQuery = mdp.GetBars<IntradayBar>(symbol, new BarQueryCriteria(size, ChartResolutionUnit.Second, ChartType.Bar, null, BarsBack, null, null, null, 0, 0, 0u));
        }

        public void Run()
        {
            if (streamQuery == null) return;
            // Errors reach the error handler together with the symbol, and completion is ignored.
            stream = streamQuery.Subscribe(q => barHandler(q), ex => errorHandler(symbol, ex), () => { });
        }

        public void Close()
        {
            // Setting stream to null makes a second Close call a no-op.
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }

    public class BarChartProvider : IBarChartProvider
    {
        private delegate void UpdateDataDelegate(ChartBar r);

        #region Interface Implementation

        public SynchronizationContext OutputSynchContext
        {
            get { return _outputSynchContext; }
            set { _outputSynchContext = value; }
        }

        public string CurrentSymbol
        {
            get;
            private set;
        }

        public BindingList<ChartBar> BarData
        {
            get { return currentData; }
        }

        /// <summary>
        /// Resubscribes only when the value changes. If CurrentSymbol is null or empty, subscribe
        /// does nothing and the new value is used at the next SubscribeBars. UpdateChartData also
        /// reads BarsBack as the cap on the list length.
        /// </summary>
        public int BarsBack
        {
            get { return barsBack; }
            set
            {
                if (barsBack != value)
                {
                    barsBack = value;
                    subscribe(CurrentSymbol);
                }
            }
        }

        /// <summary>
        /// Same resubscribe-on-change rule as BarsBack; the value is passed to BarStream.Init as
        /// the bar size in seconds.
        /// </summary>
        public int ChartResolutionSeconds
        {
            get { return resolutionSec; }
            set
            {
                if (resolutionSec != value)
                {
                    resolutionSec = value;
                    subscribe(CurrentSymbol);
                }
            }
        }


        public void SubscribeBars(string Symbol)
        {
            // The symbol is stored first so that later BarsBack or resolution changes resubscribe
            // to it.
            CurrentSymbol = Symbol;
            subscribe(CurrentSymbol);
        }

        /// <summary>
        /// CurrentSymbol is kept, so changing BarsBack or the resolution afterwards starts a new
        /// stream for the same symbol.
        /// </summary>
        public void UnSubscribeBars()
        {
            unsubscribe();
            currentData.Clear();
        }

        #endregion

        #region Instance Fields

        private SynchronizationContext _outputSynchContext;
        private int _outputThreadID;
        private CALMarketDataProvider mdp;
        private int resolutionSec = 60;
        private int barsBack = 50;
        private BindingList<ChartBar> currentData = new BindingList<ChartBar>();
        private BarStream stream = null;
        private int barCount = 0;

        #endregion

        #region Destructor/Constructor

        public BarChartProvider(CALMarketDataProvider mdp)
        {
            this.mdp = mdp;
            // With no current context, a plain SynchronizationContext is used, whose Post queues
            // work to the thread pool.
            _outputSynchContext = SynchronizationContext.Current ?? new SynchronizationContext();
            // DoUpdateData compares against this id to decide whether it can update the list
            // directly.
            _outputThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        ~BarChartProvider()
        {
            // Dispose(false) does nothing. Closing the stream and clearing the list happen only on
            // Dispose(true).
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                unsubscribe();
                currentData.Clear();
            }
        }

        #endregion

        #region Private section

        /// <summary>
        /// Keeps currentData sorted by Date. A bar with the same Date replaces the old one.
        /// Otherwise the first (oldest) entry is dropped once Count reaches BarsBack, and the bar
        /// is inserted before the first later date. Example: BarsBack 3 with 10:00, 10:01 and
        /// 10:02, then 10:03 arrives: 10:00 is removed, no later date is found, so 10:03 is
        /// appended. ToList gives a snapshot for FindIndex.
        /// </summary>
        private void UpdateChartData(ChartBar r)
        {
            var same = currentData.ToList().FindIndex(b => b.Date == r.Date);
            if (same != -1)
            {
                currentData[same] = r;
                return;
            }

            if (currentData.Count >= BarsBack)
                currentData.RemoveAt(0);

            var id = currentData.ToList().FindIndex(b => b.Date > r.Date);
            if (id == -1)
                currentData.Add(r);
            else
            {
                currentData.Insert(id, r);
            }
        }

        private void subscribe(string symbol)
        {
            if (!string.IsNullOrEmpty(symbol))
            {
                if (stream != null)
                {
                    // The old stream is closed before the list is cleared, so bars from two
                    // symbols or settings are not mixed.
                    stream.Close();
                    stream = null;
                }
                currentData.Clear();
                stream = new BarStream(symbol, OnBar, OnError);
                stream.Init(mdp, BarsBack, ChartResolutionSeconds);
                stream.Run();
            }
        }

        private void unsubscribe()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        private void OnBar(IntradayBar b)
        {
            // Non-real-time bars, such as those in the back-fill, are dropped here.
            if ((b.Status & BarStatus.IsRealtime) != 0)
            {
                var cb = new ChartBar
                {
                    Date = b.TimeStamp.ToLocalTime(),
                    Open = b.Open,
                    High = b.High,
                    Low = b.Low,
                    Close = b.Close,
                    Volume = (int)b.TotalVolume,
                    ID = (barCount++).ToString(),
                    EndSession = (b.Status & BarStatus.EndOfSession) != 0
                };
                DoUpdateData(cb);
            }
        }

        private void DoUpdateData(ChartBar bar)
        {
            // Post is asynchronous, so from other threads the bar is applied later on the output
            // context.
            if (_outputThreadID == Thread.CurrentThread.ManagedThreadId)
                UpdateChartData(bar);
            else
            {
                _outputSynchContext.Post(o => UpdateChartData(bar), null);
            }
        }

        /// <summary>
        /// Stream errors are received here and discarded.
        /// </summary>
        private void OnError(string symbol, object err)
        {
        }

        #endregion
    }
}
