/*
 * Values a single option described by an OptionsComplexStruct, using a Cox-Ross-Rubinstein tree or
 * a Crank-Nicolson grid in log price, and fills its Greeks or solves its implied volatility.
 * OptionsComplex_RAR turns the struct into an Option, then either prices it at the given
 * volatility or inverts the model with a bracketed Brent search. Delta, gamma and theta come from
 * the model run itself; vega and rho come from repricing at bumped inputs. Failed solves write
 * negative codes into Volatility, which IVConverter decodes, and PercentToDouble reuses the same
 * pricing while moving only the spot.
 */
using System;
using AnalyzerInterface;

namespace OptionsComplex2010
{
    /// <summary>
    /// One option to price. Codes: AssetType 0 stock, 2 future, 3 index; OptionType 2 call, 3 put;
    /// OptionStyle 0 American, 1 European; ModelType 0 Cox-Ross-Rubinstein tree, 1 Crank-Nicolson.
    /// Volatility and Rate are fractions; DaysToSettlement calendar days.
    /// </summary>
    public struct OptionsComplexStruct
    {
        public double AssetPrice;
        public int AssetType;
        public int OptionType;
        public int OptionStyle;
        public int OptionTerm;
        public double StrikePrice;
        public DateTime ExpirationDate;
        /// <summary>
        /// Option.From clamps negative values to zero and divides by 365; zero days make Price
        /// return the intrinsic value.
        /// </summary>
        public double DaysToSettlement;
        public double Rate;
        public double Volatility;
        /// <summary>
        /// Read as the market price when the volatility is solved; otherwise overwritten with the
        /// model value.
        /// </summary>
        public double OptionPrice;
        public int ModelType;
        /// <summary>Bit set of <see cref="InfoRequested"/>.</summary>
        public int infoRequested;
        public double Delta;
        public double Gamma;
        /// <summary>Per calendar day.</summary>
        public double Theta;
        /// <summary>Per one percentage point of volatility.</summary>
        public double Vega;
        /// <summary>Per one percentage point of rate.</summary>
        public double Rho;
        public DateTime Session1Open;
        public DateTime Session1Close;
        public int LocalTimeOffset;
        public int ExchangeTimeOffset;
    }

    public static class InfoRequested
    {
        public const int PL = 1;
        public const int DELTA = 2;
        public const int GAMMA = 4;
        public const int THETA = 8;
        public const int VEGA = 16;
        public const int RHO = 32;
        /// <summary>Solve the volatility at which the model gives OptionPrice (unless PL asks for the price).</summary>
        public const int IV = 64;
        public const int ALL = 127;
    }

    public static class mdTRC
    {
        public const int CRR = 0;
        /// <summary>
        /// Option.Price sends BS to the Crank-Nicolson grid and every other value to the tree.
        /// </summary>
        public const int BS = 1;
    }

    public static class ataTRC
    {
        public const int STOCK = 0;
        /// <summary>
        /// Only FUTURE changes the model, by setting the carry to zero; stock and index both carry
        /// the rate.
        /// </summary>
        public const int FUTURE = 2;
        public const int INDEX = 3;
    }

    public static class osTRC
    {
        /// <summary>
        /// Option.From treats every value except AMERICAN as European.
        /// </summary>
        public const int AMERICAN = 0;
        public const int EUROPEAN = 1;
    }

    public static class otTRC
    {
        public const int TERM_PM = 0;
        public const int TERM_WM = 1;
        public const int TERM_AM = 2;
    }

    public static class OT
    {
        /// <summary>
        /// Any value other than CALL is priced as a put.
        /// </summary>
        public const int CALL = 2;
        public const int PUT = 3;
    }

    /// <summary>
    /// Where no volatility fits a price, OptionsComplexStruct.Volatility holds a negative code;
    /// a volatility found below 1 % is written as -(1000 + volatility).
    /// </summary>
    public static class IVConverter
    {
        public const double NoMarket = -1;
        public const double ParityCall = -2;
        public const double ParityPut = -3;
        public const double Overflow = -4;
        public const double UnderflowCall = -5;
        public const double UnderflowPut = -6;
        public const double LowSpecialCaseBase = -1000;

