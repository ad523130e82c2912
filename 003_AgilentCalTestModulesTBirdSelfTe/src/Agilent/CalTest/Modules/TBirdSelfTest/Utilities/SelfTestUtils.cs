/*
 * Static helpers that run self-test steps through one shared device driver. They write and read
 * named latches, send command strings, read analog bus voltages and write pass/fail lines to the
 * log. Dut must be assigned first, because every method reaches the instrument through the private
 * sDut field that its setter fills. The latch, SPI and rear-panel tests each write a pattern, read
 * it back and log both values in hex. After a bad rear-panel bus, DiagnoseRpDataLines calls
 * ReportBadRpDataInfo for each bit that reads as 1 to print its pins and connectors. The rest set
 * band switches, sweep tuning DACs, turn sensor voltages into temperatures and poll the reference
 * lock status.
 */
using System;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Utilities
{
    static partial class SelfTestUtils
    {
        /// <summary>
        /// Picks the ADC SPI path that TestSpiInterface drives: DET uses the "MID: DET" latch
        /// prefix with the LB and HB detector data readbacks, while EXT uses the "DAC: EXT" prefix
        /// with the EXT1 and EXT2 raw data readbacks.
        /// </summary>
        public enum AdcSpiBus {DET,EXT};
        /// <summary>
        /// ReadDetectorVoltage maps Low to the "LBM:" latch prefix and High to the "HBD:" prefix.
        /// </summary>
        public enum DetectorBand {Low,High};
        /// <summary>
        /// SetModScale turns Low, Mid and High into band codes 0, 2 and 5 for the V6_FW_MOD_BAND
        /// latch.
        /// </summary>
        public enum ModulatorBand {Low,Mid,High};
        /// <summary>
        /// Write-only; it stores the driver in sDut. The other methods use sDut without a null
        /// check, so assign it before calling any of them.
        /// </summary>
        static public TBirdDutDriver Dut
        {
            set
            {
                sDut = value;
            }
        }
        /// <summary>
        /// Shared by every caller of this static class; assigning Dut again swaps the driver for
        /// all later calls.
        /// </summary>
        static private TBirdDutDriver sDut;

        /// <summary>
        /// Reads each named latch in list order into the same index of latchValues, so latchValues
        /// must be at least as long as latchList. RecallLatches takes the same pair of arrays to
        /// write the values back.
        /// </summary>
        static public void SaveLatches(string[] latchList, uint[] latchValues)
        {
            for(int i=0;i<latchList.Length;i++) 
            {
                // Convert.ToUInt32 throws if the value LatchRead returns cannot be held as an
                // unsigned 32-bit number, and later latches are then left unread.
                latchValues[i] = System.Convert.ToUInt32(sDut.LatchRead(latchList[i]));
            }
        }

        /// <summary>
        /// Puts back values captured by SaveLatches; both arrays must line up index for index.
        /// </summary>
        static public void RecallLatches(string[] latchList, uint[] latchValues)
        {            
            //Write latches in reverse order as mod08 writes the FW_MUX_MODE last
            for(int i=latchList.Length-1;i>=0;i--) 
            {                
                // With three latches the writes go to index 2, then 1, then 0, so the first name
                // in the list is written last.
                sDut.LatchWrite(latchList[i],latchValues[i]);
            }            
        }

        /// <summary>
        /// Writes 0 to the seven select latches numbered 0 to 6. The loop bound is inclusive, so
        /// changing &lt;= to &lt; would leave number 6 untouched.
        /// </summary>
        static public void RestoreFwOverrideMuxSel()
        {            
            for(int i=0;i<=6;i++)
                sDut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_" + i,0);              
        }

        #region Instrument Testing Routines
        /// <summary>
        /// Returns true only when the readback equals the pattern exactly. numBits only sets how
        /// many hex digits the log shows and does not mask the comparison, so bits above numBits
        /// still count.
        /// </summary>
        static public bool TestLatch(String latchName, uint pattern, int numBits)
        {
            uint readback;
            string msgStr;
            string FormatStr;            

            //Calculate number of hex digits displayed in log file
            int numHexDigits = (int)Math.Ceiling((double)numBits/4d);

            sDut.LatchWrite(latchName, pattern);
            MiscUtils.sleep(50);                    //Allow pattern to settle on bus
            // The readback is taken only after the settle delay and is compared against the full
            // 32-bit pattern.
            readback = System.Convert.ToUInt32(sDut.LatchRead(latchName));
            // The digit count is built into the format string. numBits 10 gives ceil(2.5) = 3 and
            // "{0:X3}", so 0x5 logs as 005; a value with more digits than that still prints in
            // full.
            FormatStr = "  Wrote {0:X" + numHexDigits + "} to \"{1}\" --- Readback {2:X" + numHexDigits + "}";
            msgStr = String.Format(FormatStr, pattern, latchName, readback);
            // A mismatch logs the line with a FAIL suffix and a match logs it plain, both at
            // NORMAL verbosity, so every call leaves one log line.
            if (pattern != readback)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr + "   FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
                return true;
            }            
        }
        #endregion
        //
        //
        static public bool TestSpiInterface(AdcSpiBus spiBus, uint pattern, int numBits)
        {            
            // Starts true and is cleared by any mismatch. The loop does not stop at the first
            // failure, so both readback latches are always read and logged.
            bool bPass = true;
            String testID;
            String msgStr;
            String FormatStr;
            uint readback;
            // Splits the pattern into two bytes for the SPI data latches: 0x1234 gives a low byte
            // of 0x34 and a high byte of 0x12. PatternHigh is shifted but not masked, so for
            // 0x12345 it becomes 0x123.
            uint PatternLow = pattern & 0xFF;
            uint PatternHigh = (pattern >> 8);
            // Holds the two readback latch names for the chosen bus, in the order they are read
            // and logged.
            System.Collections.Generic.List<string> ReadbackLatch = new System.Collections.Generic.List<string>();

            //Calculate number of hex digits displayed in log file
            int numHexDigits = (int)Math.Ceiling((double)numBits/4d);

            // Any value other than DET, EXT included, takes the else branch.
            if (spiBus == AdcSpiBus.DET)
            {
                testID = "MID: DET";
                ReadbackLatch.Add("DAC: V6_LB_DET_DATA");
                ReadbackLatch.Add("DAC: V6_HB_DET_DATA");
            }
            else
            {
                testID = "DAC: EXT";
                ReadbackLatch.Add("DAC: V6_EXT1_RAW_DATA");
                ReadbackLatch.Add("DAC: V6_EXT2_RAW_DATA");
            }
             
            // Both data bytes are written before register 02, so the 0x14 control write comes only
            // after the full value is in place.
            sDut.LatchWrite(testID + "_ADC_SPI_03", PatternHigh);     //Data (upper byte)
            sDut.LatchWrite(testID + "_ADC_SPI_04", PatternLow);      //Data (lower byte)
            sDut.LatchWrite(testID + "_ADC_SPI_02", 0x14); //Data Sample + OE
            
            MiscUtils.sleep(50);                    //Allow pattern to settle on bus

            // Each readback latch is compared with the whole unsplit pattern, so both outputs must
            // return the complete value for the test to pass.
            foreach (string s in ReadbackLatch)
            {
                readback = System.Convert.ToUInt32(sDut.LatchRead(s));
                FormatStr = "  Wrote {0:X" + numHexDigits + "} to \"{1}\" --- Readback {2:X" + numHexDigits + "}";
                msgStr = String.Format(FormatStr, pattern, s, readback);
                if (readback != pattern)
                {                   
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr + "   FAIL");
                    bPass = false;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
                }
            }

            return bPass;
        }
        //
        //
        static public bool CheckRplRev(String latchName)
        {
            // The value goes through UInt32 into a double and is logged in decimal. The method
            // returns true whenever the read converts, so it reports the value rather than judging
            // it; a failed conversion throws instead of returning false.
            double latchData = System.Convert.ToUInt32(sDut.LatchRead(latchName));
            string msgStr = String.Format("  {0} latch value: {1}", latchName, latchData);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
            return true;
        }
        //
        //
        static public bool CheckOptRplRev(String latchName)
        {
            // Converts through Int32 and formats as at least four uppercase hex digits, so 4660
            // logs as 1234. Like CheckRplRev, it returns true whenever the read succeeds.
            long latchData = System.Convert.ToInt32(sDut.LatchRead(latchName));            
            string latchStr = latchData.ToString("X4");
            String msgStr;

            msgStr = String.Format("  {0} latch value: {1}", latchName, latchStr);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
            return true;
        }
        //
        //
        static public String CheckOptRplMode()
        {
            String readbackStr;
            String msgStr;
            // Sends the query and reads the reply at once; the reply string is both logged and
            // returned to the caller as it came back.
            sDut.WriteDevice(":SYST:COMM:SFP:MODE?"); 
            readbackStr = sDut.ReadDevice();
            msgStr = String.Format("Optical Rear Panel Mode: {0}", readbackStr);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
            return readbackStr;
        }
        //
        //
        static public bool TestRpDataBus(long pattern, int numBits)
        {            
            String readbackStr;
            long dataH;
            long dataL;
            long readback;
            String msgStr;
            String FormatStr;

            //Calculate number of hex digits displayed in log file
            int numHexDigits = (int)Math.Ceiling((double)numBits/4d);

            // The pattern is split over two write latches: bits 24 and up, masked to 16 bits, go
            // to the H latch, and the low 24 bits go to the L latch. For 0x1234567890 that writes
            // 0x1234 and 0x567890.
            sDut.LatchWrite("RPL: SFP_RP_FW_DATA_H", (pattern >> 24) & 0xFFFF);
            sDut.LatchWrite("RPL: SFP_RP_FW_DATA_L", pattern & 0xFFFFFF);

            // The readback joins two 32-bit debug latch values as the high value shifted left 32
            // plus the low value; high 0x12 and low 0x34567890 give 0x1234567890.
            dataH = System.Convert.ToUInt32(sDut.LatchRead("DAC: V6_RP_DATA1_DEBUG"));
            dataH <<= 32;
            dataL = System.Convert.ToUInt32(sDut.LatchRead("DAC: V6_RP_DATA0_DEBUG"));
            // Adding acts like a bitwise OR here, because the low value fits in 32 bits and the
            // high value has been shifted clear of them.
            readback = dataH+dataL;
            // One combined latch name is logged for both writes, and numBits sets the width: 40
            // bits gives 10 hex digits.
            FormatStr = "  Wrote {0:X" + numHexDigits + "} to \"RPL: SFP_RP_FW_DATA_DATA\" --- Readback {1:X" + numHexDigits + "}";
            msgStr = String.Format(FormatStr, pattern, readback);
            // The full 64-bit values are compared, and numBits plays no part in the check.
            if (readback != pattern)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr + "   FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, msgStr);
                return true;
            }            

        }
        //
        //
        static public void DiagnoseRpDataLines() 
        {
            // All zeros are written, so any bit that reads back as 1 marks a line whose readback
            // differs from what was written.
            long fsbi_data = 0x0;
            long dataH;
            long dataL;
            long readback;
            String testNum = "";
            String readbackStr;

            // Uses the same split as TestRpDataBus; with zero, both latches get 0.
            sDut.LatchWrite("RPL: SFP_RP_FW_DATA_H", (fsbi_data >> 24) & 0xFFFF);
            sDut.LatchWrite("RPL: SFP_RP_FW_DATA_L", fsbi_data & 0xFFFFFF);

            dataH = System.Convert.ToUInt32(sDut.LatchRead("DAC: V6_RP_DATA1_DEBUG"));
            dataH <<= 32;
            dataL = System.Convert.ToUInt32(sDut.LatchRead("DAC: V6_RP_DATA0_DEBUG"));
            readback = dataH+dataL;
            // Checks bits 0 to 39, the 40 rows of the pin tables in ReportBadRpDataInfo. Each pass
            // tests the lowest bit and then shifts right once; bits above 39 are never looked at.
            for (int bitPos = 0; bitPos <= 39; bitPos++)
            {
                // A set bit logs the heading at VERBOSE and then the pin details at NORMAL through
                // ReportBadRpDataInfo, so the details can show while the heading is hidden.
                if ((readback & 0x1) == 0x1)
                {
                    testNum = String.Format("\n  ** Problem with Rear Panel Data Bus!  Check the following:");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, testNum);        
                    ReportBadRpDataInfo(bitPos);
                }
                else
                {   
                    // Logs the whole remaining shifted readback, not just the tested bit; with an
                    // all-zero readback, every one of the 40 lines prints 0.
                    testNum = String.Format("  Readback[{0}]: {1}",bitPos,readback);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testNum);        
                }
                
                // The shift brings the next higher bit into position 0 for the next pass.
                readback >>= 1;
            }

            return;
        }
        //
        //
        static public void ReportBadRpDataInfo(int dataLine)
        {

            String testNum = "";
            String readbackStr;
            // Row n describes data line n. The four columns print in order as the DAC FPGA pin,
            // DAC connector, RP connector and RP FPGA pin.
            String[,] dataPinMap_P = new String[40,4] {
                   {"A9","J204-F10","J204-A10","AB26"},
                {"B8","J204-C10","J204-F9", "AA24"},
                {"E8","J204-A10","J204-C9", "V22"},
                {"L9","J204-F9" ,"J204-A9",  "W23"},
                {"C9","J204-C9" ,"J204-C8",  "U24"},
                {"C10","J204-C10","J204-A8", "W25"},
                {"F9","J204-C8" ,"J204-F7",  "U20"},
                {"L10","J204-A8","J204-C7",  "T22"},
                {"D11","J204-F7","J204-A7",  "U16"},
                {"H10","J204-C7","J204-F6",  "R22"},
                {"J11","J204-A7","J204-C6",  "T23"},
                {"A11","J204-F6","J204-A6",  "P26"},
                {"D12","J204-C6","J204-F5",  "P25"},
                {"G11","J204-A6","J204-C5",  "P23"},
                {"H12","J204-F5","J204-A5",  "N26"},
                {"B12","J204-C5","J204-F4",  "M20"},
                {"C13","J204-A5","J204-C4",  "P21"},
                {"G12","J204-F4","J204-A4",  "M25"},
                {"K13","J204-C4","J204-F3",  "K23"},
                {"A13","J204-A4","J204-C3",  "M24"},
                {"E13","J204-F3","J204-A3",  "K26"},
                {"G13","J204-C3","J204-F2",  "J21"},
                {"K14","J204-A3","J204-C2",  "L22"},
                {"D14","J204-F2","J204-A2",  "H24"},
                {"F14","J204-C2","J204-F1",  "H19"},
                {"G15","J204-A2","J204-C1",  "J24"},
                {"H15","J204-F1","J204-A1",  "H26"},
                {"A15","J204-C1","J203-F10", "G17"},
                {"D15","J204-A1","J203-C10", "H22"},
                {"F16","J203-F10","J203-A10","G25"},
                {"K16","J203-C10","J203-F9", "F18"},
                {"A16","J203-A10","J203-C9", "G21"},
                {"E16","J203-F9","J203-A9",  "F22"},
                {"H17","J203-C9","J203-F8",  "E20"},
                {"J17","J203-A9","J203-C8",  "E25"},
                {"C17","J203-F8","J203-A8",  "D25"},
                {"E18","J203-C8","J203-F7",  "B21"},
                {"F18","J203-A8","J203-C7",  "D24"},
                {"K18","J203-F7","J203-A7",  "D23"},
                {"B18","J203-C7","J203-F6",  "B20"}
            };
             // Same layout as the P table, for the RP_DATA_N signal of each line. Both tables must
             // keep 40 rows in matching order.
             String[,] dataPinMap_N = new String[40,4] {
                {"A8","J204-E10","J204-B10", "AC26"},
                {"C8","J204-D10","J204-E9",  "AB24"},
                {"E9","J204-B10","J204-D9",  "V23"},
                {"K9","J204-E9","J204-B9",   "W24"},
                {"D9","J204-D9","J204-D8",   "V24"},
                {"D10","J204-B9","J204-B8",  "W26"},
                {"F10","J204-D8","J204-E7",  "U21"},
                {"M10","J204-B8","J204-D7",  "U22"},
                {"E11","J204-E7","J204-B7",  "V16"},
                {"G10","J204-D7","J204-E6",  "R23"},
                {"J10","J204-B7","J204-D6",  "T24"},
                {"B11","J204-E6","J204-B6",  "R26"},
                {"E12","J204-D6","J204-E5",  "R25"},
                {"F11","J204-B6","J204-D5",  "P24"},
                {"J12","J204-E5","J204-B5",  "M26"},
                {"B13","J204-D5","J204-E4",  "L20"},
                {"C12","J204-B5","J204-D4",  "R21"},
                {"H13","J204-E4","J204-B4",  "L25"},
                {"K12","J204-D4","J204-E3",  "J23"},
                {"A14","J204-B4","J204-D3",  "L24"},
                {"F13","J204-E3","J204-B3",  "J26"},
                {"H14","J204-D3","J204-E2",  "H21"},
                {"J14","J204-B3","J204-D2",  "K22"},
                {"C14","J204-E2","J204-B2",  "G24"},
                {"E14","J204-D2","J204-E1",  "G20"},
                {"F15","J204-B2","J204-D1",  "J25"},
                {"J15","J204-E1","J204-B1",  "G26"},
                {"B15","J204-D1","J203-E10", "F17"},
                {"C15","J204-B1","J203-D10", "H23"},
                {"G16","J203-E10","J203-B10","F25"},
                {"L16","J203-D10","J203-E9", "F19"},
                {"B16","J203-B10","J203-D9", "G22"},
                {"D16","J203-E9","J203-B9",  "F23"},
                {"G17","J203-D9","J203-E8",  "E21"},
                {"J16","J203-B9","J203-D8",  "E26"},
                {"B17","J203-E8","J203-B8",  "D26"},
                {"D17","J203-D8","J203-E7",  "B22"},
                {"E17","J203-B8","J203-D7",  "C24"},
                {"K17","J203-E7","J203-B7",  "C23"},
                {"C18","J203-D7","J203-E6",  "A20"}
            };

            // dataLine indexes both tables directly, so a value outside 0 to 39 throws
            // IndexOutOfRangeException before anything is logged.
            testNum = String.Format("       RP_DATA_P({0}):  DAC FPGA Pin[{1}], DAC Connector [{2}], RP Connector [{3}], RP FPGA Pin[{4}]", dataLine, dataPinMap_P[dataLine,0],dataPinMap_P[dataLine,1],dataPinMap_P[dataLine,2],dataPinMap_P[dataLine,3]);
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testNum);        
           // The N line ends in a newline, which sets one bad line's report apart from the next in
           // the log.
           testNum = String.Format("       RP_DATA_N({0}):  DAC FPGA Pin[{1}], DAC Connector [{2}], RP Connector [{3}], RP FPGA Pin[{4}]\n", dataLine, dataPinMap_N[dataLine,0],dataPinMap_N[dataLine,1],dataPinMap_N[dataLine,2],dataPinMap_N[dataLine,3]);
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, testNum);        

        }        
        
        #region Component specific routines
       
        static private string[] sCurrentHermesFpgaImage = new string[2] {"",""};  


        //Reference
        static public void InitReference()
        {
        }
        //
        static public void RefSamplerMode()
        {

            // Sets the selector latch to 1, waits a second, then waits for operation complete
            // before any command string is sent.
            sDut.LatchWrite("REFM: PD_PFD_SELECT", 1);
            Thread.Sleep(1000);
            sDut.OperationComplete();


            // The same command goes out twice, with the second argument 0 and then 1. Each send is
            // followed by an operation-complete wait, so the second starts only after the first
            // finishes.
            string cmdStr = ":DIAG:FMWR:TEST 4004,0,0,\"\"";
            sDut.WriteDevice(cmdStr);

            sDut.OperationComplete();

            String curDirStr = "1";

            cmdStr = ":DIAG:FMWR:TEST 4004," + curDirStr + ",0,\"\"";
            sDut.WriteDevice(cmdStr);

            sDut.OperationComplete();
            Thread.Sleep(1000);

            // Ends with the selector at 2, using the same wait-then-sync pattern as the start.
            sDut.LatchWrite("REFM: PD_PFD_SELECT", 2);
            Thread.Sleep(1000);
            sDut.OperationComplete();          
        }
        //
        //
        static private bool FindOscillationBounds(FindMinMaxIteration findMinMaxIterationObj, double vcoOscThreshold)
        {
            // Sweeps up from 0 in steps of 10 until the reading reaches vcoOscThreshold and keeps
            // that as SettingLowerLimit. It then sweeps down from 255 to find SettingUpperLimit
            // and finally applies the midpoint. It returns false and sets SettingValue to -1 or -2
            // when the upward or downward sweep finds nothing.
            string funcName = "SelfTestUtils.FindOscillationBounds";
            string str;
            bool returnBool = true;

            double nextSettingValue = 0;
            double stepSize = 10;
            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "\nFinding lower bound.");
            // The first pass applies nextSettingValue, which is 0. Later passes apply SettingValue
            // plus stepSize, so the next step is based on SettingValue, not on the previous
            // nextSettingValue.
            findMinMaxIterationObj.SettingValue = 0;

            str = string.Format("{0,-12}{1,-12}", "Setting", "Measurement");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, str);

            do
            {
                findMinMaxIterationObj.ApplySetting(nextSettingValue);
                MiscUtils.sleep(100);

                // When a reading reaches the threshold the code waits 3 s and measures again. The
                // loop condition reads MeasValue, so the decision to stop rests on that second
                // reading.
                if (findMinMaxIterationObj.MakeMeas() >= vcoOscThreshold)
                {
                    MiscUtils.sleep(3000);     // Osc detector needs settling time.
                    findMinMaxIterationObj.MakeMeas(); // To settle the curCal setting in CALFAC.
                }
                str = string.Format("{0,8:g4}  {1,10:g4}", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, str);

                nextSettingValue = findMinMaxIterationObj.SettingValue + stepSize;
            }
            while ((findMinMaxIterationObj.MeasValue < vcoOscThreshold) && (findMinMaxIterationObj.SettingValue < findMinMaxIterationObj.SettingUpperLimit));

            // The sweep also ends once SettingValue reaches SettingUpperLimit. This check looks
            // only at SettingValue, so ending exactly at the limit is accepted as the lower bound.
            if (findMinMaxIterationObj.SettingValue <= findMinMaxIterationObj.SettingUpperLimit)
            {
                findMinMaxIterationObj.SettingLowerLimit = findMinMaxIterationObj.SettingValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, String.Format("{0,7} {1,15} {2,15:f6}", "Lower", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue));
            }
            else
            {
                returnBool = false;             // Unable to find oscillations within the setting range.
                str = string.Format("{0}\n{1}", "Cannot find the 100 MHz Reference VCO oscillation.", "Check the output signal of the 100 MHz Reference VCO.");
                LoggingUtils.logErrorMessage(funcName, str);
                // -1 tells the caller the lower-bound search failed; the upper-bound path uses -2
                // instead.
                findMinMaxIterationObj.SettingValue = -1;
                return returnBool;
            }

            //  Find the upper bound.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "\nFinding upper bound.");
            findMinMaxIterationObj.SettingValue = 255;     // 255 for 100MHz VCO.
            nextSettingValue = 255;     // 255 for 100MHz VCO.

            str = string.Format("{0,-12}{1,-12}", "Setting", "Measurement");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, str);

            // Mirrors the lower sweep, stepping down by 10 from 255. It stops at the threshold or
            // on reaching the lower limit just found.
            do
            {
                findMinMaxIterationObj.ApplySetting(nextSettingValue);
                MiscUtils.sleep(100);

                if (findMinMaxIterationObj.MakeMeas() >= vcoOscThreshold)
                {
                    MiscUtils.sleep(3000);     // Osc detector needs settling time.
                    findMinMaxIterationObj.MakeMeas(); // To settle the curCal setting in CALFAC.
                }
                str = string.Format("{0,8:g4}  {1,10:g4}", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, str);

                nextSettingValue = findMinMaxIterationObj.SettingValue - stepSize;
            }
            while ((findMinMaxIterationObj.MeasValue < vcoOscThreshold) && (findMinMaxIterationObj.SettingValue > findMinMaxIterationObj.SettingLowerLimit));
            // A sweep that ends exactly at SettingLowerLimit is accepted as the upper bound; only
            // going past it counts as failure.
            if (findMinMaxIterationObj.SettingValue >= findMinMaxIterationObj.SettingLowerLimit)
            {
                findMinMaxIterationObj.SettingUpperLimit = findMinMaxIterationObj.SettingValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, String.Format("{0,7} {1,15} {2,15:f6}", "Upper", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue));
            }
            else
            {
                returnBool = false;             // Unable to find oscillations within the setting range.
                str = string.Format("{0}\n{1}", "Cannot find the 100 MHz Reference VCO oscillation.", "Check the output signal of the 100 MHz Reference VCO.");
                LoggingUtils.logErrorMessage(funcName, str);
                findMinMaxIterationObj.SettingValue = -2;
                return returnBool;
            }

            // Settle at the best value in the middle, considering severe aging could limit the location of the VCO band characteristic.
            findMinMaxIterationObj.SettingValue = (int)((findMinMaxIterationObj.SettingUpperLimit + findMinMaxIterationObj.SettingLowerLimit) / 2);
            // The midpoint is cut toward zero: limits 40 and 215 give (int)127.5 = 127, which is
            // then applied.
            findMinMaxIterationObj.ApplySetting(findMinMaxIterationObj.SettingValue);
            findMinMaxIterationObj.MakeMeas();  // Could be results of the upper bound search, so measure again to be more accurate.

            return returnBool;
        }
        //
        //

        //Lo Band

        //

        //HB Mult
        static public void SetGriffinFrequency(double freq)
        {
            // Newer firmware takes the frequency times 1024 and older firmware takes plain hertz,
            // so 1e9 becomes 1,024,000,000,000. The cast to ulong drops any fraction before the
            // multiply.
            bool fwRevFlag = MiscUtils.FwRevAfter(sDut.FWRev, "A.01.20");
            ulong freq_hz = 0;
            if (fwRevFlag)
                freq_hz = ((ulong)freq * 1024);
            else
                freq_hz = (ulong)freq;

            // Splits the 64-bit value over two 32-bit latches: 1,024,000,000,000 is 0xEE6B280000,
            // so FREQ_L gets 0x6B280000 and FREQ_H gets 0xEE.
            uint freq_l = (uint)(freq_hz & 0xFFFFFFFF);
            uint freq_h = (uint)(freq_hz >> 32);

            sDut.LatchWrite("DAC: V604_FREQ_L", freq_l);
            sDut.LatchWrite("DAC: V604_FREQ_H", freq_h);
            // Frequency and mode are written before the trigger latch, which comes last.
            sDut.LatchWrite("DAC: V604_FREQ_MODE", 0);
            sDut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
        }
        //
        //
        static public void SetGriffinFrequency(double freq, int mode)
        {
            // Same steps as the one-argument overload, except that mode is written to
            // V604_FREQ_MODE in place of 0.
            bool fwRevFlag = MiscUtils.FwRevAfter(sDut.FWRev, "A.01.20");
            ulong freq_hz = 0;
            if (fwRevFlag)
                freq_hz = ((ulong)freq * 1024);
            else
                freq_hz = (ulong)freq;

            uint freq_l = (uint)(freq_hz & 0xFFFFFFFF);
            uint freq_h = (uint)(freq_hz >> 32);

            sDut.LatchWrite("DAC: V604_FREQ_L", freq_l);
            sDut.LatchWrite("DAC: V604_FREQ_H", freq_h);
            sDut.LatchWrite("DAC: V604_FREQ_MODE", mode);
            sDut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
        }
        static public void SetGriffinScale(int scale)
        {            
            // The same control word, write order and trigger as SetModScale, with the band fixed
            // at 0, the code SetModScale uses for ModulatorBand.Low.
            sDut.LatchWrite("DAC: V6_FW_MOD_CTL_L"   , 0xFFCC);            
            sDut.LatchWrite("DAC: V6_FW_MOD_BAND"    , 0);
            sDut.LatchWrite("DAC: V6_FW_MOD_LEVEL"   , scale);                                     
            sDut.LatchWrite("DAC: V604_FW_TRIGGER"  , 1);
        }
        //
        //Acl

        //Locate desired PFD polarity
        static public bool FindAclPretuneByPfd(ref double fpdac)
        {
            // Coarse search, then refinement. fpdac moves in steps of 256, in the direction given
            // by the sign of the first DPFD reading, until the sign flips. It then reverses and
            // halves the step each pass, turning back whenever the sign opposes it. fpdac is
            // passed by ref, so the caller gets the last value even when false is returned.
            bool bVal = true;                           
            int fpdacStep = 256;
            int fpdacStepDir = 1;
            sDut.LatchWrite("ACL: PLL_SHORT_L", 0);
            sDut.LatchWrite("ACL: PLL_CONTROL_BW", 3);
            // The search starts from the caller's fpdac, and the range used throughout is 0 to
            // 16383.
            sDut.LatchWrite("ACL: VCO_PRETUNE_DAC", fpdac);
            double dpfdVO = sDut.AbusRead("ACL: DPFD_OUT", 16, 20, 250);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("   FPDAC = {0,5}     DPFD = {1}", fpdac, dpfdVO));
            // A reading of exactly 0 counts as positive, so the sweep goes up.
            if (dpfdVO < 0)
                fpdacStepDir = -1;

            // If fpdac starts at 0 or 16383 the loop runs zero times, and the check below then
            // reports failure.
            while ((fpdac > 0) && (fpdac < 16383)) 
            {
                // The new value goes through clip with bounds 0 and 16383. Reaching either bound
                // ends the loop and counts as failure below, even if the sign flipped there.
                fpdac = MiscUtils.clip((fpdac + fpdacStep*fpdacStepDir),0,16383);                
                sDut.LatchWrite("ACL: VCO_PRETUNE_DAC", fpdac);
                dpfdVO = sDut.AbusRead("ACL: DPFD_OUT", 16, 20, 500);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("   FPDAC = {0,5}     DPFD = {1}", fpdac, dpfdVO));
                // Stops at the first reading whose sign opposes the sweep direction: with
                // direction +1 that is a negative reading, with -1 a positive one.
                if ((dpfdVO*fpdacStepDir) < 0)
                {
                    break;
                }
            }
            if ((fpdac == 0) || (fpdac == 16383))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,"Error!  Could not pretune the ACL VCO (DPFD failed to flip)!");
                bVal = false;
            }

           if (bVal)
            {
                // The refinement starts back toward where the last step came from, at half the
                // coarse step.
                fpdacStepDir = -fpdacStepDir;               // reverse sweep
                fpdacStep = fpdacStep/2;                    // half fpdac step at every slope change               
                // The step goes 128, 64, 32 and so on down to 1, then 0, so exactly eight
                // refinement writes follow the coarse search.
                while (fpdacStep > 0) 
                {
                    fpdac = MiscUtils.clip((fpdac + fpdacStep*fpdacStepDir),0,16383);                
                    sDut.LatchWrite("ACL: VCO_PRETUNE_DAC", fpdac);
                    dpfdVO = sDut.AbusRead("ACL: DPFD_OUT", 16, 20, 250);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("   FPDAC = {0,5}     DPFD = {1}", fpdac, dpfdVO));
                    // Turns back whenever the sign opposes the current direction, keeping the
                    // search on the sign change.
                    if ((dpfdVO*fpdacStepDir) < 0)
                        fpdacStepDir = -fpdacStepDir;
                    fpdacStep = fpdacStep/2;              
                }
                // If the last reading is negative, the value is lowered by one more count; that
                // value is written and returned through ref.
                if (dpfdVO < 0)
                {
                    fpdac = MiscUtils.clip((fpdac - 1),0,16383);                
                    sDut.LatchWrite("ACL: VCO_PRETUNE_DAC", fpdac);                    
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("Phase detector flip occurred at {0}", fpdac));
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,"");
            return bVal;
        }
        //
        //
        static public void ConfigureAcl(double vcoFreq, out int pfdPolarity)
        {
            // Up to and including 1.2e9, the polarity is +1 and the tuning point is an eighth
            // above vcoFreq; higher values get -1 and an eighth below. So 1.0e9 tunes to 1.125e9
            // and 1.6e9 to 1.4e9.
            pfdPolarity = vcoFreq <= 1200.0e6 ? 1 : -1;
            double aclTuningFreq = vcoFreq + pfdPolarity*vcoFreq/8.0;
            SelfTestUtils.SetGriffinFrequency(aclTuningFreq);
            // The loop polarity latch gets 1 for polarity -1 and 0 for +1.
            if (pfdPolarity < 0)
                sDut.LatchWrite("ACL: PFD_LOOP_POLARITY",1);
            else
                sDut.LatchWrite("ACL: PFD_LOOP_POLARITY",0);
        }
        //
        //
        //Mod

        //
        //
        static public void SetModScale(ModulatorBand band, int scale)
        {
            uint mod_band;
            if (band == ModulatorBand.Low)
                mod_band = 0;
            else if (band == ModulatorBand.Mid)
                mod_band = 2;
            else
                mod_band = 5;
            
            
            // The same control word and trigger as SetGriffinScale; only the band value changes
            // with the argument.
            sDut.LatchWrite("DAC: V6_FW_MOD_CTL_L", 0xFFCC);
            sDut.LatchWrite("DAC: V6_FW_MOD_BAND", mod_band);
            sDut.LatchWrite("DAC: V6_FW_MOD_LEVEL", scale);
            sDut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
        }
        //
        //
        //Lb Mult
        //
        static public void SetLbmFilterBand(int filterBand)
        {             
            int ctl;            
            // Bands 1 to 14 each pick a fixed control word; any other value, 0 and negatives
            // included, gets the default word.
            switch(filterBand) 
            {
                case 1:                     
                    ctl = 0b101011101010011;
                    break;
                case 2:                    
                    ctl = 0b101010001010011;
                    break;
                case 3:                     
                    ctl = 0b101110101111111;
                    break;
                case 4:                     
                    ctl = 0b101000101111111;
                    break;
                case 5:                     
                    ctl = 0b111010101001111;
                    break;
                case 6:                     
                    ctl = 0b100010101001111;
                    break;
                case 7:                     
                    ctl = 0b1101010111011100;
                    break;
                case 8:
                    ctl = 0b1010111011100;
                    break;
                case 9:
                    ctl = 0b101011100011100;
                    break;
                case 10:                     
                    ctl = 0b101010000011100;
                    break;
                case 11:                     
                    ctl = 0b101110111110000;
                    break;
                case 12:                     
                    ctl = 0b101000111110000;
                    break;
                case 13:                     
                    ctl = 0b111010111000000;
                    break;
                case 14:                     
                    ctl = 0b100010101000000;
                    break;
                default:                     
                    ctl = 0b101010101010101;
                    break;
            }
           
            // A single write with no settle delay, unlike Set20xMultiplierBand.
            sDut.LatchWrite("MID: LBM_LPF_CONTROL", ctl);            
        }        
        //
        //
        static public void Set20xMultiplierBand(int band)
        {
            // Bands 1 to 6 each pick three 3-bit switch settings; any other band gets the same
            // values as band 6.
            int bpfInnerInputSw, bpfOuterInputSw, bpfOutputSw;            
            //For 20x Multiplier module
            switch(band) 
            {
                case 1:
                    bpfInnerInputSw = 0b101;
                    bpfOuterInputSw = 0b011;
                    bpfOutputSw     = 0b001;
                    break;
                case 2:
                    bpfInnerInputSw = 0b110;
                    bpfOuterInputSw = 0b000;
                    bpfOutputSw     = 0b001;
                    break;
                case 3:
                    bpfInnerInputSw = 0b010;
                    bpfOuterInputSw = 0b010;
                    bpfOutputSw     = 0b010;
                    break;
                case 4:
                    bpfInnerInputSw = 0b101;
                    bpfOuterInputSw = 0b000;
                    bpfOutputSw     = 0b010;
                    break;
                case 5:
                    bpfInnerInputSw = 0b110;
                    bpfOuterInputSw = 0b100;
                    bpfOutputSw     = 0b100;
                    break;
                case 6:
                    bpfInnerInputSw = 0b010;
                    bpfOuterInputSw = 0b010;
                    bpfOutputSw     = 0b100;
                    break;
                default:
                    bpfInnerInputSw = 0b010;
                    bpfOuterInputSw = 0b010;
                    bpfOutputSw     = 0b100;
                    break;
            }
           
            // The three latches are written one after another, and the method then waits 50 ms
            // before returning.
            sDut.LatchWrite("M20X: BPF_INNER_INPUT_SW_CONTROL", bpfInnerInputSw);
            sDut.LatchWrite("M20X: BPF_INNER_OUTPUT_SW_CONTROL", bpfOuterInputSw);
            sDut.LatchWrite("M20X: BPF_OUTER_SW_CONTROL", bpfOutputSw);

            // Allow stationary bits to clear
            MiscUtils.sleep(50);

            return;
        }
        //
        //
        //Hb Mult
        //
        static public void Set40xDoublerBand(int band)
        {
            // Bands 0 to 3 pick fixed control words; any other value reuses the band 0 word.
            int ctl;            
            switch(band) 
            {
                case 0:
                    ctl = 0b0111000;
                    break;
                case 1:
                    ctl = 0b000111111;
                    break;
                case 2:
                    ctl = 0b001101110;
                    break;
                case 3:
                    ctl = 0b001110100;
                    break;
                default:
                    ctl = 0b0111000;
                    break;
            }
           
            sDut.LatchWrite("MID: DBL40_CONTROL", ctl);            
        }        
        //
        //
        //Det

        //
        //
        //Calculate and return difference between latch values of differential signal
        //Lbd
        static public double GetDiffLbmVoltage()
        {
            // Reads the P and N points one after the other with the same arguments and returns P
            // minus N, so a positive result means P read higher.
            return sDut.AbusRead("LBM: DET_P", 64, 20.0, 1.0) - sDut.AbusRead("LBM: DET_N", 64, 20.0, 1.0);
        }
        //
        //
        //Hbd
        static public double GetDiffHbdVoltage()
        {
            // Same arguments and arithmetic as GetDiffLbmVoltage, on the "HBD:" P and N points.
            return sDut.AbusRead("HBD: DET_P", 64, 20.0, 1.0) - sDut.AbusRead("HBD: DET_N", 64, 20.0, 1.0);
        }
        //
        //
        //Hbm
        static public double GetDiffHbmVoltage()
        {
            // Reads the same two latches as GetDiffHbdVoltage, with the same arguments.
            return sDut.AbusRead("HBD: DET_P", 64, 20.0, 1.0) - sDut.AbusRead("HBD: DET_N", 64, 20.0, 1.0);
        }
        //
        //
        //Amf

        //
        //
        static public void SetAmfFilterBand(int band)
        {
            // Every switch case, default included, sets all seven values, so these starting zeros
            // never reach the latches.
            int filter3 = 0;
            int filter4 = 0;
            int filter5 = 0;
            int filter6 = 0;
            int filter7 = 0;
            int filter8 = 0;
            int filter9 = 0;

            //M9051 <1.2 GHz, hiBand = 0, LRM&LBM port 
            //M9051 > 1.2-3.6 GHz, hiBand = 1, LRM&HBM port
            //M9051 > 3.6-4.4 GHz, hiBand = 2, HRM & HBM port
            switch (band)
            {
                // Band 3 writes the same values as band 0 except S8, which is 0. Any band outside
                // 0 to 5 writes exactly the band 0 values.
                case 0:                         // <1.2 GHz, LRM&LBM
                                filter3 = 1;
                    filter4 = 4;
                    filter5 = 1;
                    filter6 = 1;
                    filter7 = 0;
                    filter8 = 1;
                    filter9 = 1;
                    break;
                case 1:                         // for 1.2-2.7 GHz, LRM&HBM            
                                filter3 = 1;
                    filter4 = 1;
                    filter5 = 1;
                    filter6 = 4;
                    filter7 = 0;
                    filter8 = 0;
                    filter9 = 1;
                    break;
                case 2:                         //for 2.7-3.6 GHz, LRM&HBM
                                filter3 = 1;
                    filter4 = 2;
                    filter5 = 1;
                    filter6 = 2;
                    filter7 = 0;
                    filter8 = 0;
                    filter9 = 1;
                    break;
                case 3:                         // for 3.6-4.4 GHz, HRM&HBM            
                                filter3 = 1;
                    filter4 = 4;
                    filter5 = 1;
                    filter6 = 1;
                    filter7 = 0;
                    filter8 = 0;
                    filter9 = 1;
                    break;
                case 4:                    // >2.0-3.3 GHz for LRM&HBM            
                                filter3 = 2;
                    filter4 = 4;
                    filter5 = 1;
                    filter6 = 4;
                    filter7 = 1;
                    filter8 = 1;
                    filter9 = 1;
                    break;
                case 5:                         // >2.0-3.3 GHz for LRM&HBM            
                                filter3 = 2;
                    filter4 = 4;
                    filter5 = 0;
                    filter6 = 4;
                    filter7 = 0;
                    filter8 = 1;
                    filter9 = 1;
                    break;
                default:
                                filter3 = 1;
                    filter4 = 4;
                    filter5 = 1;
                    filter6 = 1;
                    filter7 = 0;
                    filter8 = 1;
                    filter9 = 1;
                    break;
            }
            // All seven selects are written on every call, in S3 to S9 order.
            sDut.LatchWrite("AMF: S3_SEL", (uint)filter3);
            sDut.LatchWrite("AMF: S4_SEL", (uint)filter4);
            sDut.LatchWrite("AMF: S5_SEL", (uint)filter5);
            sDut.LatchWrite("AMF: S6_SEL", (uint)filter6);
            sDut.LatchWrite("AMF: S7_SEL", (uint)filter7);
            sDut.LatchWrite("AMF: S8_SEL", (uint)filter8);
            sDut.LatchWrite("AMF: S9_SEL", (uint)filter9);
            return;
        }
        //
        //
        static public double getHbdTemp()
        {
            //Formula from HBD board vendor
            String readbackStr;            
            double tempV;
            double tempR;
            double tempDegreesC=0;

            //If Lyra, need to use new monitor point.  Otherwise, use original point.
            int hbdHwId;
            // IDs 1, 3 and 5 read TEMP with one divider formula, and IDs 2, 4 and 6 read TEMP_HYB
            // with another. An ID that fails to convert, or any other ID, throws the same
            // exception.
            try 
            { 
                hbdHwId = System.Convert.ToInt32(sDut.ModuleHWID("HBD")); 
            } 
            catch 
            {
                // The catch drops the first error and throws a plain Exception with a fixed
                // message in its place.
                throw new Exception("High-Band Detector Hardware ID field missing or not set properly.");
            }

            if ((hbdHwId == 1) ||
                (hbdHwId == 3) ||
                (hbdHwId == 5))
            {

                tempV = sDut.AbusRead("HBD: TEMP", 1024, 20.0, 0.0);
                readbackStr = String.Format("  -- Measured HBD: TEMP voltage is {0}",tempV);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, readbackStr);
                // Turns the voltage into a resistance ratio: 1.0 V gives 16000 / (13.9 × 10000),
                // about 0.115.
                tempR = (tempV * 16000)/((14.9 - tempV) * 10000);
                readbackStr = String.Format("  -- Calculated R/R25 value is {0}\n",tempR);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, readbackStr);

            }
            else if ((hbdHwId == 2) ||
                     (hbdHwId == 4) ||
                     (hbdHwId == 6))
            {

                // The ratio formula for this point turns 2.0 V into 7800 / 3180, about 2.45.
                tempV = sDut.AbusRead("HBD: TEMP_HYB", 1024, 20.0, 0.0);
                readbackStr = String.Format("  -- Measured HBD: TEMP_HYB voltage is {0}",tempV);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, readbackStr);

                // Formula based on Ceramic Microwave (CMW) prototype board as per document
                // "Characterizing Temperature Behavior with CMW (Ceramic Microwave) and Lyra Boards".pptx
                tempR = (tempV * 3900) / ((5.18 - tempV)*1000);
                readbackStr = String.Format("  -- Calculated R/R25 value is {0}\n",tempR);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, readbackStr);
            }
            else
            {
                throw new Exception("High-Band Detector Hardware ID field missing or not set properly.");
            }

            // A cubic fit from ratio to degrees C, shared by both branches: a ratio of 1 gives
            // 28.54 − 158.5 + 474.8 − 319.85, about 24.99.
            tempDegreesC = (28.54*Math.Pow(tempR,3)) - (158.5*Math.Pow(tempR,2)) + (474.8*tempR) - 319.85;

            return tempDegreesC;
        }
        //
        //
        static public double getUcktTemp()
        {
            double tempDegreesC=0;

            // Returns the AbusRead value directly, with no formula applied, unlike getHbdTemp.
            tempDegreesC = sDut.AbusRead("EAT: uCKT_TEMP_SENSE", 1024, 20.0, 0.0);

            return tempDegreesC;
        }
        //
        //
        static public double ReadDetectorVoltage(DetectorBand band)
        {
            String readbackStr;
            String latchName;
            if (band == DetectorBand.Low)
                latchName = "LBM:";
            else
                latchName = "HBD:";
            // The prefix plus " DET_P" or " DET_N" forms the latch name, such as "LBM: DET_P".
            // AbusRead's second and fourth arguments here are 1024 and 10.0, where the GetDiff
            // methods use 64 and 1.0.
            double vDetP = sDut.AbusRead(latchName + " DET_P", 1024, 20.0, 10.0);
            double vDetN = sDut.AbusRead(latchName + " DET_N", 1024, 20.0, 10.0);
            // Positive when P reads higher; the value is logged and returned as is.
            double delta = vDetP - vDetN;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, string.Format("vDet_P is {0} V.  vDet_N is {1} V.  Delta is {2} V.", vDetP, vDetN, delta));

            return delta;
        }

        //
        // Check Ref Lock and output errorcode
        // errorCode is a 3 digit code used to diagnose lock problems
        // DRO lockBit:uck integratorInput:uck vTune Status
        // errorCode BitStatus
        // 		  0      0				  0		 LOCKED
		//		  0		 0			      1      VTUNE FAULT: uCKT Volatge to High
		//		  0		 0				  2      VTUNE FAULT: uCKT Volatge to Low
		//		  0		 1				  0      INTEGRATOR FAULT: Activley correcting,ouput to high
		//		  0		 1				  1      INTEGRATOR FAULT: Activley correcting,ouput to high, vTune Volatge to High
		//		  0      1				  2      INTEGRATOR FAULT: Activley correcting,ouput to high, vTune Volatge to Low
		//		  0		 2				  0      INTEGRATOR FAULT: Activley correcting,ouput to low
		//		  0		 2				  1      INTEGRATOR FAULT: Activley correcting,ouput to low, vTune Volatge to High
		//		  0      2				  2      INTEGRATOR FAULT: Activley correcting,ouput to low, vTune Volatge to Low
        //          1-9                            DRO Lock Failure
        public static void checkRefLock(out int errorCode, out string errorMsg)
        {
            // The outputs start as a lock result, so a lock on the first poll leaves code 0 and a
            // message holding only the newline added at the end.
            errorCode = 0;
            errorMsg = "";
            bool bLocked = false;
            UInt32 refStatus = 0;
            DateTime startTime = DateTime.Now;
            TimeSpan elapsedTime;
            // elapsedTime starts at zero, so the loop always runs at least once.
            elapsedTime = default(TimeSpan);

            // Using Internal OSC for the test
            //
            sDut.WriteDevice(":ROSC:SOUR INT");

            // NOTE: If this fails on the lock check, it goes through an intial_cal procedure and
            // takes about 3000ms. We've got to make sure the timeout exceeds the maximum possible
            // time it takes for intial_cal.
            while (bLocked == false && elapsedTime.TotalMilliseconds < 5000)
            {
                // Keeps bits 3 to 6 with mask 0x78 and needs all four set to count as locked: 0x7F
                // masks to 0x78 and locks, while 0x70 does not.
                refStatus = System.Convert.ToUInt16(sDut.LatchRead("REF: REF_STATUS"));
                refStatus = refStatus & 0x78;
                if (refStatus == 0x78)
                {
                    bLocked = true;
                    errorCode = 0;
                    errorMsg = "";
                    // The time is taken when the lock is seen, so the final log shows how long
                    // locking took.
                    elapsedTime = DateTime.Now - startTime;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Reference LOCKED.  Status: {0}", refStatus));
                }
                else
                {
                    bLocked = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Reference UNLOCKED.  Status: {0}", refStatus));
                    // The three cause latches are read only on an unlocked poll.
                    Int16 muatLockStatus = System.Convert.ToInt16(sDut.LatchRead("REF: STATUS_MUAT_LOCK_INT"));
                    Int16 vTuneLockStatus = System.Convert.ToInt16(sDut.LatchRead("REF: STATUS_MUAT_LOCK_VTUNE"));
                    Int16 droLockStatus = System.Convert.ToInt16(sDut.LatchRead("REF: STATUS_DRO_UNLOCK"));
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("ERROR CODES: {0}, {1}, {2}", droLockStatus, muatLockStatus, vTuneLockStatus));
                    // errorCode joins the three decimal values, DRO first, as a string and parses
                    // it back. So 0, 1, 2 becomes "012", which parses to 12, and a leading zero
                    // drops out.
                    errorCode = System.Convert.ToInt32(String.Format("{0}{1}{2}", droLockStatus, muatLockStatus, vTuneLockStatus));
                    if (droLockStatus != 0)
                    {
                        errorMsg = errorMsg + "DRO Unlocked. ";
                    }
                    // errorMsg is appended to on every unlocked pass and cleared only when the
                    // reference locks, so a timeout leaves the text of each failed poll in it,
                    // while errorCode holds only the last one.
                    switch (muatLockStatus)
                    {
                        case 1:
                            errorMsg = errorMsg + "Muat integrator input Too High. ";
                            break;
                        case 2:
                            errorMsg = errorMsg + "Muat integrator input Too Low. ";
                            break;
                        default:
                            errorMsg = errorMsg + "Muat integrator input Just Right. ";
                            break;
                    }
                    switch (vTuneLockStatus)
                    {
                        case 1:
                            errorMsg = errorMsg + "Muat 100MHz Vtune Too High. ";
                            break;
                        case 2:
                            errorMsg = errorMsg + "Muat 100MHz Vtune Too Low. ";
                            break;
                        default:
                            errorMsg = errorMsg + "Muat 100MHz Vtune Just Right. ";
                            break;
                    }
                    // elapsedTime is updated only after the latch reads, so a slow last poll can
                    // run past the 5000 ms limit before the loop ends.
                    elapsedTime = DateTime.Now - startTime;
                }
            }
            // A newline is added on both outcomes, so a clean lock returns "\n" rather than an
            // empty message.
            errorMsg = errorMsg + "\n";
            // On timeout, this logs the time measured at the last unlocked poll.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, string.Format("Total Lock Query Time: {0}\n", elapsedTime));
        }
        //
        //
        #endregion Component specific routines
    }
}
