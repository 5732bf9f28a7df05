/*
 * Throttles work to at most once per interval: Expired returns true only when the interval has
 * passed since its last true result, and then restarts the interval from now.
 */
using System;

namespace MarketDataEngine
{
    public class TickTiming
    {
        private DateTime _lastTick;

        private int IntervalMilliSeconds { get; set; }

        public TickTiming(int intervalMilliSeconds )
        {
            IntervalMilliSeconds = intervalMilliSeconds;
        }

        /// <summary>
        /// The first call is true because _lastTick starts at DateTime.MinValue. With 500 ms, after
        /// a tick at .000, a call at .300 is false and one at .600 is true.
        /// </summary>
        public bool Expired()
        {
            var now = System.DateTime.Now;
            var expirationTime = _lastTick.AddMilliseconds(IntervalMilliSeconds);
            if (now >= expirationTime)
            {
                _lastTick = now;
                return true;
            }
            else
                return false;
        }
    }
}
