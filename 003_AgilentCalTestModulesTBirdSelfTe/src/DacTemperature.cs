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
    /// This class contains a Functional-Block Self-Test for the DAC Fpga and Griffin temperature sensors.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(504, "DAC Temperature Test", OperationTypeEnum.Read, OperationRecoverTypeEnum.Standard)]
    internal class DacTemperature : TBirdSelfTestBase
    {
        #region Constructors

        /// <summary>
        /// Create an instance of this class with specified containter.
        /// </summary>
        /// <param name="container"> It is the IContainer that contains the DutInstrument. </param>
        public DacTemperature(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        public DacTemperature() { }
        #endregion

        #region Self-Test Latch Settings
      
        /// <summary>List of self-test hardware setting latches, needed by this self-test.</summary>
        static private string[] latchList = new string[] {
            "DAC: GRIFFIN_TEMP_MUX",
            };

        /// <summary>List of predefined values of hardware latches, for this self-test to run.</summary>
        static private uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Pairs each logged condition with the ABUS temperature node read for it.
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
        /// The User Run method is the main entry point of the TBird DAC temperature test.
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
            double[] buW = new double[5];
            int arrayIdx = 0;
            int ith_operation = OperationNumber;
            PrimaryOutcome genPassStatus;
            string msgString;
            testParams[] testSpec = {
                new testParams("DAC FPGA Temperature", "DAC: FPGA_TEMP"),
                new testParams("DAC ATemp_N", "DAC: GRIFFIN_ATEMP_N"),
                new testParams("DAC ATemp_P", "DAC: GRIFFIN_ATEMP_P"),
                new testParams("DAC DTemp_N", "DAC: GRIFFIN_DTEMP_N"),
                new testParams("DAC DTemp_P", "DAC: GRIFFIN_DTEMP_P")
                };

            // Track test progress
			base.SetProgressBarTotalSteps(5);

            // Save instrument latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // GRIFFIN board temperature range: 32-52C
            // ABUS node DAC: GRIFFIN_BOARD_TEMP is used to measure the GRIFFIN board temperature, which 
            // is used to guard-band the lower limit of the ABUS nodes used to measure the ATemp and DTemp sensors. 
            // as per the following equations: Target_Min = Room - 21C, Measured_Min = GB_Temp - 21C.
            fpgaTemp = Dut.AbusRead("DAC: GRIFFIN_BOARD_TEMP", 32, 20d, 0d);
            msgString = string.Format("Measured DAC Board temperature is {0} C.\n", fpgaTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

            do
            {
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();
                genPassStatus = PrimaryOutcome.Pass;
                bAbortTest = false;
  
                //run each spec. test
                for(int testNum = 0; testNum < testSpec.Length; ++testNum)
                {
                    // Continue loop only if user has not already cancelled the measurement
                    if(!bAbortTest && !AbortRequested)
                    {
                        //Retest the test point if the datum is out of limit
                        arrayIdx = testNum;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);

                        msgString = string.Format("Test Condition: {0}", testSpec[testNum].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                        msgString = string.Format("  ABUS Node: {0}", testSpec[testNum].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);
   
                        //taking measurement
                        do
                        {
                            // A 32-sample ABUS read; the raw value is logged before any adjustment
                            // by the limit comparison.
                            buW[arrayIdx] = Dut.AbusRead(testSpec[testNum].abusName, 32, 20d, 0d);

                            msgString = string.Format("  ** Raw Abus Data: {0}", buW[arrayIdx]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                            dMeasVal = buW[arrayIdx];

                            // The board temperature adjusts the lower limit; dMeasVal is passed by
                            // ref and may be changed before it is recorded.
                            if (!CompareDatumToLimits(arrayIdx, ref dMeasVal, fpgaTemp, testSpec[testNum].testConditionName))
                                genPassStatus = PrimaryOutcome.Inconclusive;
                                                        
                            CheckFlagsAndPause(arrayIdx, dMeasVal, testSpec[testNum].testConditionName, 
                                               out bTempBool, out bAbortTest, out bRetestIt);
                        } while (bTempBool);
                                              
                        AddTestResult(arrayIdx, dMeasVal, testSpec[testNum].testConditionName);
						
						//Increment the progress bar
						base.IncrementProgress(); 
                    }
                } // for loop

                // Cancellation takes precedence over any pass or fail result.
                if(AbortRequested)
                    genPassStatus = PrimaryOutcome.Cancelled;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();

                //check if the overall port passes return ...aborttest
                //	In the case of a "retest me", it will still return the aborttest flag because the latter action is not controlled by the algorithm logic
            } while (bAbortTest);
            
            // Recall the hardware latch settings, if any
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return genPassStatus;
        }
    }
}
