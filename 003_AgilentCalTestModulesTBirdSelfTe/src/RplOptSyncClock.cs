/*
 * Verifies the rear panel sync clock in two ways. One condition checks that a debug counter keeps
 * changing across four latch reads. Each other condition turns the sync clock enable latch off,
 * reads an ABUS supply node, then turns the latch back on. UserSetup reads the RPL hardware ID
 * once to choose a six- or seven-condition list, and UserRun sweeps that list, passing each
 * reading through CompareDatumToLimits, CheckFlagsAndPause and AddTestResult in that order. The
 * enable latch is saved before the sweep and recalled after it, and then the firmware mux override
 * is restored.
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
    /// UserRun reads mIsPilot, which only UserSetup sets, so the length of the condition list
    /// depends on UserSetup having run first.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1503, "Rear Panel Sync Clock Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.Opt0)]
    class RplOptSyncClock : TBirdSelfTestBase
    {
        // ****************************************************************************************
        // REQUIRED OVERRIDE methods 
        // ****************************************************************************************
        #region REQUIRED overrides

        /// <summary>/// Constructs an instance of RplOptSyncClock./// </summary>
        public RplOptSyncClock(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>/// Constructs an instance of RplOptSyncClock./// </summary>
        public RplOptSyncClock() : base() { }
        /// <summary>
        /// Stays false unless UserSetup sees a hardware ID of exactly 2; when true, UserRun adds
        /// the ABUS_VBUFF condition as a seventh entry.
        /// </summary>
        bool mIsPilot = false;
        /// <summary>
        /// Calls the base setup first, then converts the RPL module hardware ID to an integer. Any
        /// exception from the read or the conversion is swallowed and treated as revision 0, so a
        /// missing or non-numeric ID keeps the six-condition list. For example, an ID of 2 sets
        /// mIsPilot, while 1 or 3 do not.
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

            string modInfo = "";

            bool flagL1 = false;
            bool flagL2 = false;
            bool flagL3 = false;

            double outputData = -99999;

            double rplFPGATemp = 0.0;
            double rplREGTemp = 0.0;
            // abusNodeValue has one slot per condition index and is sized for the seven-entry
            // list. debugValue holds a zero seed at index 0 plus four counter reads at indexes 1
            // to 4, so each read can be compared with the one before it.
            var maxNdx = 7;
            double[] abusNodeValue = new double[7];
            double[] debugValue = new double[5];

            int opNumber = OperationNumber;

            SetProgressBarTotalSteps(maxNdx);

            // Stores the current SFP_REG_SYNC_CLK_EN value in latchValues so RecallLatches can put
            // it back after the sweep, whatever state the free-run conditions leave it in.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string msg;
            PrimaryOutcome st;
            testParams[] parms;

            // The two lists share their first six entries, so an index names the same condition in
            // either list. That index is also what CompareDatumToLimits, CheckFlagsAndPause and
            // AddTestResult receive.
            if (mIsPilot)
            {
                // Index 0 has an empty node name because the check reads the debug counter latch
                // instead of an ABUS node; the empty name is only logged.
                parms = new testParams[7]{
                 new testParams("Sync Clock Check", ""),
                 new testParams("Sync Clock Disable, +3.3V", "RPL: +3.3V"),
                 new testParams("Sync Clock Disable, +1.0V_MGT", "RPL: +1.0V_MGT"),
                 new testParams("Sync Clock Disable, +1.2V_MGT", "RPL: +1.2V_MGT"),
                 new testParams("Sync Clock Disable, +1.8V_MGT", "RPL: +1.8V_MGT"),
                 new testParams("Sync Clock Disable, +1.25Vref", "RPL: VREFP_1.25V"),
                 new testParams("Sync Clock Disable, +3.25V VBUFF", "RPL: ABUS_VBUFF")
                };
            }
            else
            {
                 parms = new testParams[6]{
                 new testParams("Sync Clock Check", ""),
                 new testParams("Sync Clock Disable, +3.3V", "RPL: +3.3V"),
                 new testParams("Sync Clock Disable, +1.0V_MGT", "RPL: +1.0V_MGT"),
                 new testParams("Sync Clock Disable, +1.2V_MGT", "RPL: +1.2V_MGT"),
                 new testParams("Sync Clock Disable, +1.8V_MGT", "RPL: +1.8V_MGT"),
                 new testParams("Sync Clock Disable, +1.25Vref", "RPL: VREFP_1.25V"),
                };

            }

            // The FPGA temperature is only read and logged; it takes no part in pass or fail.
            rplFPGATemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: FPGA_TEMP", 1024, 20.0, 0.0);
            msg = string.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", rplFPGATemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

            // The board temperature is read once before the sweep and passed to every
            // CompareDatumToLimits call, repeats included.
            rplREGTemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: REG_TEMP", 1024, 20.0, 0.0);
            msg = string.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", rplREGTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

            //Code to perform error checking.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // Assume test will pass.
                st = PrimaryOutcome.Pass;
                // Cleared at the start of each sweep so every condition runs. Once
                // CheckFlagsAndPause sets it, the rest of this sweep is skipped and the outer loop
                // restarts at index 0 with st back to Pass, so the outcome reflects only the last
                // sweep.
                flagL3 = false;
                for (int ndx = 0; ndx < parms.Length; ndx++)
                {
                    // An abort request skips each remaining condition, and no AddTestResult or
                    // IncrementProgress call is made for them.
                    if (!flagL3 && !AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                        // Output the test condition name
                        msg = string.Format("Test Condition: {0}", parms[ndx].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                        msg = string.Format("  ABUS Node Name: {0}", parms[ndx].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                        // Go through and loop back while the pause flag is true, setup to 
                        // exit if it is not.
                        do
                        {
                            // Take the data
                            if (parms[ndx].testConditionName.Contains("Check"))
                            {
                                // Sync Clock Check
                                abusNodeValue[ndx] = 1.0;
                                // Seeding index 0 with zero lets the first read be compared like
                                // the others. A read of 0, or a read equal to the one before,
                                // marks the node 0.0. For example, reads 5, 9, 14, 20 keep 1.0,
                                // while 5, 9, 9, 20 drop to 0.0 at the third read, and later reads
                                // cannot bring back 1.0.
                                debugValue[0] = 0;
                                for (int bNdx = 1; bNdx <= 4; bNdx++)
                                {
                                    debugValue[bNdx] = ((EsgCompatibleDutBase)Dut).LatchRead("RPL: SFP_DEBUG_COUNTER");
                                    msg = string.Format("  ** Raw Debug Counter Read: {0}", debugValue[bNdx]);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                                    if ((debugValue[bNdx] == 0) || (debugValue[bNdx] == debugValue[bNdx - 1]))
                                    {
                                        abusNodeValue[ndx] = 0.0;

                                        // Logged once per stalled read. A counter stuck at 0 logs
                                        // four times, and one stuck at a non-zero value such as 7,
                                        // 7, 7, 7 logs three times.
                                        msg = string.Format("  DEBUG_COUNTER register not incrementing....");
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);
                                    }                              
                                }
                            }
                            else
                            {
                                ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: SFP_REG_SYNC_CLK_EN", 0.0);
                                // The pause sits between disabling the clock and reading the node.
                                // The enable latch is written back to 1 right after the read, so
                                // the next condition starts with the clock enabled.
                                MiscUtils.sleep(100);

                                modInfo = string.Format("  ** Clock in Free-Run Mode...");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, modInfo);

                                // Read while the sync clock is disabled; each repeat of this
                                // condition overwrites the slot with a fresh reading.
                                abusNodeValue[ndx] = ((EsgCompatibleDutBase)Dut).AbusRead(parms[ndx].abusName, 1024, 20.0, 0.0);
                                msg = string.Format("  ** Raw Abus Data: {0}", abusNodeValue[ndx]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.General, msg);

                                ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: SFP_REG_SYNC_CLK_EN", 1.0);
                            }
                            // Copied because CompareDatumToLimits takes it by ref and may change
                            // it; the value it leaves is what CheckFlagsAndPause and AddTestResult
                            // receive.
                            outputData = abusNodeValue[ndx];

                            // Check limits
                            if (!CompareDatumToLimits(ndx, ref outputData, rplREGTemp, parms[ndx].testConditionName))
                                st = PrimaryOutcome.Fail;

                            // Check if display flag is set
                            CheckFlagsAndPause(ndx, outputData, parms[ndx].testConditionName, out flagL1, out flagL3, out flagL2);

                        } while (flagL1); // Get out if the repeat confirmation is false.

                        // Log the test result.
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

                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (flagL3); // until true continue tests.

            //restore latches.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Runs after RecallLatches, so the mux override is restored with the sync clock enable
            // latch already back at its saved value.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // Pass only if each limit check in the last sweep, repeats included, returned true.
            return st;
        }


        /// <summary>
        /// Latch read and store values before dropping to TEST;
        /// </summary>
        private static string[] latchList = new string[] { 
            "RPL: SFP_REG_SYNC_CLK_EN"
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
            /// Shown in the log and passed as the name to the limit, pause and result calls; a name
            /// containing "Check" routes the condition to the counter test instead of an ABUS read.
            /// </summary>
            public string testConditionName;
            /// <summary>
            /// ABUS node read for the free-run conditions; empty for the counter check, where it is
            /// only logged.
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
