/*
 * Runs a low-band RF path self-test: for each of 14 filter paths it applies a stimulus at that
 * path's high, low and reject frequency and checks the low-band detector reading against limits,
 * giving 42 test conditions. UserRun saves a fixed set of latches, calls initTestSetup, reads the
 * board temperature once, then steps through the conditions. A high condition calls
 * levelFilterPath to route and level the signal. The low and reject conditions that follow only
 * retune the frequency, so they reuse that level. A pass can be repeated from initTestSetup, and
 * the saved latches are restored at the end.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.Standalone;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
   // This is the code-behind class for the measurement.  UserRun is the
   // main method.
   [DesignerCategory("Code")]
   [CalTestAlgorithm(810, "Low-Band RF Paths Test",
                     OperationTypeEnum.A, OperationRecoverTypeEnum.HardwareOnlyReset)]
   internal class LbmFilterBand : TBirdSelfTestBase
   {
      /// <summary>
      /// Designer constructor; passes the container to the base class and adds no setup of its own.
      /// </summary>
      public LbmFilterBand(System.ComponentModel.IContainer container)
         : base(container)
      {
      }

      /// <summary>
      /// Parameterless constructor; any setup comes from the base class.
      /// </summary>
      public LbmFilterBand()
      {
      }

      /// <summary>
      /// Latches whose values are saved before the run and restored after it, matched by position
      /// with latchValues.
      /// </summary>
      private static string[] latchList = new string[]
            {
               "DAC: V604_FW_TRIGGER",
               "DAC: V604_CTL_MUX_SEL",
               "DAC: V604_FREQ_H",
               "DAC: V604_FREQ_L",
               "DAC: V604_FREQ_MODE",
               "DAC: V604_POWER",
               "DAC: V604_POWER_CTL",
               "DAC: V6_CLEANUP_BYPASS",
               "DAC: V6_FW_MOD_BAND",
               "DAC: V6_FW_MOD_CTL_L",
               "DAC: V6_FW_MOD_LEVEL",
               "DAC: V6_FW_MOD_RF_OFF_H",
               "ACL: CLEANUP_BYPASS",
               "MID: LBM_ATTN_CONTROL",
               "MID: LBM_CONTROL",
               "MID: LBM_DET_GAIN",
               "MID: LBM_LPF_CONTROL",
               "MID: LBM_TEST",
               "MID: MISC_CONTROL"
            };
      /// <summary>
      /// Static, so every instance shares this one buffer. It is sized from latchList and passed to
      /// SaveLatches and later to RecallLatches, so entry i belongs to latchList[i].
      /// </summary>
      private static uint[] latchValues = new uint[latchList.Length];
      
      /// <summary>
      /// Runs the whole test and returns Pass, Fail or Abort for the last pass only, because each
      /// pass resets the outcome to Pass.
      /// </summary>
      public override PrimaryOutcome UserRun(object[] passParameters)
      {
         // Called before any other SelfTestUtils call in this method, since the save, retune and
         // detector reads below all go through it.
         InitSelfTestUtils();
         
         // repeat drives the inner per-condition loop; repeatTest drives the outer whole-pass
         // loop. Both are set by CheckFlagsAndPause.
         bool repeat             = false;
         bool pause              = false;
         double frequency        = 0;
         bool repeatTest         = false;
         double checkNum         = -99999;
         double expectedBoardTemp = 0;

         // One raw detector reading per condition, indexed by loopCount (0 to 41).
         double[] rawAbusData    = new double[42];
         int testRawDataIndex    = 0;
         int operationNum        = OperationNumber;

         string statusString;
         // Frequencies in Hz, one row per filter path, where the row is 14 - filterPath (path 14
         // is row 0, path 1 is row 13). Column 0 is used for low, column 1 for high and column 2
         // for reject.
         double[,] startStopFreqs = new double[,]
                                    {
                                       {12.8e6, 13.5e6, 16.0e6},
                                       {19.4e6, 20.4e6, 24.0e6},
                                       {29.4e6, 30.9e6, 37.0e6},
                                       {44.5e6, 46.9e6, 56.0e6},
                                       {67.5e6, 71.0e6, 84.0e6},
                                       {102.3e6, 107.7e6, 128.0e6},
                                       {155.1e6, 163.2e6, 194.0e6},
                                       {235.0e6, 247.4e6, 294.0e6},
                                       {356.3e6, 375.0e6, 445.0e6},
                                       {540.0e6, 568.4e6, 675.0e6},
                                       {818.4e6, 861.5e6, 1023.0e6},
                                       {1240.5e6, 1305.8e6, 1525.0e6},
                                       {1880.3e6, 1979.3e6, 2350.0e6},
                                       {2850.0e6, 3000.0e6, 3562.5e6}
                                    };


         // 42 steps, one for each condition; IncrementProgress runs once per condition that is not
         // skipped.
         SetProgressBarTotalSteps(42);

         // Saved before initTestSetup or any latch write, so RecallLatches can put these latches
         // back at the end.
         SelfTestUtils.SaveLatches(latchList, latchValues);

         PrimaryOutcome returnOutcome;

         // Each path gets three entries in the order high, low, reject. UserRun picks the action
         // from substrings of the name, and filterPath must be a whole number from 1 to 14, or the
         // row 14 - filterPath falls outside startStopFreqs.
         testParams[] parms = new testParams[42];
         parms[0] = new testParams("0.0128 GHz (Freq, high)", 14);
         parms[1] = new testParams("0.0128 GHz (Freq, low)", 14);
         parms[2] = new testParams("0.0128 GHz (Freq, reject)", 14);

         parms[3] = new testParams("0.0194 GHz (Freq, high)", 13);
         parms[4] = new testParams("0.0194 GHz (Freq, low)", 13);
         parms[5] = new testParams("0.0194 GHz (Freq, reject)", 13);

         parms[6] = new testParams("0.0294 GHz (Freq, high)", 12);
         parms[7] = new testParams("0.0294 GHz (Freq, low)", 12);
         parms[8] = new testParams("0.0294 GHz (Freq, reject)", 12);

         parms[9] = new testParams("0.0445 GHz (Freq, high)", 11);
         parms[10] = new testParams("0.0445 GHz (Freq, low)", 11);
         parms[11] = new testParams("0.0445 GHz (Freq, reject)", 11);

         parms[12] = new testParams("0.0675 GHz (Freq, high)", 10);
         parms[13] = new testParams("0.0675 GHz (Freq, low)", 10);
         parms[14] = new testParams("0.0675 GHz (Freq, reject)", 10);

         parms[15] = new testParams("0.102 GHz (Freq, high)", 9);
         parms[16] = new testParams("0.102 GHz (Freq, low)", 9);
         parms[17] = new testParams("0.102 GHz (Freq, reject)", 9);

         parms[18] = new testParams("0.155 GHz (Freq, high)", 8);
         parms[19] = new testParams("0.155 GHz (Freq, low)", 8);
         parms[20] = new testParams("0.155 GHz (Freq, reject)", 8);

         parms[21] = new testParams("0.235 GHz (Freq, high)", 7);
         parms[22] = new testParams("0.235 GHz (Freq, low)", 7);
         parms[23] = new testParams("0.235 GHz (Freq, reject)", 7);

         parms[24] = new testParams("0.356 GHz (Freq, high)", 6);
         parms[25] = new testParams("0.356 GHz (Freq, low)", 6);
         parms[26] = new testParams("0.356 GHz (Freq, reject)", 6);

         parms[27] = new testParams("0.540 GHz (Freq, high)", 5);
         parms[28] = new testParams("0.540 GHz (Freq, low)", 5);
         parms[29] = new testParams("0.540 GHz (Freq, reject)", 5);

         parms[30] = new testParams("0.818 GHz (Freq, high)", 4);
         parms[31] = new testParams("0.818 GHz (Freq, low)", 4);
         parms[32] = new testParams("0.818 GHz (Freq, reject)", 4);

         parms[33] = new testParams("1.24 GHz (Freq, high)", 3);
         parms[34] = new testParams("1.24 GHz (Freq, low)", 3);
         parms[35] = new testParams("1.24 GHz (Freq, reject)", 3);

         // "MB Path" in the name sends levelFilterPath into its MB branch. These two paths come
         // last, so the latches that branch changes are set only after every other band has run in
         // the pass.
         parms[36] = new testParams("1.88 GHz MB Path (Freq, high)", 2);
         parms[37] = new testParams("1.88 GHz MB Path (Freq, low)", 2);
         parms[38] = new testParams("1.88 GHz MB Path (Freq, reject)", 2);

         // Only names containing "2.85 GHz MB Path" have their frequency halved. For example, high
         // on path 1 uses row 13, column 1: 3000e6 / 2 = 1.5e9.
         parms[39] = new testParams("2.85 GHz MB Path (Freq, high)", 1);
         parms[40] = new testParams("2.85 GHz MB Path (Freq, low)", 1);
         parms[41] = new testParams("2.85 GHz MB Path (Freq, reject)", 1);

         // Sets the common state for the first pass. Later passes call it again at the top of the
         // outer loop.
         initTestSetup();

         // Read once, before any pass, and passed to every limit comparison, including those in
         // repeated passes.
         expectedBoardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: BOARD_TEMP", 1024, 20.0);
         statusString = string.Format("Measured Low-Band Board temperature is {0} C.\n", expectedBoardTemp);
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);

         // Each iteration is one full pass over all 42 conditions. It runs again only if
         // repeatTest was set during the pass.
         do
         {
            ((TBirdDutBase)Dut).CheckInstErrors();

            // Resetting here means a failure in an earlier pass does not carry into a repeated
            // pass.
            returnOutcome = PrimaryOutcome.Pass;

            // A repeated pass starts again from the common setup.
            if (repeatTest)
               initTestSetup();

            // Cleared so a new pass runs all its conditions until CheckFlagsAndPause asks for
            // another restart.
            repeatTest = false;

            // Always visits all 42 indexes. Once repeatTest is set, the remaining indexes do
            // nothing and the outer loop starts over.
            for (int loopCount = 0; loopCount < parms.Length; loopCount++)
            {
               // After a restart is requested, the rest of this pass records no results and does
               // not advance progress.
               if (repeatTest == false)
               {
                  // On abort, every remaining condition is skipped without a result, and the
                  // outcome becomes Abort after the loop.
                  if (!AbortRequested)
                  {
                     //Reset the test raw data index
                     testRawDataIndex = loopCount;

                     LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE_BUT_ENGINEERING, Environment.NewLine);
                        
                     statusString = string.Format("Test Condition: {0}", parms[loopCount].testConditionName);
                     LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 
                     statusString = string.Format("  Low-Band Filter Path: {0}", parms[loopCount].filterPath);
                     LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 

                     // Repeats the same condition while CheckFlagsAndPause sets repeat. Each
                     // repeat applies the stimulus again, and for a high condition that includes
                     // leveling again.
                     do
                     {
                        //
                        // Load stimulus at appropriate frequency.
                        // Measure illuminated filter power voltage.
                        //
                        if (parms[loopCount].testConditionName.Contains("Freq, high"))
                        {
                           // Load UUT at the high frequency
                           frequency = startStopFreqs[14 - Convert.ToInt16(parms[loopCount].filterPath), 1];  //Stop Freq of the path
                           //Divide by 2 if it is a MB Path
                           if (parms[loopCount].testConditionName.Contains("2.85 GHz MB Path"))
                               frequency = frequency / 2; 

                           // The filter path, leveling and its own frequency log all happen inside
                           // levelFilterPath.
                           levelFilterPath(frequency, Convert.ToInt16(parms[loopCount].filterPath), parms[loopCount].testConditionName);
                        }
                        else if (parms[loopCount].testConditionName.Contains("Freq, low"))
                        {
                           //Load the UUT at the low frequency
                           frequency = startStopFreqs[14 - Convert.ToInt16(parms[loopCount].filterPath), 0];  //Start Freq of the path
                           //divide by 2 if it is a MB Path
                           if (parms[loopCount].testConditionName.Contains("2.85 GHz MB Path"))
                               frequency = frequency/2; 

                           statusString = string.Format("  Setting DAC frequency to: {0} GHz", frequency / 1e9);
                           LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 

                           // Below 1.4e9 the one-argument form is used. For example, low on path 3
                           // is 1240.5e6 and uses the one-argument form. Low on path 2 is 1880.3e6
                           // and low on path 1 is 2850e6 / 2 = 1425e6, so both use the form with
                           // 6.
                           if (frequency < 1.4e9)
                              SelfTestUtils.SetGriffinFrequency(frequency);
                           else
                              SelfTestUtils.SetGriffinFrequency(frequency, 6);
                        }
                        else
                        {
                           //Load the UUT at the reject frequency
                           frequency = startStopFreqs[14 - Convert.ToInt16(parms[loopCount].filterPath), 2];  //Reject Freq of the path
                           //divide by 2 if it is a MB Path
                           if (parms[loopCount].testConditionName.Contains("2.85 GHz MB Path"))
                               frequency = frequency / 2; 

                           statusString = string.Format("  Setting DAC frequency to: {0} GHz", frequency / 1e9);
                           LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 

                           if (frequency < 1.4e9)
                              SelfTestUtils.SetGriffinFrequency(frequency);
                           else
                              SelfTestUtils.SetGriffinFrequency(frequency, 6);
                        }

                        #region Verify correct signal path is being setup to measure DAC level
                        // These three reads are only logged and are never compared to limits. They
                        // show where along the chain the signal is present.
                        double tmp = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: RF_OUT_DET", 1024, 20.0);
                        statusString = string.Format("  *****  DAC OUTPUT LEVEL: {0}", tmp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 

                        tmp = ((EsgCompatibleDutBase)Dut).AbusRead("M20X: MID_DET_OUT", 1024, 20.0);
                        statusString = string.Format("  *****  M20X: MID DET OUT: {0}", tmp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 

                        tmp = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: PWR_OUT_AMP2", 1024, 20.0);
                        statusString = string.Format("  *****  LBM RF DET LEVEL: {0}", tmp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString); 
                        #endregion

                        //
                        // Measure the detector and compare it to the limits. 
                        //

                        rawAbusData[loopCount] = readLowBandDetector();

                        // rawAbusData keeps the unaltered reading. The limit check below works on
                        // a copy.
                        statusString = string.Format("  ** Raw Abus Data: {0}", rawAbusData[loopCount]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);

                        // Passed by ref, so CompareDatumToLimits may change the copy. Whatever
                        // value it leaves is what CheckFlagsAndPause and AddTestResult receive.
                        checkNum = rawAbusData[loopCount];

                        // Any one failing condition makes the whole pass Fail. Later passing
                        // conditions do not clear it.
                        if (!CompareDatumToLimits(testRawDataIndex, ref checkNum, expectedBoardTemp, parms[loopCount].testConditionName))
                            returnOutcome = PrimaryOutcome.Fail;

                        // Sets repeat (retry this condition), repeatTest (restart the pass after
                        // the loop) and pause, all from the current condition.
                        CheckFlagsAndPause(testRawDataIndex, checkNum, parms[loopCount].testConditionName, out repeat, out repeatTest, out pause);

                     } while(repeat);

                     // Runs once per condition, after its retries finish, with the last checkNum.
                     // This happens even when that condition just requested a pass restart.
                     AddTestResult(testRawDataIndex, checkNum, parms[loopCount].testConditionName);

                     IncrementProgress();
                  }
               }
            }

            // Abort takes priority over Pass or Fail for the pass that just ended.
            if (AbortRequested)
               returnOutcome = PrimaryOutcome.Abort;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE_BUT_ENGINEERING, Environment.NewLine);

            ((TBirdDutBase)Dut).CheckInstErrors();

         } while (repeatTest);

         ((TBirdDutBase)Dut).WriteDevice(":DIAG:PROD:HWC:FCM NORM");

         // Puts back the latch values saved at the start, after the last pass and the closing
         // device command. The firmware override mux select is restored separately on the next
         // line.
         SelfTestUtils.RecallLatches(latchList, latchValues);
         SelfTestUtils.RestoreFwOverrideMuxSel();

         // This is the outcome of the final pass only.
         return returnOutcome;
      }

      /// <summary>
      /// Returns the low-band detector reading from ReadDetectorVoltage unchanged and logs it. The
      /// local is named dataInDbm but holds that same value.
      /// </summary>
      private double readLowBandDetector()
      {
         //Reads and returns the low-band detector voltage

         double dataInDbm = 0.0;

         dataInDbm = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);

         string statusString = string.Format("  Measured Detector Voltage: {0}", dataInDbm);
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);
         
         return dataInDbm;
      }

      /// <summary>
      /// Called only for high conditions. It selects the filter band, routes the signal and adjusts
      /// the input level, leaving a state that the low and reject conditions of the same path
      /// reuse.
      /// </summary>
      private void levelFilterPath(double frequency, int filterPath, string filterName)
      {
         // The level adjustment writes to all of these, but only dac_power is read afterwards, and
         // only in the non-MB branch.
         double amplitudeActual = 0.0, dac_power = 0.0;
         // The target passed to AdjustLowBandInputLvl for the non-MB paths.
         double amplitudeStart = 0.26;
         // The target passed to AdjustLowBandInputLvl for the MB paths.
         double amplitudeStop = 0.35;

         int countsCoarse;
         int countsFine;

         string statusString;
         

         //Setup for MB Paths
         if (filterName.Contains("MB Path"))
         {
            // Path 2 is the 1.88 GHz MB condition. It only selects band 2 and leaves the 20x
            // multiplier band as initTestSetup set it.
            if (filterPath == 2)
            {
               SelfTestUtils.SetLbmFilterBand(2);
            }
            else
            {
               // Path 1 (2.85 GHz MB) also bypasses doubler 2 and picks the 20x band by frequency.
               // Its high frequency of exactly 1.5e9 is not above 1.5e9, so band 1 is chosen.
               SelfTestUtils.SetLbmFilterBand(1);

               //bypass doubler 2 - keep on route to 20X
               ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_2_BYPASS", 1); 

               //Select M20X band above or below 1.5 GHz
               if (frequency > 1.5e9)
                  SelfTestUtils.Set20xMultiplierBand(2);
               else
                  SelfTestUtils.Set20xMultiplierBand(1);
            }

            //input select the 20x ALC
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FREQ_MODE", 6);

            // MB frequencies always use the form with 6 here, unlike the 1.4e9 switch in UserRun.
            SelfTestUtils.SetGriffinFrequency(frequency, 6);
            statusString = string.Format("  Setting DAC frequency to: {0} GHz", frequency / 1e9);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);

            //trip the DAC to DC Step mode, test just the flat response of the filters
            SelfTestUtils.SetGriffinScale(32767); 

            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_BAND", 2);
            ((EsgCompatibleDutBase)Dut).LatchWrite("ACL: CLEANUP_BYPASS", 1);
            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: INPUT_SELECT", 4);

            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_A", 1);
            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_B", 1);
            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_C", 1);

            // Aims at 0.35 on "LBM: PWR_OUT_AMP2". The dac_power it returns is not applied, so the
            // DAC scale stays at 32767.
            SelfTestUtils.AdjustLowBandInputLvl((double)amplitudeStop, "LBM: PWR_OUT_AMP2", out dac_power,
                                                out amplitudeActual, out countsCoarse, out countsFine);

            //The DAC is set to the max amount that it can output, this should allow us to output at the max power
            //at the LBM at all frequencies without changing the DAC level.
         }
         else //The other low band paths
         {
            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_C", 7);
            // ATTN_C was set to 7 just above and is cleared to 0 only after the level is set at
            // the end of this branch.
            SelfTestUtils.SetGriffinFrequency(frequency);
            statusString = string.Format("  Setting DAC frequency to: {0} GHz", frequency / 1e9);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);

            #region Setup for VSSBAMPS
            // choose cleaning filter band (0=dynamic)
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);

            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_CTL_MUX_SEL", 1);

            ((EsgCompatibleDutBase) Dut).LatchWrite("DAC: V6_FW_HW_CFG",          12);
            ((EsgCompatibleDutBase) Dut).LatchWrite("DAC: V604_FREQ_MODE",        1);
            ((EsgCompatibleDutBase) Dut).LatchWrite("DAC: V604_FW_TRIGGER",       1);
            ((EsgCompatibleDutBase) Dut).LatchWrite("DAC: V604_POWER_CTL",        0);
            ((EsgCompatibleDutBase) Dut).LatchWrite("DAC: V604_FW_TRIGGER",       1);

            // Selects the band for this path number, after the DAC routing latches above are
            // written.
            SelfTestUtils.SetLbmFilterBand(filterPath);
            // The pause follows the band switch and comes before the level adjustment reads "LBM:
            // PWR_OUT_AMP2".
            MiscUtils.sleep(20);

            // Aims at 0.26 on the same point. The DAC power it reports is then applied as the
            // scale.
            SelfTestUtils.AdjustLowBandInputLvl((double)amplitudeStart, "LBM: PWR_OUT_AMP2", out dac_power, 
                                                out amplitudeActual, out countsCoarse, out countsFine);
            // Convert.ToInt32 rounds to the nearest whole number, with halves going to the even
            // value, before the scale is set.
            SelfTestUtils.SetGriffinScale(Convert.ToInt32(dac_power));
            statusString = string.Format("Setting DAC output level to: {0}", dac_power);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET_BUT_HUMAN, statusString);

            //Turn on the DAC output
            ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_C", 0);
            #endregion
         }
      }

      /// <summary>
      /// Sets a common starting state before the first condition of each pass. levelFilterPath then changes
      /// only part of it per band, so later bands inherit whatever earlier bands left set.
      /// </summary>
      public void initTestSetup()
      {
         #region init test setup - called before each pass

         // Starts every pass at 1.5e9 and scale 57343. A high condition changes both before
         // anything is measured.
         SelfTestUtils.SetGriffinFrequency(1.5e9);
         SelfTestUtils.SetGriffinScale(57343);

         //this was added for bypassing the slow alc
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("ACL: CLEANUP_BYPASS", 2);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_CTL_MUX_SEL", 1);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_HW_CFG", 12);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FREQ_MODE", 6);  //input select the 20x ALC (0 is DAC, 6 is VSSBAMP)
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FW_TRIGGER", 1);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_POWER_CTL", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V604_FW_TRIGGER", 1);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: INPUT_SELECT", 1);
         
         // The pause comes after the DAC and input-select writes and before the LBM attenuators
         // are cleared.
         MiscUtils.sleep(10);

         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_A", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_B", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: ATTN_C", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);

         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: DET_SEL_SW", 1);

         // Band 2 is the starting band. Every high condition selects its own band in
         // levelFilterPath.
         SelfTestUtils.SetLbmFilterBand(2);

         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: DET_ALC_GAIN", 8);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: DET_V1_TEST", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("LBM: DET_V2_TEST", 1);
         ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: S1_SEL", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_1_BYPASS", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_2_BYPASS", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_INPUT", 2);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_1_5GHZ_OUT", 4);

         // Set here only. Of the later code, only the 2.85 GHz MB path changes the 20x band again.
         SelfTestUtils.Set20xMultiplierBand(6);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP1", 2);
         ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP2", 4);

         #endregion init test setup
      }

      /// <summary>
      /// One test condition: its display name and the low-band filter path number. UserRun also
      /// reads the name to choose the high, low or reject action and the MB handling.
      /// </summary>
      public struct testParams
      {
         public string testConditionName;
         /// <summary>
         /// Stored as double but converted with Convert.ToInt16 wherever it is used. Values here
         /// run from 1 to 14.
         /// </summary>
         public double filterPath;

         public testParams(string condName, double path)
         {
            testConditionName = condName;
            filterPath = path;
         }
      }
   }
}
