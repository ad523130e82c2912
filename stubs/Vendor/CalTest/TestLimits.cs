// Stand-in for the vendor CalTest framework's limit constants (Agilent.CalTest.ModuleCommon.TestLimits):
// the datum a measurement starts from before it has a reading. NaN is outside every limit.
namespace Agilent.CalTest.ModuleCommon
{
    public static class TestLimits
    {
        public static readonly double m_invalidDatumValue = double.NaN;
    }
}
