// Stand-in for the vendor math library (Agilent.Apa.ArrayMath and Agilent.Apa.Math): array helpers and
// polynomial evaluation. Other parts add their ArrayMath members in their own files (partial).
using System.Collections.Generic;
using System.Linq;

namespace Agilent.Apa
{
    public static partial class ArrayMath
    {
        public static List<double> Zeros(int n) => new List<double>(new double[n]);

        /// <summary>Linear interpolation of ys over the first n points of ascending xs; x outside the
        /// range takes the end value.</summary>
        public static double InterpolateArray(double x, List<double> xs, List<double> ys, int n)
        {
            if (n == 1 || x <= xs[0]) return ys[0];
            if (x >= xs[n - 1]) return ys[n - 1];
            int i = 1;
            while (xs[i] < x) i++;
            return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        }

        /// <summary>ys (given at xs) interpolated at each of newXs.</summary>
        public static List<double> ResampleArray(List<double> xs, List<double> ys, List<double> newXs)
            => newXs.Select(x => InterpolateArray(x, xs, ys, xs.Count)).ToList();
    }

    public static class Math
    {
        /// <summary>coeffs[0] + coeffs[1]*x + ... + coeffs[order]*x^order.</summary>
        public static double EvaluatePolynomial(List<double> coeffs, double x, int order)
        {
            double sum = 0;
            for (int i = order; i >= 0; i--) sum = sum * x + coeffs[i];
            return sum;
        }
    }
}
