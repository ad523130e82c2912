using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    partial class RefMainMuatUnlockDetectors
    {
        /// <summary>
        /// Binary search of REF: MUAT_VTUNE_POT (0..255) for the setting at which the integrator
        /// lock status reads "just right" (0). Status 1 (integrator input too high) moves the pot
        /// down, status 2 (too low) moves it up. When no setting reads 0 the last one tried is
        /// returned.
        /// </summary>
        private void FindOptimalSetting(out int optMuatVtunePot)
        {
            int lo = 0;
            int hi = 255;
            int status = -1;
            optMuatVtunePot = 128;

            while (lo <= hi && !AbortRequested)
            {
                optMuatVtunePot = (lo + hi) / 2;
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_VTUNE_POT", optMuatVtunePot);
                MiscUtils.sleep(100);    // wait for the integrator status to settle
                status = Convert.ToInt32(((EsgCompatibleDutBase)Dut).LatchRead("REF: STATUS_MUAT_LOCK_INT"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("  MUAT_VTUNE_POT {0}: integrator lock status {1}", optMuatVtunePot, status));
                if (status == 0)
                    break;
                if (status == 1)
                    hi = optMuatVtunePot - 1;
                else
                    lo = optMuatVtunePot + 1;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Optimal MUAT_VTUNE_POT: {0}", optMuatVtunePot));
        }
    }
}
