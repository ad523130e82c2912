/*
 * Runs the Baseband IF Generator JTAG bus self test. jtagTest puts the bus into test mode with
 * firmware diagnostic commands, then reads six device IDs with readId. matchJtagPart maps each ID
 * to an index in a table of known parts. The resulting index sequence is compared with an expected
 * sequence, and the outcome is turned into 1 or 0 for the base class's limit check and retest
 * loop. A final diagnostic command resets the bus after the last pass.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgFramework.CalData;
using Agilent.Apa.MfgTools.MfgFramework;
using Agilent.Etms.DutDrivers.SS.TBird;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Class for testing the Baseband IF Generator JTAG bus
    /// </summary>
    [CalTestAlgorithm(215, "Baseband IF Gen JTAG Bus Test", OperationTypeEnum.Standalone, OperationRecoverTypeEnum.RecoverWhole)]
    [DesignerCategory("Code")]
    internal class BbgJtagBus : TBird2SelfTestBase
    {
        /// <summary>
        /// Carries only the condition name, which is used for logging, limit checks and result
        /// recording.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }
        public BbgJtagBus(IContainer container)
            : base(container)
        {
        }
        public BbgJtagBus()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();            
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(Object[] passparameters)
        {
            InitSelfTestUtils();

            bool hasReducedVerbosity = false;
            bool retestThisCondition = false;
            bool retestASetOfConditions = false;
            double errorTarget = -99999;
            double board_temp = 0;


            // Holds a single slot, matching the one condition in tp; its length also sets the
            // progress-bar total.
            double[] result = new double[1];
            int process_status_index = 0;
            int op_num = base.OperationNumber;

            SetProgressBarTotalSteps(result.Length);

            string logMessage;
            PrimaryOutcome testStatus;
            bool jtagTestResult;

            // Set up the control conditions
            testParams[] tp = { new testParams("Vector Source JTAG Bus"), };

            board_temp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            logMessage = String.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", board_temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

            do
            {
                Dut.CheckInstErrors();
                testStatus = PrimaryOutcome.pass;

                retestASetOfConditions = false;

                for (int test_case = 0; test_case < tp.Length; test_case++)
                {
                    if ((retestASetOfConditions == false) && (!AbortRequested))
                    {
                        process_status_index = test_case;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);
                        logMessage = String.Format("Test Condition: {0}", tp[test_case].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                        do
                        {
                            jtagTestResult = jtagTest();
                            // A good scan is recorded as 1 and a bad one as 0, so the limits for
                            // this condition judge a flag rather than a measurement.
                            result[test_case] = (jtagTestResult) ? 1 : 0;

                            logMessage = String.Format("  ** Raw Abus Data: {0}", result[test_case]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                            errorTarget = result[test_case];

                            // Passed by ref, so the value the check leaves is the value flagged
                            // and recorded.
                            if (CompareDatumToLimits(process_status_index, ref errorTarget, board_temp, tp[test_case].testConditionName) == false)
                            {
                                testStatus = PrimaryOutcome.fail;
                            }
                            CheckFlagsAndPause(process_status_index, errorTarget, tp[test_case].testConditionName,
                                out retestThisCondition, out retestASetOfConditions, out hasReducedVerbosity);
                        } while (retestThisCondition);

                        // Only the final attempt is recorded.
                        AddTestResult(process_status_index, errorTarget, tp[test_case].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested == true)
                {
                    testStatus = PrimaryOutcome.unknown;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retestASetOfConditions);

            // finish by resetting the jtag bus
            Dut.WriteDevice(":DIAG:FMWR:TEST 2106,0,0,\"\"");


            return testStatus;
        }

        //JTAG uses boundary scan testing to determine whether or not it is happy
        private bool jtagTest()
        {
            // Returns true only when the six IDs read are the expected parts in the expected
            // order.
            bool jtagResult = true;

            // Known IDs. The trailing 0 is the sentinel that stops matchJtagPart, so it must stay
            // last.
            UInt32[] jtag_array = { 0x364C093, 0x3647093, 0x3671093, 0x13823093, 0x0 };

            // Names are parallel to jtag_array by index. The last entry is what gets logged for
            // the sentinel index.
            string[] jtag_array_string = { "XC7K160T", "XCK70T", "XC7V585T", "XCKU035", "Testing Completed" };

            // These are the indices expected from successive reads. Reads one to five should hit
            // table entries 3, 2, 2, 1 and 0. The sixth read should return an ID of 0, which
            // matches the sentinel at index 4.
            int[] expectedJtagResult = { 3, 2, 2, 1, 0, 4 };
            // Sets how many IDs are read. It has the same length as expectedJtagResult so that the
            // comparison lines up read for read.
            const int maxTries = 6;
            int[] actual_value = new int[maxTries];

            int tries;
            uint id_number;

            int test_index;

            // set the operational mode of the bus to test
            Dut.WriteDevice(":DIAG:FMWR:TEST 2100,2,0");
            Dut.WriteDevice(":DIAG:FMWR:TEST 2103,1,1,\"11111111010\"");
            // Gives the bus time to enter test mode before the first ID is read.
            MiscUtils.sleep(50);

            // now that we are in test mode, we can get the jtag ids

            for (tries = 0; tries < maxTries; tries++)
            {
                id_number = readId();

                if (matchJtagPart(id_number, jtag_array, jtag_array_string, out test_index) == true)
                {
                    actual_value[tries] = test_index;
                }
                else
                {
                    // 9999 is not a valid table index, so any unrecognized ID makes the sequence
                    // comparison fail.
                    actual_value[tries] = 9999;
                }
            }

            // The verdict comes entirely from SelfTestUtils.intArrayCmp applied to the actual and
            // expected sequences.
            if (SelfTestUtils.intArrayCmp(actual_value, expectedJtagResult))
           {
                jtagResult = true;
           }
           else
           {
               jtagResult = false;
           }


            return jtagResult;
        }

        // matches the JTAG id against the list of known parts
        // and logs which device it is
        private bool matchJtagPart(UInt32 jtagId, UInt32[] idNumber, String[] idName, out int jtagIdIndex)
        {
            // jtagIdIndex starts at 0 and ends at the matching entry or, when nothing matches, at
            // the sentinel.
            bool returnValue = false;
            jtagIdIndex = 0;

            // Scans until an entry equals jtagId or the 0 sentinel is reached. idNumber must end
            // with 0, or the index runs past the array. An ID of 0 matches the sentinel itself and
            // returns true.
            while (true)
            {
                // Masking a 32-bit value with 0xFFFFFFFF leaves it unchanged, so this is a plain
                // equality test.
                if ((jtagId & 0xFFFFFFFF) == (idNumber[jtagIdIndex]))
                {
                    returnValue = true;
                    break;
                }
                else if (idNumber[jtagIdIndex] == 0)
                {
                    break;
                }
                else
                {
                    jtagIdIndex++;
                }
            }

            // An unmatched non-zero ID is logged with the sentinel's name, because the index stops
            // there.
            string logMessage = String.Format("0x{0:X8}    {1}", jtagId, idName[jtagIdIndex]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

            return returnValue;
        }

        /// <summary>
        /// Read the JTAG id from the test engine. it tells us what device is being tested
        /// </summary>
        /// <returns></returns>
        private UInt32 readId()
        {
            uint thisBit;
            uint myValue = 0;

            // Sends a command and then a query; the reply is read after a short pause.
            Dut.WriteDevice("DIAG:FMWR:TEST 2103, 1, 1, \"0\"");
            Dut.WriteDevice("DIAG:FMWR:TEST? 2102, 31, 0");
            MiscUtils.sleep(20);

            // The reply must hold at least 32 characters that are each 0 or 1. Otherwise Substring
            // or Convert.ToUInt32 throws.
            string dataReadString = Dut.ReadDevice();

            // Each character is shifted in at bit 31 while earlier bits move down, so the first
            // character ends up at bit 0 and the last at bit 31. For example, a reply of "1"
            // followed by 31 zeros yields 1.
            for (int idx = 0; idx < 32; idx++)
            {
                thisBit = Convert.ToUInt32(dataReadString.Substring(idx, 1));
                myValue = (myValue >> 1) | (thisBit << 31);
            }
            return myValue;
        }

    }
}
