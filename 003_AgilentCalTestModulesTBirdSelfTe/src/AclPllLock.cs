/*
 * Runs a PLL lock self-test on the ACL. UserSetup reads the module hardware ID and, below revision
 * 3, switches to the prototype-2 latch list and cleanup-bypass path. UserRun saves those latches,
 * programs the loop through InitialSetup, reads the phase detector output and checks it against
 * limits, then restores the latches. UserSetup must run before UserRun so that latchList and
 * latchValues match the board under test.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Common.Ranging;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(612, "PLL Lock Test", OperationTypeEnum.RF, OperationRecoverTypeEnum.notRecoverable)]
    [DesignerCategory("Code")]
    internal class AclPllLock : TBirdSelfTestBase
    {
        public AclPllLock(IContainer container)
            : base(container)
        {
        }

        public AclPllLock()
        {
        }

        /// <summary>
        /// Latches saved before the test and written back after it. This array and latchValues are
        /// always passed together, so latchValues must be as long as this list (21 names).
        /// </summary>
        private static string[] latchList =
        {
                 "DAC: V604_FW_TRIGGER",
                 "DAC: V604_FREQ_H",
                 "DAC: V604_FREQ_L",
                 "DAC: V604_FREQ_MODE",
                 "DAC: V6_FW_MOD_LEVEL",
                 "DAC: V604_POWER",
                 "DAC: V604_POWER_CTL",
                 "DAC: V6_FW_MOD_RF_OFF_H",
                 "DAC: V6_CLEANUP_BYPASS",
                 "ACL: CLEANUP_LOOP_CONFIG",
                 "ACL: PLL_CONTROL",
                 "ACL: VCO_PRETUNE_DAC_BW",
                 "ACL: VCO_PRETUNE_DAC",
                 "ACL: OFFSET_FREQ_DIV_CNTL",
                 "ACL: ALC_CONTROL",
                 "ACL: ALC_PRETUNE",
                 "ACL: ALC_PRETUNE_DAC",
                 "ACL: ALC_REF_DAC",
                 "ACL: ALC_GAIN_DAC",
                 "ACL: VCO_FILTERING",
                 "ACL: POWER_CONTROL",
            };
        /// <summary>
        /// Same list without ACL: VCO_FILTERING (20 names), because InitialSetup does not write
        /// that latch on prototype-2 boards.
        /// </summary>
        private static string[] latchList_p2 =
        {
                 "DAC: V604_FW_TRIGGER",
                 "DAC: V604_FREQ_H",
                 "DAC: V604_FREQ_L",
                 "DAC: V604_FREQ_MODE",
                 "DAC: V6_FW_MOD_LEVEL",
                 "DAC: V604_POWER",
                 "DAC: V604_POWER_CTL",
                 "DAC: V6_FW_MOD_RF_OFF_H",
                 "DAC: V6_CLEANUP_BYPASS",
                 "ACL: CLEANUP_LOOP_CONFIG",
                 "ACL: PLL_CONTROL",
                 "ACL: VCO_PRETUNE_DAC_BW",
                 "ACL: VCO_PRETUNE_DAC",
                 "ACL: OFFSET_FREQ_DIV_CNTL",
                 "ACL: ALC_CONTROL",
                 "ACL: ALC_PRETUNE",
                 "ACL: ALC_PRETUNE_DAC",
                 "ACL: ALC_REF_DAC",
                 "ACL: ALC_GAIN_DAC",
                 "ACL: POWER_CONTROL",
            };
        /// <summary>
        /// Static initializers run in textual order, so this must stay below latchList to read its
        /// Length. UserSetup reallocates it whenever it swaps the list.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        private bool mIsProto2 = false;
        protected override void UserSetup()
        {
            base.UserSetup();
            int hWRev = 0;
            try
            {
                hWRev = Convert.ToInt32(Dut.ModuleHWID("ACL"));
            }
            catch
            {
                hWRev = 0;
            }
            // Revisions 0, 1 and 2 count as prototype 2, including an ID that fails to convert and
            // falls back to 0. An ID of "3" or higher keeps the default list.
            if (hWRev < 3)
            {
                mIsProto2 = true;
                // Both fields are static, so the swap stays in effect for every later instance in
                // the process.
                latchList = latchList_p2;
                latchValues = new uint[latchList.Length];
            }
        }
        /// <summary>
        /// Locks the ACL PLL at 1125 MHz and checks the digital phase frequency detector output,
        /// which sits near 0 V when the loop holds lock and near +/-0.3 V when it does not.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            int loopCount = 0;
            string testName = "PLL Lock at 1125 MHz";
            double testResult;
            bool reTest = false, stop = false, pass = false;

            // Paired with RecallLatches at the end through the same two arrays, which UserSetup
            // has already sized for this board.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome mOutcome;
            do
            {
                Dut.CheckInstErrors();
                // Reset on each outer pass so that a retest is judged only on its own reading.
                mOutcome = PrimaryOutcome.Pass;

                // Cleared each pass, so only a retest flag raised by this pass's
                // CheckFlagsAndPause repeats the setup and measurement.
                reTest = false;
                InitialSetup();
                if (!AbortRequested)
                {
                    // Repeats the settle-and-read while CheckFlagsAndPause sets its first flag.
                    // loopCount never changes, so every reading uses index 0.
                    do
                    {
                        MiscUtils.sleep(100);       // let the loop settle after it is engaged
                        testResult = Dut.AbusRead("ACL: DPFD_OUT", 256, 20.0, 100.0);

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    // Only the last reading from the inner loop is recorded.
                    AddTestResult(loopCount, testResult, testName);
                }
                // An abort overrides any pass or fail from this pass.
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;
                Dut.CheckInstErrors();

            } while (reTest);

            SelfTestUtils.RecallLatches(latchList, latchValues);

            return mOutcome;
        }

        private void InitialSetup()
        {
            // Prototype-2 boards take the cleanup bypass through the DAC latch, later boards
            // through the ACL latch.
            if (mIsProto2)
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            else
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
            Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);
            Dut.LatchWrite("ACL: PLL_CONTROL", 0xb0);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 5500);
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
            Dut.LatchWrite("ACL: ALC_PRETUNE", 4);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);
            Dut.LatchWrite("ACL: ALC_CONTROL", 10);
            Dut.LatchWrite("ACL: ALC_GAIN_DAC", 0xff);
            Dut.LatchWrite("ACL: ALC_REF_DAC", 0xe1);
            // Written only on non-prototype-2 boards, which matches its absence from latchList_p2.
            if (!mIsProto2)
                Dut.LatchWrite("ACL: VCO_FILTERING", 3);
            Dut.LatchWrite("ACL: POWER_CONTROL", 23);

            // Sets 1125 MHz (1125000000 Hz) before the DAC power and trigger latches are written.
            SelfTestUtils.SetGriffinFrequency(1125000000);
            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 0xffff);
            Dut.LatchWrite("DAC: V604_POWER", 0xffff);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);

            double aclPretuneVcoByPfd = 5500;
            // The search starts from 5500, the same value written to VCO_PRETUNE_DAC above. It
            // runs before the three engage writes below, so it works before the PLL is engaged.
            SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVcoByPfd);
            //Engage the PLL
            Dut.LatchWrite("ACL: PLL_SHORT_L", 1);
            Dut.LatchWrite("ACL: PLL_CONTROL_LLF", 1);
            Dut.LatchWrite("ACL: PLL_CONTROL_BW", 1);
        }
    }
}
