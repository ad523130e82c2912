// Stand-in for small vendor definitions the self-test measurements name: the ABUS sampling method
// (cast to int it is the number of ADC samples per reading), the placeholder of a measurement not yet
// made, and alias targets of which nothing is used.
namespace Agilent.Etms.Drivers.Interfaces.SS
{
    public enum SamplingMethodEnum
    {
        /// <summary>One ADC conversion per reading.</summary>
        ADC = 1,
    }
}

namespace Agilent.CalTest.Common
{
    public static class ErrorValues
    {
        /// <summary>A measurement value not yet measured.</summary>
        public const double PlaceHolderMeasurementValue = double.NaN;
    }
}

namespace Agilent.Apa.MfgTools.MfgUtils
{
    // Alias targets in the self-test module; none of their members is used.
    public static partial class ClassUtils { }
    public static partial class StringUtils { }
}

namespace Agilent.Etms.Drivers.Standalone
{
    // Alias target in the self-test module's designer files; not otherwise used.
    public class EtmsMFExtension<T> { }
}
