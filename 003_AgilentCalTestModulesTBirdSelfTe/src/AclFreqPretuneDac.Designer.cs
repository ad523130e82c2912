using System.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Constants;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.TMFramework.ComponentModel;
using __EtmsMFE1 = Agilent.Etms.Drivers.Standalone.EtmsMFExtension<Agilent.Etms.DutDrivers.SS.TBirdDutDriver>;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(603, "Freq Pretune DAC Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Never)]
    [DesignerCategory("Code")]
    internal class AclFreqPretuneDac : TBirdSelfTestBase
    {
        private static string[] latchList =
            new string[] { "ACL: VCO_PRETUNE_DAC"};
        private static uint[] latchValues = new uint[latchList.Length];

        public AclFreqPretuneDac(IContainer container)
            : base(container)
        {
        }

        public AclFreqPretuneDac()
        {
        }

        /// <summary>
        /// Runs the test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool reTest = false, stop = false, pass = false;
            double testResult = -99999d;
            int index;
            int[] pretuneDacArray = new int[] { 0, 4096, 8192, 12288, 16383 };

            // Initial Setup
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Test Freq Pretune DAC
            PrimaryOutcome mOutcome;
            string[] testNameArray = new string[] { "Freq Pretune DAC at Min", "Freq Pretune DAC at 1/4 Max", "Freq Pretuen DAC at Mid", "Freq Pretune DAC at 3/4 Max", "Freq Pretune DAC at Max" };

            do
            {
                Dut.CheckInstErrors();
                mOutcome = PrimaryOutcome.Pass;

                reTest = false;

                for (index = 0; index < testNameArray.Length; index++)
                {
                    if (!reTest && !AbortRequested)
                    {
                        do
                        {
                            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", pretuneDacArray[index]);
                            testResult = Dut.AbusRead("ACL: VCO_PRETUNE", 256, 20.0, 10.0);

                            if (!CompareDatumToLimits(index, testResult, testNameArray[index])) mOutcome = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(index, testResult, testNameArray[index], out pass, out reTest, out stop);
                        }
                        while (pass);

                        AddTestResult(index, testResult, testNameArray[index]);
                    }
                }
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;
                Dut.CheckInstErrors();

            } while (reTest);

            // It's important to reset the io and recall the initial latch values 
            // So that the following test does not crash and fail because the 
            // initial latch values will disturb the subsequent tests
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return mOutcome;
        }    
    }
}
