using System.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Constants;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.TMFramework.ComponentModel;
using __EtmsMFE1 = Agilent.Etms.Drivers.Standalone.EtmsMFExtension<Agilent.Etms.DutDrivers.SS.TBirdDutDriver>;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(601, "LB/HB Switch FPGA Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Never)]
    [DesignerCategory("Code")]
    internal class AclFpga : TBirdSelfTestBase
    {
        #region local declarations
        private static string[] latchList =
            new string[] { "ACL: TEST_REG" };

        private static uint[] latchValues = new uint[latchList.Length];

        #endregion // private declarations

        #region public methods
        public AclFpga(IContainer container)
            : base(container)
        {
        }

        public AclFpga()
        {
        }

        /// <summary>
        /// Runs the test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            int loopCount;
            string testName;
            double testResult;
            bool reTest = false, stop = false, pass = false;
            InitSelfTestUtils();

            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome mOutcome;
            do
            {
                Dut.CheckInstErrors();
                mOutcome = PrimaryOutcome.Pass;

                reTest = false;
                loopCount = 0;
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "LB/HB Switch FPGA";

                        testResult = fpgaComm() ? 1.0 : 0.0;

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(loopCount, testResult, testName);
                }
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;
                Dut.CheckInstErrors();

            } while (reTest);
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return mOutcome;
        }

        #endregion // public methods


        #region Local Methods

        private bool fpgaComm()
        {
            string r = "ACL: TEST_REG";
            bool rVal = true;
            rVal &= SelfTestUtils.TestLatch(r, 0x0000, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0xFFFF, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0x00FF, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0xFF00, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0x0F0F, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0xF0F0, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0x3333, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0xCCCC, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0x5555, 16);
            rVal &= SelfTestUtils.TestLatch(r, 0xAAAA, 16);
            return rVal;
        }

        #endregion // Local Methods
    }
}
