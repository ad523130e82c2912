/*
 * Measures the rear panel supply and reference voltages by reading one ABUS node per condition and
 * checking each reading against its limits. UserSetup reads the RPL hardware ID once; a value of 2
 * makes UserRun use a twelve-entry list that adds the ABUS_VBUFF node, and any other value gives
 * eleven entries. The sweep logs both temperatures and passes the board temperature into every
 * limit check. Each condition runs through CompareDatumToLimits, CheckFlagsAndPause and
 * AddTestResult in that order. Latches are saved before the sweep and recalled after it, then the
 * firmware mux override is restored.
 */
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
    /// UserRun reads mIsPilot, which only UserSetup sets, so the condition count depends on
    /// UserSetup having run before it.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1501, "Rear Panel Voltages Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.Opt0)]
    class RplOptVoltages : TBirdSelfTestBase
    {
        // ****************************************************************************************
        // REQUIRED OVERRIDE methods 
        // ****************************************************************************************
        #region REQUIRED overrides

        /// <summary>/// Constructs an instance of RplOptVoltages./// </summary>
        public RplOptVoltages(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>/// Constructs an instance of RplOptVoltages./// </summary>
        public RplOptVoltages() : base() { }
        /// <summary>
        /// Selects the twelve-condition list; stays false for any other hardware ID or when reading
        /// the ID throws.
        /// </summary>
        bool mIsPilot = false;
        /// <summary>
        /// Calls the base setup first, then converts the RPL hardware ID. An exception from the
        /// read or from Convert.ToInt32 is swallowed and treated as revision 0. For example, an ID
        /// of 2 sets mIsPilot, while 1 or a non-numeric ID keeps the eleven-condition list.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int rev = 0;
            try
            {
                rev = Convert.ToInt32( ((EsgCompatibleDutBase)Dut).ModuleHWID("RPL"));
            }
            catch
            {
                rev = 0;
            }
            if (rev == 2)
            mIsPilot = true;
        }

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
            var maxNdx = 12;
            // One slot per condition index, sized for the twelve-entry list so either list fits.
            double[] abusNodeValue = new double[12];

            int opNumber = OperationNumber;

            SetProgressBarTotalSteps(maxNdx);

            // Saves the values of the latches named in latchList so RecallLatches can restore them
            // after the sweep.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string msg;
            PrimaryOutcome st;
            testParams[] parms;

            // The eleven-entry list is the twelve-entry list without its last item, so each index
            // names the same node in both and maps to the same limit index.
            if (mIsPilot)
            {
                parms = new testParams[12]{
                 new testParams("+3.3V Voltage", "RPL: +3.3V"),
                 new testParams("+2.5V Voltage", "RPL: +2.5V"),
                 new testParams("+1.0V MGT Voltage", "RPL: +1.0V_MGT"),
                 new testParams("+1.2V MGT Voltage", "RPL: +1.2V_MGT"),
                 new testParams("+1.8V MGT Voltage", "RPL: +1.8V_MGT"),
                 new testParams("+1.25V Ref Voltage", "RPL: VREFP_1.25V"),
                 new testParams("+1.8V VCCAUX Voltage", "RPL: VCCAUX_1.8V"),
                 new testParams("+1.25V VREFP Voltage", "RPL: ABUS_VREF_P"),
                 new testParams("+0.95V VCCBRAM Voltage", "RPL: VCCBRAM_0.95V"),
                 new testParams("+0.95V VCCINT Voltage", "RPL: VCCINT_0.95V"),
                 new testParams("0V VREFN Voltage", "RPL: VREFN_0V"),
                 new testParams("+3.25V VBUFF Voltage", "RPL: ABUS_VBUFF")
                };
            }
            else
            {
                 parms = new testParams[11]{
                 new testParams("+3.3V Voltage", "RPL: +3.3V"),
                 new testParams("+2.5V Voltage", "RPL: +2.5V"),
                 new testParams("+1.0V MGT Voltage", "RPL: +1.0V_MGT"),
                 new testParams("+1.2V MGT Voltage", "RPL: +1.2V_MGT"),
                 new testParams("+1.8V MGT Voltage", "RPL: +1.8V_MGT"),
                 new testParams("+1.25V Ref Voltage", "RPL: VREFP_1.25V"),
                 new testParams("+1.8V VCCAUX Voltage", "RPL: VCCAUX_1.8V"),
                 new testParams("+1.25V VREFP Voltage", "RPL: ABUS_VREF_P"),
                 new testParams("+0.95V VCCBRAM Voltage", "RPL: VCCBRAM_0.95V"),
                 new testParams("+0.95V VCCINT Voltage", "RPL: VCCINT_0.95V"),
                 new testParams("0V VREFN Voltage", "RPL: VREFN_0V"),
                };

            }

            // Only read and logged; pass or fail uses the board temperature read next.
            rplFPGATemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: FPGA_TEMP", 1024, 20.0, 0.0);
            msg = string.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", rplFPGATemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

            // Read once and passed unchanged to every CompareDatumToLimits call, so repeated
            // conditions and repeated sweeps all see the temperature taken before the sweep.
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
                // Cleared at the start of each sweep. Once CheckFlagsAndPause sets it, the
                // remaining conditions are skipped and the outer loop restarts at index 0 with st
                // reset to Pass, so only the last sweep decides the outcome.
                flagL3 = false;
                for (int ndx = 0; ndx < parms.Length; ndx++)
                {
                    // An abort request skips each remaining condition, so those indexes get no
                    // result and no progress step.
                    if (!flagL3 && !AbortRequested)
                    {
                        msg = string.Format("Test Condition: {0}", parms[ndx].testConditionName);

                        // Output the test condition name
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                        msg = string.Format("  ABUS Node: {0}", parms[ndx].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                        // Go through and loop back while the pause flag is true, setup to 
                        // exit if it is not.
                        do
                        {
                            // Take the data
                               abusNodeValue[ndx] = ((EsgCompatibleDutBase)Dut).AbusRead(parms[ndx].abusName, 1024, 20.0, 0.0);
                               msg = string.Format("  ** Raw Abus Data: {0}", abusNodeValue[ndx]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                            
                            // Copied because CompareDatumToLimits takes it by ref and may change
                            // it; the value it leaves is what CheckFlagsAndPause and AddTestResult
                            // receive. Each repeat re-reads the node, so only the latest reading
                            // counts.
                            outputData = abusNodeValue[ndx];

                            // Check limits
                            if (!CompareDatumToLimits(ndx, ref outputData, rplREGTemp, parms[ndx].testConditionName))
                                st = PrimaryOutcome.Fail;

                            // Check if display flag is set
                            CheckFlagsAndPause(ndx, outputData, parms[ndx].testConditionName, out flagL1, out flagL3, out flagL2);

                        } while (flagL1); // Get out if the repeat confirmation is false.

                        // Log the test result.
                        // ****************************************
                        AddTestResult(ndx, outputData, parms[ndx].testConditionName);

                        // Advances once per condition that runs, not once per repeat.
                        IncrementProgress();
                    }
                }

                // An abort during the sweep makes Abort the result, even if a failure was
                // recorded.
                if (AbortRequested)
                    st = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                //Code to perform error checking.
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (flagL3); // until true continue tests.

            //restore latches.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Runs after RecallLatches, so the mux override is restored with the saved latch
            // values already back in place.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // Pass only if each limit check in the last sweep, repeats included, returned true.
            return st;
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
            /// Logged and passed as the name to the limit, pause and result calls.
            /// </summary>
            public string testConditionName;
            /// <summary>
            /// The ABUS node read for this condition on every pass through the repeat loop.
            /// </summary>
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
