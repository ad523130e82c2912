namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;
    using System.Collections.Generic;

    /// <summary>
    /// Derived class for the Low-Band Voltages measurement on the TBird.
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(801, "Low-Band Voltages Test", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.NotRecoverable)]
    internal class LbmVoltages : TBirdSelfTestBase
    {
        private bool mIsRev3 = false;
       
        #region Constructor

        /// <summary>
        /// Constructor used for designer support.
        /// </summary>
        /// <param name="container"></param>
        public LbmVoltages(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LbmVoltages()
        {
        }

        #endregion

        /// <summary>
        /// Derived classes should include this method to perform extra initialization
        /// steps used prior to the measuremetn's UserRun loop.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int lbmHwidVersion = 0;

            try
            {
                // Any failure to read or convert the LBM hardware ID leaves the version at 0, so
                // the module is treated as before Rev3.
                lbmHwidVersion = Convert.ToInt32(Dut.ModuleHWID("LBM"));
            }
            catch
            {
                //do nothing here it should be cast to zero
            }

            // Rev3 means a version of 3 or above, and it adds three conditions to the test list.
            if (lbmHwidVersion > 2)
            {
                mIsRev3 = true;
            }

        }

        /// <summary>
        /// Derived classes should include their run code here.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool retry = false;
            bool done = false;
            bool failed = false;
            double data = -99999;

            // The preamp current below is the voltage difference divided by this value, times
            // 1000; for example, a difference of 0.35 V gives 0.35/0.70181*1000, about 498.7.
            double fourKOhms = 0.70181;
                
            double measuredBoardTemp = 0;
            // 20 slots covers the 17 base conditions plus the 3 Rev3 conditions; adding more
            // conditions needs a larger array.
            double[] dataList = new double[20];

            int count = 0;
            int opNum = this.OperationNumber;

            // The progress bar always has 20 steps, so on boards before Rev3 it stops at 17.
            this.SetProgressBarTotalSteps(20);

            // string to pass to the log
            string strMessage;
            PrimaryOutcome Result;

            // create a structure to relate the friendly names to the data values
            // used after measurement to check against acceptable limits, to log, etc.
            List<testParams> LowBandVoltagesTest = new List<testParams>();

            LowBandVoltagesTest.Add(new testParams("Detector Heat", "LBM: DET_HEAT"));
            LowBandVoltagesTest.Add(new testParams("Detector Temp Voltage", "LBM: DET_TEMP"));
            LowBandVoltagesTest.Add(new testParams("Low-Band Module Ground 1", "LBM: ACOM_1"));
            LowBandVoltagesTest.Add(new testParams("Detector VCM Voltage", "LBM: DET_VCM"));
            LowBandVoltagesTest.Add(new testParams("+15VF_F Voltage", "LBM: +15VF_F"));
            LowBandVoltagesTest.Add(new testParams("+12VR_F Voltage", "LBM: +12VR_F"));
            LowBandVoltagesTest.Add(new testParams("RF Preamp Supply Voltage", "LBM: RFPA_SUPPLY"));
            LowBandVoltagesTest.Add(new testParams("+5V RF Amp Bias Voltage", "LBM: +5VRF_AMP_BIAS"));
            LowBandVoltagesTest.Add(new testParams("+5VR_F Voltage", "LBM: +5VR_F"));
            LowBandVoltagesTest.Add(new testParams("+5VF_F Voltage", "LBM: +5VF_F"));
            LowBandVoltagesTest.Add(new testParams("+3.3VR_R Voltage", "LBM: +3.3VR_R"));
            LowBandVoltagesTest.Add(new testParams("+2.5VS_F Voltage", "LBM: +2.5VS_F"));
            LowBandVoltagesTest.Add(new testParams("-5VR_F Voltage", "LBM: -5VR_F"));
            LowBandVoltagesTest.Add(new testParams("-12VR_F Voltage", "LBM: -12VR_F"));
            LowBandVoltagesTest.Add(new testParams("-15VF_F Voltage", "LBM: -15VF_F"));
            LowBandVoltagesTest.Add(new testParams("Low-Band Module Ground 2", "LBM: ACOM_2"));
            LowBandVoltagesTest.Add(new testParams("RF Preamp Gate Voltage", "LBM: RFPA_GATE_VOLTAGE"));
            if (mIsRev3)
            {
                LowBandVoltagesTest.Add(new testParams("+11VR_IN Voltage", "LBM: +11VR_IN"));
                LowBandVoltagesTest.Add(new testParams("RF Preamp Drain Voltage", "LBM: RFPA_VDRAIN"));
                // This must come after the drain and supply entries because it is computed from
                // dataList[18] and dataList[6] instead of being read; "N/A" is never passed to
                // AbusRead.
                LowBandVoltagesTest.Add(new testParams("RF Preamp Current", "N/A"));
            }

            measuredBoardTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
            {
                strMessage = String.Format("Measured Low-Band Board temperature is {0} C.\n", measuredBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);
            }

            do
            {
                // clear out the error queue if the multiplier has error messages in it
                (Dut as Agilent.Etms.DutDrivers.SS.TBirdDutBase).CheckInstErrors();

                Result = PrimaryOutcome.Pass;
                // loop through all the tests and do the measurement (or just one if we're debugging)
                retry = false;
                for (int i = 0; i < LowBandVoltagesTest.Count; i++)
                {
                    if ((false == retry) && (false == AbortRequested))
                    {
                        count = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        strMessage = String.Format("Test Condition: {0}", LowBandVoltagesTest[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);
                        strMessage = String.Format("  ABUS Node: {0}", LowBandVoltagesTest[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                        do
                        {

                            // Matched by display name, so renaming this condition would send "N/A"
                            // to AbusRead.
                            if (LowBandVoltagesTest[i].testConditionName.Equals("RF Preamp Current"))
                            {
                                //Calculate the RF Preamp currrent.
                                dataList[i] = (dataList[18] - dataList[6])/fourKOhms*1000;

                            }
                            else
                            {
                                dataList[i] = Dut.AbusRead(LowBandVoltagesTest[i].abusName, 1024, 20, 0);
                            }
                            strMessage = String.Format("  ** Raw Abus Data: {0}", dataList[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                            data = dataList[i];
                            // compare the raw abus value to the specified limits for conversion
                            if (false == CompareDatumToLimits(count, ref data, measuredBoardTemp,
                                               LowBandVoltagesTest[i].testConditionName))
                                Result = PrimaryOutcome.Fail;

                            // display instructions/warnings, wait for operator to perform actions and continue
                            CheckFlagsAndPause(count, data,
                                        LowBandVoltagesTest[i].testConditionName, out done, out retry, out failed);
                        }
                        while (done);
                        // store the final value in resultsList, clear the verification
                        // flag for potential retests.
                        AddTestResult(count, data, LowBandVoltagesTest[i].testConditionName);
                        IncrementProgress();
                    }
                }
                // check if we're aborting and update the Result variable accordingly
                if (true == AbortRequested)
                    Result = PrimaryOutcome.Error;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                // clear out the error queue if the multiplier has error messages in it
                (Dut as Agilent.Etms.DutDrivers.SS.TBirdDutBase).CheckInstErrors();
            }
            while (retry);

            return Result;
        }
        /// <summary>
        /// This structure is used to match each measurement and the ABUS node code name with
        /// a name that is user-friendly.  This facilitates easy maintenance and clear
        /// communication between engineering and manufacturing divisions.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }
    }
}
