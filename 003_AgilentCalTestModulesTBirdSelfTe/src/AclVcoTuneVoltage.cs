/*
 * Measures the ACL VCO tuning voltage at five frequencies between 710 and 1420 MHz and checks each
 * against limits. UserSetup first reads the ACL hardware ID and, for older boards, swaps in a
 * shorter latch list and selects different setup writes. UserRun saves those latches and, on each
 * pass, calls InitialSetup. For each frequency it then asks SelfTestUtils.FindAclPretuneByVtune
 * for a tuning voltage, starting from a per-frequency pretune DAC value. The operator can re-run a
 * single condition or restart the sequence, and the latches are restored only after the last pass.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataStorage;
using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.InstrumentIO.InstrumentLookup;
using Agilent.TMFramework.TestAutomation;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.UserControls.CalTestSelector;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.MeasComponentWrapper;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Utilities.Common;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.TestEquipComponentWrapper;
using Agilent.CalTest.MasterInstControl;
using Agilent.CalTest.ModuleCommon.Support;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(SortOrder = 613, DisplayName = "VCO Tune Voltage Test", OperationType = OperationTypeEnum.Performance, operationRecover = OperationRecoverTypeEnum.Begin)]
    internal class AclVcoTuneVoltage : TBirdSelfTestBase
    {
        private DelegateDacSettingObj mDacSettingObj;
        DelegateAbusMeasObj abusMeasObj;
        private MinimizeOffsetIteration mMinimizeOffsetIterationObj;
        /// <summary>
        /// True for hardware IDs below 3, including an ID that cannot be read. It selects
        /// latchList_p2 and the older-board branch of InitialSetup.
        /// </summary>
        bool mIsProto2 = false;

        /// <summary>
        /// Latches saved and restored on newer hardware. It includes ACL: CLEANUP_BYPASS and ACL:
        /// VCO_FILTERING, which InitialSetup writes only when mIsProto2 is false.
        /// </summary>
        private static string[] latchList = {"DAC: V604_FW_TRIGGER",
                                              "DAC: V604_FREQ_H",
                                              "DAC: V604_FREQ_L",
                                              "DAC: V604_FREQ_MODE",
                                              "DAC: V6_FW_MOD_LEVEL",
                                              "DAC: V604_POWER",
                                              "DAC: V604_POWER_CTL",
                                              "DAC: V6_FW_MOD_RF_OFF_H",
                                              "DAC: V6_CLEANUP_BYPASS",
                                              "ACL: CLEANUP_LOOP_CONFIG",
                                              "ACL: PLL_CONTROL",
                                              "ACL: VCO_PRETUNE_DAC_BW",
                                              "ACL: VCO_PRETUNE_DAC",
                                              "ACL: OFFSET_FREQ_DIV_CNTL",
                                              "ACL: ALC_CONTROL",
                                              "ACL: ALC_PRETUNE",
                                              "ACL: ALC_PRETUNE_DAC",
                                              "ACL: ALC_REF_DAC",
                                              "ACL: ALC_GAIN_DAC",
                                              "ACL: CLEANUP_BYPASS",
                                              "ACL: VCO_FILTERING",
                                              "ACL: POWER_CONTROL"
                                             };
        /// <summary>
        /// Sized from latchList when the class is loaded. UserSetup reallocates it whenever it
        /// swaps in latchList_p2, so the two arrays keep equal length.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// The same as latchList without ACL: CLEANUP_BYPASS and ACL: VCO_FILTERING. This matches
        /// the older-board branch of InitialSetup, which writes neither of them.
        /// </summary>
        private static string[] latchList_p2 = {"DAC: V604_FW_TRIGGER",
                                              "DAC: V604_FREQ_H",
                                              "DAC: V604_FREQ_L",
                                              "DAC: V604_FREQ_MODE",
                                              "DAC: V6_FW_MOD_LEVEL",
                                              "DAC: V604_POWER",
                                              "DAC: V604_POWER_CTL",
                                              "DAC: V6_FW_MOD_RF_OFF_H",
                                              "DAC: V6_CLEANUP_BYPASS",
                                              "ACL: CLEANUP_LOOP_CONFIG",
                                              "ACL: PLL_CONTROL",
                                              "ACL: VCO_PRETUNE_DAC_BW",
                                              "ACL: VCO_PRETUNE_DAC",
                                              "ACL: OFFSET_FREQ_DIV_CNTL",
                                              "ACL: ALC_CONTROL",
                                              "ACL: ALC_PRETUNE",
                                              "ACL: ALC_PRETUNE_DAC",
                                              "ACL: ALC_REF_DAC",
                                              "ACL: ALC_GAIN_DAC",
                                              "ACL: POWER_CONTROL"
                                             };
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="container"></param>
        public AclVcoTuneVoltage(IContainer container) : base(container)
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
        }

        public AclVcoTuneVoltage()
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
        }
        /// <summary>
        /// The list swap must happen before SaveLatches in UserRun, so that the saved list and the
        /// restored list are the same.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            int aclHwId;
            try
            {
                // Any failure reading or converting the ID falls through to the catch below.
                aclHwId = Convert.ToInt32(Dut.ModuleHWID("ACL"));

            }
            catch
            {
                // An unreadable ID becomes 0, so the board is handled as the older revision.
                aclHwId = 0;
            }
            if (aclHwId < 3)
            {
                mIsProto2 = true; // This proto rev uses a different algorithm
                latchList = latchList_p2; // and different latches to control
                latchValues = new uint[latchList.Length];
            }
        }

        /// <summary>
        /// One tuning condition: the display name, the target ACL frequency in hertz, and the
        /// starting pretune DAC value for the search.
        /// </summary>
        private struct testParams
        {
            public string conditionName;
            public double aclFreq;
            /// <summary>
            /// Passed by reference to the search, so it carries the last pretune value found into
            /// any later attempt at the same frequency.
            /// </summary>
            public double fpdac;
            public testParams(string condition, double freq, double initFpdac)
            {
                conditionName = condition;
                aclFreq = freq;
                fpdac = initFpdac;
            }
        }

        ///<summary>Your test entry point; accepts any number of optional parameters 
        ///and may return any primary outcome.</summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool bRepeat = false;
            bool bUnrecognizedResponse = false;
            bool bNext = false;

            double dDetectedVoltage;

            PrimaryOutcome nextOutcome;

            /////// Save all the latches which may get altered in this module. ///////
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // The frequencies are 177.5 MHz apart (710, 887.5, 1065, 1242.5 and 1420 MHz), and the
            // starting DAC values rise with frequency from 2400 to 12000. The array is built once,
            // outside the repeat loop, so a repeated pass starts from the fpdac values left by the
            // previous pass rather than from these numbers.
            testParams[] testArray = {new testParams("Tuning Voltage at 710 MHz", 710e6 , 2400),
                                  new testParams("Tuning Voltage at 887.5 MHz",887.5e6 , 4300),
                                  new testParams("Tuning Voltage at 1065 MHz", 1065e6 , 6300),
                                  new testParams("Tuning Voltage at 1242.5 MHz",1242.5e6,9000),
                                  new testParams("Tuning Voltage at 1420 MHz", 1420e6 , 12000) };


            // Each pass resets the outcome to Pass and redoes InitialSetup before measuring all
            // five frequencies.
            do     // BV retune loop
            {
                Dut.CheckInstErrors(); // empty error queue
                string sConditionName;
                nextOutcome = PrimaryOutcome.Pass;

                bRepeat = false; // reset to no repeat.
                InitialSetup();

                // index is both the array position and the limit slot, 0 through 4, used by the
                // limit check and by result recording.
                for (int index = 0; index < testArray.Length; index++)
                {
                    // After a repeat request or an abort, the remaining frequencies are skipped
                    // for this pass.
                    if (!bRepeat && !AbortRequested)
                    {
                        // each test condition is presented individually

                        do
                        {
                            sConditionName = testArray[index].conditionName; // ** name for each test condition **
                            double vtune;
                            // The search receives the condition's frequency and its current fpdac.
                            // It updates fpdac in the array element itself and supplies vtune,
                            // which is used only when the search returns true.
                            if (SelfTestUtils.FindAclPretuneByVtune(testArray[index].aclFreq,
                                                                    ref testArray[index].fpdac,
                                                                    out vtune))
                            {
                                dDetectedVoltage = vtune;
                            }
                            else
                            {
                                // -999 is reported when the search fails, so the condition is
                                // still passed to the limit check and recorded.
                                dDetectedVoltage = -999;
                            }
                            // Check each result vs. limits and provide immediate feedback if necessary
                            if (!CompareDatumToLimits(index, dDetectedVoltage, sConditionName))
                                nextOutcome = PrimaryOutcome.Fail;
                            // bNext re-runs the search for this same frequency, starting from the
                            // updated fpdac. bRepeat stops the remaining frequencies and restarts
                            // the pass.
                            CheckFlagsAndPause(index, dDetectedVoltage, sConditionName,
                                                       out bNext, out bRepeat, out bUnrecognizedResponse);
                        } while (bNext);

                        // Only the value from the final iteration for this condition is recorded.
                        AddTestResult(index, dDetectedVoltage, sConditionName);
                    }
                }
                // An abort replaces any Pass or Fail with Informational.
                if (AbortRequested)
                    nextOutcome = PrimaryOutcome.Informational;

                Dut.CheckInstErrors();

                // Give user option of repeating entire test sequence.

            } while (bRepeat);

            // Uses the same arrays chosen in UserSetup and writes back the values saved before the
            // first pass.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return nextOutcome;
        }

        /// <summary>
        /// Writes a fixed starting state before the frequency searches. Some of the writes depend
        /// on the hardware revision.
        /// </summary>
        private void InitialSetup()
        {
            // Sets 1000 MHz as the starting frequency. Each condition's search is then given its
            // own target frequency.
            SelfTestUtils.SetGriffinFrequency(1000e6);
            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 65535);
            Dut.LatchWrite("DAC: V604_POWER", 65535);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            // On older hardware the cleanup bypass is a DAC latch. Newer hardware uses the ACL
            // latch, which is in latchList, so it is restored afterwards.
            if (mIsProto2)
            {
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
                Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);
            }
            else
            {
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
                Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);
            }
            Dut.LatchWrite("ACL: PLL_CONTROL", 176);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);
            // This is only the starting pretune DAC value. Each condition passes its own fpdac to
            // the search.
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 2500);
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
            Dut.LatchWrite("ACL: ALC_PRETUNE", 4);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);
            Dut.LatchWrite("ACL: ALC_CONTROL", 10);
            Dut.LatchWrite("ACL: ALC_GAIN_DAC", 255);
            Dut.LatchWrite("ACL: ALC_REF_DAC", 225);
            // VCO_FILTERING is left untouched on older boards, which matches its absence from
            // latchList_p2.
            if (!mIsProto2)
                Dut.LatchWrite("ACL: VCO_FILTERING", 3);
            Dut.LatchWrite("ACL: POWER_CONTROL", 0x17);
        }

    }
}
