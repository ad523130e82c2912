using System;
using System.ComponentModel;
using System.Resources;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils.WinFormsUtils;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CalTestHelp;

using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.DutDrivers.SS;



namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// This class reads both external modulation channels twice. It reads the analog cal-signal
    /// node with a given MISC_CONTROL setting, then reads the ADC cal data averaged over 10 reads.
    /// </summary>
    [CalTestAlgorithm(305, "Motherboard Ext Mod Inputs Test")]
    internal class MbExtModInputs : TBird2SelfTestBase
    {
        /// <summary>
        /// Everything initTestSetup and testCalSignals write is listed here, so RecallLatches can
        /// put it all back after the run.
        /// </summary>
        private static string[] latchList = new string[]{"DAC: V6_EXT1_OFFSET",
                                                         "DAC: V6_EXT1_SCALE",
                                                         "DAC: V6_EXT2_OFFSET",
                                                         "DAC: V6_EXT2_SCALE",
                                                         "MID: MISC_CONTROL"};

        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// extInputConfig is written straight to MID: MISC_CONTROL for the analog reads. For ADC
        /// rows it is 0 and is not used.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int extChannel;
            public double extInputConfig;
            public testParams(string condName, int channel, double inputConfig)
            {
                this.testConditionName = condName;
                this.extChannel = channel;
                this.extInputConfig = inputConfig;
            }
        }

        #region Object construction

        public MbExtModInputs(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public MbExtModInputs()
            : base()
        { }

        #endregion // Object construction


        #region User setup, cleanup, and run methods

        protected override void UserSetup()
        {
            base.UserSetup();

        }// UserSetup()


        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }// UserCleanup()


        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            //---------------------------------------------------------------
            // Local declarations
            //---------------------------------------------------------------
            PrimaryOutcome outcome;
            bool hintShown = false;
            bool retestFlag = false;
            bool dataAllPass = false;
            double testData = -99999;
            double motherboardTemp = 0;
            double[] readbackData = new double[20];
            int channelOffset = 0;
            int dataIndex = 0;
            int repetitionLoopCount = OperationNumber; // Usually a value of 1
            //--------


            #region Self-Test specific data collection and limits
            testParams[] testData3 = new testParams[]{
                new testParams("Ext 1 Offset Cal Signal", 1, 39944),
                new testParams("Ext 1 Offset Cal Signal ADC", 1, 0),
                new testParams("Ext 1 Gain Cal Open", 1, 39940),
                new testParams("Ext 1 Gain Cal Open ADC", 1, 0),
                new testParams("Ext 2 Offset Cal Signal", 2, 46208),
                new testParams("Ext 2 Offset Cal Signal ADC", 2, 0),
                new testParams("Ext 2 Gain Cal Open", 2, 46144),
                new testParams("Ext 2 Gain Cal Open ADC", 2, 0)};

            #endregion // Self-Test specific data collection and limits

            #region Self-Test specific data structures
            // The progress total is 20, but only 8 rows call IncrementProgress.
            base.SetProgressBarTotalSteps(20);

            //--------
            #endregion // Self-Test specific data structures


            // Get current latch values, record them and set new values
            SelfTestUtils.SaveLatches(latchList, latchValues);
            // Runs after SaveLatches, so the defaults written here are later replaced by the saved
            // values.
            initTestSetup();

            // Get motherboard temp reading
            motherboardTemp = 100 * ((EsgCompatibleDutBase)Dut).AbusRead("MB: ADC_TEMP", 1024);
            string logString = string.Format("Measured Motherboard temperature is {0} C.\n", motherboardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

            //---------------------------------------------------------------
            // The adjustment repetition loop. Performs a single adjustment
            // and collects data each time through the loop.
            //
            // This loop is the heart of the algorithm.
            //
            // All algorithms follow the above general flow and do so
            // using the calls included in these loops.
            //---------------------------------------------------------------
            do 
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // Initially set the outcome to pass.
                outcome = PrimaryOutcome.Pass;

                retestFlag = false;
                //---------------------------------------------------------------
                // The line loop. Here we sequence through the constituent
                // data acquisitions and analysis that represent the
                // alignment/adjustment as a whole.
                //---------------------------------------------------------------
                for (int i = 0; i < testData3.Length; i++)
                {
                    if (!retestFlag && !base.AbortRequested)
                    {
                        dataIndex = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);
                        logString = string.Format("Test Condition: {0}", testData3[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                        logString = string.Format("  External Channel: {0}", testData3[i].extChannel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                        logString = string.Format("  Input Configuration: {0}", testData3[i].extInputConfig);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                        do
                        {
                            // based on testConditionName, read the ADC value or the cal signal
                            
                            if (testData3[i].testConditionName.Contains("ADC"))
                            {
                                // read ADC
                                readbackData[i] = readAdc(testData3[i].extChannel, channelOffset);

                                // if cal signal in test condition name, set the
                                // offset value for proper offset to save for readAdc for the next
                                // test condition
                                if (testData3[i].testConditionName.Contains("Cal Signal ADC"))
                                {
                                    // The ADC offset reading is negated and rounded to an int. For
                                    // example, an average of 12.6 gives an offset of -13. Writing
                                    // that to the offset DAC cancels the channel's offset for the
                                    // gain reading.
                                    channelOffset = -(Int32)Math.Round(readbackData[i]);
                                }
                            }
                            else
                            {
                                // Reset offset
                                if (testData3[i].testConditionName.Contains("Cal Signal"))
                                {
                                    // The offset is cleared at the start of each channel. Without
                                    // this, the first ADC read of channel 2 would use channel 1's
                                    // correction.
                                    channelOffset = 0;
                                }
                                
                                // Each call rewrites MISC_CONTROL with this row's setting.
                                readbackData[i] = testCalSignals(testData3[i].extChannel, testData3[i].extInputConfig);
                            }

                            // Data Collection
                            //  Perform the data collection required for this test condition and
                            //  store the result in the class-instance variable, testData.
                            //  Here we log the results to the log file. In general this only a debug method.

                            logString = string.Format("  ** Raw ADC Data: {0}", readbackData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                            testData = readbackData[i];

                            //---------------------------------------------------------------
                            // Compare to the limits
                            //
                            //---------------------------------------------------------------
                            if (!CompareDatumToLimits(dataIndex, testData, testData3[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;


                            //---------------------------------------------------------------
                            // Display the result
                            //
                            //---------------------------------------------------------------
                            CheckFlagsAndPause(dataIndex,
                                                testData,
                                                testData3[i].testConditionName,
                                                out hintShown,
                                                out retestFlag,
                                                out dataAllPass);
                        }
                        //---------------------------------------------------------------
                        // This while repeats data collection and testData display until the
                        // user passes and does no hints are to be shown at the next 
                        // (and future) test points.                                              
                        //---------------------------------------------------------------
                        while (hintShown);

                        //---------------------------------------------------------------
                        // Store the result: for self-test, this is a single datum
                        // for the collection of datums for the current test step.
                        // The corresponding tests are run in an automated loop,
                        // so we have array containing all datums
                        // Hint data is not added to the temporary array. (It is
                        // used up earlier in the method.) If the base class
                        // methods are used, hint data for a given result is
                        // ignored.
                        //---------------------------------------------------------------
                        AddTestResult(dataIndex, testData, testData3[i].testConditionName);

                        base.IncrementProgress();
                    }// if (!retestFlag)
                }// for-loop

                // Check abort flag
                if (base.AbortRequested)
                    outcome = PrimaryOutcome.Inconclusive;


                // Purging the log
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();

            } // do
            
            //---------------------------------------------------------------
            // This while loop is the EXIT of the repetition loop.
            // If all data has passed and limits, the code stops here.
            // If a 'hard fail' limit has been exceeded, the code also 
            // exits here.
            //---------------------------------------------------------------
            while (retestFlag);


            //---------------------------------------------------------------
            // Do any cleanup necessary
            //---------------------------------------------------------------

            // Restore any latches changed in setup
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcome;
        } // UserRun()

        //---------------------------------------------------------------
        // local code
        //---------------------------------------------------------------
        private void initTestSetup()
        {
            // Init FPGA values. Default is in MID_SW_USER_DEF, but set anyway.
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_EXT1_SCALE", (uint)0x8000);
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_EXT1_OFFSET", (uint)0x0000);
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_EXT2_SCALE", (uint)0x8000);
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_EXT2_OFFSET", (uint)0x0000);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: MISC_CONTROL", (uint)0x00005392);
        }

        /// <summary>
        /// This reads the EXTn_MOD_P node after routing the cal source through MISC_CONTROL. The
        /// double config is cast to uint for the write.
        /// </summary>
        private double testCalSignals(int channel, double config)
        {
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: MISC_CONTROL", (uint)config);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, string.Format("  Testing Ch.{0} with 'MID: MISC_CONTROL' setting: 0x{1:X4}", channel, Convert.ToInt32(config)));
            // The 250 ms wait lets the routed signal settle before the ABUS read.
            MiscUtils.sleep(250);

            // Read the ext current mod + node of the channel
            var result = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: EXT" + channel + "_MOD_P", 256);

            return result;
        }

        /// <summary>
        /// Writes the offset DAC for this channel, then returns the mean of 10 signed 16-bit
        /// cal-data reads.
        /// </summary>
        private double readAdc(int channel, int offset)
        {
            // Read ADC ext raw cal data of the channel
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, string.Format("  Reading the EXT{0}_CAL_DATA...", channel));
                
            // correct for negative data in upper portion of uint (if offset < 0, offset += 65536)
            if (offset < 0) offset += 65536;

            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_EXT" + channel + "_OFFSET", (uint)offset);
            double runningTotal = 0;
            // The average of 10 reads smooths out read noise. The divisor of 10 must match the
            // loop count.
            for (int count = 0; count < 10; count++)
            {
                MiscUtils.sleep(1);
                // Values of 32768 and above are negative in 16-bit two's complement. For example,
                // 65535 becomes -1.
                int returnedValue = (int)((EsgCompatibleDutBase)Dut).LatchRead("DAC: V6_EXT" + channel + "_CAL_DATA");
                            
                // adjust data if 16 bit twos complement is necessary
                if (returnedValue >= 32768)
                    returnedValue = returnedValue - 65536;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, string.Format("     {0}:   {1}", count, returnedValue));
                            
                runningTotal = runningTotal + returnedValue;
            }

            double result = runningTotal / 10;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, "  Average cal data is " + result);

            return result;
        }

        #endregion // User setup, cleanup, and run methods


        
    } // class MbExtModInputs

}
