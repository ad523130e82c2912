namespace Agilent.CalTest.Modules.TBirdCalibrationModule
{
    using Agilent.CalTest.Common.BaseTypes;

    /// <summary>
    /// This implementation of ICalTestModule provides calibration capability for the TBird family:
    /// its operations are the [CalTestAlgorithm] measurements of the module's assembly (the derived
    /// module's, internal ones included), found by GetAllPossibleAlgorithms.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public abstract class TBirdCalibrationModuleClass : TmrCalTestModule
    {
        public TBirdCalibrationModuleClass()
        {
        }
    }
}
