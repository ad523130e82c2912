namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Etms.DutDrivers.SS;

    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

    /// <summary>
    /// This class contains a Functional-Block Self-Test for the DAC Sync / Clock-Enable feature.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(503, "DAC Sync Clock Test", OperationTypeEnum.Read, OperationRecoverTypeEnum.Standard)]
    internal class DacSyncClock : TBirdSelfTestBase
    {
        #region Constructors

        /// <summary>
        /// Create an instance of this class with specified containter.
        /// </summary>
        /// <param name="container"> It is the IContainer that contains the DutInstrument. </param>
        public DacSyncClock(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        public DacSyncClock() { }

        #endregion


        /// <summary>
        /// User defined setup method
        /// It is called when AbstractSelfTest_Scpi.Setup method is called.
        /// </summary>
        protected override void UserSetup()
        {
            // HWID values below 4, and any ID that cannot be read or parsed, are treated as rev8;
            // otherwise the board is treated as rev9, which adds the +1.5V rail.
            base.UserSetup();
            int rev = 0;
            try
            {
                rev = Convert.ToInt32(Dut.ModuleHWID("DAC"));
            }
            catch
            {
                rev = 0;
            }
            if (rev < 4)
                mIsRev8 = true;
            else
                mIsRev9 = true;
        }

        #region Self-Test Latch Settings
      	
        /// <summary>List of self-test hardware setting latches, needed by this self-test.</summary>
        static private string[] latchList = new string[] {
            "DAC: REG_CLK_EN",
            };

        /// <summary>List of predefined values of hardware latches, for this self-test to run.</summary>
        static private uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Pairs the logged condition with the ABUS node read for it; the condition name is also
        /// the key for limits.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;
            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }

        #endregion
        
        /// <summary>
        /// The User Run method of the TBird Clock Sync test algorithm is the main entry point of the AbstractSelfTest_Scpi Instrument.
        /// Instructions for running a Start/Stop and Fetch measurement are contained herein.
        /// </summary>
        /// <param name="passParameters"> An array of parameters which may be passed into the UserRun method. </param>
        /// <returns> A CalTest PrimaryOutcome is returned to indicate the success of the measurement. </returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            //local var
			bool bTempBool = false;
            bool bRetestIt = false;
            bool bAbortTest = false;
            double dMeasVal = -99999d;
            double fpgaTemp = 0.0;
            // Sized for the largest list (11 entries with the rev9 rail); on rev8 the last slot
            // stays unused.
            double[] buW = new double[11];
            int arrayIdx = 0;
            int ith_operation = OperationNumber;
            PrimaryOutcome genPassStatus;
            string msgString;
            List<testParams> testSpec = new List<testParams>();

            // Track test progress
			base.SetProgressBarTotalSteps(11);

            // Save the hardware latch settings, if any
            SelfTestUtils.SaveLatches(latchList, latchValues);


            // add test conditions common to TBird revs 8 and 9            
            testSpec.Add(new testParams("Sync Clock Disable, +1.0V", "DAC: +1.0V"));
            testSpec.Add(new testParams("Sync Clock Disable, +1.2V", "DAC: +1.2V"));
            testSpec.Add(new testParams("Sync Clock Disable, +1.8V", "DAC: +1.8V"));
            testSpec.Add(new testParams("Sync Clock Disable, +2.5V", "DAC: +2.5V"));
            testSpec.Add(new testParams("Sync Clock Disable, +5V", "DAC: +5V"));
            testSpec.Add(new testParams("Sync Clock Disable, +32V", "DAC: +32V"));
            testSpec.Add(new testParams("Sync Clock Disable, -2.5V", "DAC: -2.5V"));
            testSpec.Add(new testParams("Sync Clock Disable, -3.3V", "DAC: -3.3V"));
            testSpec.Add(new testParams("Sync Clock Disable, -5V", "DAC: -5V"));
            testSpec.Add(new testParams("Sync Clock Disable, -22V", "DAC: -22V"));
            // Appended last so the indices of the shared rails stay the same on both revisions.
            if (mIsRev9)
                testSpec.Add(new testParams("Sync Clock Disable, +1.5V", "DAC: +1.5V"));

            // TBird-rev8 (and some rev9) Sync Clock Disable test uses a BUS Diagnostic Bridge (BDB) that runs off the PC7_CLK (125 MHz)
            // with a max bandwidth of 15.625 MHz, which is well less than 125 MHz. This means that the BDB will not see any glitches
            // on the PC7_CLK.  For Sync Clock Disable tests on rev9 DACs, the FPGAs will be different (i.e. version 9561), build
            // increases from 4 to 8, and the new test FPGA will use the DAC_REF_CLK (125 MHz) to synchronously look at the PC7_CLK,
            // with up to a 3.8 MHz bandwidth.  This will allow the new FPGA's diogstics to see glitches on the PC7_CLK due to the Sync Clock
            // fan-out glitching as it tries to synchronize itself with the newly generated Sync Clock.

            // Support for TBird-rev9 HWIDs >= 4: 
            // New glitch tests use the DAC_REF_CLK (125 MHz) to detect 125 MHz Sync Clock glitches on the PC7_CLK 
            // within a bandwidth of up to 3.8 MHz, which is expected to be more than sufficient to expose the glitches that occur on the 
            // PC7_CLK fan-out from the Sync Clock mux during Sync Clock Enable and Disable operations. 
            // This replaces all the previous tests. "Sync Clock Disable, +1.5V" test was added as well. 
            //
            // GRIFFIN board temperature range: 32-52C
            // ABUS node DAC: GRIFFIN_BOARD_TEMP is used to measure the GRIFFIN board temperature, which 
            // is used to guard-band the lower limit of the ABUS nodes used to measure the VMUX Sync Clock Reg V6
            // VMUX regulators as per the following equations: Target_Min = Room - 21C, Measured_Min = GB_Temp - 21C.
            fpgaTemp = Dut.AbusRead("DAC: GRIFFIN_BOARD_TEMP", 32, 20d, 0d);
            msgString = string.Format("Measured DAC Board temperature is {0} C.\n", fpgaTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

            // The whole set of rails is repeated while the operator's abort-test choice is set.
            do
            {
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();
                genPassStatus = PrimaryOutcome.Pass;
                bAbortTest = false;

                //run each spec. test
                for(int testNum = 0; testNum < testSpec.Count; ++testNum)
                {
                    // Continue loop only if user has not already cancelled the measurement
                    if(!bAbortTest && !AbortRequested)
                    {
                        //Retest the test point if the datum is out of limit
                        arrayIdx = testNum;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);

                        msgString = string.Format("Test Condition: {0}", testSpec[testNum].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                        msgString = string.Format("  ABUS Node Name: {0}", testSpec[testNum].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                        //taking measurement
                        do
                        {
                            // First, disable the Syn Clock
                            Dut.LatchWrite("DAC: REG_CLK_EN", 0);
                            // Delay before reading ABUS valie
                            MiscUtils.sleep(100);
                            msgString = string.Format("  ** Clock in Free-Run Mode...");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                            // Averages 1024 samples, more than the 32 used for the temperature.
                            buW[arrayIdx] = Dut.AbusRead(testSpec[testNum].abusName, 1024, 20d, 0d);
                            
                            msgString = string.Format("  ** Raw Abus Data: {0}", buW[arrayIdx]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);
    
                            // Enable the Syn Clock again
                            Dut.LatchWrite("DAC: REG_CLK_EN", 4095);
                            
                            dMeasVal = buW[arrayIdx];

                            // The board temperature is passed in so the lower limit can be
                            // adjusted for it; the call can also change dMeasVal through ref, and
                            // the changed value is what gets recorded.
                            if (!CompareDatumToLimits(arrayIdx, ref dMeasVal, fpgaTemp, testSpec[testNum].testConditionName))
                                genPassStatus = PrimaryOutcome.Inconclusive;
                                                        
                            CheckFlagsAndPause(arrayIdx, dMeasVal, testSpec[testNum].testConditionName, 
                                               out bTempBool, out bAbortTest, out bRetestIt);
                        } while (bTempBool);
                                              
                        AddTestResult(arrayIdx, dMeasVal, testSpec[testNum].testConditionName);
						
						//Increment the progress bar
						base.IncrementProgress(); 
                    }
                } // for loop through each test

                if(AbortRequested)
                    genPassStatus = PrimaryOutcome.Cancelled;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();

                //check if the overall port passes return ...aborttest
                //	In the case of a "retest me", it will still return the aborttest flag because the latter action is not controlled by the algorithm logic
            } while (bAbortTest);

            // Recall the hardware latch settings, if any
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // restore the original value of FW_OV_MUX_SEL
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return genPassStatus;
        }

        private bool mIsRev8 = false;
        private bool mIsRev9 = false;
    }
}
