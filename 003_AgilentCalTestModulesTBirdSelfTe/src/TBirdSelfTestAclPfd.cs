using System;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    internal partial class AclPfd
    {
        /// <summary>
        /// Finds the VCO pretune DAC setting at which the offset VCO detector reads its largest
        /// magnitude. The search starts at the present pretune DAC and first steps in the given
        /// direction; each step that does not improve the reading reverses and halves the step.
        /// A maximum found at either end of the DAC range is not a peak and returns false.
        /// </summary>
        private bool FindOffsetDetMax(OffsetIterationDirection dir, out int loopFreqDac)
        {
            int step = 512;
            int stepDir = (dir == OffsetIterationDirection.Low) ? -1 : 1;
            loopFreqDac = (int)MiscUtils.clip(Dut.LatchRead("ACL: VCO_PRETUNE_DAC"), 0, 16383);
            double detMax = ReadOffsetDet(loopFreqDac);

            while (step > 0 && !AbortRequested)
            {
                int nextDac = (int)MiscUtils.clip(loopFreqDac + step * stepDir, 0, 16383);
                double det = (nextDac == loopFreqDac) ? detMax : ReadOffsetDet(nextDac);
                if (nextDac != loopFreqDac && det > detMax)
                {
                    loopFreqDac = nextDac;
                    detMax = det;
                }
                else
                {
                    stepDir = -stepDir;
                    step = step / 2;
                }
            }

            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", loopFreqDac);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("Offset detector maximum {0} at VCO pretune DAC {1}", detMax, loopFreqDac));
            if ((loopFreqDac == 0) || (loopFreqDac == 16383))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "Error!  Offset VCO detector maximum not found within the pretune DAC range!");
                return false;
            }
            return true;
        }

        private double ReadOffsetDet(int pretuneDac)
        {
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", pretuneDac);
            double det = Math.Abs(Dut.AbusRead("ACL: OFFSET_VCO_DET", 256, 20.0, 10.0));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("   FPDAC = {0,5}     OFFSET DET = {1}", pretuneDac, det));
            return det;
        }
    }
}
