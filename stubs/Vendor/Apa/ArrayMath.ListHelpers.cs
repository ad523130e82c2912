// Stand-in for the vendor math library's array helpers (Agilent.Apa.ArrayMath) that the TBird2
// calibration module (001) calls, some of them as extension methods.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.Apa
{
    public static partial class ArrayMath
    {
        /// <summary>Sets elements start..end to value, lengthening the list as needed.</summary>
        public static void DefaultArray<T>(ref List<T> array, T value, int start, int end)
        {
            if (array == null) array = new List<T>();
            while (array.Count <= end) array.Add(value);
            for (int i = start; i <= end; i++) array[i] = value;
        }

        /// <summary>Sets every element to value.</summary>
        public static void DefaultArray<T>(ref List<T> array, T value)
        {
            if (array == null) array = new List<T>();
            for (int i = 0; i < array.Count; i++) array[i] = value;
        }

        public static List<double> Ones(int n) => Enumerable.Repeat(1.0, n).ToList();

        /// <summary>A new list of every element times factor.</summary>
        public static List<double> Scale(this List<double> array, double factor) => array.Select(v => v * factor).ToList();

        public static double MinValue(this List<double> array) => array.Min();

        public static double MaxValue(this List<double> array) => array.Max();

        /// <summary>A new list of a[i] op b[i], op one of + - * /.</summary>
        public static List<double> MathOperation(this List<double> a, List<double> b, char operation)
        {
            if (a.Count != b.Count)
                throw new ArgumentException(string.Format("MathOperation: lengths {0} and {1} differ", a.Count, b.Count));
            switch (operation)
            {
                case '+': return a.Select((v, i) => v + b[i]).ToList();
                case '-': return a.Select((v, i) => v - b[i]).ToList();
                case '*': return a.Select((v, i) => v * b[i]).ToList();
                case '/': return a.Select((v, i) => v / b[i]).ToList();
                default: throw new ArgumentException("MathOperation: no operation " + operation);
            }
        }
    }
}
