/*
 * Runs a one-shot System.Timers.Timer, starting at one second on construction, that restarts
 * itself after each OnTimer callback unless stopped. Callbacks therefore never overlap, and the
 * interval counts from the end of one callback to the next firing. The lock on the timer orders
 * StopTimer and StartTimer against a running callback.
 */
using System;
using System.Timers;
using AnalyzerInterface;

namespace MarketDataEngine
{
    internal class MarketDataThread
    {
        Timer _timer;
        bool _stopped;

        public int TimerInterval
        {
            get { return (int) _timer.Interval; }
            set { _timer.Interval = value; }
        }

        public MarketDataThread()
        {
            _timer = new Timer(1000);
            _timer.AutoReset = false;
            _timer.Elapsed += m_timer_Elapsed;
            _timer.Start();
        }

        public void StopTimer()
        {
            lock (_timer) { _stopped = true; _timer.Stop(); }
        }

        public void StartTimer()
        {
            lock (_timer)
            {
                _stopped = false;
                _timer.Start();
            }
        }

        /// <summary>
        /// With AutoReset off the timer disables itself when it fires, so this also reads true
        /// while a callback is running.
        /// </summary>
        public bool Stopped
        {
            get { return !_timer.Enabled; }
        }
        
        public delegate void OnTimerDelegate();

        public event OnTimerDelegate OnTimer;

        private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_timer)
            { 
                if (OnTimer != null)
                {
                    try
                    {
                        OnTimer();
                    }
                    catch(Exception ex)
                    {
                        LogHelper.For(this).Error("Exception in timer thread", ex);
                    }
                }
                // StopTimer takes the same lock, so a stop requested during a callback waits for
                // it to finish and then prevents the restart.
                if (!_stopped)
                    _timer.Start();
            }
        }
   }
}
