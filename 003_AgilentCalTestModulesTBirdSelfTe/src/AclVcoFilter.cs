/*
 * Measures how far the detected multiplier output voltage drops at three VCO filter settings and
 * checks each drop against limits. UserRun saves the listed latches and then runs one or more
 * passes. Each pass calls InitialSetup to configure the DUT and search for a VCO pretune, reads a
 * bypass reference voltage, and steps VCO_FILTERING through three codes, reporting the reference
 * minus each filtered reading. Through CheckFlagsAndPause the operator can re-run one condition or
 * restart the whole sequence, and the saved latches are written back only after the last pass.
 * InitialSetup must run before any reading, because it puts VCO_FILTERING in the reference state
 * and sets the flag that gates every measurement.
 */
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
    [CalTestAlgorithm(SortOrder = 610, DisplayName = "VCO Filter Test", OperationType = OperationTypeEnum.Performance,operationRecover = OperationRecoverTypeEnum.Begin)]
    internal class AclVcoFilter : TBirdSelfTestBase
    {
        /// <summary>
        /// Set by InitialSetup when the pretune search succeeds. While it is false, no ABUS
        /// readings are taken and all three conditions report -999.
        /// </summary>
        private bool mFoundVcoPretune=false;
        /// <summary>
        /// Every latch this module may change. SaveLatches fills latchValues in the same order, and
        /// RecallLatches takes both arrays together, so entries must stay paired by position.
        /// </summary>
        private static string[] latchList = { "DAC: V604_FW_TRIGGER",
                                              "DAC: V604_FREQ_H",
                                              "DAC: V604_FREQ_L",
                                              "DAC: V604_FREQ_MODE",
                                              "DAC: V6_FW_MOD_LEVEL",
                                              "DAC: V604_POWER",
                                              "DAC: V604_POWER_CTL",
                                              "DAC: V6_FW_MOD_RF_OFF_H",
                                              "ACL: CLEANUP_BYPASS",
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
                                              "ACL: VCO_FILTERING",
                                              "ACL: POWER_CONTROL",
                                              "ACL: ALC_LOOP_BW",
                                              "ACL: PFD_LOOP_POLARITY"
                                             };
        /// <summary>
        /// Holds one saved value per latchList entry. Its length is taken from latchList when the
        /// class is loaded, so adding a latch name resizes it automatically.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public AclVcoFilter(IContainer container)
            : base(container)
        {
            //
            // Required for Windows.Forms Class Composition Designer support.
            //
        }

        public AclVcoFilter()
        {
            //
            // Required for Windows.Forms Class Composition Designer support.
            //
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
            // Each pass redoes the full setup and all three conditions. It repeats only when
            // CheckFlagsAndPause sets bRepeat during a condition.
            do     // BV retune loop
            {
                Dut.CheckInstErrors(); // empty error queue
                string sConditionName;
                // Stays 0 when no pretune was found, but in that case every condition reports -999
                // and this value is not used.
                double bypassVoltage = 0;
                double condVoltage;

                nextOutcome = PrimaryOutcome.Pass;

                bRepeat = false; // reset to no repeat.
                InitialSetup();
                // This is read while VCO_FILTERING is still 3 from InitialSetup, so it serves as
                // the reference that each filtered reading is subtracted from.
                if (mFoundVcoPretune)
                {
                    bypassVoltage = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20.0, 10.0);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("Bypass detected voltage is {0} V.",bypassVoltage));
                }
                int index;
                #region 1400 MHz_bw
                // index selects the limit slot used by CompareDatumToLimits, CheckFlagsAndPause
                // and AddTestResult: 0, 1 and 2 for the three bandwidths.
                index = 0;
                // A repeat request from an earlier condition, or an abort, skips this condition so
                // the outer loop can restart or finish.
                if (!bRepeat && !AbortRequested)
                {
                    // each test condition is presented individually

                    do
                    {
                        sConditionName = "1400 MHz BW"; // ** name for each test condition **

                        if (mFoundVcoPretune)
                        {
                            Dut.LatchWrite("ACL: VCO_FILTERING", 0x2);
                            condVoltage = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20.0, 100.0);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("1400 MHz BW detected voltage is {0} V.", condVoltage));
                            // The result is positive when filtering lowers the detected level. For
                            // example, a bypass reading of 2.0 V and a filtered reading of 1.7 V
                            // give 0.3 V.
                            dDetectedVoltage = bypassVoltage-condVoltage;
                        }
                        else
                        {
                            // -999 is reported in place of a measurement, so the condition is
                            // still passed to the limit check and recorded.
                            dDetectedVoltage = -999;
                        }
                        // Check each result vs. limits and provide immediate feedback if necessary
                        if (!CompareDatumToLimits(index, dDetectedVoltage, sConditionName))
                            nextOutcome = PrimaryOutcome.Fail;
                        // bNext repeats this same condition and re-reads the voltage. bRepeat
                        // makes the later conditions skip and the outer loop run again.
                        CheckFlagsAndPause(index, dDetectedVoltage, sConditionName,
                                                   out bNext, out bRepeat, out bUnrecognizedResponse);
                    } while (bNext);

                    // Only the value from the last iteration of the step loop is recorded.
                    AddTestResult(index, dDetectedVoltage, sConditionName);
                }
                #endregion
                #region 1200 MHz_bw
                index = 1;
                if (!bRepeat && !AbortRequested)
                {
                    // each test condition is presented individually

                    do
                    {
                        sConditionName = "1200 MHz BW"; // ** name for each test condition **
                        if (mFoundVcoPretune)
                        {
                            // Code 1 is used for the 1200 MHz condition. The codes count down 2,
                            // 1, 0 as the bandwidth narrows from 1400 to 900 MHz.
                            Dut.LatchWrite("ACL: VCO_FILTERING", 0x1);
                            condVoltage = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20.0, 100.0);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("1200 MHz BW detected voltage is {0} V.", condVoltage));
                            dDetectedVoltage = bypassVoltage-condVoltage;
                        }
                        else
                        {
                            dDetectedVoltage = -999;
                        }
                        // Check each result vs. limits and provide immediate feedback if necessary
                        if (!CompareDatumToLimits(index, dDetectedVoltage, sConditionName))
                            nextOutcome = PrimaryOutcome.Fail;
                        CheckFlagsAndPause(index, dDetectedVoltage, sConditionName,
                                                   out bNext, out bRepeat, out bUnrecognizedResponse);
                    } while (bNext);
                    AddTestResult(index, dDetectedVoltage, sConditionName);
                }
                #endregion
                #region 900 MHz_bw
                index = 2;
                if (!bRepeat && !AbortRequested)
                {
                    // each test condition is presented individually

                    do
                    {
                        sConditionName = "900 MHz BW"; // ** name for each test condition **
                        if (mFoundVcoPretune)
                        {
                            // Code 0 is the last filter setting. VCO_FILTERING stays at 0 until
                            // the next pass resets it to 3 or RecallLatches restores it.
                            Dut.LatchWrite("ACL: VCO_FILTERING", 0x0);
                            condVoltage = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20.0, 100.0);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("900 MHz BW detected voltage is {0} V.", condVoltage));
                            dDetectedVoltage = bypassVoltage-condVoltage;
                        }
                        else
                        {
                            dDetectedVoltage = -999;
                        }
                        // Check each result vs. limits and provide immediate feedback if necessary
                        if (!CompareDatumToLimits(index, dDetectedVoltage, sConditionName))
                            nextOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(index, dDetectedVoltage, sConditionName,
                                                   out bNext, out bRepeat, out bUnrecognizedResponse);

                    } while (bNext);

                    AddTestResult(index, dDetectedVoltage, sConditionName);
                }
                #endregion
                // An abort overrides a failure, because the outcome is set to Informational after
                // all limit checks have run.
                if(AbortRequested)
                    nextOutcome = PrimaryOutcome.Informational;

                Dut.CheckInstErrors();

                // Give user option of repeating entire test sequence.

            } while (bRepeat);

            // Runs once after the last pass, so latches changed by any repeat are restored to the
            // values saved before the first pass.
            SelfTestUtils.RecallLatches(latchList,latchValues);
            return nextOutcome;
        }

        /// <summary>
        /// Puts the DUT into a fixed state, sets VCO_FILTERING to 3 for the bypass reference, and
        /// searches for a VCO pretune. Every latch written directly here is in latchList, so all of
        /// them are restored at the end of UserRun.
        /// </summary>
        private void InitialSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1087.5e6);
            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 65535);
            Dut.LatchWrite("DAC: V604_POWER", 65535);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
            Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 12);
            Dut.LatchWrite("ACL: PLL_CONTROL", 176);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 11000);
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 2);
            Dut.LatchWrite("ACL: ALC_PRETUNE", 3);
            // ALC_LOOP_BW and PFD_LOOP_POLARITY are written here and are in latchList, so they
            // are restored afterwards.
            Dut.LatchWrite("ACL: ALC_LOOP_BW", 3);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 255);
            Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 1);
            Dut.LatchWrite("ACL: VCO_FILTERING", 3);
            Dut.LatchWrite("ACL: POWER_CONTROL", 0x17);
            // The pretune search starts from 11000, the same value just written to
            // VCO_PRETUNE_DAC. The search may update it by reference, but the updated value is
            // discarded when this method returns.
            double pdac = 11000;

            // Only a successful search sets the flag. A failed search leaves the flag as it was.
            if (SelfTestUtils.FindAclPretuneByPfd(ref pdac))
               mFoundVcoPretune=true;
        }
    }
}