        public static double GetIv(double volatility)
        {
            if (volatility >= 0)
                return volatility;
            // Decodes the low case: -1000.005 gives 0.005. The other negative codes give 0.
            if (volatility <= LowSpecialCaseBase)
                return LowSpecialCaseBase - volatility;
            return 0;
        }

        public static IVStatus GetIvStatus(double volatility)
        {
            if (volatility >= 0)
                return IVStatus.OK;
            if (volatility <= LowSpecialCaseBase)
                return IVStatus.LowSpeacialCase;
            // The cast truncates toward zero, so -1.5 reads as NoMarket, and values between -1 and
            // 0, or between -1000 and -6, fall to Empty.
            switch ((int)volatility)
            {
                case -1: return IVStatus.NoMarket;
                case -2: return IVStatus.Paridty_Long;
                case -3: return IVStatus.Paridty_Short;
                case -4: return IVStatus.Overflow;
                case -5: return IVStatus.Underflow_Long;
                case -6: return IVStatus.Underflow_Short;
                default: return IVStatus.Empty;
            }
        }
    }

    public static class OCClass2010
    {
        /// <summary>Cumulative standard normal distribution (Abramowitz and Stegun 26.2.17).</summary>
        public static double CND_BL(double x)
        {
            // NaN propagates; the tail is computed on |x| and, by symmetry, is itself the result
            // for negative x.
            if (double.IsNaN(x))
                return double.NaN;
            var k = 1.0 / (1.0 + 0.2316419 * Math.Abs(x));
            var poly = k * (0.319381530 + k * (-0.356563782 + k * (1.781477937 + k * (-1.821255978 + k * 1.330274429))));
            var tail = Math.Exp(-0.5 * x * x) / Math.Sqrt(2 * Math.PI) * poly;
            return x >= 0 ? 1 - tail : tail;
        }

        public static double GetIntrinsicValue(double assetPrice, int optionType, double strike)
        {
            return Math.Max(0, optionType == OT.CALL ? assetPrice - strike : strike - assetPrice);
        }
    }

    public static class Binominal
    {
        /// <summary>
        /// Lower end of the volatility search; HighestVolatility caps its upward bracketing.
        /// </summary>
        public const double LowestVolatility = 0.001;
        public const double HighestVolatility = 15.0;
        /// <summary>
        /// Solved volatilities below this are written in the low special-case encoding.
        /// </summary>
        private const double LowVolatility = 0.01;

        /// <summary>
        /// Prices the option, or solves its implied volatility, and its Greeks, as infoRequested asks:
        /// the volatility is solved when the IV bit is set without the price bit (126 and 64 solve; 127 prices at the volatility given).
        /// </summary>
        public static void OptionsComplex_RAR(ref OptionsComplexStruct ocs)
        {
            var o = Option.From(ref ocs);
            double vol = ocs.Volatility;
            // Only the IV bit without PL solves; the given OptionPrice is then the input.
            if ((ocs.infoRequested & InfoRequested.IV) != 0 && (ocs.infoRequested & InfoRequested.PL) == 0)
            {
                vol = ImpliedVolatility(o, ocs.OptionPrice);
                ocs.Volatility = vol;
                // On failure the Greeks are zeroed and, except in the low special case, the method
                // stops with the code in Volatility and OptionPrice unchanged. A low result such
                // as 0.005 stays encoded as -1000.005 in Volatility, while the Greeks below use
                // 0.005.
                if (IVConverter.GetIvStatus(vol) != IVStatus.OK)
                {
                    ocs.Delta = ocs.Gamma = ocs.Theta = ocs.Vega = ocs.Rho = 0;
                    if (vol > IVConverter.LowSpecialCaseBase)
                        return;
                    vol = IVConverter.GetIv(vol);
                }
            }
            else
            {
                ocs.OptionPrice = o.Price(vol, o.Rate);
            }

            int info = ocs.infoRequested;
            // One model run yields delta, gamma and theta together, so asking for any one fills
            // all three; Greeks not asked for are left as they were.
            if ((info & (InfoRequested.DELTA | InfoRequested.GAMMA | InfoRequested.THETA)) != 0)
            {
                double delta, gamma, theta;
                o.Price(vol, o.Rate, out delta, out gamma, out theta);
                ocs.Delta = delta;
                ocs.Gamma = gamma;
                // The model's theta is per year; dividing by 365 gives it per calendar day.
                ocs.Theta = theta / 365.0;
            }
            if ((info & InfoRequested.VEGA) != 0)
            {
                // A step no larger than half the volatility keeps vol - h positive, and dividing
                // by 100 gives the change per point. For example, vol 0.3 with h 0.01 gives
                // (P(0.31) - P(0.29)) / 2.
                double h = Math.Min(0.01, vol / 2);
                ocs.Vega = (o.Price(vol + h, o.Rate) - o.Price(vol - h, o.Rate)) / (2 * h) / 100;
            }
            // Rates one point either side span two points, so halving gives the change per point.
            if ((info & InfoRequested.RHO) != 0)
                ocs.Rho = (o.Price(vol, o.Rate + 0.01) - o.Price(vol, o.Rate - 0.01)) / 2;
        }

