/*
 * Measures the ACL VCO pretune voltage at one fixed operating point. UserRun saves the listed
 * latches, programs the cleanup loop through aclCalSetup, waits 100 ms, reads the pretune voltage
 * over the analog bus and logs it, then restores the latches. The reading is only logged; the
 * outcome is Pass unless an abort was requested.
 */
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Common.Ranging;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    internal class AclPretuneVco : TBirdSelfTestBase
    {
        private DelegateDacSettingObj mDacSettingObj;
        private DelegateAbusMeasObj abusMeasObj;
        private MinimizeOffsetIteration mMinimizeOffsetIterationObj;
        public AclPretuneVco(IContainer container)
            : base(container)
        {
        }

        public AclPretuneVco()
        {
        }

        /// <summary>
        /// Each argument picks one latch value. loopPolarity 0 gives LOCK_LOOP 0 and any other
        /// value gives 2. divideNumber 8 gives FREQ_OFF_DIV_CONTROL 0xc and any other gives 0xe.
        /// PfdAndOffset true gives PLL_OFFSET_SEL 0 and false gives 5. ShortedIntegrator true gives
        /// PFD_PLL_SHORT 0 and false gives 1.
        /// </summary>
        private void aclCalSetup(int loopPolarity, int divideNumber, int pretuneDac, double ddsFreq, double Sdac, bool PfdAndOffset, bool ShortedIntegrator)
        {
            Dut.LatchWrite("DAC: V6_CTL_MUX_SEL", 1);
            Dut.LatchWrite("DAC: V6_FREQ_L", ddsFreq);
            Dut.LatchWrite("DAC: V6_FREQ_H", 0);
            Dut.LatchWrite("DAC: V6_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("ACL: BYPASS_SWITCHES", 0);
            //Divert the PLL lock signal
            if (loopPolarity == 0)
            {
                Dut.LatchWrite("ACL: LOCK_LOOP", 0);
            }
            else
            {
                Dut.LatchWrite("ACL: LOCK_LOOP", 2);
            }
            //Divide By N
            if (divideNumber == 8)
            {
                Dut.LatchWrite("ACL: FREQ_OFF_DIV_CONTROL", 0xc);
            }
            else
            {
                Dut.LatchWrite("ACL: FREQ_OFF_DIV_CONTROL", 0xe);
            }
            Dut.LatchWrite("ACL: PRETUNE_DAC", pretuneDac);
            if (PfdAndOffset == true)
            {
                Dut.LatchWrite("ACL: PLL_OFFSET_SEL", 0);
            }
            else
            {
                Dut.LatchWrite("ACL: PLL_OFFSET_SEL", 5);
            }
            if (ShortedIntegrator == true)
            {
                Dut.LatchWrite("ACL: PFD_PLL_SHORT", 0);
            }
            else
            {
                Dut.LatchWrite("ACL: PFD_PLL_SHORT", 1);
            }
            Dut.LatchWrite("ACL: PDAC_LPF_SWITCHES", 1);
            Dut.LatchWrite("ACL: POWER_OFF", 1);
            // AD9520_CONTROL is written twice, 0x7 and then 0x3, in this order.
            Dut.LatchWrite("ACL: AD9520_CONTROL", 0x7);
            Dut.LatchWrite("ACL: AD9520_CONTROL", 0x3);
            Dut.LatchWrite("ACL: ALC_VREF_DAC", Sdac);
            Dut.OperationComplete();
            // The five PDIV values go to the same latch one after another and do not depend on any
            // argument.
            Dut.LatchWrite("ACL: PDIV", 0x1001);
            Dut.LatchWrite("ACL: PDIV", 0x1E101);
            Dut.LatchWrite("ACL: PDIV", 0x19A80);
            Dut.LatchWrite("ACL: PDIV", 0xFBC0);
            Dut.LatchWrite("ACL: PDIV", 0x23201);
            // Always written last as 1, whatever ShortedIntegrator chose earlier in this method.
            Dut.LatchWrite("ACL: PFD_PLL_SHORT", 1);
        }

        /// <summary>
        /// Sets the cleanup loop up at 1 GHz with the PFD and offset loop engaged, and reads the
        /// VCO pretune voltage it settles to.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Traced through aclCalSetup: LOCK_LOOP 0, FREQ_OFF_DIV_CONTROL 0xc, PRETUNE_DAC 8192,
            // V6_FREQ_L 1.0e9, ALC_VREF_DAC 225, PLL_OFFSET_SEL 0, and PFD_PLL_SHORT 0 and then 1.
            aclCalSetup(0, 8, 8192, 1.0e9, 225, true, true);
            // Gives the loop 100 ms to settle before the voltage is read.
            MiscUtils.sleep(100);
            double vtune = Dut.AbusRead("ACL: VCO_PRETUNE", 256, 20.0, 10.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, string.Format("VCO pretune voltage: {0}", vtune));

            SelfTestUtils.RecallLatches(latchList, latchValues);

            return AbortRequested ? PrimaryOutcome.Aborted : PrimaryOutcome.Pass;
        }

        /// <summary>
        /// Every latch that aclCalSetup writes appears in this list, which is saved before the
        /// setup and recalled after the reading.
        /// </summary>
        private static string[] latchList = { "DAC: V6_CTL_MUX_SEL", "DAC: V6_FREQ_L", "DAC: V6_FREQ_H",
                                                  "DAC: V6_MOD_FW_CTL_L", "DAC: V6_FW_TRIGGER", "DAC: V6_CLEANUP_BYPASS", "ACL: BYPASS_SWITCHES",
                                                  "ACL: LOCK_LOOP", "ACL: FREQ_OFF_DIV_CONTROL", "ACL: PRETUNE_DAC",
                                                  "ACL: PLL_OFFSET_SEL", "ACL: PLL_OFFSET_SEL", "ACL: PFD_PLL_SHORT", "ACL: PDAC_LPF_SWITCHES",
                                                  "ACL: POWER_OFF", "ACL: AD9520_CONTROL", "ACL: ALC_VREF_DAC", "ACL: PDIV"};
        /// <summary>
        /// Must stay below latchList, because static initializers run in textual order and this one
        /// reads its Length.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
    }
}
