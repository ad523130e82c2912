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
    /// Rear-panel temperature test. It reads the FPGA and regulator temperature nodes and checks
    /// each one against its limit row.
    /// </summary>
    [CalTestAlgorithm(1504, "Rear Panel Temperature Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.Opt0)]
    [DesignerCategory("Code")]
    class RplOptTemperature : TBirdSelfTestBase
    {
        // ****************************************************************************************
        // REQUIRED OVERRIDE methods 
        // ****************************************************************************************
        #region REQUIRED overrides

        /// <summary>/// Constructs an instance of RplOptTemperature./// </summary>
        public RplOptTemperature(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>/// Constructs an instance of RplOptTemperature./// </summary>
        public RplOptTemperature() : base() { }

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

            double rplFPGATemp = 0.0;
            double rplREGTemp = 0.0;
            // The array size and progress total match the two-row table. A new row needs all three
            // values changed together.
            var maxNdx = 2;
            double[] abusNodeValue = new double[2];
            int lLimitNdx = 0;

            int opNumber = OperationNumber;

            SetProgressBarTotalSteps(maxNdx);

            string msg;
            PrimaryOutcome st;
            testParams[] parms;

            // The row index selects the limit, so row 0 is checked against the FPGA limit and row
            // 1 against the regulator limit.
            parms = new testParams[2]{
             new testParams("FPGA Temperature", "RPL: FPGA_TEMP"),
             new testParams("Reg Temperature", "RPL: REG_TEMP")
            };

            // These are pre-test reads that are only logged. The loop below reads both nodes
            // again. The board temperature from this first read is passed to every limit check.
            rplFPGATemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: FPGA_TEMP", 1024, 20.0, 0.0);
            msg = string.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", rplFPGATemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

            rplREGTemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: REG_TEMP", 1024, 20.0, 0.0);
            msg = string.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", rplREGTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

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
                // When CheckFlagsAndPause sets this flag, the remaining rows are skipped and the
                // full table is rerun.
                flagL3 = false;
                for (int ndx = 0; ndx < parms.Length; ndx++)
                {
                    if (!flagL3 && !AbortRequested)
                    {
                        msg = string.Format("Test Condition: {0}", parms[ndx].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                        // Output the test condition name
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                        msg = string.Format("  ABUS Node: {0}", parms[ndx].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                        // lLimitNdx always equals ndx, so the limit row follows the table order.
                        lLimitNdx = ndx;
                        // Go through and loop back while the pause flag is true, setup to 
                        // exit if it is not.
                        do
                        {
                            // Take the data
                            abusNodeValue[ndx] = ((EsgCompatibleDutBase)Dut).AbusRead(parms[ndx].abusName, 1024, 20.0, 0.0);
                            msg = string.Format("  ** Raw Abus Data: {0}", abusNodeValue[ndx]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                            outputData = abusNodeValue[ndx];

                            // Check limits
                            if (!CompareDatumToLimits(lLimitNdx, ref outputData, rplREGTemp, parms[ndx].testConditionName))
                                st = PrimaryOutcome.Fail;

                            // Check if display flag is set
                            CheckFlagsAndPause(lLimitNdx, outputData, parms[ndx].testConditionName, out flagL1, out flagL3, out flagL2);

                        } while (flagL1); // Get out if the repeat confirmation is false.

                        // Log the test result.
                        // ****************************************
                        AddTestResult(ndx, outputData, parms[ndx].testConditionName);

                        // This step runs once per row that is executed, whatever its outcome.
                        IncrementProgress();
                    }
                }

                // An abort replaces any Fail that was recorded earlier in the pass.
                if (AbortRequested)
                    st = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                //Code to perform error checking.
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (flagL3); // until true continue tests.

            // No latches are saved or restored here, and the firmware mux is not reset, because
            // this test only reads nodes.
            return st;
        }

        /// <summary>
        /// Test Paramters.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;
            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }

        #endregion

    }
}