        /// <summary>The percent move of the underlying (up for a call, down for a put) at which the model value doubles; NaN when it cannot.</summary>
        public static double PercentToDouble(ref OptionsComplexStruct ocs)
        {
            var o = Option.From(ref ocs);
            double vol = ocs.Volatility;
            double target = 2 * o.Price(vol, o.Rate);
            // A zero or NaN value cannot double, which the !(target > 0) form catches.
            if (!(target > 0))
                return double.NaN;
            double s0 = o.Spot, lo = s0, hi = s0;
            if (o.Call)
            {
                // Doubles the upper spot, at most 30 times, until the call is worth the target.
                for (int i = 0; i < 30 && o.With(hi).Price(vol, o.Rate) < target; i++)
                    hi *= 2;
            }
            else
            {
                // A put is worth most near zero spot; if it falls short even there, no move
                // doubles it.
                lo = 1e-9;
                if (o.With(lo).Price(vol, o.Rate) < target)
                    return double.NaN;
            }
            Func<double, double> excess = x => o.With(x).Price(vol, o.Rate) - target;
            if (o.Call && excess(hi) < 0)
                return double.NaN;
            // The excess changes sign between the bounds. Spot 100 with a call doubling at 112
            // returns 12; a put doubling at 90 returns 10.
            double s = Brent(excess, lo, hi, excess(lo), excess(hi));
            return (o.Call ? s / s0 - 1 : 1 - s / s0) * 100;
        }

        private static double ImpliedVolatility(Option o, double price)
        {
            // Zero, negative or NaN prices give NoMarket.
            if (!(price > 0))
                return IVConverter.NoMarket;
            // An American option is worth at least its intrinsic value, and a European one at
            // least its discounted forward intrinsic value; a price below that fits no volatility.
            double bound = o.American ? OCClass2010.GetIntrinsicValue(o.Spot, o.Call ? OT.CALL : OT.PUT, o.Strike)
                                      : Math.Max(0, (o.Call ? 1 : -1) * (o.Forward - o.Strike) * Math.Exp(-o.Rate * o.Years));
            if (price < bound - 1e-9)
                return o.Call ? IVConverter.ParityCall : IVConverter.ParityPut;
            double lo = LowestVolatility, hi = 0.5;
            double flo = o.Price(lo, o.Rate) - price;
            // Even the lowest volatility overprices, so no volatility in range fits.
            if (flo > 0)
                return o.Call ? IVConverter.UnderflowCall : IVConverter.UnderflowPut;
            // brackets the root from below: the Crank-Nicolson price stops rising at volatilities its grid cannot resolve
            double fhi = o.Price(hi, o.Rate) - price;
            while (fhi < 0 && hi < HighestVolatility)
            {
                lo = hi;
                flo = fhi;
                // The upper end runs 0.5, 1, 2, 4, 8, then the 15 cap, while the lower end follows
                // the last value still below the price.
                hi = Math.Min(2 * hi, HighestVolatility);
                fhi = o.Price(hi, o.Rate) - price;
            }
            if (fhi < 0)
                return IVConverter.Overflow;
            double vol = Brent(v => o.Price(v, o.Rate) - price, lo, hi, flo, fhi);
            // A root such as 0.005 returns -1000.005.
            return vol < LowVolatility ? IVConverter.LowSpecialCaseBase - vol : vol;
        }

