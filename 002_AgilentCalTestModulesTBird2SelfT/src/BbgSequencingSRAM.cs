/*
 * Runs a two-part self-test of the baseband IF generator's SRAM, a data bus check and an address
 * bus check, each reported as a datum of 1 for pass or 0 for fail and compared against limits. The
 * data bus check sends two fixed patterns to address 0 and runs data-line diagnostics if either
 * fails. The address bus check first clears every address in addressBits, then writes an all-ones
 * block to each address in turn, reads every listed address back to see that only that one
 * changed, and clears it again. UserRun drives conditions, repeats and aborts, and shares a
 * progress bar with testAddressBus.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(206, "Baseband IF Gen Sequencing SRAM Test")]
    class BbgSequencingSRAM : TBird2SelfTestBase
    {
        
        //latch control variables
        static string[] latchList = new string[] { };
        /// <summary>
        /// latchList is empty, so latchValues has length zero and the latch save and recall calls
        /// get empty arrays.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// A 128-byte pattern that testDataBus passes whole to TestSram at address 0.
        /// </summary>
        byte[] mWalking1Bytes = new byte[] 
        { 0x01, 0x00, 0x00, 0x00, 0x08, 0x00, 0x00, 0x00, 
          0x02, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 
          0x04, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00, 
          0x08, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 
          
          0x10, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x00, 
          0x20, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0x00, 
          0x40, 0x00, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 
          0x80, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x00, 
          
          0x00, 0x01, 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x02, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x04, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x08, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 
          
          0x00, 0x10, 0x80, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x20, 0x40, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x40, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00, 
          0x00, 0x80, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// A second 128-byte pattern, sent to address 0 right after mWalking1Bytes.
        /// </summary>
        byte[] mWalking0Bytes = new byte[] 
        {
          0xFE, 0xFF, 0xFF, 0xFF, 0x07, 0x00, 0x00, 0x00,
          0xFD, 0xFF, 0xFF, 0xFF, 0x0B, 0x00, 0x00, 0x00,
          0xFB, 0xFF, 0xFF, 0xFF, 0x0D, 0x00, 0x00, 0x00,
          0xF7, 0xFF, 0xFF, 0xFF, 0x0E, 0x00, 0x00, 0x00,
          
          0xEF, 0xFF, 0xFF, 0x7F, 0x0F, 0x00, 0x00, 0x00,
          0xDF, 0xFF, 0xFF, 0xBF, 0x0F, 0x00, 0x00, 0x00,
          0xBF, 0xFF, 0xFF, 0xDF, 0x0F, 0x00, 0x00, 0x00,
          0x7F, 0xFF, 0xFF, 0xEF, 0x0F, 0x00, 0x00, 0x00,
          
          0xFF, 0xFE, 0xFF, 0xF7, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0xFD, 0xFF, 0xFB, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0xFB, 0xFF, 0xFD, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0xF7, 0xFF, 0xFE, 0x0F, 0x00, 0x00, 0x00,

          0xFF, 0xEF, 0x7F, 0xFF, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0xDF, 0xBF, 0xFF, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0xBF, 0xDF, 0xFF, 0x0F, 0x00, 0x00, 0x00,
          0xFF, 0x7F, 0xEF, 0xFF, 0x0F, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// 32 zero bytes, used as the cleared state of every address in the address test and as the
        /// second diagnostic pattern; reads compared against it request 32 / 8 = 4 units.
        /// </summary>
        byte[] diagBytes_0 = new byte[32];

        /// <summary>
        /// 32 bytes made of one 8-byte group repeated four times; written to each address under
        /// test and expected back from a read of 32 / 8 = 4 units.
        /// </summary>
        byte[] diagBytes_F = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0x00, 0x00, 0x00, 
                                          0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0x00, 0x00, 0x00, 
                                          0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0x00, 0x00, 0x00,
                                          0xFF, 0xFF, 0xFF, 0xFF, 0x0F, 0x00, 0x00, 0x00 };
           
        /// <summary>
        /// 20 addresses: 0, then one entry for each single bit from bit 2 (0x0004) to bit 19
        /// (0x080000), then 0x0FFFFC with all of those bits set; a write that also lands at another
        /// listed address shows up when CheckAddressResults reads that address.
        /// </summary>
        int[] addressBits = new int[] {  0,
                                             0x0004, 0x0008, 0x0010, 0x0020, 
                                             0x0040, 0x0080, 0x0100, 0x0200, 
                                             0x0400, 0x0800, 0x1000, 0x2000, 
                                             0x4000, 0x8000, 
                                             0x010000, 0x020000, 0x040000, 0x080000,
                                             0x0FFFFC};

        // Use this struct to hold measurment variables and values
        public struct testParams
        {
            /// <summary>
            /// UserRun runs testDataBus for a name containing "Data" and testAddressBus for any
            /// other name.
            /// </summary>
            public string testConditionName;
            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        public BbgSequencingSRAM(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Needed by class factory.
        /// </summary>
        public BbgSequencingSRAM()
        {
        }

        protected override void UserSetup()
        {
            //put code here that you want to run before your measurement code executes
            base.UserSetup();

        }

        protected override void UserCleanup()
        {
            //put code here that you want to run after your measurement code executes
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] passparameters)
        {
            // Called before any other SelfTestUtils call in this method.
            InitSelfTestUtils();

            //measurement specific variables
            bool abort = false;
            bool logAnyway = false;
            bool doTestAgain = false;

            // Holds 1 for a passed bus check and 0 for a failed one when it reaches the limit
            // comparison.
            double mesResults = 0;
            double mesResults2 = -99999;
            double[] values = new double[2];
            int idx = 0;

            int opNum = OperationNumber;

            //Make sure the front panel displays what we expect for having completed this operation
            base.SetProgressBarTotalSteps(3 + addressBits.Length);

            //Save the current latch settings
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testCondsArray = new testParams[]{ 
                                                             new testParams("Data Bus Test"), 
                                                             new testParams("Address Bus Test") 
                                                           };

            string message;
            PrimaryOutcome algorithmResult;

            // Read once and only logged; the limit check in this test is not given the
            // temperature.
            double currentBoardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            message = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", currentBoardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

            // Reruns both conditions while CheckFlagsAndPause sets doTestAgain, resetting the
            // result to Pass at the start of each pass.
            do
            {

                ((TBirdDutBase)Dut).CheckInstErrors();

                //set default pass
                algorithmResult = PrimaryOutcome.Pass;

                doTestAgain = false;

                //Measurement with the Abort button capability
                for (int tc = 0; tc < testCondsArray.Length; tc++)
                {
                    // Once doTestAgain is set or an abort is requested, the remaining conditions
                    // are skipped.
                    if (doTestAgain == false && !(this.AbortRequested))
                    {
                        idx = tc;
                        
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        message = string.Format("Test Condition: {0}", testCondsArray[tc].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                        // Each repeat runs the whole bus check again; the loop ends when logAnyway
                        // is cleared or an abort is requested.
                        do
                        {
                            if (testCondsArray[tc].testConditionName.Contains("Data"))
                            {
                                //test data bus
                                mesResults2 = (testDataBus()) ? 1 : 0;
                            }
                            else
                            {
                                //test address bus
                                mesResults2 = (testAddressBus()) ? 1 : 0;
                            }
                            //place measurement results in proper variable
                            mesResults = mesResults2;

                            // The 1 or 0 is checked against the limits for datum idx, and any
                            // failure marks the whole pass Fail.
                            if (CompareDatumToLimits(idx, mesResults, testCondsArray[tc].testConditionName) == false)
                            {
                                // Set flag if this datum failed
                                algorithmResult = PrimaryOutcome.Fail;
                            }

                            //Pause if flag is set for this datum
                            CheckFlagsAndPause(idx, mesResults, testCondsArray[tc].testConditionName, out logAnyway, out doTestAgain, out abort);

                        } while (logAnyway && !this.AbortRequested);

                        // An aborted condition records no result, though the progress bar still
                        // advances below.
                        if (!this.AbortRequested)
                        {
                            //Add datum to test results
                            AddTestResult(idx, mesResults, testCondsArray[tc].testConditionName);
                        }

                        this.IncrementProgress();
                    }
                }

                //Was a manual abort sent
                if (this.AbortRequested == true)
                {
                    // An abort replaces Pass or Fail as the outcome of this pass.
                    algorithmResult = PrimaryOutcome.Aborted;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();

            }// end do
            while (doTestAgain);

            //Recall the original latch settings
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return algorithmResult;

        }//End UserRun

        /// <summary>
        /// procedure to test the 32bit data bus to the LUT SRAM in the BBG
        /// using walking one and zero data patterns sent to address 0
        /// </summary>
        /// <returns>pass - boolean result of test</returns>
        bool testDataBus()
        {
            bool pass = true;
            int startAddress =  0;

            // The &= lets the second pattern run even when the first one failed, so both patterns
            // are always tried.
            pass &= SelfTestUtils.TestSram(startAddress, mWalking1Bytes);
            pass &= SelfTestUtils.TestSram(startAddress, mWalking0Bytes);

            // Diagnostics run only after a failure, with the all-ones block first and then zeros,
            // at the same address 0; pass is not changed by them.
            if (!pass)
            {
                string message = string.Format("  Problem with Data Bus....  Attempting to diagnose data lines.");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);
                SelfTestUtils.DiagnoseSramDataLines(startAddress, diagBytes_F);
                SelfTestUtils.DiagnoseSramDataLines(startAddress, diagBytes_0);
            }

            return pass;
        }

        /// <summary>
        /// Name: testAddressBus
        /// Set every tested SRAM address to all 0's, then write all 1's to each tested address
        /// in turn and check that only that address holds 1's.
        /// </summary>
        bool testAddressBus()
        {
            bool pass = true;

            //First set every SRAM address to zeros
            string message = string.Format("  Setting all address locations to 0's.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);
            // Clearing comes first because CheckAddressResults expects zeros at every listed
            // address except the one under test.
            pass &= SetAllZeros();
            // The single progress step for the clear, counted in the total UserRun set.
            this.IncrementProgress();

            // If any address could not be cleared, the per-address checks and their 20 progress
            // steps are skipped.
            if (!pass)
            {
                return pass;
            }

            // An abort ends the loop before the next address, and pass keeps whatever the earlier
            // addresses produced.
            for (int x = 0; x < addressBits.Length && !this.AbortRequested; x++)
            {
                message = string.Format("  \n---------------------------------------");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                // X5 pads to at least five hex digits, so 0x0004 logs as 00004 and 0x0FFFFC as
                // FFFFC.
                message = string.Format("  Setting address 0x{0:X5} to all F's", addressBits[x]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                // The write is not checked here; CheckAddressResults reads it back along with
                // every other listed address.
                SelfTestUtils.WriteSram(addressBits[x], diagBytes_F);
                pass &= CheckAddressResults(addressBits[x]);

                message = string.Format("  Re-Setting address 0x{0:X5} to all 0's", addressBits[x]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                // Restores zeros so the next address again starts with exactly one all-ones
                // address; without this, later checks would see earlier addresses still set. This
                // write is not read back.
                SelfTestUtils.WriteSram(addressBits[x], diagBytes_0);

                this.IncrementProgress();
            }

            return pass;
        }

        /// <summary>
        /// Name: SetAllZeros
        /// </summary>
        bool SetAllZeros()
        {
            bool pass = true;
            string message;
            int startAddress;
            byte[] receiveBytes;
            string outString = string.Empty;

            // Visits every listed address and clears each one with TestSram.
            foreach (int addr in addressBits)
            {   
                startAddress = addr;

                // Set each address to all 0's
                pass &= SelfTestUtils.TestSram(startAddress, diagBytes_0);

                // pass is cumulative, so after the first failing address this block also runs for
                // every later address, even ones that cleared correctly.
                if (!pass)
                {
                    message = string.Format("  Problem setting address {0} to all 0's.", startAddress);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                    // Five extra reads made only for the log; they never change pass.
                    for (int tryAgain = 0; tryAgain < 5; tryAgain++)
                    {
                        message = string.Format("  Re-reading address {0}.", startAddress);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                        // Reads 32 / 8 = 4 units back for comparison with the 32-byte zero block.
                        receiveBytes = SelfTestUtils.ReadSram(startAddress, (diagBytes_0.Length / 8));

                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_0, receiveBytes))
                        {
                            // X9 pads to nine hex digits, so address 0x0004 logs as 000000004.
                            message = string.Format("  Problem with re-read of bytes at address -> 0x{0:X9}", startAddress);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            // Builds hyphen-separated hex, so bytes 0x0F then 0x00 give "0F-00".
                            outString = string.Empty;
                            for (int i = 0; i < receiveBytes.Length; i++)
                            {
                                outString += receiveBytes[i].ToString("X2");
                                if (i < receiveBytes.Length - 1)
                                {
                                    outString += "-";
                                }
                            } // end for i

                            message = string.Format("  ** FAILING BYTES: {0}\n", outString);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                        }
                    }

                    // Diagnostics run at the address being cleared, with ones first and then
                    // zeros; pass is not changed by them.
                    message = string.Format("  Problem with SRAM Bus....  Attempting to diagnose.");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);
                    SelfTestUtils.DiagnoseSramDataLines(startAddress, diagBytes_F);
                    SelfTestUtils.DiagnoseSramDataLines(startAddress, diagBytes_0);
                }
            }

            // False if any listed address failed its clear.
            return pass;
        }

        /// <summary>
        /// Name: CheckAddressResults
        /// Description: Used to test if only a given address contains all 1's and
        /// all other addresses contain all 0's
        /// </summary>
        bool CheckAddressResults(int addressToCheck)
        {
            bool pass = true;
            string message = "";
            int startAddress;
            byte[] receiveBytes;
            string outString = string.Empty;

            // Reads every listed address even after a mismatch, so the log shows each affected
            // address.
            foreach (int addr in addressBits)
            {
                startAddress = addr;

                // After an abort the remaining reads are skipped and pass keeps its current value.
                if (!this.AbortRequested)
                {
                    // The address just written must read all ones, and every other listed address
                    // must still read zeros.
                    if (startAddress == addressToCheck)
                    {
                        message = string.Format("  Reading bytes from SRAM address: 0x{0:X5}", startAddress);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                        // Reads 32 / 8 = 4 units to compare with the 32-byte all-ones block.
                        receiveBytes = SelfTestUtils.ReadSram(startAddress, (diagBytes_F.Length / 8));

                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_F, receiveBytes))
                        {
                            // The first read alone decides failure; the retries below only log.
                            pass = false;

                            message = string.Format("  Problem setting address {0} to all 1's.", startAddress);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            outString = string.Empty;
                            for (int i = 0; i < receiveBytes.Length; i++)
                            {
                                outString += receiveBytes[i].ToString("X2");
                                if (i < receiveBytes.Length - 1)
                                {
                                    outString += "-";
                                }
                            } // end for i

                            message = string.Format("  ** FAILING BYTES: {0}\n", outString);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            // Five rereads for the log; a later matching read does not set pass
                            // back to true.
                            for (int tryAgain = 0; tryAgain < 5; tryAgain++)
                            {
                                message = string.Format("  Re-reading address {0}.", startAddress);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                receiveBytes = SelfTestUtils.ReadSram(startAddress, (diagBytes_F.Length / 8));

                                if (!SelfTestUtils.ByteArrayCompare(diagBytes_F, receiveBytes))
                                {
                                    message = string.Format("  Problem with re-read of bytes at address -> 0x{0:X9}", startAddress);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                    outString = string.Empty;
                                    for (int i = 0; i < receiveBytes.Length; i++)
                                    {
                                        outString += receiveBytes[i].ToString("X2");
                                        if (i < receiveBytes.Length - 1)
                                        {
                                            outString += "-";
                                        }
                                    } // end for i

                                    message = string.Format("  ** FAILING BYTES: {0}\n", outString);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                }
                            }
                        }
                        
                    }
                    else
                    {
                        message = string.Format("  Reading bytes from SRAM address: 0x{0:X5}", startAddress);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                        // Reads 4 units, the length of the zero block divided by 8.
                        receiveBytes = SelfTestUtils.ReadSram(startAddress, (diagBytes_0.Length / 8));

                        // A mismatch at this other address still fails the check made for
                        // addressToCheck.
                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_0, receiveBytes))
                        {
                            pass = false;

                            message = string.Format("  Problem setting address {0} to all 0's.", startAddress);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            outString = string.Empty;
                            for (int i = 0; i < receiveBytes.Length; i++)
                            {
                                outString += receiveBytes[i].ToString("X2");
                                if (i < receiveBytes.Length - 1)
                                {
                                    outString += "-";
                                }
                            } // end for i

                            message = string.Format("  ** FAILING BYTES: {0}\n", outString);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            // As above, rereads only add log lines and do not change pass.
                            for (int tryAgain = 0; tryAgain < 5; tryAgain++)
                            {
                                message = string.Format("  Re-reading address {0}.", startAddress);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                receiveBytes = SelfTestUtils.ReadSram(startAddress, (diagBytes_0.Length / 8));

                                if (!SelfTestUtils.ByteArrayCompare(diagBytes_0, receiveBytes))
                                {
                                    message = string.Format("  Problem with re-read of bytes at address -> 0x{0:X9}", startAddress);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                    outString = string.Empty;
                                    for (int i = 0; i < receiveBytes.Length; i++)
                                    {
                                        outString += receiveBytes[i].ToString("X2");
                                        if (i < receiveBytes.Length - 1)
                                        {
                                            outString += "-";
                                        }
                                    } // end for i

                                    message = string.Format("  ** FAILING BYTES: {0}\n", outString);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                                }
                            }
                        }
                    }
                 
                }

            }

            // True only if every address read before any abort matched its expected block on the
            // first read.
            return pass;
        }
    }//End Class
}
