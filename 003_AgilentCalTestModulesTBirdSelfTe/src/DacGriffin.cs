/*
 * Two CalTest algorithms that check the DAC board output through analog-bus detector readings.
 * DacGriffin steps through nineteen frequency and scale points, and DacGriffinVref steps through
 * five reference-DAC points at a fixed 1 GHz full-scale setting. Each saves its latches and reads
 * the board temperature once. It then passes each reading, with that temperature, to the base
 * class for limit comparison, retry flags and result storage. Points whose names contain "Rel" are
 * stored as the drop from an earlier full-scale reading in the same data array, so that reference
 * point must come first. Both restore their latches and the firmware override mux selection before
 * returning.
 */
#region Using directives

using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentInterfaces;
using Agilent.TMFramework.MeasurementModules;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;

#endregion

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(507, "DAC Output Test", OperationTypeEnum.Generic, OperationRecoverTypeEnum.Undefined)]
    internal class DacGriffin : TBirdSelfTestBase
    {
        /// <summary>
        /// This list includes the REFM output-level latch, which the reference-clock point writes
        /// to 0, so RecallLatches puts that latch back as well.
        /// </summary>
        private static string[] latchList = { "DAC: V604_FW_TRIGGER",
                                              "DAC: V604_FREQ_H",
                                              "DAC: V604_FREQ_L",
                                              "DAC: V604_FREQ_MODE",
                                              "DAC: V604_POWER",
                                              "DAC: V6_CLEANUP_BYPASS",
                                              "DAC: V6_FW_MOD_BAND",
                                              "DAC: V6_FW_MOD_CTL_L",
                                              "DAC: V6_FW_MOD_LEVEL",
                                              "DAC: V6_FW_MOD_RF_OFF_H",
                                              "REFM: RDAC_6000M_OUTPUT_LVL_CNTL" };

        /// <summary>
        /// This array is static and shared by every instance, with one saved value per latchList
        /// entry in the same order.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// Describes one test point. The name is not just a label: UserRun chooses the measurement
        /// branch by matching it exactly or searching it for "Rel" and "ACL Det".
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double testFrequency;
            public int powerLevel;

            // Constructor
            public testParams(string condName, double frequency, int power)
            {
                testConditionName = condName;
                testFrequency = frequency;
                powerLevel = power;
            }
        };

        public DacGriffin(System.ComponentModel.IContainer container) : base(container) { }

        public DacGriffin() : base() { }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
	    	InitSelfTestUtils();
            bool anyFail                = false;
            bool griffinRetry           = false;
            bool retry                  = false;
            double datum                = -99999;
            // Holds one slot per griffinParams entry. Earlier slots keep their readings during a
            // pass, so the relative points can read slot 6.
            double[] griffinData        = new double[19];
            int outIndex                = 0;
            int geneticTestNum          = OperationNumber;
            string cmd                  = null;
            string cmdLine              = null;
            // This factor is applied twice to the reference-clock reading, about 0.1008 in total,
            // which is the value quoted in that point's log line.
            double refLvlScaleFactor    = 0.31746031746031744;
            double boardTemp            = 0;
            PrimaryOutcome outcome;

            // Order matters here. Slot 6 is the 1 GHz full-scale point that slots 14 to 17
            // subtract from. The reference-clock point writes the REFM latch to 0 and leaves it
            // there until RecallLatches, so any point placed after it would run with that latch
            // changed.
            DacGriffin.testParams[] griffinParams = new DacGriffin.testParams[] {
                // Full Output Power
                new testParams("Freq at 10 MHz - FS", 10e6, 65535),
                new testParams("Freq at 50 MHz - FS", 50e6, 65535),
                new testParams("Freq at 100 MHz - FS", 100e6, 65535),
                new testParams("Freq at 300 MHz - FS", 300e6, 65535),
                new testParams("Freq at 500 MHz - FS", 500e6, 65535),
                new testParams("Freq at 700 MHz - FS", 700e6, 65535),
                new testParams("Freq at 1 GHz - FS", 1e9, 65535),
                new testParams("Freq at 1.3 GHz - FS", 1.3e9, 65535),
                new testParams("Freq at 1.5 GHz - FS", 1.5e9, 65535),
                new testParams("Freq at 1.7 GHz - FS", 1.7e9, 65535),
                new testParams("Freq at 2 GHz - FS", 2e9, 65535),
                new testParams("Freq at 2.3 GHz - FS", 2.3e9, 65535),
                new testParams("Freq at 2.5 GHz - FS", 2.5e9, 65535),
                new testParams("Freq at 2.7 GHz - FS", 2.7e9, 65535),

                // Half power point
                new testParams("Freq at 1 GHz - 1/2 FS Rel", 1e9, 32768),

                // 1/4 Amplitude
                new testParams("Freq at 1 GHz - 1/4 FS Rel", 1e9, 16384),

                // 1/8 Amplitude
                new testParams("Freq at 1 GHz - 1/8 FS Rel", 1e9, 8192),

                // Minimum Amplitude
                new testParams("Freq at 1 GHz - Min Rel", 1e9, 0),

                // Ref Clk Test, DO NOT CHANGE ORDERING OF THIS TEST
                new testParams("Ref CLK at 1 GHz - FS", 1e9, 65535),
            };

            // Update progress bar
            base.SetProgressBarTotalSteps(19);

            // Save and set instrument latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Force ALC enable
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);

            // Read the temperature sensing after the above commands are written
            boardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: GRIFFIN_BOARD_TEMP", 32, 20, 0);
            // boardTemp is read once, before the retry loop, and the same value goes to every
            // comparison, even after a restart.
            cmd = "";
            cmd = String.Format("Measured DAC Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

            // Loop for retry
            do
            {  // Let T-Bird take a breath
                ((TBirdDutBase)Dut).CheckInstErrors();
                // The outcome is reset on each outer pass, so a restarted run is judged only on
                // its own points.
                outcome = PrimaryOutcome.Pass;
                griffinRetry = false;

                // Loop for test conditions
                for (int idx = 0; idx < griffinParams.Length; idx++)
                {
                    // Once a point sets griffinRetry, the remaining points are skipped and the
                    // outer loop restarts from index 0. This re-measures slot 6 before any
                    // relative point uses it.
                    if (!griffinRetry && !AbortRequested)
                    {
                        // Make index available in scope beyond the for loop
                        outIndex = idx;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        cmd = String.Format("Test Condition: {0}", griffinParams[idx].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);
                        cmd = String.Format("  Test Frequency: {0} GHz", griffinParams[idx].testFrequency / 1e9);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);
                        cmd = String.Format("  Test Power Level: {0}", griffinParams[idx].powerLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

                        // Loop for retry
                        do
                        {
                            // Frequency and scale are reprogrammed on every attempt, followed by
                            // the FREQ_MODE 0x2 and trigger writes. The mode returns to 0 only
                            // after the whole pass.
                            SelfTestUtils.SetGriffinFrequency(griffinParams[idx].testFrequency);
                            SelfTestUtils.SetGriffinScale(griffinParams[idx].powerLevel);
                            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FREQ_MODE", 0x2);
                            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FW_TRIGGER", 0x1);

                            // Reference Clock             
                            if (griffinParams[idx].testConditionName.Equals("Ref CLK at 1 GHz - FS"))
                            {
                                // This exact-name match is tested first. The name also fails the
                                // "Rel" search, so the reference-clock point never falls into the
                                // relative branch.
                                cmdLine = "DAC: REF_CLK_DET";

                                // At 0 Power, the power readback is undetermined, on the order of +-0.0320
                                // So convert this last reference to within the range of the abus returns
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REFM: RDAC_6000M_OUTPUT_LVL_CNTL", 0x0);

                                // Delay need for the power detector to settle
                                MiscUtils.sleep(20);

                                // As an example, a raw reading of 40 is stored as 40 × 0.31746 ×
                                // 0.31746, which is about 4.03.
                                cmd = String.Format("  ** The DAC: REF_CLK_DET Abus reading is scaled by a factor of 0.1008, see test code for details.");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);
                                // Digital numbers typically somewhere between 20 and 60
                                // Scaling the Abus Reading by the reference powerlevel in dB
                                // Then scaling that by the scale factor to match this test scale factor
                                griffinData[idx] = ((EsgCompatibleDutBase)Dut).AbusRead(cmdLine, 1024, 20, 0) * refLvlScaleFactor * refLvlScaleFactor;
                            }

                            // Relative level tests
                            else if (griffinParams[idx].testConditionName.Contains("Rel"))
                            {
                                // Example: if slot 6 read 500 and this point reads 420, the stored
                                // value is 500 − 420 = 80. The minimum-scale point (scale 0) is
                                // handled the same way.
                                cmdLine = "DAC: RF_OUT_DET";
                                // Replace measured 0 when level is set to 65535 as the reference level
                                griffinData[idx] = griffinData[6] - ((EsgCompatibleDutBase)Dut).AbusRead(cmdLine, 1024, 20, 0);
                            }

                            else
                            {
                                if (griffinParams[idx].testConditionName.Contains("ACL Det"))
                                {
                                    cmdLine = "ACL: MULT_OUT_DET";
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_CLEANUP_BYPASS", 0x2);
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("ACL: CLEANUP_BYPASS", 0x1);
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("ACL: PWR_DETECT_ENABLE", 0x1);
                                    griffinData[idx] = ((EsgCompatibleDutBase)Dut).AbusRead(cmdLine, 1024, 20, 0);
                                }
                                else
                                {
                                    // Determine raw value from ABUS read
                                    cmdLine = "DAC: RF_OUT_DET";
                                    // Absolute points store the raw detector reading. The slot 6
                                    // value from this branch is the reference for the relative
                                    // points.
                                    griffinData[idx] = ((EsgCompatibleDutBase)Dut).AbusRead(cmdLine, 1024, 20, 0);
                                }
                            }

                            // The log shows which detector was read and the value stored, which
                            // for relative points is the difference, not the raw reading.
                            cmd = String.Format("  ** Abus {0} Data: {1}", cmdLine, griffinData[idx]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

                            // Save datum for test results.
                            datum = griffinData[idx];
                            // datum is passed by ref along with boardTemp, so the flag check and
                            // the stored result see whatever value the comparison leaves.
                            // griffinData keeps the reading taken before the comparison, and that
                            // is what later relative points subtract.
                            if (!CompareDatumToLimits(outIndex, ref datum, boardTemp, 
                                    griffinParams[idx].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(outIndex, datum, griffinParams[idx].testConditionName,
                                out retry, out griffinRetry, out anyFail);
                        } while (retry);

                        // Recorded once per point, after the retries, using the last attempt's
                        // datum. The progress steps match the nineteen points.
                        AddTestResult(outIndex, datum, griffinParams[idx].testConditionName);
                        IncrementProgress();
                    } // end if (!griffinRetry && !AbortRequested) {
                } // end for (outIndex = 0; <griffinParams.Length; outIndex++) {

                // Request abort
                if (AbortRequested) { outcome = PrimaryOutcome.Errored; }

                // Return the FW_TRIGGER to normal mode
                ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FREQ_MODE", 0x0);
                // Clean up between points
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                // Giving T-Bird a moment to process
                ((TBirdDutBase)Dut).CheckInstErrors();

                // End Retry Loop
            } while (griffinRetry);

            // Restore instrument latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // This runs after the latches are recalled, as the last hardware step before the
            // outcome is returned.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // return outcome;
            return outcome;
        }
    }

    /// <summary>
    /// Measures the output detector while stepping the reference DAC from full scale down to zero,
    /// with the frequency and scale fixed at 1 GHz and 0xFFFF. The steps use the same save, retry,
    /// compare and restore flow as DacGriffin.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(508, "DAC Reference Voltage Test", OperationTypeEnum.Generic, OperationRecoverTypeEnum.Undefined)]
    internal class DacGriffinVref : TBirdSelfTestBase
    {
        /// <summary>
        /// V6_VREF_DAC_DATA is in this list, so the reference-DAC value the loop writes is put back
        /// by RecallLatches.
        /// </summary>
        private static string[] latchList = { "DAC: V604_FW_TRIGGER",
                                              "DAC: V604_FREQ_H",
                                              "DAC: V604_FREQ_L",
                                              "DAC: V604_FREQ_MODE",
                                              "DAC: V604_POWER",
                                              "DAC: V6_FW_MOD_BAND",
                                              "DAC: V6_FW_MOD_CTL_L",
                                              "DAC: V6_FW_MOD_LEVEL",
                                              "DAC: V6_FW_MOD_RF_OFF_H",
                                              "DAC: V6_VREF_DAC_DATA" };

        /// <summary>
        /// This array is static and shared by every instance, with slots matched to latchList by
        /// position.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// Describes one reference-DAC point. A "Rel" in the name switches UserRun to the relative
        /// calculation.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int powerLevel;

            // Constructor
            public testParams(string condName, int power)
            {
                testConditionName = condName;
                powerLevel = power;
            }
        };

        public DacGriffinVref(System.ComponentModel.IContainer container) : base(container) { }

        public DacGriffinVref() : base() { }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
	    	InitSelfTestUtils();
            bool anyFail            = false;
            bool vrefRetry          = false;
            bool retry              = false;
            double datum            = -99999;
            double boardTemp        = 0;
            // Holds one slot per vrefParams entry. Slot 0 holds the Vref Max reading that every
            // relative point subtracts from.
            double[] vrefData       = new double[5];
            int outIndex            = 0;
            int geneticTestNum      = OperationNumber;
            string cmd = "";
            PrimaryOutcome outcome;
            // "Vref Max" must stay first, because the four relative points read its slot.
            DacGriffinVref.testParams[] vrefParams = new DacGriffinVref.testParams[] {
                // VREF power testing
                new testParams("Vref Max", 0xFFFF),
                new testParams("Vref 3/4 Max Rel", 0xC000),
                new testParams("Vref 1/2 Max Rel", 0x8000),
                new testParams("Vref 1/4 Max Rel", 0x4000),
                new testParams("Vref Min Rel", 0x0000),
                };

            // Update progress bar
            base.SetProgressBarTotalSteps(5);

            // Save and set instrument latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Set to 1GHz
            SelfTestUtils.SetGriffinFrequency(1e9);

            // Set Griffin Power
            SelfTestUtils.SetGriffinScale(0xFFFF);

            // Force ALC enable
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);

            // Read the temperature sensing after the above commands are written
            boardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: GRIFFIN_BOARD_TEMP", 32, 20, 0);
            // Unlike DacGriffin, the frequency and scale are set only once, before this
            // temperature read. Inside the loop only V6_VREF_DAC_DATA changes.
            cmd = "";
            cmd = String.Format("Measured DAC Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

            // Loop for retry
            do
            {  // Let T-Bird take a breath
                ((TBirdDutBase)Dut).CheckInstErrors();
                // The outcome and the restart flag are reset each outer pass, and a restart begins
                // again at Vref Max, refreshing slot 0.
                outcome = PrimaryOutcome.Pass;
                vrefRetry = false;

                // Loop for test conditions
                for (int idx = 0; idx < vrefParams.Length; idx++)
                {   // Loop for retry
                    // After vrefRetry is set, the remaining points are skipped so the outer loop
                    // can restart.
                    if (!vrefRetry && !AbortRequested)
                    {
                        // Retain index available in scope beyond for loop
                        outIndex = idx;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        cmd = String.Format("Test Condition: {0}", vrefParams[idx].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);
                        cmd = String.Format("  Test Power Level: {0}", vrefParams[idx].powerLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

                        // Loop for retry
                        do
                        {
                            // Re-program Vref power
                            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_VREF_DAC_DATA", vrefParams[idx].powerLevel);
                            cmd = String.Format("  Setting power level to {0}", vrefParams[idx].powerLevel);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

                            // Id relative tests, obtain relative handling
                            if (vrefParams[idx].testConditionName.Contains("Rel"))
                            {
                                // Example: if Vref Max read 600 and the 0xC000 point reads 450,
                                // the stored value is 600 − 450 = 150.
                                vrefData[idx] = vrefData[0] - ((EsgCompatibleDutBase)Dut).AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
                            }
                            else
                            {   // Obtain raw value
                                vrefData[idx] = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
                            }
                            cmd = String.Format("  ** Raw Abus Data: {0}", vrefData[idx]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, cmd);

                            // Save datum for test results.
                            datum = vrefData[idx];
                            // datum is passed by ref, so the stored result can differ from
                            // vrefData, which keeps the raw value or difference.
                            if (!CompareDatumToLimits(outIndex, ref datum, boardTemp, vrefParams[idx].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(outIndex, datum, vrefParams[idx].testConditionName,
                                out retry, out vrefRetry, out anyFail);
                        } while (retry);

                        // Only the final attempt is recorded, one progress step per point out of
                        // five.
                        AddTestResult(outIndex, datum, vrefParams[idx].testConditionName);
                        IncrementProgress();
                    } // end if (!vrefRetry && !AbortRequested) {
                } // end for (outIndex = 0; outIndex < vrefParams.Length; outIndex++) {

                // Request abort
                if (AbortRequested) { outcome = PrimaryOutcome.Errored; }

                // Clean up between points
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                // Giving T-Bird a moment to process
                ((TBirdDutBase)Dut).CheckInstErrors();

                // End retry loop
            } while (vrefRetry);

            // Restore instrument latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // This runs after RecallLatches, once per run rather than per pass.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // return outcome;
            return outcome;
        }
    }
}