        private static double Brent(Func<double, double> f, double a, double b, double fa, double fb)
        {
            // Brent's method: b is the best estimate and c keeps the opposite sign of f, so the
            // root stays between them. Callers pass endpoints whose values differ in sign or are
            // zero.
            double c = a, fc = fa, d = b - a, e = d;
            for (int iter = 0; iter < 100; iter++)
            {
                // Moves c back to the other side of the root whenever b and c share a sign.
                if (fb * fc > 0) { c = a; fc = fa; d = e = b - a; }
                // Swaps so that b holds the smaller residual.
                if (Math.Abs(fc) < Math.Abs(fb)) { a = b; b = c; c = a; fa = fb; fb = fc; fc = fa; }
                // The tolerance has a relative part and an absolute 1e-9 part; m is half the
                // bracket from b toward c.
                double tol = 2e-16 * Math.Abs(b) + 1e-9, m = (c - b) / 2;
                if (Math.Abs(m) <= tol || fb == 0)
                    return b;
                if (Math.Abs(e) >= tol && Math.Abs(fa) > Math.Abs(fb))
                {
                    double s = fb / fa, p, q;
                    // Uses a secant step when only two distinct points are known, and inverse
                    // quadratic interpolation otherwise.
                    if (a == c) { p = 2 * m * s; q = 1 - s; }
                    else
                    {
                        double r = fb / fc; q = fa / fc;
                        p = s * (2 * m * q * (q - r) - (b - a) * (r - 1));
                        q = (q - 1) * (r - 1) * (s - 1);
                    }
                    if (p > 0) q = -q; else p = -p;
                    // The interpolated step is taken only while it stays well inside the bracket
                    // and shrinks faster than the step before last; otherwise the search bisects.
                    if (2 * p < Math.Min(3 * m * q - Math.Abs(tol * q), Math.Abs(e * q))) { e = d; d = p / q; }
                    else { d = m; e = m; }
                }
                else { d = m; e = m; }
                a = b; fa = fb;
                // A step smaller than tol is replaced by tol toward c, so progress never stalls.
                b += Math.Abs(d) > tol ? d : (m > 0 ? tol : -tol);
                fb = f(b);
            }
            // After 100 iterations the current estimate is returned as it stands.
            return b;
        }
    }

    /// <summary>An option's terms and the two pricing models. Futures carry nothing (Black 76); stocks and indexes carry the rate.</summary>
    internal class Option
    {
        /// <summary>
        /// Model resolution: tree steps, log-price intervals and time steps.
        /// </summary>
        private const int TreeSteps = 200;
        private const int GridPoints = 160;
        private const int TimeSteps = 100;

        public double Spot, Strike, Years, Rate;
        public bool Call, American, Future;
        public int Model;

        public static Option From(ref OptionsComplexStruct ocs)
        {
            return new Option
            {
                Spot = ocs.AssetPrice,
                Strike = ocs.StrikePrice,
                Years = Math.Max(0, ocs.DaysToSettlement) / 365.0,
                Rate = ocs.Rate,
                Call = ocs.OptionType == OT.CALL,
                American = ocs.OptionStyle == osTRC.AMERICAN,
                Future = ocs.AssetType == ataTRC.FUTURE,
                Model = ocs.ModelType,
            };
        }

