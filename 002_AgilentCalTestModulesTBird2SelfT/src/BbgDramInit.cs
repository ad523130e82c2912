using System;
using System.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.CommonAttributes;
using Agilent.CalTest.ModuleCommon.Event_args;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;



namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Runs the board's DRAM initialization, then the min, mid and max clock delay checks for each
    /// of the DIMM groups C0, C1 and C2, and reports each reading against limits.
    /// </summary>
    [CalTestAlgorithm(207, "Baseband IF Gen DRAM Init Test")]
    internal class BbgDramInit : TBird2SelfTestBase
    {

        /// <summary>
        /// The latch list is empty, so the save and recall calls around the run touch no latches.
        /// Any latch this test starts writing has to be added here to be restored.
        /// </summary>
        private static string[] latchList = new string[0];
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public UInt32 dramSelection;

            public testParams(string condName, UInt32 dramNum)
            {
                testConditionName = condName;
                dramSelection = dramNum;

            }
        }

        public BbgDramInit(IContainer container)
            : base(container)
        {
        }

        public BbgDramInit()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        //*****************************************************************
        // main code entry point
        //*****************************************************************
        public override PrimaryOutcome UserRun(object[] passparameters)
        {
            InitSelfTestUtils();

            bool retryFlag = false;
            bool test_fail_flag = false;
            double currentDatum = -99999;
            double boardTemp = 0;
            double[] passDatum = new double[10];
            int testNumber = 0;
            int operationNumber = OperationNumber;




            // set up the progress bar
            // Note: we need to set it up again in case the iterator test is running and more than one
            // test using this progress bar is being executed (we will get an exception if for example
            // we set total steps to 10, and then 500, and then 6, and then try to set the progress bar
            // value to 7; at 7 there is no step - total steps in this case is 6.
            SetProgressBarTotalSteps(10);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // loop control variables
            bool boardFailure;

            PrimaryOutcome returnValue = PrimaryOutcome.Pass;

            // The index of each entry becomes the test number used for limits and results, so
            // reordering entries moves them onto other limits. passDatum is sized 10 to match this
            // list.
            testParams[] testList =
            {
                new testParams("DRAM Initialization Check", 0),
                new testParams("DRAM C0 Clock Delay, Min", 0),
                new testParams("DRAM C0 Clock Delay, Mid", 0),
                new testParams("DRAM C0 Clock Delay, Max", 0),
                new testParams("DRAM C1 Clock Delay, Min", 1),
                new testParams("DRAM C1 Clock Delay, Mid", 1),
                new testParams("DRAM C1 Clock Delay, Max", 1),
                new testParams("DRAM C2 Clock Delay, Min", 2),
                new testParams("DRAM C2 Clock Delay, Mid", 2),
                new testParams("DRAM C2 Clock Delay, Max", 2)
            };


            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            string testResultMsg = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);

            // The whole list is repeated while CheckFlagsAndPause reports a board failure. The
            // outcome and failure flag are reset at the top of each pass so a repeat starts clean.
            do // start of board indenpendent iteration loop
            {
                // Clear out previous instrument errors from the log at begininng of test
                Dut.CheckInstErrors();
                returnValue = PrimaryOutcome.Pass;
                boardFailure = false;

                for (int i = 0; i < testList.Length; i++)
                {
                    // break out of the testNumber loop if a failure occurs or abortion requested
                    if (!boardFailure && !AbortRequested)
                    {

                        testNumber = i;
                        // log the test condition name to the file
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                        testResultMsg = string.Format("Test Condition: {0}", testList[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);

                        // Repeats one condition while a retry is requested. Only the reading from
                        // the last try is recorded.
                        do // start of board dependent iteration loop
                        {
                            // DRAM Initialization
                            if (testList[i].testConditionName.Contains("Initialization"))
                            {
                                try
                                {
                                    // DDR3 device will initialize during this query
                                    Dut.WriteDevice(":DIAG:FMWR:TEST? 4301,0,0,\"\"");

                                    //ESG6224-80022 suggested change for DDR initialization to take 18 seconds
                                    MiscUtils.sleep(18000);
                                    // The reply is read only after the wait, since the device
                                    // initializes during this query.
                                    string testDatumStr = Dut.ReadDevice();
                                    passDatum[i] = Convert.ToDouble(testDatumStr);
                                    // See if we need to identify a failing device
                                    if (passDatum[i] != 7)
                                    {
                                        for (int dimmGrp = 0; dimmGrp <= 2; dimmGrp++)
                                        {
                                            // Bit n of the reply belongs to group Cn. For example,
                                            // a reply of 5 (binary 101) has bit 1 clear, so only
                                            // C1 is reported.
                                            short dimmStatus = (short)((Convert.ToInt32(passDatum[i]) >> dimmGrp) & 0x0001);

                                            if (dimmStatus != 1)
                                            {
                                                testResultMsg = string.Format("  !!! DDR3 FAILING DEVICE !!!  Check DIMM C{0} !!!", dimmGrp);
                                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);
                                            }
                                        }
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    // A failed query or an unparsable reply is recorded as -999,
                                    // so the limit check still runs on a value.
                                    passDatum[i] = -999;
                                    testResultMsg = "  Error Message: " + e;
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);
                                    testResultMsg = string.Format("  Unable to initialize DDR3 Device....  Setting Datum to -999!!");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);
                                }
                            }
                            // DRAM Clock Delay Tests
                            else
                            {
                                // The text of the condition name picks the command: Min gives
                                // 4303, Mid 4302 and Max 4304. The default of 2 covers names with
                                // none of these words. For example, "C1 Clock Delay, Max" sends
                                // "4304,1,0".
                                int testCommand = 2;

                                if (testList[i].testConditionName.Contains("Min")) testCommand = 3;
                                if (testList[i].testConditionName.Contains("Mid")) testCommand = 2;
                                if (testList[i].testConditionName.Contains("Max")) testCommand = 4;

                                // Unlike the initialization step, this query has no try block, so
                                // a failed read or conversion is not caught here.
                                Dut.WriteDevice(":DIAG:FMWR:TEST? 430" + testCommand + "," + testList[i].dramSelection + ",0,\"\"");
                                string testDatumStr = Dut.ReadDevice();
                                passDatum[i] = Convert.ToDouble(testDatumStr);

                            }

                            // compare the datum to a limit to determine pass/fail
                            // some comparisons give pass/fail conditions
                            // some give valid data
                            currentDatum = passDatum[i];
                            // A result outside its limits marks the run as Error, but the loop
                            // continues so the later conditions are still measured.
                            if (!CompareDatumToLimits(testNumber, currentDatum, testList[i].testConditionName))
                                returnValue = PrimaryOutcome.Error;

                            // first check flags to allow user "continue" or "pause" if test failed and flags are set accordingly
                            // then check the run out of limits flag to allow measured value to continue the test and allow
                            // the diagnostic message to appear and indicate a test failure
                            CheckFlagsAndPause(testNumber, currentDatum, testList[i].testConditionName, out retryFlag, out boardFailure, out test_fail_flag);

                        } while (retryFlag); // end of retry loop

                        // Records the datum left by the final retry, not every attempt.
                        AddTestResult(testNumber, currentDatum, testList[i].testConditionName);

                        //increment progress bar value
                        IncrementProgress();

                    } // end of board failure/abort loop (if this is failing...) 

                } // end of testNumber loop 



                // Check if we ended due to abort request
                if (AbortRequested)
                    returnValue = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);

                // Clear out instrument errors at end of test
                Dut.CheckInstErrors();

            } while (boardFailure); // end of board independent iteration loop


            // Recall latches to original values
            SelfTestUtils.RecallLatches(latchList, latchValues);


            // exit
            return returnValue;
        }
    }
}
