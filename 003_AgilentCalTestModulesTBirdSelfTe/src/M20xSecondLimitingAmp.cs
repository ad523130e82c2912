using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgAbstractions;
using Agilent.CalTest.Modules.TBirdSelfTest.DutInterfaces;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.SS.EsgFamily;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces.SavedStates;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.ISDrivers.Symbols;
using Agilent.Apa.MfgTools.MfgUtils.Symbols;
using Agilent.Etms.ISDrivers.Standalone;
using Agilent.ManagedVisa488;
using Agilent.SS.Host.Compact.Rpc;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Test for the 2nd limiting amplifier. Levels the drive at three detectors, then steps
    /// ATTN_VSSB_AMP2 through eight codes and checks VDET_4.
    /// </summary>
    [CalTestAlgorithm(911, "20Mult 2nd Limiting Amp Test")]
    [DesignerCategory("Code")]
    class M20xSecondLimitingAmp : TBirdSelfTestBase
    {
        /// <summary>
        /// One step of the test: the name used for logging, limit lookup and results, plus the code
        /// written to ATTN_VSSB_AMP2.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int amplifierSetting;

            public testParams(string condName, int ampValue)
            {
                this.testConditionName = condName;
                this.amplifierSetting = ampValue;
            }
        };

        #region Class constructors
        public M20xSecondLimitingAmp(IContainer container) : base(container) { }
        public M20xSecondLimitingAmp() { }
        #endregion

        #region User Run

        // latches that need to be saved before forcing the module into a special state
        // and that need to be restored after the module is restored to normal operation.
        private static string[] latchList = { "DAC: V604_FW_TRIGGER", "DAC: V6_CLEANUP_BYPASS",
											"DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_BAND", "DAC: V6_FW_MOD_LEVEL",
											"DAC: V6_FW_MOD_RF_OFF_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_H",
											"DAC: V604_FREQ_MODE", "DAC: V604_POWER", 
											"MID: X20_ATT_CONTROL", "MID: X20_BPF_CONTROL" };
        /// <summary>
        /// Static, so every instance shares one buffer. It holds the values saved by SaveLatches
        /// until they are recalled at the end.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Init to defaults
            InitSelfTestUtils();
            bool retry = false;
            bool pause = false;
            bool retry2 = false;
            double detData = -99999;
            double freq = 1000E6;
            double targetPowerDbc1 = -0.125;  
            double targetPowerDbc2 = -0.150;
            double targetPowerDbc3 = -0.300;
            double power;
            double prePower;
            double temperature = 0;
            double[] detResults = new double[8];
            int resultIndex = 0;
            int muxChan;
            string str;
            PrimaryOutcome outcome = PrimaryOutcome.Pass;
            int opNum = OperationNumber;

            // There are 8 measurments in this test, so that's how many
            // progress updates are required.
            SetProgressBarTotalSteps(8);

            // The latches are saved before any setup write. The restore at the end does not run if
            // an exception is thrown.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Eight entries, which matches detResults and the progress total. Each result is
            // absolute, and the limits are found through resultIndex.
            testParams[] testCondition = { 
											new testParams("Setting - 0x0", 0x0), 
											new testParams("Setting - 0x1", 0x1),
											new testParams("Setting - 0x2", 0x2),
											new testParams("Setting - 0x3", 0x3),
											new testParams("Setting - 0x4", 0x4), 
											new testParams("Setting - 0x5", 0x5), 
											new testParams("Setting - 0x6", 0x6),
											new testParams("Setting - 0x7", 0x7) 
										 };

            // All of the test setup is done here.
            initTestSetup(freq);

            temperature = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            str = "Measured 20 Multiplier Board temperature is " + temperature + " C.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

            // The idea is that the measurement will be repeated if the RETRY button is pressed.
            // Since only three buttons are defined for the standard prompt for testing,  we need to
            // determine when the PAUSE button is pressed.  After that happens, an additional button 
            // needs to be available to end the measurement.  We have these two options.  One is to use 
            // a custom prompt with more buttons (most flexible, least standardized) or to use an outer loop
            // that ends when the RETRY button is pressed the first time.
            do
            {
                // Check for any errors.
                Dut.CheckInstErrors();
                // The outcome is reset on each retry pass, so only the last pass counts.
                outcome = PrimaryOutcome.Pass;
                retry2 = false;

                // Set the drivers to the correct drive levels
                SelfTestUtils.Adjust20MultInputLvl(targetPowerDbc1, "M20X: VDET_1", out prePower, out power, out resultIndex, out muxChan);
                SelfTestUtils.Adjust20MultiplierLevel(targetPowerDbc2, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out prePower, out power, out resultIndex, out muxChan);
                // This levelling changes ATTN_DOUBLER2_OUT and replaces the 0x3 written by
                // initTestSetup.
                SelfTestUtils.Adjust20MultiplierLevel(targetPowerDbc3, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out prePower, out power, out resultIndex, out muxChan);

                // do the measurements.
                for (int i = 0; ((i < testCondition.Length && retry2 == false && AbortRequested == false)); i++)
				{
					resultIndex = i;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.debug, Environment.NewLine);
					str = "Test Condition: " + testCondition[i].testConditionName;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
					str = "  Limiting Amplifier Setting: " + testCondition[i].amplifierSetting;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

                    do
                    {
                        // Each step is an absolute reading of VDET_4. Unlike the attenuator test,
                        // no step is taken relative to the first.
                        detResults[i] = read4thDoublerDetector(testCondition[i].amplifierSetting, freq);

                        str = "  ** Raw Abus Data: " + detResults[i];
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
                        detData = detResults[i];
                        // Check the results against the limits
                        if (!CompareDatumToLimits(resultIndex, ref detData, temperature, testCondition[i].testConditionName))
                            outcome = PrimaryOutcome.Fail;

                        // Check User Flags to see what the User wants to do 
                        CheckFlagsAndPause(resultIndex, detData, testCondition[i].testConditionName, out pause, out retry2, out retry);

                    } while (pause);

                    // Records the final reading of the step, including any retaken after a pause.
                    AddTestResult(resultIndex, detData, testCondition[i].testConditionName);
					IncrementProgress();
				}

				if (AbortRequested)
					outcome = PrimaryOutcome.Cancel;

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.debug, Environment.NewLine);
				// Check for any errors.
				Dut.CheckInstErrors();
			} while (retry2);

            // Restore the module
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return outcome;
        }

        /// <summary>
        /// Program module to output freq with the given level and read the RMS output detectors
        /// </summary>
        /// <param name="ampSetting">Setting to use for the limiting amplifier attenuation.</param>
        /// <param name="freq">The frequency that the prime driver should be set to.</param>
        /// <returns>Absolute value measurement read from abus</returns>
        private double read4thDoublerDetector(double ampSetting, double freq)
        {
            double detData, detData2;
            double powerData = 0.0;
            string str;

            // Read before the latch write, so this logs the level under the previous setting.
            detData2 = Math.Abs(Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN"));
            str = "  ** 2nd Limiting Vdet In Voltage: " + detData2;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", ampSetting);

            // Some time for the AVG to settle before reading
            MiscUtils.sleep(50);

            // Each of these reads overwrites detData and is only logged. Only the final VDET_4
            // read is returned.
            detData = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN");
            str = "  ** Measured 2nd Limiting Vdet Level: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
            detData = Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN");
            str = "  ** Measured 4th Limiting Vdet Level: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
            detData = Dut.AbusRead("M20X: VDET_1");
            str = "  ** Measured VDET_1 Level: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
            detData = Dut.AbusRead("M20X: VDET_2");
            str = "  ** Measured VDET_2 Level: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
            detData = Dut.AbusRead("M20X: VDET_3");
            str = "  ** Measured VDET_3 Level: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
            detData = Math.Abs(Dut.AbusRead("M20X: VDET_4"));
            str = "  ** Measured Detector Voltage: " + detData;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

            // The value is negated back to the raw detector polarity for the conversion, because
            // detData was made positive with Math.Abs.
            powerData = Dut.ConvertMidDetAbusValueToPower(-(detData), freq);
            str = "  ** Calculated Power: " + powerData + " dBm";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

            return detData;
        }

        public void initTestSetup(double freq)
        {
            SelfTestUtils.SetGriffinFrequency(freq);
            // get FW into CW mode
            SelfTestUtils.SetGriffinScale(57343);  // this should be ~10 dBm output

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            // enable pre-doubler cleanup
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            // bypass doublers 1, 2, and 3
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0x0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 0x4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 0x3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0x5);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0x7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 0x4);
            // The starting code is 0x0. Each step of UserRun then overwrites this register.
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0x0);

            SelfTestUtils.Set20xMultiplierBand(3);  // Turn on the correct LO band.
        }
        #endregion
    }
}
