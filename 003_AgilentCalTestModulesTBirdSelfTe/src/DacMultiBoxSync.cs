namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Etms.DutDrivers.SS;

    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

    /// <summary>
    /// Self-test that asks the firmware to exercise three sync flip-flop blocks and records each as
    /// 1 (pass) or 0 (fail) against the limit table.
    /// </summary>
    internal class DacMultiBoxSync : TBirdSelfTestBase
    {
        #region Self-Test Latch Settings
      
        /// <summary>List of self-test hardware setting latches, needed by this self-test.</summary>
        static private string[] latchList = new string[] {
            };

        /// <summary>List of predefined values of hardware latches, for this self-test to run.</summary>
        static private uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Pairs the logged condition name with the mode keyword sent to the instrument; the
        /// condition name is also the key passed to the limit and result calls.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string testModeName;
            public testParams(string condName, string testMode)
            {
                testConditionName = condName;
                testModeName = testMode;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Create an instance of this class with specified containter.
        /// </summary>
        /// <param name="container"> It is the IContainer that contains the DutInstrument. </param>
        public DacMultiBoxSync(IContainer container) : base(container) { }

        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        public DacMultiBoxSync() { }

        #endregion

        /// <summary>
        /// The User Run method of the Apa Mfg Instrument is the main entry point of the Apa Mfg Instrument.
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
            double[] buW = new double[3];
            int arrayIdx = 0;
            // Held in a local but never read afterwards.
            int ith_operation = OperationNumber;
            PrimaryOutcome genPassStatus;
            string msgString;

            //Track test progress            
			base.SetProgressBarTotalSteps(3);

            // Save the hardware latch settings, if any
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // test-spec structure, containing the test names & modes.
            testParams[] testSpec = {
                new testParams("Clock Align Block Flip-Flop", "CAFF"),
                new testParams("Data Align Block Flip-Flop",  "DAFF"),
                new testParams("Edge Compare Block Flip-Flop", "ECFF")
            };
                                            
            // The whole pass over every test condition is repeated while the operator's abort-test
            // choice is set, and the outcome is reset to Pass at the start of each pass.
            do
            {
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();
                genPassStatus = PrimaryOutcome.Pass;
                bAbortTest = false;

                // Loop index doubles as the limit/result slot, so the order of testSpec must match
                // the order of the limit table.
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
                        msgString = string.Format("  Multi-Box Sync Test Mode: {0}", testSpec[testNum].testModeName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);

                        //taking measurement
                        do
                        {
                            // The query reply is reduced to 1 or 0, so the limits only need to
                            // decide whether 1 is required.
                            buW[arrayIdx] = (testMultiBoxSync(testSpec[testNum].testModeName)) ? 1 : 0;

                            // An out-of-limit reading marks the run Inconclusive but does not
                            // stop the remaining conditions.
                            if( !CompareDatumToLimits(arrayIdx, buW[arrayIdx],
                                                     testSpec[testNum].testConditionName) )
                                genPassStatus = PrimaryOutcome.Inconclusive;

                            // While the operator asks to retest, the same condition is measured
                            // again; only the last reading is recorded.
                            CheckFlagsAndPause(arrayIdx, buW[arrayIdx],
                                               testSpec[testNum].testConditionName,
                                               out bTempBool, out bAbortTest, out bRetestIt);
                        } while (bTempBool);
                                              
                        AddTestResult(arrayIdx, buW[arrayIdx], testSpec[testNum].testConditionName);
						
						//Increment the progress bar
						base.IncrementProgress(); 
                    }
                } // for loop through each test

                // Cancellation overrides any pass or fail found so far.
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

        /// <summary>
        /// Returns false only when the instrument reports zero; any nonzero count passes. A reply
        /// that is not a number makes Convert.ToUInt32 throw.
        /// </summary>
        private bool testMultiBoxSync(string testMode)
        {
            bool passed = true;

            Dut.WriteDevice(":DIAG:FMWR:TEST:MBS? " + testMode);
            uint readVal = Convert.ToUInt32(Dut.ReadDevice());
            
            if (readVal == 0)
                passed = false;
            
            return passed;
        }
    }
}
