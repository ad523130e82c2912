/*
 * Reads a set of ACL supply, reference and ground voltages through the ABUS and checks each
 * against limits, passing the measured box temperature along with each reading. UserSetup
 * classifies the board by its ACL hardware ID. That ID selects the pilot board's nine-node table
 * or the nineteen-node table, and decides whether POWER_CONTROL is saved and restored. UserRun
 * reads the ambient temperature once and then, on each pass, turns the supplies on (except on the
 * pilot board) and reads every node in order. The operator can re-read one node or restart the
 * sequence, and the saved latch is restored after the last pass.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataStorage;
using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.InstrumentIO.InstrumentLookup;
using Agilent.TMFramework.TestAutomation;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.UserControls.CalTestSelector;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.MeasComponentWrapper;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Utilities.Common;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.TestEquipComponentWrapper;
using Agilent.CalTest.MasterInstControl;
using Agilent.CalTest.ModuleCommon.Support;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(SortOrder = 602, DisplayName = "LB/HB Switch Voltages Test", OperationType = OperationTypeEnum.Performance, operationRecover = OperationRecoverTypeEnum.Begin)]
    internal class AclVoltages : TBirdSelfTestBase
    {
        /// <summary>
        /// One ABUS reading: the display name used for logging and limits, and the ABUS node name
        /// passed to AbusRead.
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
        /// <summary>
        /// Empty by default, so on boards with hardware ID 5 or above nothing is saved or restored.
        /// </summary>
        static string[] latchList = {};
        static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// Used for hardware IDs below 5, so the POWER_CONTROL value changed by UserRun is written
        /// back afterwards.
        /// </summary>
        static string []latchList_p2 = {"ACL: POWER_CONTROL"};

        /// <summary>
        /// Set by UserSetup from the hardware ID: mIsProto2 for IDs below 3, mIsLbHbSwitch for
        /// exactly 4, and mIsPilotLbHbSwitch for exactly 5. An ID of 3, or any ID above 5, leaves
        /// all three false.
        /// </summary>
        bool mIsProto2=false;
        bool mIsLbHbSwitch=false;
        bool mIsPilotLbHbSwitch = false;

        public AclVoltages(IContainer container)
            : base(container)
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
        }

        public AclVoltages()
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
        }
        protected override void UserSetup()
        {
            base.UserSetup();

            int aclHwId;
            try
            {
                aclHwId = Convert.ToInt32(Dut.ModuleHWID("ACL"));

            }
            catch
            {
                aclHwId = 0;
            }
            // An unreadable ID is 0 and counts as below 3. The checks are exclusive; for example,
            // ID 4 sets only mIsLbHbSwitch.
            if(aclHwId<3)
                mIsProto2=true; // This proto rev uses a different algorithm
            else if (aclHwId == 4)
                mIsLbHbSwitch = true;
            else if (aclHwId == 5)
                mIsPilotLbHbSwitch = true;
            // This check is separate from the flags above. IDs 0 through 4 save POWER_CONTROL,
            // while ID 5 and higher keep the empty list.
            if (aclHwId < 5)
            {
                latchList = latchList_p2; // and different latches to control
                latchValues = new uint[latchList.Length];
            }
        }
        
        ///<summary>Your test entry point; accepts any number of optional parameters 
        ///and may return any primary outcome.</summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool bRepeat = false;
            bool bUnrecognizedResponse = false;
            bool bNext = false;

            double dDetectedVoltage = -99999.0;

            double boxTemp = 0;
            // Sized for the 19-entry table, the longer of the two, so either table fits.
            double[] results = new double[19];
            int relCond;

            /////// Save all the latches which may get altered in this module. ///////
            relCond = OperationNumber;
            // Fixed at 19, the length of the longer table. IncrementProgress is called once for
            // each condition actually measured.
            SetProgressBarTotalSteps(19);
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testArray;
            string strMsg;

            PrimaryOutcome nextOutcome;


            // The pilot board has its own nine nodes, including -15VF and a single ground, ACOM_1.
            if (mIsPilotLbHbSwitch)
            {
                testArray = new testParams[] {new testParams("+15VF Voltage" , "ACL: +15VF"),
                                  new testParams("+10V Reference Voltage", "ACL: +10V_REF"),
                                  new testParams("+5VF Voltage", "ACL: +5VF"),
                                  new testParams("+5V Reference Voltage", "ACL: +5V_REF"),
                                  new testParams("+3.3VD Voltage", "ACL: +3.3VD"),
                                  new testParams("+2.5VD Voltage", "ACL: +2.5VD"),
                                  new testParams("+1.2VD Voltage", "ACL: +1.2VD"),
                                  new testParams("-15VF Voltage", "ACL: -15VF"),
                                  new testParams("LB/HB Board Ground", "ACL: ACOM_1") };

            }
            else
            {
                // Seventeen supply and reference nodes from +32VF down to -15V_INT, followed by
                // two board grounds. A node's position in this table is its limit slot.
                testArray = new testParams[] {new testParams("+32VF Voltage" , "ACL: +32VF"),
                                  new testParams("+15V Integrator Voltage", "ACL: +15V_INT"),
                                  new testParams("+13VF Voltage", "ACL: +13VF"),
                                  new testParams("+10V Reference Voltage", "ACL: +10V_REF"),
                                  new testParams("+9VF Voltage", "ACL: +9VF"),
                                  new testParams("+5V Integrator Voltage", "ACL: +5V_INT"),
                                  new testParams("+5V Reference Voltage", "ACL: +5V_REF"),
                                  new testParams("+3.3VD Voltage", "ACL: +3.3VD"),
                                  new testParams("+2.5VD Voltage", "ACL: +2.5VD"),
                                  new testParams("+1.2VD Voltage", "ACL: +1.2VD"),
                                  new testParams("-3.3VF Voltage" ,"ACL: -3.3VF"),
                                  new testParams("-5V Integrator Voltage", "ACL: -5V_INT"),
                                  new testParams("-5.2VA Voltage", "ACL: -5.2VA"),
                                  new testParams("-6.5V Voltage", "ACL: -6.5V"),
                                  new testParams("-10VF Voltage", "ACL: -10VF"),
                                  new testParams("-10V Reference Voltage", "ACL: -10V_REF"),
                                  new testParams("-15V Integrator Voltage", "ACL: -15V_INT"),
                                  new testParams("LB/HB Board Ground #1", "ACL: ACOM_1"),
                                  new testParams("LB/HB Board Ground #2", "ACL: ACOM_2")};
            }
            // Read once, before the repeat loop, so every pass uses the same temperature. The
            // reading is scaled by 100; for example, 0.25 gives 25 C.
            boxTemp=Dut.AbusRead("ACL: AMB_TEMP", 128, 20.0, 0.0)*100.0;
            strMsg=string.Format("Measured box temperature is {0} C.\n",boxTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors,strMsg);

            do     // BV retune loop
            {
                Dut.CheckInstErrors(); // empty error queue
                string sConditionName;

                nextOutcome = PrimaryOutcome.Pass;

                bRepeat = false; // reset to no repeat.

                // Written at the start of every pass so the supplies are on before any node is
                // read. The pilot board skips this write, and its latch list is empty.
                if (!mIsPilotLbHbSwitch)
                    Dut.LatchWrite("ACL: POWER_CONTROL", 0x17); // turn on all 
                                                                                                   // power supplies

                for (int index = 0; index < testArray.Length; index++)
                {
                    // Once a repeat is requested or an abort occurs, the remaining nodes are
                    // skipped for this pass.
                    if (!bRepeat && !AbortRequested)
                    {
                        // each test condition is presented individually
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warnings, Environment.NewLine);
                        strMsg = string.Format("Test Condition: {0}",testArray[index].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, strMsg);
                        strMsg = string.Format("  ABUS Node: {0}", testArray[index].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, strMsg);
                        do
                        {
                            // Each re-read overwrites the stored raw value for this index.
                            results[index]=Dut.AbusRead(testArray[index].abusName, 128, 20.0, 0.0);
                            strMsg = string.Format("  ** Raw Abus Data: {0}", results[index]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, strMsg);
                            // The raw reading is copied so that the limit check, which takes its
                            // value by reference, can change the reported value without altering
                            // results[index].
                            dDetectedVoltage = results[index];
                            // Passes the box temperature along with the reading. Whatever value
                            // the check leaves in dDetectedVoltage is what CheckFlagsAndPause and
                            // AddTestResult receive.
                            if (!CompareDatumToLimits(index, ref dDetectedVoltage, boxTemp, testArray[index].testConditionName))
                                nextOutcome = PrimaryOutcome.Fail;
                            // bNext re-reads this node. bRepeat skips the remaining nodes and
                            // restarts the pass.
                            CheckFlagsAndPause(index, dDetectedVoltage, testArray[index].testConditionName,
                                                       out bNext, out bRepeat, out bUnrecognizedResponse);
                        } while (bNext);

                        // Records the value from the final read of this node, after any change
                        // made by the limit check.
                        AddTestResult(index, dDetectedVoltage, testArray[index].testConditionName);
                        IncrementProgress();
                    }
                }
                // An abort turns any Pass or Fail into Informational.
                if (AbortRequested)
                    nextOutcome = PrimaryOutcome.Informational;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warnings, Environment.NewLine);
                Dut.CheckInstErrors();

                // Give user option of repeating entire test sequence.

            } while (bRepeat);

            // Restores POWER_CONTROL for IDs below 5. With the empty list, nothing is written
            // back.
            SelfTestUtils.RecallLatches(latchList,latchValues);
            return nextOutcome;
        }
    }
}
