using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.DataRecords;
using Agilent.CalTest.Modules.TBirdSelfTest.Measurements;
using Agilent.CalTest.Modules.TBirdSelfTest;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(310, "Ref Main Unlock Det Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.Unknown)]
    [DesignerCategory("Code")]
    partial class RefMainMuatUnlockDetectors : TBirdSelfTestBase
    {

        #region Fields

        /// <summary>
        /// One entry per detector condition. abusName is only logged; statusLatch gives the value
        /// compared against the limits.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double muatVtunePot;
            public enum Mode
            {
                Low,
                Mid,
                High
            };
            public Mode testMode;
            public string abusName;
            public string statusLatch;

            public testParams(string condName, double vtunePot, Mode mode,
                              string abus, string latchName)
            {
                this.testConditionName = condName;
                this.muatVtunePot = vtunePot;
                this.testMode = mode;
                this.abusName = abus;
                this.statusLatch = latchName;
            }
        }

        bool mIsProto = false;
        /// <summary>
        /// -1 means the optimal Vtune pot has not been searched yet. The search runs once per
        /// instance, and its result is reused across conditions and retries.
        /// </summary>
        int mOptMuatVtunePot = -1;

        private static string[] latchList ={"REF: IC_CTRL_OCXO_ENABLE",
                                            "REF: INT_ENABLE",
                                            "REF: KV_DIGPOT",
                                            "REF: MUAT_VTUNE_POT",
                                            "REF: OCXO_DAC",
                                            "REF: REF_SWITCH",
                                            "REF: SWITCH_MODE_SELECT",
                                            "REF: SWITCH_PLL_BW_SEL",
                                            "REF: SWITCH_REF_SELECT"};

        /// <summary>
        /// Static and shared by all instances; it depends on latchList being initialized first.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion

        public RefMainMuatUnlockDetectors(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public RefMainMuatUnlockDetectors()
            : base()
        {
        }

        /// <summary>
        /// Sets the hardware-ID prototype flag the same way as the other REF tests, then puts the
        /// instrument into the timebase and loop-PLL state used by all conditions.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            int hwId = 0;
            try
            {
                hwId = Convert.ToInt32(Dut.ModuleHWID("REF"));
            }
            catch
            {
                hwId = 0;
            }

            if (hwId < 3)
                this.mIsProto = true;

            // Set the instrument to use the low stability timebase
            Dut.WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\"");

            // Mimic the instrument in NORMAL coupling state (use the loop PLL)
            Dut.WriteDevice("DIAG:FMWR:TEST 4127,1,0,\"\"");

        }

        //  Cleanup method brings the instrument back out of simulation
        protected override void UserCleanup()
        {

            // Tell the instrument to stop emulating the unlocked signal
            Dut.WriteDevice("DIAG:FMWR:TEST 4127,2,0,\"\"");

            // Reset to High Stability
            Dut.WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\"");

            // Get the instrument back out of Firmware mode
            Dut.WriteDevice("DIAG:INST:MODE FCWS");
            // Switches mode to FCWS and then to NORM, in that order, to leave firmware mode.
            Dut.WriteDevice("DIAG:INST:MODE NORM");

            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(params object[] passParameters)
        {
            InitSelfTestUtils();

            bool debug = false;
            bool isPassed = false;
            bool retry = false;
            double datum;
            double temp;
            double voltage = 0.0;
            string msg;
            PrimaryOutcome currentOutcome;

            int testIndex;
            int testNumber = this.OperationNumber;
            string limitName;

            // The Vtune conditions write the pot value directly (0 to 255). The Int conditions add
            // their value to the optimal pot setting and clip the result to 0 to 255. For example,
            // an optimum of 3 with -5 gives -2, which is clipped to 0.
            testParams[] inputParameters = { new testParams("Vtune Unlocked Low", 0, testParams.Mode.Low, "REF: 100MHZ_MUAT_VTUNE", "REF: STATUS_MUAT_LOCK_VTUNE"),
                                             new testParams("Vtune Unlocked High", 255, testParams.Mode.High, "REF: 100MHZ_MUAT_VTUNE", "REF: STATUS_MUAT_LOCK_VTUNE"),
                                             new testParams("Vtune Locked", 128, testParams.Mode.Mid, "REF: 100MHZ_MUAT_VTUNE", "REF: STATUS_MUAT_LOCK_VTUNE"),
                                             new testParams("Int Unlocked Low", -5, testParams.Mode.Low, "REF: PHASE_DET_OUTPUT", "REF: STATUS_MUAT_LOCK_INT"),
                                             new testParams("Int Unlocked High", 5, testParams.Mode.Mid, "REF: PHASE_DET_OUTPUT", "REF: STATUS_MUAT_LOCK_INT"),
                                             new testParams("Int Locked", 0, testParams.Mode.High, "REF: PHASE_DET_OUTPUT", "REF: STATUS_MUAT_LOCK_INT") };

            // Saved before any latch is written in this run.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Measure the temperature
            if (this.mIsProto == false)
            {
                temp = Dut.AbusRead("REF: BOARD_TEMP", 0x400, 20, 0);
                msg = String.Format("Measured Reference Main board temperature is {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }
            else
            {
                temp = 46;
                msg = String.Format("No Temperature sensor available.  Using {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }

            do
            {
                ((TBirdDutBase)this.Dut).CheckInstErrors();

                currentOutcome = PrimaryOutcome.Pass;
                retry = false;

                // Isolate the int detector amp from the Vtune amp
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0.0);
                Dut.OperationComplete();

                if (retry == false && AbortRequested == false)
                {
                    for (int testCondition = 0; testCondition < inputParameters.Length; testCondition++)
                    {
                        testIndex = testCondition;

                        // The full baseline latch state is rewritten on every pass, including
                        // debug repeats. This keeps each condition independent of whatever the
                        // previous condition left behind.
                        do
                        {
                            // Dependent on A15U4, A14U702/703, A14U803, A14COMP_PLL_IC, A15U704-709, A15U14
                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1.0);

                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);     // Select the high stability timebase
                            if (mIsProto)
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 0x08);    // Set REF_MAIN mode to simulation - accq state (SWITCH_100M_OCXO open, 100M_OCXO_OK switch open)
                            else
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 0x10);    // Set REF_MAIN mode to simulation - accq state (SWITCH_100M_OCXO open, 100M_OCXO_OK switch open)

                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 0x18);     // Set the PLL bandwidth to its widest (accq) so the output will be settled fastest
                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 0x8000);             // Use a mid-range OCXO DAC setting
                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: KV_DIGPOT", 0xFF);              // Set the Vtune Kvco to its highest (accq) so the output will be settled fastest                                            

                            Dut.OperationComplete();

                            if (inputParameters[testCondition].testConditionName.Contains("Vtune") == true)
                            {
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_VTUNE_POT", inputParameters[testCondition].muatVtunePot);
                                // These names are matched exactly, so renaming a condition
                                // silently drops its special setup.
                                if (inputParameters[testCondition].testConditionName == "Vtune Unlocked Low")
                                {
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 0.0);
                                    
                                    if (this.mIsProto)
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)
                                    else
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)
                                }
                                else if (inputParameters[testCondition].testConditionName == "Vtune Unlocked High")
                                {
                                    // Reduce the PLL bandwidth to limit the initial transient
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 0);                               
                                }
                            }
                            else
                            {
                                if (inputParameters[testCondition].testConditionName.Contains("Int") == true)
                                {
                                    if (this.mIsProto)
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)
                                    else
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)

                                    // The search runs on the first "Int" condition only. It uses
                                    // the loop-mode state written just above.
                                    if (this.mOptMuatVtunePot < 0)
                                        FindOptimalSetting(out this.mOptMuatVtunePot);

                                    // Use the optimal Vc level and offset by the internal unlock offset
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_VTUNE_POT", MiscUtils.clip(this.mOptMuatVtunePot + inputParameters[testCondition].muatVtunePot, 0, 255));

                                    // Set for "unlock" conditions
                                    if (inputParameters[testCondition].testConditionName.Contains("Unlocked") == true)
                                    {
                                        // Reduce the PLL BW to help settling of Status reading in unlock conditions
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 0x12);
                                    }
                                    else
                                    {
                                        // Set for "lock" conditions
                                        ((EsgCompatibleDutBase)Dut).LatchWrite("REF: KV_DIGPOT", 0);                        // Set for least attenuation
                                    }
                                }
                            }

                            // The value must cover the settling time of the abus node and its
                            // filter before reading.
                            MiscUtils.sleep(100);    // wait for abus node to settle including filter

                            voltage = Dut.AbusRead(inputParameters[testCondition].abusName, 0x400, 20, 0);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Abus node {0} measures {1} V.", inputParameters[testCondition].abusName, voltage));

                            limitName = inputParameters[testCondition].testConditionName;

                            // Pass/fail is based on the status latch value; the abus voltage above
                            // is only logged.
                            datum = ((EsgCompatibleDutBase)Dut).LatchRead(inputParameters[testCondition].statusLatch);
                            if (CompareDatumToLimits(testIndex, ref datum, temp, limitName) == false)
                                currentOutcome = PrimaryOutcome.Fail;
                            
                            CheckFlagsAndPause(testIndex, datum, limitName, out debug, out retry, out isPassed);

                        } while (debug == true);         // Checks to see if debug mode was selected and repeats

                        // limitName and datum are always assigned, because the debug loop runs at
                        // least once.
                        AddTestResult(testIndex, datum, limitName);
                    }
                }

                // Abort overrides both Pass and Fail.
                if (AbortRequested)
                {
                    currentOutcome = PrimaryOutcome.Abort;            //Test Aborted
                }

                ((TBirdDutBase)this.Dut).CheckInstErrors();           // Retrieve and report any instrument errors

            } while (retry == true);      // Check to see if Retry Test was selected

            // Restored once, after the final retry.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return currentOutcome;
        }
    }  // end of RefMainMuatUnlockDetectors Algorithm   
}
