namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    using System;
    using System.ComponentModel;

    // Common libraries
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Common.Instruments.SmartDSP.HPTBird2.Specifications.PowerSpecifications;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.Drivers;
    using Agilent.Etms.DutDrivers.SS;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMFramework.ComponentModel;

    // Project specific libraries
    using Agilent.CalTest.Common.Instruments.SmartDSP.HPTBird2.Specifications;
    using Utilities;

    /// <summary>
    /// Class to run HPT-Bird 2 Self Test "Baseband IF Generator Voltages Test"
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(201, "Baseband IF Gen Voltages Test", OperationTypeEnum.CableCalAndCalibration, OperationRecoverTypeEnum.Never)]
    internal class BbgVoltages : TBird2SelfTestBase
    {
        #region Private fields
       // Boolean to track what hardware is in the DUT
       private Boolean mIsProto2Rev2 = false;
        /// <summary>
        /// Lists the latch saved and recalled around the voltage measurements; latchValues keeps
        /// one entry per name.
        /// </summary>
        private static string[] latchList = new string[] { "DAC: V7_VREF_DAC_DATA" };
        private static uint[] latchValues = new uint[latchList.Length];
         #endregion
        
        /// <summary>
        /// testParams for Voltage Reference DAC Test
        /// </summary>
        public struct testParams
        {
            /// <summary>
            /// Test Condition Name
            /// </summary>
            public String testConditionName;
            /// <summary>
            /// ABUS Node Name
            /// </summary>
            public String abusName;

            /// <summary>
            /// Constructor User-defined items.
            /// </summary>
            public testParams(String condName, String abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }
        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgVoltages()
            : base()
        {
        }
        #endregion
        /// <summary>Initialization that happens before all algorithm measurements, prior to Dut.ResetHardware</summary>
        protected override void UserSetup()
        {
            // The base setup runs first; the hardware ID query below needs the module already
            // powered.
            base.UserSetup();
            // Query the DAC for the HW ID and determine if this is an Proto 2 Rev 2 PCA
            // Need to do this here since the PCA is powered-up at this point, but not when UserRun executes.
            Int32 hardwareID = 0;
	        // The ID must be read in setup because the module is powered here but not when UserRun
	        // executes.
	        try
            {
                // Fails if Dut is not an EsgCompatibleDutBase or the ID is not numeric; both cases
                // fall into the catch below.
                hardwareID = System.Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("DAC"));
            }
            catch
            {
                // Any failure defaults the ID to 2, which leaves mIsProto2Rev2 false.
                hardwareID = 2;     // Assume a Proto 2 DAC in the failure case, as most units probably have those boards at this point
            }
            // now translate the ID into a boolean flag for use in determining which tests need modification.
            if (hardwareID == 4) mIsProto2Rev2 = true;
        }
        /// <summary>Overridden cleanup method</summary>
        protected override void UserCleanup()
        {
            // Compensate to handle the fact that the Gen output can be left on
            SelfTestUtils.DisableGriffinOutput();
            //call the base class UserCleanup method
            base.UserCleanup();
        }     

        /// <summary>
        /// Reads the Baseband IF Generator supply nodes and checks each against the limits of its
        /// condition at the board temperature. The array position is the limit index.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool waitAtEndOfMeasurement = false;
            bool anotherRun = false;
            bool repeatTest = false;
            double testResult = -99999;
            string feedbackMessage;

            testParams[] testList = {   new testParams("+5V Voltage",       "DAC: +5V"),
                                        new testParams("+3.3V Voltage",     "DAC: +3.3V"),
                                        new testParams("+2.5V Voltage",     "DAC: +2.5V"),
                                        new testParams("+1.8V Voltage",     "DAC: +1.8V"),
                                        new testParams("+1.35V Voltage",    "DAC: +1.35V"),
                                        new testParams("+1.2V_FLD Voltage", "DAC: +1.2V_FLD"),
                                        new testParams("+1.2V Voltage",     "DAC: +1.2V"),
                                        new testParams("-2.5V Voltage",     "DAC: -2.5V"),
                                        new testParams("-3.3V Voltage",     "DAC: -3.3V"),
                                        new testParams("-5V Voltage",       "DAC: -5V"),
                                        new testParams("-12V Voltage",      "DAC: -12V")
                                    };
            SetProgressBarTotalSteps(testList.Length);
            SelfTestUtils.SaveLatches(latchList, latchValues);

            double boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            feedbackMessage = String.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

            PrimaryOutcome result;
            do
            {
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Passed;
                anotherRun = false;

                for (int ii = 0; ii < testList.Length; ii++)
                {
                    if ((anotherRun == false) && (AbortRequested == false))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                        feedbackMessage = String.Format("Test Condition: {0}", testList[ii].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        do
                        {
                            testResult = Dut.AbusRead(testList[ii].abusName, 1024, 20, 0.0);
                            feedbackMessage = String.Format("  ** Raw Abus Data: {0}", testResult);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                            if (!CompareDatumToLimits(ii, ref testResult, boardTemp, testList[ii].testConditionName))
                                result = PrimaryOutcome.Failed;

                            CheckFlagsAndPause(ii, testResult, testList[ii].testConditionName, out waitAtEndOfMeasurement, out anotherRun, out repeatTest);
                        } while (waitAtEndOfMeasurement);

                        AddTestResult(ii, testResult, testList[ii].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested) result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                Dut.CheckInstErrors();
            } while (anotherRun);

            SelfTestUtils.RecallLatches(latchList, latchValues);
            return result;
        }
    }
}