        /// <summary>
        /// Returns a copy with another spot and leaves the original untouched; all fields are value
        /// types.
        /// </summary>
        public Option With(double spot)
        {
            var o = (Option)MemberwiseClone();
            o.Spot = spot;
            return o;
        }

        /// <summary>
        /// Futures have zero carry, so their forward equals the spot.
        /// </summary>
        public double Forward => Spot * Math.Exp(Carry(Rate) * Years);

        private double Carry(double rate) => Future ? 0 : rate;

        private double Payoff(double s) => Math.Max(0, Call ? s - Strike : Strike - s);

        public double Price(double vol, double rate)
        {
            double d, g, t;
            return Price(vol, rate, out d, out g, out t);
        }

        /// <summary>The model value with its delta, gamma and theta (per year).</summary>
        public double Price(double vol, double rate, out double delta, out double gamma, out double theta)
        {
            delta = gamma = theta = 0;
            // For an expired option or a non-positive spot: the intrinsic value, delta ±1 only
            // when in the money, and gamma and theta 0.
            if (Years <= 0 || Spot <= 0)
            {
                if (Spot > 0 && Payoff(Spot) > 0)
                    delta = Call ? 1 : -1;
                return Payoff(Spot);
            }
            // NaN becomes 1e-4; other values are held between 1e-4 and twice HighestVolatility.
            vol = double.IsNaN(vol) ? 1e-4 : Math.Min(Math.Max(vol, 1e-4), Binominal.HighestVolatility * 2);
            return Model == mdTRC.BS ? CrankNicolson(vol, rate, out delta, out gamma, out theta)
                                     : Tree(vol, rate, out delta, out gamma, out theta);
        }

