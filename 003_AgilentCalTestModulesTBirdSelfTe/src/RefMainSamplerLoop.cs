/*
 * Reads one analog bus node of the reference board after reinitialising the reference, and checks
 * the reading against limits. The phase offset DAC latch is saved first and written back at the
 * end of each pass. Each pass calls InitReference, then walks resName: it reads the paired abus
 * node using the named sample count, averaging and timeout settings, compares the reading with
 * limits at a temperature of 0.0, and handles debug repeats and retries. The result is recorded
 * after the repeats end. An abort request overrides the pass or fail outcome.
 */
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
    [CalTestAlgorithm(390, "Ref Main Sampler Loop Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.Unknown)]
    class RefMainSamplerLoop : TBirdSelfTestBase
    {
        #region Fields

        /// <summary>
        /// Latch saved before the run and restored by RecallLatches, paired by index with
        /// latchValues.
        /// </summary>
        private static string[] latchList = { "REF: PHASE_OFFSET_DAC" };
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion

        public RefMainSamplerLoop(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public RefMainSamplerLoop()
            : base()
        {
        }

        // Main Operation
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {

            InitSelfTestUtils();

            int numApertureSamples = 0x2000;
            double avgBandSec = 20;
            double meastoutSec = 1500;
            int testNumber;
            bool debug = false;
            bool isPassed = false;
            bool retry = false;
            double datum;
            string msg;
            PrimaryOutcome currentOutcome;

            double data = 0;

            // Indexed by the same loop variable as resName, so it needs at least as many entries
            // as resName or AbusRead gets an out-of-range index.
            string[] abus = { "REF: ABUS_100MHZ_MUAT" };

            string[] resName = { "SAMPLER MODE, CHECK MUAT TUNE VOLTAGE" };

            // Indexed by the loop variable i; 2 << 10 is 2048 and (4 << 10) - 1 is 4095.
            double[] offsetDacSetting = { -1, 0.0, (2 << 10), (4 << 10) - 1 };

            // 1(3CW6)-FCW, 2-Min, 3(4PB9)-Mid, 4-Max 
            testNumber = this.OperationNumber;

            SelfTestUtils.SaveLatches(latchList, latchValues);

            do          // This loop checks if re-test is selected
            {
                ((TBirdDutBase)this.Dut).CheckInstErrors();

                currentOutcome = PrimaryOutcome.Pass;
                retry = false;

                // Called every pass, so a retry starts from a freshly initialised reference.
                Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.InitReference();

                if (retry == false && AbortRequested == false)
                {
                    for (int i = 0; i < resName.Length; i++)
                    {
                        int currentIndex = i;

                        do
                        {
                            if (i != 0)
                            {
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: PHASE_OFFSET_DAC", offsetDacSetting[i]);
                                ((EsgCompatibleDutBase)Dut).OperationComplete();
                            }

                            msg = resName[currentIndex];
                            // Dependent on A15U4, A14U702/703, A14U803, A14COMP_PLL_IC, A15U704-709, A15U14
                            data = ((EsgCompatibleDutBase)Dut).AbusRead(abus[i], numApertureSamples, avgBandSec, meastoutSec);

                            datum = data;
                            // No board temperature is read in this test, so 0.0 is passed as the
                            // temperature for the limit lookup.
                            if (CompareDatumToLimits(currentIndex, ref datum, 0.0, msg) == false)
                                currentOutcome = PrimaryOutcome.Fail;


                            // debug true repeats the read; retry true restarts the outer loop
                            // after this pass.
                            CheckFlagsAndPause(currentIndex, datum, msg, out debug, out retry, out isPassed);

                        } while (debug == true);         // Checks to see if debug mode was selected and repeats

                        AddTestResult(currentIndex, datum, msg);
                    }

                    // Restores the latch inside each pass that was not skipped, so a retry starts
                    // with the saved value back in place.
                    Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.RecallLatches(latchList, latchValues);
                }

                if (AbortRequested)
                {
                    currentOutcome = PrimaryOutcome.Abort;            //Test Aborted
                }

                ((TBirdDutBase)this.Dut).CheckInstErrors();           // Retrieve and report any instrument errors
            } while (retry == true);      // Check to see if Retry Test was selected

            // Abort, if requested, has already replaced Pass or Fail.
            return currentOutcome;
        }       

    }  // end of RefMainSampler Loop Class
}
