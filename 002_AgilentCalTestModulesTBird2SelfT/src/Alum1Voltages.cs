/*
 * Measures ALUM1 supply and device rail voltages through the ABUS, and derives eight device
 * currents from them. The first twelve conditions read voltages into dataArray, and the last eight
 * compute (source rail - device rail) / load * 1000 from those stored readings. This means the
 * order of conditions and the array indexes are tied together. UserSetup reads the module hardware
 * ID to choose the load value for the two CMD192 currents. The UCKT_TEMP_SEL latch is saved before
 * the run and restored after it. Each value goes through the base class's limit check, pause, redo
 * and abort handling.
 */
using System;
using System.Windows.Forms;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers;
using Agilent.Agent.SecureSession.RemoteProxy;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;//Self-test Utility 
using System.Reflection;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(501, "ALUM1 Voltages Test")]
    class Alum1Voltages : TBird2SelfTestBase
    {
        #region Constants
        /// <summary>
        /// The only latch this class lists. It is saved at the start of UserRun and recalled at the
        /// end. The static value array is shared by all instances.
        /// </summary>
        static string[] latchList = new string[] {"MB: UCKT_TEMP_SEL"};
        static uint[] latchValues = new UInt32[latchList.Length];
        #endregion

        #region Constructors
        public Alum1Voltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum1Voltages()
        {
        }
        #endregion

        #region CalCommon overrides
        protected override void UserSetup()
        {
            base.UserSetup();
            int modHwid = 0;
            try
            {
                // Any exception while reading or converting the hardware ID falls back to 2. That
                // value is not greater than 2, so the module is then treated as non-pilot.
                modHwid = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("ALUM1"));
            }
            catch
            {
                modHwid = 2;
            }
            // For example, an ID of 3 sets the flag. An ID of 1 or 2, or a failed read, leaves it
            // false. Nothing in this code sets it back to false.
            if (modHwid > 2)
                mIsPilotAlum1 = true;
        }

        protected override void UserCleanup()
        {
            // Turns off the Griffin output before the base cleanup runs.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }
        #endregion        
        #region Class variables and methods locally declared
        /// <summary>
        /// Read only by the CMD192 current cases, where it chooses 3.03 instead of 1.0 as the load
        /// divisor.
        /// </summary>
        bool mIsPilotAlum1 = false;
        /// <summary>
        /// Condition name and ABUS node. Current conditions carry "NA" as the node, which is only
        /// logged, because the code computes those values instead of reading them.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }      
        #endregion

        #region Run Method
        /// <summary>
        /// This class should be overridden by classes implementing the IPhasedCaltest interface.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool hitYesButton = false, overLimitPause = false, redoTest = false;       
            double testerTemp;        
            double testData = -99999.0;
            double iLoad = 0.0;
            // These are divisors in the current formulas. The results are multiplied by 1000 and
            // logged as mA.
            double pypsm12Load = 1.2347;
            double pypsm8LoadPilot = 3.03;
            double pypsm8Load = 1.0;
            double pypsm5Load = 5.0;            
            double pypsm7Load = 6.65;
            // 5.0 / 3.0 ≈ 1.6667. Only the TC906 current uses it.
            double pypsm4_5Load = pypsm5Load / 3.0;
            // Twenty slots, one per condition. The current cases read slots 0 to 10 from the same
            // pass.
            double[] dataArray = new double[20];
            double upconverterTemp;
            string msg;
            int k = 0;
            int iteration = OperationNumber;
            SetProgressBarTotalSteps(20);

            SelfTestUtils.SaveLatches(latchList, latchValues);
            PrimaryOutcome primaryOutcome;
            #region Execution of actual test code
            // The order matters. Indexes 0 to 11 must stay voltage reads, and the current cases at
            // 12 to 19 use fixed indexes into them. Adding or moving an entry means updating the
            // switch, the array size and the progress count.
            testParams[] testCase = new testParams[]{  new testParams("+12Vsw Voltage", "ALUM1: +12Vsw"),
                                                        new testParams("+8Vsw Voltage", "ALUM1: +8Vsw"),
                                                        new testParams("+5Vsw Voltage", "ALUM1: +5Vsw"),
                                                        new testParams("+10Vdd CMD201 Voltage", "ALUM1: CMD201_VDD"),
                                                        new testParams("+8Vdd CMD192_1 Voltage", "ALUM1: CMD192_1_VDD"),
                                                        new testParams("+8Vdd CMD192_2 Voltage", "ALUM1: CMD192_2_VDD"),
                                                        new testParams("+7Vdd TC700_1 Voltage", "ALUM1: TC700_1_VDD"),
                                                        new testParams("+7Vdd TC700_2 Voltage", "ALUM1: TC700_2_VDD"),
                                                        new testParams("+7Vdd TC700_3 Voltage", "ALUM1: TC700_3_VDD"),                                                        
                                                        new testParams("+4.5Vdd TC900 Voltage", "ALUM1: TC900_VDD"),
                                                        new testParams("+4.5Vdd TC906 Voltage", "ALUM1: TC906_VDD"),                                                        
                                                        new testParams("Upconverter Module #1 Ground", "ALUM1: ACOM"),
                                                        new testParams("CMD201 Current", "NA"),
                                                        new testParams("CMD192_1 Current", "NA"),
                                                        new testParams("CMD192_2 Current", "NA"),
                                                        new testParams("TC700_1 Current", "NA"),
                                                        new testParams("TC700_2 Current", "NA"),
                                                        new testParams("TC700_3 Current", "NA"),                                                        
                                                        new testParams("TC900 Current", "NA"),
                                                        new testParams("TC906 Current", "NA")                                                          
            };

            testerTemp = ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
			msg = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", testerTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);
			
            upconverterTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                primaryOutcome = PrimaryOutcome.Pass;
                redoTest = false;

                for (int i = 0; i < testCase.Length; i++)
                {
                    if ((!redoTest) && (!AbortRequested))
                    {
                        k = i;                        
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FULL, Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testCase[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);
                        msg = String.Format("  ABUS Node: {0}", testCase[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

                        do
                        {
                            // The code chooses between a computed and a measured value by the
                            // name, but chooses the formula by index. A "Current" condition at an
                            // index the switch does not list leaves dataArray[k] at its previous
                            // value, which is 0.0 on the first pass.
                            if (testCase[i].testConditionName.Contains("Current"))
                            {
                                switch (k)
                                {
                                    case 12:
                                        iLoad = pypsm5Load;
                                        // Example: +12Vsw at 12.0 V and CMD201 at 10.0 V give
                                        // (12.0 - 10.0) / 5.0 * 1000 = 400.
                                        dataArray[k] = (dataArray[0] - dataArray[3]) / iLoad * 1000.0;
                                        break;
                                    case 13:
                                        if (mIsPilotAlum1)
                                            iLoad = pypsm8LoadPilot;
                                        else
                                            iLoad = pypsm8Load;
                                        // On a pilot module, +8Vsw at 8.0 V and CMD192_1 at 7.4 V
                                        // give 0.6 / 3.03 * 1000 ≈ 198.0. On other modules the
                                        // same readings give 600.
                                        dataArray[k] = (dataArray[1] - dataArray[4]) / iLoad * 1000.0;
                                        break;
                                    case 14:
                                        if (mIsPilotAlum1)
                                            iLoad = pypsm8LoadPilot;
                                        else
                                            iLoad = pypsm8Load;
                                        dataArray[k] = (dataArray[1] - dataArray[5]) / iLoad * 1000.0;
                                        break;
                                    case 15:
                                        iLoad = pypsm7Load;
                                        dataArray[k] = (dataArray[1] - dataArray[6]) / iLoad * 1000.0;
                                        break;
                                    case 16:
                                        iLoad = pypsm7Load;
                                        dataArray[k] = (dataArray[1] - dataArray[7]) / iLoad * 1000.0;
                                        break;
                                    case 17:
                                        iLoad = pypsm7Load;
                                        dataArray[k] = (dataArray[1] - dataArray[8]) / iLoad * 1000.0;
                                        break;
                                    case 18:
                                        iLoad = pypsm12Load;
                                        dataArray[k] = (dataArray[2] - dataArray[9]) / iLoad * 1000.0;
                                        break;
                                    case 19:
                                        iLoad = pypsm4_5Load;
                                        // Example: 5.0 V and 4.5 V give 0.5 / 1.6667 * 1000 = 300.
                                        dataArray[k] = (dataArray[2] - dataArray[10]) / iLoad * 1000.0;
                                        break;
                                }
                            }
                            else
                            {
                                // Voltage cases store the raw reading, so later current cases in
                                // this pass can use it.
                                dataArray[k] = ((EsgCompatibleDutBase)Dut).AbusRead(testCase[i].abusName, 1024, 20.0, 0.0);
                                msg = String.Format("  ** Raw Abus Data: {0} Volts",String.Format("{0:0.00}",dataArray[k]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);    
                                testData = dataArray[k];
                            }
                            msg = String.Format("  ** Raw Calculated Value: {0} mA",String.Format("{0:0.00}",dataArray[k]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);
                            testData = dataArray[k];

                            // testData goes by ref, so the value that CheckFlagsAndPause and
                            // AddTestResult receive is what the limit check leaves in it.
                            if (!CompareDatumToLimits(k, ref testData, upconverterTemp, testCase[i].testConditionName))
                                primaryOutcome = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(k, testData, testCase[i].testConditionName, out overLimitPause, out redoTest, out hitYesButton);
                        } while ((overLimitPause) );
                        AddTestResult(k, testData, testCase[i].testConditionName);

                        IncrementProgress();
                    }
                }
                if (AbortRequested) 
                    primaryOutcome = PrimaryOutcome.Abort;


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FULL, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (redoTest );
            #endregion Execution Complete

            // Puts back the UCKT_TEMP_SEL value saved before the run, after the final pass or an
            // abort.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return primaryOutcome;
        }
        #endregion
        

    }
}
