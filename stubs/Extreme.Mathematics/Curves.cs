// Stand-in for the Extreme Optimization numerics the engine's VolatilityApproximator uses:
// a vector, a Chebyshev series and a linear least-squares curve fitter.
// The least-squares solve is handed to MathNet.Numerics.
using System;
using System.Linq;
using Extreme.Mathematics.Curves;
using MathNetMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>;
using MathNetVector = MathNet.Numerics.LinearAlgebra.Vector<double>;

namespace Extreme.Mathematics
{
    public class Vector
    {
        private readonly double[] _values;

        private Vector(double[] values)
        {
            _values = values;
        }

        /// <summary>A vector of the first length values; the array itself when reuse is asked, else a copy.</summary>
        public static Vector Create(int length, double[] values, bool reuseComponentArray)
        {
            return new Vector(reuseComponentArray && values.Length == length ? values : values.Take(length).ToArray());
        }

        public double[] ToArray() => (double[])_values.Clone();
    }
}

namespace Extreme.Mathematics.Curves
{
    public abstract class Curve
    {
        public abstract double ValueAt(double x);
    }

    /// <summary>A curve that is a weighted sum of basis functions, whose weights a linear fit finds.</summary>
    public abstract class LinearCombination : Curve
    {
        public double[] Coefficients { get; protected internal set; }

        protected internal abstract int BasisCount { get; }
        protected internal abstract double Basis(int index, double x);

        /// <summary>Called before a fit with the range of the x values.</summary>
        protected internal virtual void SetDomain(double lower, double upper)
        {
        }

        public override double ValueAt(double x)
        {
            double sum = 0;
            for (int j = 0; j < BasisCount; j++)
                sum += Coefficients[j] * Basis(j, x);
            return sum;
        }
    }

    /// <summary>Least-squares fit of a linear combination curve to points.</summary>
    public class LinearCurveFitter
    {
        public Curve Curve { get; set; }
        public Vector XValues { get; set; }
        public Vector YValues { get; set; }

        public void Fit()
        {
            var curve = Curve as LinearCombination ?? throw new InvalidOperationException("The curve is not a linear combination");
            var x = XValues.ToArray();
            var y = YValues.ToArray();
            if (x.Length != y.Length || x.Length < curve.BasisCount)
                throw new InvalidOperationException("Too few points for the curve");
            curve.SetDomain(x.Min(), x.Max());
            var design = MathNetMatrix.Build.Dense(x.Length, curve.BasisCount, (i, j) => curve.Basis(j, x[i]));
            curve.Coefficients = design.QR().Solve(MathNetVector.Build.DenseOfArray(y)).ToArray();
        }
    }
}

namespace Extreme.Mathematics.SpecialFunctions
{
    /// <summary>A sum of Chebyshev polynomials T0..Tdegree over the domain of the points fitted.</summary>
    public class ChebyshevSeries : LinearCombination
    {
        private readonly int _degree;
        private double _lower = -1, _upper = 1;

        public ChebyshevSeries(int degree)
        {
            _degree = degree;
            Coefficients = new double[degree + 1];
        }

        protected internal override int BasisCount => _degree + 1;

        protected internal override void SetDomain(double lower, double upper)
        {
            _lower = lower;
            _upper = upper > lower ? upper : lower + 1;
        }

        protected internal override double Basis(int index, double x)
        {
            double t = (2 * x - _lower - _upper) / (_upper - _lower), previous = 1, current = t;
            if (index == 0)
                return 1;
            for (int k = 1; k < index; k++)
            {
                double nextValue = 2 * t * current - previous;
                previous = current;
                current = nextValue;
            }
            return current;
        }
    }
}
