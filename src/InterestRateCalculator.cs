/*
 * Fetches a quote for the $IRX.X symbol through MarketDataWrapper at most once per IntervalSeconds
 * and turns it into a rate. When the rate changes, it raises InterestRateChanged on the wrapper's
 * UI scheduler. A quote error sets Rate to double.MinValue and copies the error text into Status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TradeStation.MarketData.Common;

namespace MarketDataEngine {
    public class InterestRateCalculator {
        public const int DefaultIntervalSeconds = 3600;

        public const string TrasuryBillSymbol = "$IRX.X";
        public delegate void InterestRateChangedDelegate(double rate);
        public event InterestRateChangedDelegate InterestRateChanged = null;

        public int IntervalSeconds { get; set; }

        public string Status { get; set; }
        

        private double _rate = double.MinValue;
        public double Rate { 
            get{return _rate;} 
            set{
                // Equal values raise no event. The handler runs later as a task and reads _rate
                // when it runs, so it may see a newer value.
                if (_rate == value) return;
                _rate = value;
                if (InterestRateChanged != null)
                {
                    Task.Factory.StartNew(() => InterestRateChanged(_rate), CancellationToken.None, TaskCreationOptions.None, _mdw.UIScheduler);
                }
            }
        }
		MarketDataWrapper _mdw;
		public InterestRateCalculator(MarketDataWrapper w) {
			Status = "";
			IntervalSeconds = DefaultIntervalSeconds;
			_mdw = w;
		}

		DateTime _lastCalcTime;
        /// <summary>
        /// not specified default to hourly
        /// </summary>
        public void Tick() {
            // _lastCalcTime starts at DateTime.MinValue, so the first Tick always calculates. Any
            // custom IntervalSeconds applies only until the next run resets it.
            if((DateTime.Now - _lastCalcTime).TotalSeconds > IntervalSeconds) {
                this.Calculate();
                _lastCalcTime = DateTime.Now;
                IntervalSeconds = DefaultIntervalSeconds;
            }
        }
        public void Calculate() {
			FullQuote Q = _mdw.GetFullQuote(TrasuryBillSymbol);
            if (Q == null) return;  // there was no data

			if (!string.IsNullOrEmpty(Q.Error))
			{
				// If the rate differed, this also raises the change event.
				this.Rate = double.MinValue;
                this.Status = Q.Error;
				return;
			}
            else
                this.Status = "";

            double IRX = (double)Q.Last;
            // A Last of zero falls back to PreviousClose.
            if (IRX == 0) IRX = (double)Q.PreviousClose;


            this.Rate = calcBondRateMonth(IRX);

        }
        private double calcBondRateMonth(double IRX)
        {
            // For example, an IRX of 52.5 becomes 5.25 and then 0.0525.
            return (IRX / 10.0) / 100.0;
        }
    }
}
