//$REFERENCE System.ComponentModel
//$REFERENCE System.Collections
//$REFERENCE System.Linq

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    #region " Structures "
    /// <summary>
    /// A frequency in MHz paired with its measured value.
    /// </summary>
    struct CalPoint { public double freq_MHz; public double value; }
    #endregion " Structures "
}
