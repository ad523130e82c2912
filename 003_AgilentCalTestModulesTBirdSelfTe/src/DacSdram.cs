namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements {
    using System.ComponentModel;
    using System;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Etms.DutDrivers.SS;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

    /// <summary>
    /// This class contains the self-test for the DAC SDRAM.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(505, "DAC SRAM Memory Test", OperationTypeEnum.Read, OperationRecoverTypeEnum.Standard)]
    internal class DacSdram : TBirdSelfTestBase
    {
        #region Constructors

        /// <summary>
        /// Create an instance of this class with specified containter.
        /// </summary>
        /// <param name="container"> It is the IContainer that contains the DutInstrument. </param>
        public DacSdram(System.ComponentModel.IContainer container) : base(container) { }

        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        public DacSdram()
        {
        }
        #endregion

        /// <summary>
        /// User defined setup method
        /// It is called when AbstractSelfTest_Scpi.Setup method is called.
        /// </summary>
        protected override void UserSetup()
        {
            // Runs before the mode query so base setup completes first.
            base.UserSetup();

            // check that fpga is in NORM, if not go to NORM
            Dut.WriteDevice(":INST?");
            // Remembered so that UserCleanup can put back a non-NORM mode afterwards.
            instMode = Dut.ReadDevice();
            string msg = string.Format("Current Instrument Mode is " + instMode);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msg);
            // The memory test is run in NORM mode; any other mode is switched and released before
            // the test.
            if (instMode != "NORM")
            {
                Dut.WriteDevice(":INST NORM");
                msg = string.Format("Setting the Instrument Mode to NORM\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msg);                
                Dut.WriteDevice("DIAG:INST:MODE:REL");
                // Waits for the mode change to finish before the run starts.
                Dut.OperationComplete();
            }
            
        }

        /// <summary>
        /// Backup of one block of memory, sized numRows/4 by 9 words; it is rebuilt on each call of
        /// BackupData.
        /// </summary>
        private uint[,] mOrigData;
        private string instMode = "NORM";

        #region Self-Test Latch Settings
      
        /// <summary>An array of strings containing the hardware setting latches needed by this self-test.</summary>
        static private string[] latchList = new string[] {
            "DAC: V6_SRAM_START_WORD",
            "DAC: V6_SRAM_STOP_WORD",
            "DAC: V6_SRAM_MODE",
            };

        /// <summary>An array of uints containing the predefined values of hardware latches, for this self-test to run.</summary>
        static private uint[] latchValues = new uint[latchList.Length];

        #endregion

        /// <summary>
        /// The User Run method of the TBird self-test Instrument is the main entry point of the TBird self-test Instrument.
        /// Instructions for running a DAC of the DAC SDRAM test are contained herein.
        /// </summary>
        /// <param name="passParameters"> An array of parameters which may be passed into the UserRun method. </param>
        /// <returns> A CalTest PrimaryOutcome is returned to indicate the success of the measurement. </returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            //local var
			bool bTempBool = false;
            bool bRetestIt = false;
            bool bAbortTest = false;
            double dMeasVal = -99999d;
            int arrayIdx = 0;
            int ith_operation = OperationNumber;
            PrimaryOutcome genPassStatus;
            string msgString;

            //Track test progress            
			base.SetProgressBarTotalSteps(1);

            // Save the hardware latch settings, if any
            SelfTestUtils.SaveLatches(latchList, latchValues);

            
            // A single condition, but it follows the same retest/abort loop as the other
            // self-tests.
            do
            {
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();
                genPassStatus = PrimaryOutcome.Pass;
                bAbortTest = false;

                // Continue loop only if user has not already cancelled the measurement
                arrayIdx = 0;
                if (!bAbortTest && !AbortRequested)
                {
                    string testName = "List Memory SRAM Check";

                    //Retest the test point if the datum is out of limit
                    //taking measurement
                    do
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);                    
                        msgString = string.Format("Test Condition: {0}", testName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msgString);                     

                        // Pass is 1 and fail is 0, matching the limit table.
                        dMeasVal = TestSdramAll() ? 1 : 0;                        

                        if (!CompareDatumToLimits(arrayIdx, dMeasVal, testName))
                            genPassStatus = PrimaryOutcome.Inconclusive;

                        CheckFlagsAndPause(arrayIdx, dMeasVal, testName, out bTempBool, out bAbortTest, out bRetestIt);
                    } while (bTempBool);

                    AddTestResult(arrayIdx, dMeasVal, testName);

                    //Increment the progress bar
                    base.IncrementProgress();
                } // if not aborted

                if (AbortRequested)
                    genPassStatus = PrimaryOutcome.Cancelled;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, System.Environment.NewLine);
                ((TBirdDutBase)(this.Dut)).CheckInstErrors();

                //check if the overall port passes return ...aborttest
                //	In the case of a "retest me", it will still return the aborttest flag because the latter action is not controlled by the algorithm logic
            } while (bAbortTest);

            // Recall the hardware latch settings, if any
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return genPassStatus;
        }

        /// <summary>
        /// This method does some cleanup for the DutInstrument after the UserRun method is completed.
        /// Any intialization or setup that occurs in the UserSetup method that needs clea is put here.
        ///	This method should also be implemented by a user to perform some DutInstrument specific cleanup.
        /// This feature of DutInstrument is not really used as the Element.Cleanup method is called more often.
        /// </summary>
        protected override void UserCleanup()
        {
            // Only undoes a switch that UserSetup made; the 2 s sleep gives the mode change time
            // before the completion check.
            if (instMode != "NORM")
            {
                Dut.WriteDevice(":INST " + instMode);
                string msg = string.Format("\nSetting the Instrument Mode back to " + instMode);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EnormousDebug, msg);                
                Dut.WriteDevice("DIAG:INST:MODE:REL");
                MiscUtils.sleep(2000);
                Dut.OperationComplete();
            }
            base.UserCleanup();
        }

        /// <summary>
        /// Tests two separate blocks of 20 rows, at 0 and at 1000. The &amp;= runs both blocks even
        /// if the first fails.
        /// </summary>
        private bool TestSdramAll()
        {
            int count = 20;
            bool ret;
			ret = TestSdram(0, count );
            ret &= TestSdram(1000, count);
            return ret;
        }

        /// <summary>
        /// The original contents are saved first and written back afterwards, so the pattern test
        /// does not leave the memory altered.
        /// </summary>
        private bool TestSdram(int startRow, int numRows)
        {
            BackupData(startRow, numRows);
            bool ret = FixedPatternTest(startRow, numRows);
            RestoreData(startRow, numRows);
            return ret;
        }

        /// <summary>
        /// Writes the repeating pattern in groups of 9 words per 4 rows, then reads each group back
        /// and compares it. Rows are handled in fours, so numRows below 4 tests nothing; 20 gives 5
        /// groups and 45 words.
        /// </summary>
        private bool FixedPatternTest(int startRow, int numRows)
        {
            uint[] data = new uint[] { 
                0xFFFFFFFF,
                0x00000000,
                0xFFFF0000,
                0x0000FFFF,
                0xFF00FF00,
                0x00FF00FF,
                0xF0F0F0F0,
                0x0F0F0F0F,
                0xCCCCCCCC,
                0x33333333,
                0xAAAAAAAA,
                0x55555555};
            int uIndex;
            bool testSuccess = true;
            // set the memory starting address
            Dut.LatchWrite("DAC: V6_SRAM_START_WORD", (double)startRow);
            // The index is reset before both the write and the readback so the two passes walk the
            // pattern in the same order; 45 words wrap through the 12 patterns.
            uIndex = 0;
            // Mode 10 is the write mode here; each value written goes to the next word after
            // START_WORD.
            Dut.LatchWrite("DAC: V6_SRAM_MODE", 10d);
            // write data into list memory
            for (int i = 0; i < numRows / 4; i++) 
            {
                for (int j = 0; j < 9; j++) 
                {
                    Dut.WriteDevice(":DIAG:CPU:REG:SEL \"DAC: V6_SRAM\"");
                    Dut.WriteDevice(":DIAG:REG:VAL 0, " + data[uIndex]);
                    uIndex = (uIndex + 1) % data.Length;
                }
            }
            // Start readback test.
            Dut.LatchWrite("DAC: V6_SRAM_MODE", 0);
            uIndex = 0;
            // read back data
            for (int i = 0; i < numRows / 4; i++) 
            {
                // Each readback covers rows startRow+4i to startRow+4i+4, for example rows 4 to 8
                // when i is 1 and startRow is 0.
                Dut.LatchWrite("DAC: V6_SRAM_START_WORD", (double)(startRow + 4 * i));
                Dut.LatchWrite("DAC: V6_SRAM_STOP_WORD", (double)(startRow + 4 * i + 4));
                Dut.LatchWrite("DAC: V6_SRAM_MODE", 9d);
                int readStatus;
                // Waits until status bit 1 (value 2) is set. This has no timeout, so if the bit
                // never sets the test hangs.
                do
                {
                    readStatus = (int)Dut.LatchRead("DAC: V6_SRAM_STATUS");
                } while ( ((readStatus & 2) != 2));
                
                // Mode is cleared before the 9 words of the fetched group are read.
                Dut.LatchWrite("DAC: V6_SRAM_MODE", 0d);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("For rows {0} to {1}:",
                    (startRow + 4 * i), (startRow + 4 * i + 3)));
                for (int j = 0; j < 9; j++) 
                {
                    Dut.WriteDevice(":DIAG:CPU:REG:SEL \"DAC: V6_SRAM\"");
                    Dut.WriteDevice(":DIAG:REG:VAL? " + j);
                    uint regVal = Convert.ToUInt32(Dut.ReadDevice());
                    string resultString = string.Format("    {0}: Wrote 0x{1:X8} --- Read 0x{2:X8}", j, data[uIndex], regVal);
                    // Compare data read back with data written.
                    if (data[uIndex] != regVal) 
                    {
                        resultString += "    FAIL";
                        testSuccess = false;
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, resultString);
                    uIndex = (uIndex + 1) % data.Length;
                }
            }
            return testSuccess;
        }

        private void BackupData(int startRow, int numRows)
        {
            // The same group layout as the pattern test, so RestoreData can write back word for
            // word.
            mOrigData = new uint[numRows / 4, 9];
            for (int i = 0; i < numRows / 4; i++) 
            {
                Dut.LatchWrite("DAC: V6_SRAM_START_WORD", (double)(startRow + 4 * i));
                Dut.LatchWrite("DAC: V6_SRAM_STOP_WORD", (double)(startRow + 4 * i + 4));
                Dut.LatchWrite("DAC: V6_SRAM_MODE", 9d);
                int readStatus;
                do
                {
                    readStatus = (int)Dut.LatchRead("DAC: V6_SRAM_STATUS");
                } while ( ((readStatus & 2) != 2));
                
                Dut.LatchWrite("DAC: V6_SRAM_MODE", 0);
                for (int j = 0; j < 9; j++) 
                {
                    Dut.WriteDevice(":DIAG:CPU:REG:SEL \"DAC: V6_SRAM\"");
                    Dut.WriteDevice(":DIAG:REG:VAL? " + j);
                    mOrigData[i,j] = Convert.ToUInt32(Dut.ReadDevice());
                }
            }
        }

        private void RestoreData(int startRow, int numRows)
        {
            // Restores in one sequential write stream from startRow, in the same mode 10 used by
            // the pattern write.
            Dut.LatchWrite("DAC: V6_SRAM_START_WORD", (double)startRow);
            Dut.LatchWrite("DAC: V6_SRAM_MODE", 10d);
            for (int i = 0; i < numRows / 4; i++) 
            {
                for (int j = 0; j < 9; j++) 
                {
                    Dut.WriteDevice(":DIAG:CPU:REG:SEL \"DAC: V6_SRAM\"");
                    Dut.WriteDevice(":DIAG:REG:VAL 0, " + mOrigData[i,j]);
                }
            }
            // Leaves the memory in mode 0 once the contents are back.
            Dut.LatchWrite("DAC: V6_SRAM_MODE", 0);
        }
    }
}
