// Stand-in for the vendor manufacturing utilities' helpers (Agilent.Apa.MfgTools.MfgUtils.MiscUtils).
// Other parts add their members in their own files (partial).
using System;
using System.Globalization;
using System.Threading;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        public static void sleep(int ms) => Thread.Sleep(ms);

        public static int clip(int value, int min, int max) => System.Math.Min(System.Math.Max(value, min), max);
        public static double clip(double value, double min, double max) => System.Math.Min(System.Math.Max(value, min), max);

        /// <summary>True when firmware revision fwRev ("A.01.25") is later than rev; fields compare as
        /// numbers, the letter by its character.</summary>
        public static bool FwRevAfter(this string fwRev, string rev)
        {
            string[] a = fwRev.Trim().Split('.'), b = rev.Trim().Split('.');
            for (int i = 0; i < System.Math.Max(a.Length, b.Length); i++)
            {
                string x = i < a.Length ? a[i] : "0", y = i < b.Length ? b[i] : "0";
                int c = int.TryParse(x, out int xi) && int.TryParse(y, out int yi) ? xi.CompareTo(yi) : string.CompareOrdinal(x, y);
                if (c != 0) return c > 0;
            }
            return false;
        }
    }
}
