/*
 * Checks the ACL offset divider at six R settings. UserSetup picks the latch list for the board
 * revision. UserRun saves those latches and sets the source to 1 GHz through InitialSetup. For
 * each setting it writes a divider code and a loop polarity, runs the pretune search from a fixed
 * starting guess, and checks the pretune value found against the limits for that index. Results
 * are recorded under indexes 0 to 5, and the latches are restored once the outer loop ends. The
 * six steps share one pattern and differ only in starting guess, label, divider code and polarity.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Common.Ranging;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{

    [CalTestAlgorithm(609, "R Divider Test", OperationTypeEnum.RF, OperationRecoverTypeEnum.notRecoverable)]
    [DesignerCategory("Code")]
    internal class AclRDivide : TBirdSelfTestBase
    {
        public AclRDivide(IContainer container)
            : base(container)
        {
        }

        public AclRDivide()
        {
        }

        /// <summary>
        /// Latches saved and restored around the test. This array and latchValues are always passed
        /// together, so latchValues must match this list's length (23 names).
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
                 "ACL: CLEANUP_BYPASS",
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
                 "ACL: PFD_LOOP_POLARITY",
            };
        /// <summary>
        /// Prototype-2 version without ACL: VCO_FILTERING (22 names), since InitialSetup skips that
        /// write on those boards.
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
                 "ACL: CLEANUP_BYPASS",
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
                 "ACL: PFD_LOOP_POLARITY",
            };
        /// <summary>
        /// Must stay below latchList, because static initializers run in textual order.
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
            // An ID that fails to convert falls back to 0 and is handled as prototype 2, like
            // revisions 1 and 2. Revision 3 or higher keeps the default list.
            if( hWRev < 3)
            {
                mIsProto2 = true;
                // These are static fields, so the swap holds for later instances too.
                latchList = latchList_p2;
                latchValues = new uint[latchList.Length];
            }
        }
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool paramWarning = false;
            bool paramAbort = false;
            bool loop = false;

            SelfTestUtils.SaveLatches(latchList, latchValues);
            
            string label;
            double datum;
            PrimaryOutcome functionReturnValue;
            do
            {
                
                Dut.CheckInstErrors();
                
                // Reset on each outer pass. paramWarning is cleared so that only a flag raised in
                // this pass can cause another pass.
                functionReturnValue = PrimaryOutcome.Passed;
                paramWarning = false;

                //Initial setup of the Griffin
                InitialSetup();

                //Frequency =  800MHz
                //R = -4
                int datumIndex = 0;
                // Each step is skipped once paramWarning is set or an abort is pending. A raised
                // paramWarning sends control back to the top, where InitialSetup runs again and
                // all six steps repeat from index 0.
                if (!paramWarning &&  !AbortRequested) {
                    // Repeats this step while CheckFlagsAndPause sets paramAbort. Each repeat
                    // rewrites both latches and restarts the search from the same guess, and only
                    // the last datum is recorded.
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 3000;
                        // The labelled frequencies fit 1000 MHz / (1 - 1/R), using the 1 GHz set
                        // in InitialSetup. R = -4 gives 1000 / 1.25 = 800 MHz, and R = +4 gives
                        // 1000 / 0.75 = 1333.33 MHz.
                        label = "R = -4 (800 MHz)";
                        // Divider codes 2, 3 and 4 pair with |R| of 4, 8 and 16 across the six
                        // steps, and polarity 0 or 1 gives the sign.
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 2);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 0);
                        // When the search fails, the datum becomes -999. That value still goes
                        // through the same limit check and is recorded like any other.
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco) ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                
                //Frequency =  888.89MHz
                //R = -8
                datumIndex = 1;
                if (!paramWarning &&  !AbortRequested) {
              
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 4000;
                        label = "R = -8 (888.89 MHz)";
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 0);
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco) ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                // Once AbortRequested is set, this check and each later one mark the outcome as
                // aborted, overriding pass or fail. The guards skip the remaining steps.
                if (AbortRequested)
                    functionReturnValue = PrimaryOutcome.Measurement_Aborted;    
           
                //Frequency =  941.18MHz
                //R = -16
                datumIndex = 2;
                if (!paramWarning &&  !AbortRequested) {
                 
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 5000;
                        label = "R = -16 (941.18 MHz)";
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 4);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 0);
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco)  ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                if (AbortRequested)
                    functionReturnValue = PrimaryOutcome.Measurement_Aborted;
                //Frequency =  1066.67MHz
                //R = 16
                datumIndex = 3;
                if (!paramWarning &&  !AbortRequested) {
                  
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 6000;
                        label = "R = +16 (1066.67 MHz)";
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 4);
                        // Same divider code as the R = -16 step, but polarity 1 makes it R = +16.
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 1);
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco)  ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                if (AbortRequested)
                    functionReturnValue = PrimaryOutcome.Measurement_Aborted;
                //Frequency =  1142.86MHz
                //R = 8
                datumIndex = 4;
                if (!paramWarning &&  !AbortRequested) {
                 
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 7500;
                        label = "R = +8 (1142.86 MHz)";
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 1);
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco)  ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                if (AbortRequested)
                    functionReturnValue = PrimaryOutcome.Measurement_Aborted;
                //Frequency =  1333.33MHz
                //R = 4
                datumIndex = 5;
                if (!paramWarning &&  !AbortRequested) {
                
                    do
                    {
                        //Initial starting guess
                        double aclPretuneVco = 10000;
                        // Starting guesses rise with the labelled frequency, from 3000 at 800 MHz
                        // to 10000 here at 1333.33 MHz.
                        label = "R = +4 (1333.33 MHz)";
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 2);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 1);
                        datum = SelfTestUtils.FindAclPretuneByPfd(ref aclPretuneVco)  ? (double)aclPretuneVco : -999;
                        if (!CompareDatumToLimits(datumIndex, datum, label))
                            functionReturnValue = PrimaryOutcome.Failed;
                        CheckFlagsAndPause(datumIndex, datum, label, out paramAbort, out paramWarning,out loop);
                    } while (paramAbort);
                    AddTestResult(datumIndex, datum, label);

                }
                if (AbortRequested)
                    functionReturnValue = PrimaryOutcome.Measurement_Aborted;
                // Instrument errors are checked once at the start and once at the end of every
                // outer pass.
                Dut.CheckInstErrors();
            } while (paramWarning);
            //this restores the latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // Holds the outcome of the last outer pass only.
            return functionReturnValue;
        }
        private void InitialSetup()
        {
            // Every pass starts at 1 GHz, the frequency the six labels spread around (800 to
            // 1333.33 MHz).
            SelfTestUtils.SetGriffinFrequency(1000000000);
            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 0xffff);
            Dut.LatchWrite("DAC: V604_POWER", 0xffff);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            // Prototype-2 boards take the cleanup bypass through the DAC latch, later boards
            // through the ACL latch. Both names are in both latch lists.
            if(mIsProto2)
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            else
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
            Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);
            Dut.LatchWrite("ACL: PLL_CONTROL", 0xb0);
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);
            // 2500 is below every starting guess used by the six steps.
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 2500);
            // Code 3 is set here, but each step writes its own code before it searches.
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
            Dut.LatchWrite("ACL: ALC_PRETUNE", 4);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);
            Dut.LatchWrite("ACL: ALC_CONTROL", 10);
            Dut.LatchWrite("ACL: ALC_GAIN_DAC", 0xff);
            Dut.LatchWrite("ACL: ALC_REF_DAC", 0xe1);
            // Written only on later boards, which matches its absence from latchList_p2.
            if(!mIsProto2)
                Dut.LatchWrite("ACL: VCO_FILTERING", 3);
            Dut.LatchWrite("ACL: POWER_CONTROL", 23);
        }
    }
}
