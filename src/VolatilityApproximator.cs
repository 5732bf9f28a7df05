/*
 * Smooths implied volatility across strikes. For each expiration group of an underlying's options,
 * it fits a Chebyshev polynomial of IV against strike, separately for calls and puts. The fitted
 * values are written into each option's ApproximatedIV. An option without usable IV borrows the IV
 * of the other type at the same strike; if neither has one, it enters the fit as 0. Groups with
 * fewer than four strikes, or a fit that throws, get their raw IVs written back instead.
 */
using System;
using System.Linq;

using AnalyzerInterface;
using OptionsCache;
using Extreme.Mathematics;
using Extreme.Mathematics.Curves;
using Extreme.Mathematics.SpecialFunctions;

namespace MarketDataEngine
{
    public class VolatilityApproximator: IVolatilityApproximator
    {
        IInstrumentsDataSet _ds;
        /// <summary>
        /// Defaults to 6. Fit lowers it to one less than the point count for small groups.
        /// </summary>
        public int PolynomialDegree { get; set; }
        string lastSymbol = "";
        public VolatilityApproximator(IInstrumentsDataSet ds)
        {
            this._ds = ds;
            PolynomialDegree = 6;
        }
        public void Calculate(string UnderlyingSymbol)
        {
            if (lastSymbol != UnderlyingSymbol)
            {
                lastSymbol = UnderlyingSymbol;
            }
           
            
            // Includes every option category in the query.
            IInstrumentFilter filter = new OptionCategoryFilter(ShowOptionCategory.Show_All);
            var underlying = this._ds.Instruments[UnderlyingSymbol].GetUnderlying();
            var last = underlying.Last;
            double dLast = 0.0;
            if (!last.Empty)
                dLast = last.Value;

            // Each group returned by the query is fitted on its own.
            foreach (var optionInExpirationGroup in Queries.QueryOptionsInExpirationsGroups(this._ds.Instruments
                                                                                 , UnderlyingSymbol
                                                                                 , filter
                                                                                 ))
            {
                IInstrument[] rows = optionInExpirationGroup.ToArray();

                IInstrument[] calls = rows.Where(r => (r.OptType.Value == OptionType.Call)).ToArray();

                IInstrument[] puts = rows.Where(r => (r.OptType.Value == OptionType.Put)).ToArray();
             

                // Calls are passed first and puts second, so in Approximate the poptions array
                // holds the calls.
                Approximate(calls, puts);
            }

        }

        /// <summary>
        /// Fits each array separately. Borrowed IVs come from the other array and are matched by
        /// exact strike equality.
        /// </summary>
        void Approximate(IInstrument[] poptions, IInstrument[] coptions)
        {
            double[] Strike = new double[poptions.Length];
            double[] IV = new double[poptions.Length];
            double[] ret;

            for (int i = 0; i < poptions.Length; i++)
            {
                double iv = 0;
                // Takes the first option of the other type whose strike equals this one exactly.
                IInstrument twin = coptions.FirstOrDefault(c => c.Strike.Value == poptions[i].Strike.Value);
                if (poptions[i].IsIvOK())
                {
                    iv = poptions[i].GetIV();
                }
                else if(twin != null && twin.IsIvOK())
                {
                    iv = twin.GetIV();
                }
                // An option with no usable IV on either side adds the point (strike, 0) to the
                // fit.
                Strike[i] = poptions[i].Strike.Value;
                IV[i] = iv;
            }

            ret = Fit(PolynomialDegree, Strike, IV);
            for (int i = 0; i < poptions.Length; i++)
            {
                // When Fit falls back, ret is the IV array itself, so raw or borrowed IVs are
                // stored.
                poptions[i].ApproximatedIV.Value = ret[i];
            }

            Strike = new double[coptions.Length];
            IV = new double[coptions.Length];
            for (int i = 0; i < coptions.Length; i++)
            {
                double iv = 0;
                IInstrument twin = poptions.FirstOrDefault(p => p.Strike.Value == coptions[i].Strike.Value);
                if (coptions[i].IsIvOK())
                {
                    iv = coptions[i].GetIV();
                }
                else if (twin != null && twin.IsIvOK())
                {
                    iv = twin.GetIV();
                }
                Strike[i] = coptions[i].Strike.Value;
                IV[i] = iv;
            }

            ret = Fit(PolynomialDegree, Strike, IV);
            if (ret != null)
            {
                for (int i = 0; i < coptions.Length; i++)
                {
                    coptions[i].ApproximatedIV.Value = ret[i];
                }
            }
        }

        

        #region Extreme library
        /// <summary>
        /// Fits a least-squares Chebyshev series of the given degree through the points and
        /// evaluates it at each x. The output lines up index by index with the input. Example: 5
        /// strikes with degree 6 are fitted at degree 4; 3 strikes are returned unchanged.
        /// </summary>
        public static double[] Fit(int degree, double[] x, double[] y)
        {
            try {
                // Fewer than four points return y unchanged.
                if (x.Length < 4)
                    return y;
                // Degree is capped at n - 1, since n points determine at most a degree n - 1
                // polynomial.
                if (x.Length <= degree)
                    degree = x.Length - 1;

                Curve curve = new ChebyshevSeries(degree);

                LinearCurveFitter fitter = new LinearCurveFitter();
                fitter.Curve = curve;
                fitter.XValues = Vector.Create(x.Length, x, true);
                fitter.YValues = Vector.Create(y.Length, y, true);

                fitter.Fit();

                double[] ret = new double[x.Length];
                for (int i = 0; i < x.Length; i++)
                {
                    // The curve is evaluated at the original strikes, so the fitted values line up
                    // with the input arrays.
                    ret[i] = fitter.Curve.ValueAt(x[i]);
                }
                return ret;
            }
            catch(Exception exp)
            {
                // Logs the exception and falls back to the unfitted values.
                LogHelper.For(typeof(VolatilityApproximator)).Error("Exception", exp);
                return y;
            }
        }
        #endregion
    }
}
