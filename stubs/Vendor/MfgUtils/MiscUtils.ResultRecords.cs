// Stand-in for the vendor manufacturing utilities' helper (Agilent.Apa.MfgTools.MfgUtils.MiscUtils)
// that the TBird2 calibration module (001) calls.
using System.Globalization;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>A result record: tag, value, limits and PASS or FAIL (inside low..high passes).</summary>
        public static string generateRecordString(double value, double low, double high, string tag)
            => string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}\t{3}\t{4}", tag, value, low, high,
                             value >= low && value <= high ? "PASS" : "FAIL");
    }
}