        private double Tree(double vol, double rate, out double delta, out double gamma, out double theta)
        {
            int n = TreeSteps;
            double b = Carry(rate), dt = Years / n;
            // The floor keeps e^(b dt) strictly between d and u, so p stays within 0 and 1 even
            // with large carry and tiny volatility.
            double sigma = Math.Max(vol, 2 * Math.Abs(b) * Math.Sqrt(dt));
            double u = Math.Exp(sigma * Math.Sqrt(dt)), d = 1 / u;
            double p = (Math.Exp(b * dt) - d) / (u - d), disc = Math.Exp(-rate * dt);
            var price = new double[2 * n + 1];
            // price[k] is Spot·u^(k-n); because u·d = 1, node j at step i (j up-moves) sits at
            // index 2j - i + n, and at expiry at index 2j.
            for (int k = 0; k <= 2 * n; k++)
                price[k] = Spot * Math.Pow(u, k - n);
            var v = new double[n + 1];
            for (int j = 0; j <= n; j++)
                v[j] = Payoff(price[2 * j]);
            double f10 = 0, f11 = 0, f20 = 0, f21 = 0, f22 = 0;
            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = 0; j <= i; j++)
                {
                    // v is reused in place: v[j + 1] still holds the later step's value when v[j]
                    // is overwritten, because j rises.
                    v[j] = disc * (p * v[j + 1] + (1 - p) * v[j]);
                    if (American)
                        v[j] = Math.Max(v[j], Payoff(price[2 * j - i + n]));
                }
                // Step-2 and step-1 values are kept for the Greeks; the middle step-2 node is back
                // at the spot.
                if (i == 2) { f20 = v[0]; f21 = v[1]; f22 = v[2]; }
                if (i == 1) { f10 = v[0]; f11 = v[1]; }
            }
            double su = Spot * u, sd = Spot * d, suu = su * u, sdd = sd * d;
            delta = (f11 - f10) / (su - sd);
            gamma = ((f22 - f21) / (suu - Spot) - (f21 - f20) / (Spot - sdd)) / ((suu - sdd) / 2);
            // Compares the middle step-2 node, at the same spot, with the root two steps earlier,
            // giving theta per year.
            theta = (f21 - v[0]) / (2 * dt);
            return v[0];
        }

        private double CrankNicolson(double vol, double rate, out double delta, out double gamma, out double theta)
        {
            int m = GridPoints, mid = m / 2;
            double b = Carry(rate), spread = vol * Math.Sqrt(Years);
            // The grid spans at least five standard deviations of log price and reaches three
            // beyond the strike, with at least 0.1 each side. For vol 0.2, one year and strike at
            // spot, half is 1.0 and dx is 0.0125.
            double half = Math.Max(Math.Max(5 * spread, Math.Abs(Math.Log(Strike / Spot)) + 3 * spread), 0.1);
            // x0 puts node m/2 exactly at the log spot, where the value and Greeks are read.
            double dx = 2 * half / m, x0 = Math.Log(Spot) - half, dt = Years / TimeSteps;
            var s = new double[m + 1];
            var v = new double[m + 1];
            for (int i = 0; i <= m; i++)
            {
                s[i] = Math.Exp(x0 + i * dx);
                v[i] = Payoff(s[i]);
            }
            // Central-difference coefficients of V_tau = ½σ²V_xx + (b - ½σ²)V_x - rV in x = ln S.
            double a = 0.5 * vol * vol / (dx * dx), c = (b - 0.5 * vol * vol) / (2 * dx);
            double lower = a - c, diag = -2 * a - rate, upper = a + c;
            var rhs = new double[m + 1];
            var prev = new double[m + 1];
            var cp = new double[m + 1];
            for (int n = 1; n <= TimeSteps; n++)
            {
                // The first two steps are fully implicit (th 1) to damp the oscillation the
                // payoff's kink would otherwise cause; later steps are Crank-Nicolson (0.5).
                double th = n <= 2 ? 1.0 : 0.5, tau = n * dt;
                // prev keeps the previous step's values for theta.
                Array.Copy(v, prev, m + 1);
                for (int i = 1; i < m; i++)
                    rhs[i] = v[i] + (1 - th) * dt * (lower * v[i - 1] + diag * v[i] + upper * v[i + 1]);
                // The in-the-money far edge gets its discounted forward value and the other edge
                // 0; for American options both edges are floored at intrinsic value.
                double low = Call ? 0 : Strike * Math.Exp(-rate * tau) - s[0] * Math.Exp((b - rate) * tau);
                double high = Call ? s[m] * Math.Exp((b - rate) * tau) - Strike * Math.Exp(-rate * tau) : 0;
                if (American) { low = Math.Max(low, Payoff(s[0])); high = Math.Max(high, Payoff(s[m])); }
                v[0] = Math.Max(0, low);
                v[m] = Math.Max(0, high);
                double l = -th * dt * lower, dg = 1 - th * dt * diag, up = -th * dt * upper;
                // Known boundary values move to the right-hand side before the tridiagonal solve.
                rhs[1] -= l * v[0];
                rhs[m - 1] -= up * v[m];
                // Thomas algorithm: forward elimination into cp and rhs, then back substitution.
                cp[1] = up / dg;
                rhs[1] /= dg;
                for (int i = 2; i < m; i++)
                {
                    double den = dg - l * cp[i - 1];
                    cp[i] = up / den;
                    rhs[i] = (rhs[i] - l * rhs[i - 1]) / den;
                }
                v[m - 1] = rhs[m - 1];
                for (int i = m - 2; i >= 1; i--)
                    v[i] = rhs[i] - cp[i] * v[i + 1];
                // Early exercise is applied by projecting onto the payoff after each step.
                if (American)
                    for (int i = 1; i < m; i++)
                        v[i] = Math.Max(v[i], Payoff(s[i]));
            }
            double vx = (v[mid + 1] - v[mid - 1]) / (2 * dx), vxx = (v[mid + 1] - 2 * v[mid] + v[mid - 1]) / (dx * dx);
            delta = vx / Spot;
            // Chain rule from x = ln S: dV/dS = V_x/S and d²V/dS² = (V_xx - V_x)/S².
            gamma = (vxx - vx) / (Spot * Spot);
            // tau runs backwards from expiry, so theta is minus the last step's change, per year.
            theta = -(v[mid] - prev[mid]) / dt;
            return v[mid];
        }
    }
}
