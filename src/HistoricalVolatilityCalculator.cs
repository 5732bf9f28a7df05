/*
 * Computes historical volatility from each instrument's stored price history and writes it onto
 * the instrument together with a status. Tick runs Calculate only when the flag set at
 * construction or by Reset is still true, then clears it. Calculate resolves either every future
 * under an internal future root or one instrument by symbol. For each, it takes up to BarsBack
 * history values and stores NoData, WarmingUp or Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnalyzerInterface;
using OCIndicators;
using OptionsCache;

namespace MarketDataEngine {
	public class HistoricalVolatilityCalculator {
		private const int MinBars = 20;
		private IInstrumentsDataSet dataSet;  // these hold data
		public int BarsBack { get { return barsBack; } set { barsBack = value; } }
		private int barsBack = 100;

		public HistoricalVolatilityCalculator(IInstrumentsDataSet dataSet) {
			this.dataSet = dataSet;
		}

		private bool _needImmediateRecalc = true;
		public void Reset() {
			_needImmediateRecalc = true;
		}

		public void Tick(string symbol) {
            if (string.IsNullOrEmpty(symbol))
                return;
            // Only the first Tick after construction or Reset calculates. Later ticks do nothing
            // until Reset is called again.
            if (_needImmediateRecalc) {
                Calculate(symbol);
                _needImmediateRecalc = false;
            }
		}

		public void Calculate(string symbol) {
            List<IInstrument> source = new List<IInstrument>();

            if (InstrumentHelper.IsInternalFutureRoot(symbol)) {
                var fut = Queries.FuturesForRoot(dataSet.Instruments, symbol);
                source.AddRange(fut);
            }
            else {
                var incomingInstrument = dataSet.Instruments.BySymbol(symbol);

                if (incomingInstrument == null)
                    return;

                source.Add(incomingInstrument);
            }

            if (source.Count() == 0)
                return;

            foreach (var instrument in source) {

                // Take caps the list at BarsBack. For example, with BarsBack 100 and 30 stored
                // values, hist holds 30.
                var hist = ((IEnumerable<double>)dataSet.History.GetHistory(instrument.Symbol.Value)).Take(BarsBack).ToList();

                // With zero or one value, 0 is stored with NoData and no volatility call is made.
                if (hist.Count <= 1) {

                    instrument.HstVolatility.Value = new DataWithStatus<double, CalcStatus>(0, CalcStatus.NoData);
                    continue;

                }

                var hv = OCTools.HistoricalVolatility(hist, hist.Count - 1, 252);

                // The value is still computed below MinBars. For example, 15 values are stored as
                // WarmingUp, while 20 or more are stored as Ok.
                if (hist.Count < MinBars) {
                    instrument.HstVolatility.Value = new DataWithStatus<double, CalcStatus>(hv, CalcStatus.WarmingUp);
                    continue;
                }

                instrument.HstVolatility.Value = new DataWithStatus<double, CalcStatus>(hv, CalcStatus.Ok);
            }
        }
	}
}
