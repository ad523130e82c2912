using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Revision test. It passes only if all four rear-panel ID registers pass CheckRplRev.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1302, "Rear Panel Revision Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.Opt0)]
    class RplRevision : TBirdSelfTestBase
    {
        // ****************************************************************************************
        // REQUIRED OVERRIDE methods 
        // ****************************************************************************************
        #region REQUIRED overrides

        /// <summary>/// Constructs an instance of RplRevision./// </summary>
        public RplRevision(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>/// Constructs an instance of RplRevision./// </summary>
        public RplRevision() : base() { }

        /// <summary>
        /// Runs this instance's assigned test.  
        /// Called by Test Manager upon user selection of test to run.
        /// The return is available for the user to query from the Test Manager.
        /// </summary>      
        /// <param name="passParameters">Parameters passed by user.</param>        
        /// <returns>PrimaryOutcome.Pass if test PASSED. PrimaryOutcome.Fail if test FAILED.</returns>
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {
            InitSelfTestUtils();

            bool flagL1 = false;
            bool flagL2 = false;
            bool flagL3 = false;

            double outputData = -99999;
            double[] outputDataArr = new double[1];

            int opNumber = OperationNumber;

            // There is one step for the single Revision Check row.
            SetProgressBarTotalSteps(1);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            string msg;
            PrimaryOutcome st;
            testParams[] parms;

            // Only one row is used, and it uses limit index 0.
            parms = new testParams[1]{
             new testParams("Revision Check")
            };

            //  ****************************************************************
            // Perform test loop and compute a final result
            //  ****************************************************************
            //Code to perform error checking.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // ****************************************************************
                //main routine for test or verification algorithm
                // ****************************************************************
                // Assume test will pass.
                st = PrimaryOutcome.Pass;
                flagL3 = false;
                for (int ndx = 0; ndx < parms.Length; ndx++)
                {
                    if (!flagL3 && !AbortRequested)
                    {
                        int lLimitNdx = ndx;
                        msg = string.Format("Test Condition: {0}", parms[ndx].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                        // Output the test condition name
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                        // Go through and loop back while the pause flag is true, setup to 
                        // exit if it is not.
                        do
                        {
                            // Take the data
                            outputData = (revisionCheck())? 1.0 : 0.0;
                            msg = string.Format("  ** Datum: {0}", outputData);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);


                            // Check limits
                            if (!CompareDatumToLimits(lLimitNdx, outputData, parms[ndx].testConditionName))
                                st = PrimaryOutcome.Fail;

                            // Check if display flag is set
                            CheckFlagsAndPause(lLimitNdx, outputData, parms[ndx].testConditionName, out flagL1, out flagL3, out flagL2);

                        } while (flagL1); // Get out if the repeat confirmation is false.

                        // Log the test result.
                        // ****************************************
                        AddTestResult(ndx, outputData, parms[ndx].testConditionName);

                        IncrementProgress();
                    }
                }

                // Abort takes priority over Fail. This is the only place the Abort outcome is set.
                if (AbortRequested)
                    st = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                //Code to perform error checking.
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (flagL3); // until true continue tests.

            //restore latches.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            SelfTestUtils.RestoreFwOverrideMuxSel();

            return st;
        }


        /// <summary>
        /// Check RPL board rev.
        /// </summary>
        private bool revisionCheck()
        {
            // Each check uses &= rather than &&, so all four registers are checked and logged even
            // after one of them fails.
            bool goodRev = true;
            goodRev &= SelfTestUtils.CheckRplRev("RPL: BOARD_ID");
            goodRev &= SelfTestUtils.CheckRplRev("RPL: REV_NUMBER");
            goodRev &= SelfTestUtils.CheckRplRev("RPL: BUILD_DATE");
            goodRev &= SelfTestUtils.CheckRplRev("RPL: BUILD_TIME");
            return goodRev;
        }

        /// <summary>
        /// Latch read and store values before dropping to TEST;
        /// </summary>
        private static string[] latchList = new string[] { 
            };

        /// <summary>
        /// Contains previous latches values.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Test Paramters.
        /// </summary>
        public struct testParams
        {
            /// <summary>
            /// This struct has no ABUS node field because revision rows read registers through
            /// CheckRplRev.
            /// </summary>
            public string testConditionName;

            /// <summary>
            /// Test Paramters with out command.
            /// </summary>
            public testParams(string condName)
            {
                this.testConditionName = condName;
            }
        }
        #endregion

    }
}
