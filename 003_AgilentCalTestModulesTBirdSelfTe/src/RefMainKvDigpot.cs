using System;
using System.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Operation 306. It keeps the same setup and cleanup as the other reference tests, with a
    /// longer saved latch list that includes KV_DIGPOT and MUAT_VTUNE_POT.
    /// </summary>
    [CalTestAlgorithmAttribute(306, "Ref Main Kv Digpot Test", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class RefMainKvDigpot : TBirdSelfTestBase
    {
        /// <summary>
        /// Kept in alphanumeric order for SaveLatches.
        /// </summary>
        private static string[] latchList = new string[] { "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", 
            "REF: KV_DIGPOT", "REF: MUAT_VTUNE_POT", "REF: OCXO_DAC", "REF: REF_SWITCH" };
        private static uint[] latchValues = new uint[latchList.Length];
        private bool mIsProto = false;

        // Internal data structure for test conditions.
        public struct testParams
        {
            public string testConditionName;
            public double kvDigpot;

            // Constructor
            public testParams(string condName, double digpot) {
                testConditionName = condName;
                kvDigpot = digpot;
            }
        }



        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainKvDigpot(IContainer container) : base(container) { }

        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainKvDigpot() : base() { }

        /// <summary>
        /// User Setup - Called once before Autorun
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int refBoardHWID = 0;
            try
            {
                refBoardHWID = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("REF"));
            }
            catch
            {
                refBoardHWID = 0;
            }
            // A board ID below 3, or an ID that could not be read, is treated as a prototype.
            if (refBoardHWID < 3) mIsProto = true;
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\""); // turn on REF M241 26 MHz oscillator
        }


        /// <summary>
        /// User Cleanup - Called once after Autorun
        /// </summary>
        protected override void UserCleanup()
        {
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\""); // turn off REF M241 26 MHz oscillator
            base.UserCleanup();
        }



    }
}
