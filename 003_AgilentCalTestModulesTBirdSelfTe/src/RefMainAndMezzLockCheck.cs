/*
 * Reads three REF status latches, two for the main board and one for the mezzanine, and checks
 * each raw value against limits with 0 passed as the comparison's third argument. Each latch is
 * re-read while CheckFlagsAndPause sets displayData, and its final value goes to AddTestResult
 * under the matching display name. The whole set is rerun while doMargin is set. Abort overrides
 * the outcome, and instrument errors are checked at the start and end of each pass.
 */
using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.AuxDrivers;
using Agilent.CalTest.Common.DUTDrivers;
using Agilent.CalTest.Common.Measurements;
using Agilent.CalTest.Common.ModuleInterfaces;
using Agilent.CalTest.Common.MeasurementDrivers;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    // This isn't an automatically run measurement -- it is incorporated into other measurements
    [CalTestAlgorithm(391, "Ref Main and Mezz Lock Check Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.Unknown)]
    internal class RefMainAndMezzLockCheck : TBirdSelfTestBase
    {
        public RefMainAndMezzLockCheck(IContainer container)
            : base(container)
        {
        }

        public RefMainAndMezzLockCheck()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            // Flags for control of datum evaluation
            bool notDone = false;
            bool doMargin = false;
            bool displayData = false;
            int testIndex;


            int multiWriteTiming = OperationNumber;


            #region Measurement Condition Parameters
            // Create local variables

            string [] latchArray = { "REF: STATUS_MUAT_LOCK_VTUNE", "REF: STATUS_MUAT_LOCK_INT", "REF: STATUS_DRO_UNLOCK"};
            // Parallel to latchArray: both arrays are indexed by i, and the loop is bounded by
            // nameArray.Length, so the two arrays must stay the same length and order.
            string[] nameArray = {"REF MAIN MUAT VTUNE LOCK STATUS", "REF MAIN MUAT INTEGRATOR LOCK STATUS", "REF MEZZ LOCK STATUS"};
            string name;

            // Passed where the other self-tests pass a board temperature.
            double expected = 0;

            double datum = 0;
            #endregion

            PrimaryOutcome outcomeToReturn;
            
            do
            {
                ((TBirdDutBase)base.Dut).CheckInstErrors();

                outcomeToReturn = PrimaryOutcome.Pass;

                doMargin = false;

                // Go through all conditions that need to be tested
                if (!doMargin && !AbortRequested)
                {
                    for (int i = 0; i < nameArray.Length; i++)
                    {
                        testIndex = i;
                        do
                        {
                            name = nameArray[testIndex];
                            // The raw latch value is used directly as the datum, with no scaling,
                            // and is re-read on each display repeat.
                            datum = ((EsgCompatibleDutBase)Dut).LatchRead(latchArray[i]);

                            // A false result sets Fail, which stays for the rest of the pass; the
                            // next margin pass resets it to Pass.
                            if (!(CompareDatumToLimits(testIndex, ref datum, expected,
                                name)))
                                outcomeToReturn = PrimaryOutcome.Fail;


                            // Pause and wait for user instruction if necessary
                            CheckFlagsAndPause(testIndex, datum,
                                name, out displayData, out doMargin, out notDone);

                        }
                        while (displayData);

                        // Record the result and increment the progress bar
                        AddTestResult(testIndex, datum, name);
                    }
                }

                // Abort replaces Pass or Fail before the closing instrument-error check.
                if (AbortRequested)
                    outcomeToReturn = PrimaryOutcome.Abort;

                ((TBirdDutBase)base.Dut).CheckInstErrors();
            }
            while (doMargin);
           
            // Only the last pass's outcome is returned.
            return outcomeToReturn;
        }
    }
}
