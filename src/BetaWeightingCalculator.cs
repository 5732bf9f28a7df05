/*
 * Turns position deltas into deltas weighted against a chosen reference symbol, and loads and
 * subscribes that symbol through the instrument provider. The weight is (underlying last ×
 * underlying beta) / (reference last × reference beta). With no reference symbol, deltas are
 * returned unweighted. When a price or beta is missing or the reference product is zero, the
 * result is "N/A" or NaN.
 */
using AnalyzerInterface;

namespace MarketDataEngine
{
    public class BetaWeightingCalculator : IBetaWeightingProvider
    {
        #region Interface Impl

        public event BetaSymbolChangedEventHandler BetaSymbolChanged;

        #endregion

        #region Instance Fields

        IInstrumentProvider _ip;
        string _betaSymbol;

        #endregion

        #region Destructors/Constructors

        public BetaWeightingCalculator(IInstrumentProvider ip)
        {
            _ip = ip;
        }
        #endregion

        #region Interface Impl

        string IBetaWeightingProvider.BetaSymbol
        {
            get { return _betaSymbol; }
            set
            {
                // Setting the same value again neither resubscribes nor raises the event.
                if (_betaSymbol == value) return;

                // The old symbol is unsubscribed before the new one is loaded and subscribed. The
                // event is raised afterwards, including when the new value is null.
                if (_betaSymbol != null)
                    _ip.UnsubscribeInstruments(new[] { _betaSymbol });
                if (value != null)
                {
                    _ip.LoadInstruments(new[] { value });
                    _ip.SubscribeInstruments(new[] { value });
                }
                _betaSymbol = value;
                if (BetaSymbolChanged != null) BetaSymbolChanged(this, _betaSymbol);
            }
        }

        /// <summary>
        /// Example: PosDelta 100, underlying last 50 and beta 1.2 give 60; reference last 400 and
        /// beta 1.0 give 400. The ratio is 0.15, so the result is 15. A value that is not a double
        /// is returned unchanged.
        /// </summary>
        NVP IBetaWeightingProvider.GetBetaWeightedDelta(ISpread s, NVP PosDelta)
        {
            if (PosDelta.Value == null || !(PosDelta.Value is double))
                return PosDelta;

            if (_betaSymbol == null)
                return PosDelta;

            var underlying = s.GetUnderlying();
            if (underlying == null || underlying.Last.Empty || underlying.Beta.Empty)
                return new NVP(PosDelta.Field, "N/A");

            var beta = _ip.DataSet.Instruments.BySymbol(_betaSymbol);
            if (beta == null || beta.Last.Empty || beta.Beta.Empty)
                return new NVP(PosDelta.Field, "N/A");

            // This check prevents the ratio from dividing by zero.
            if (beta.Last.Value * beta.Beta.Value == 0.0)
                return new NVP(PosDelta.Field, "N/A");

            var ratio = (underlying.Last.Value * underlying.Beta.Value) / (beta.Last.Value * beta.Beta.Value);
            var bwDelta = (double)PosDelta.Value * ratio;

            return new NVP(PosDelta.Field, bwDelta, FormattersFactory.GreeksFormatProvider.Format);
        }

        double IBetaWeightingProvider.GetBetaWeightedDelta(IInstrument i)
        {
            var iRawDelta = 0.0;

            // An underlying counts as delta 1 per unit. An option uses delta × contract size; for
            // example, 0.5 × 100 gives 50.
            if (i.IsUnderlying())
            {
                iRawDelta = 1.0;
            }
            else
            {
                iRawDelta = i.Delta.Value * i.ContractSize.Value;
            }

            if (_betaSymbol == null)
                return iRawDelta;

            var underlying = i.GetUnderlying();
            // This overload returns NaN where the NVP overload returns "N/A".
            if (underlying == null || underlying.Last.Empty || underlying.Beta.Empty)
                return double.NaN;

            var beta = _ip.DataSet.Instruments.BySymbol(_betaSymbol);
            if (beta == null || beta.Last.Empty || beta.Beta.Empty)
                return double.NaN;

            if (beta.Last.Value * beta.Beta.Value == 0.0)
                return double.NaN;

            var ratio = (underlying.Last.Value * underlying.Beta.Value) / (beta.Last.Value * beta.Beta.Value);
            var bwDelta = iRawDelta * ratio;

            return bwDelta;
        }

        #endregion
    }
}
