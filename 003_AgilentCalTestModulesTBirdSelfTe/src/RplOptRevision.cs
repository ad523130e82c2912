using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.StdLib;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Contains code for the Rear Panel Revision Check Test as required by the CalTestModule it inherits from.
    /// </summary>
    [CalTestAlgorithm(1505, "Rear Panel Revision Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class RplOptRevision : TBirdSelfTestBase
    {
        /// <summary>
        /// The latch list is empty, so the save and recall calls below handle zero latches.
        /// </summary>
        private static string[] latchList = new string[0];
        private static uint[] latchValues = new uint[latchList.Length];

        public struct testParams
        {
            public string testConditionName; // Test Condition Name

            public testParams(string condName)
            {
                testConditionName = condName;
            }

        }; // struct testParams

        public RplOptRevision(IContainer container)
            : base(container)
        {
        }

        public RplOptRevision()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool my_pass = false;    // track number of measurements that passed
            bool my_restart = false; // whether or not to restart the operation
            bool my_repeat = false;  // Track if "repeat" was selected
            double objDatum = -99999.0;  // measurement to be evaluated

            double[] result = new double[1]; // Stores measurements
            int currentIndex = 0; // Index of current test condition

            int OpIdSave = OperationNumber;

            base.SetProgressBarTotalSteps(1);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] tc = new testParams[]
            {
                new testParams("Revision Check"),
            };

            PrimaryOutcome myOutcome;

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                myOutcome = PrimaryOutcome.Pass;

                my_repeat = false;

                for (int i = 0; ((i < tc.Length) && (!my_repeat) && (!AbortRequested)); i++)
                {
                    currentIndex = i; // tells AddTestResult and PauseForUser which condition was being measured.

                    // Write a new line to the log file before starting each test
                    LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.Normal, Environment.NewLine);

                    string Mysprintf = string.Format("Test Condition: {0}", tc[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                    do
                    {
                        // The mode check runs before every attempt, including retries, so each
                        // revision read starts from the mode it sets up.
                        SelfTestUtils.CheckOptRplMode();
                        // Stores 1.0 only when all four revision fields match, otherwise 0.0.
                        objDatum = revisionCheck() ? 1.0 : 0.0;
                        
                        Mysprintf = string.Format("  ** Datum: {0}", objDatum);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                        // Test Limit Checking
                        if (!CompareDatumToLimits(currentIndex, objDatum, tc[i].testConditionName))
                            myOutcome = PrimaryOutcome.Fail;

                        // Pause for the user and set the retry and repeat flag, if necessary.
                        CheckFlagsAndPause(currentIndex, objDatum, tc[i].testConditionName,
                            out my_restart, out my_repeat, out my_pass);

                    } while (my_restart); // while the user has indicated s/he wants to retry this measurement.

                    // Add the result to the ResultsCollection
                    AddTestResult(currentIndex, objDatum, tc[i].testConditionName);
                    IncrementProgress();

                } // for (int i = 0; (!my_repeat && (i < tc.Length)); i++)

                // Cancel overrides Fail when abort was requested during this pass.
                if (AbortRequested) myOutcome = PrimaryOutcome.Cancel;
                // Write a new line to the log file due to "Repeat" loop ending.
                LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.Normal, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (my_repeat); // while the user has indicated s/he wants to repeat the test.

            SelfTestUtils.RecallLatches(latchList, latchValues);
            // Runs after the loop ends normally and after the latch recall; an exception above
            // skips it.
            SelfTestUtils.RestoreFwOverrideMuxSel(); 
            return myOutcome;

        } // public override PrimaryOutcome UserRun()

        /// <summary>
        /// All four fields are always checked, because &amp;= does not short-circuit, so one
        /// mismatch does not hide the others.
        /// </summary>
        private bool revisionCheck()
        {
            // Check each Rear Panel Latch Register
            bool my_pass = true;

            // Check the Board ID, Revision, and HW Build Date against their respective values from the config files
            my_pass &= SelfTestUtils.CheckOptRplRev("RPL: BOARD_ID");
            my_pass &= SelfTestUtils.CheckOptRplRev("RPL: REV_NUMBER"); 
            my_pass &= SelfTestUtils.CheckOptRplRev("RPL: BUILD_DATE"); 
            my_pass &= SelfTestUtils.CheckOptRplRev("RPL: BUILD_TIME"); 

            return my_pass;
        }
    } // class RplOptRevision : TBirdSelfTestBase
} // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
