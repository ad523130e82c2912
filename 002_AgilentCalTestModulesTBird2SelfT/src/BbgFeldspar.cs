using System;
using System.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Event_args;
using Agilent.CalTest.ModuleCommon.CommonAttributes;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Runs a CRC waveform through the ARB and checks the LVDS data path against 32 single-bit
    /// patterns for DIMM group C0.
    /// </summary>
    [CalTestAlgorithm(209, "Baseband IF Gen Feldspar Test", OperationTypeEnum.NonControlling)]
    [DesignerCategory("Code")]
    internal class BbgFeldspar : TBird2SelfTestBase
    {
        /// <summary>
        /// Every latch written by testFeldspar is listed here so the run can save it beforehand and
        /// restore it afterwards. A latch newly written there must be added here, or it keeps the
        /// test value.
        /// </summary>
        private static string[] latchList = new string[]   {"DAC: V7_LVDS_CTL", "ARB: PATH_MUX", "ARB: RESET_REG",
            "ARB: SAMPLE_RATE", "ARB: CRC_RST", "ARB: DDR_PAGE", "ARB: ARB_END_ADDR_REG",
            "ARB: SCALE_MULT_BYPASS", "ARB: DAC_FELD_CONTROL", "ARB: A1_CONTROL",
            "ARB: TRIGGER_CONTROL", "ARB: LVDS_CONTROL",
            "ARB: FW_FIFO_I_DATA", "ARB: FW_FIFO_Q_DATA"  };
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public UInt32 ddrSelectReg;

            public testParams(string condName, UInt32 ddrPage)
            {
                testConditionName = condName;
                ddrSelectReg = ddrPage;

            }
        }

        public BbgFeldspar(IContainer container)
            : base(container)
        {
        }

        public BbgFeldspar()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Delete all waveforms
            Dut.WriteDevice(":DIAGnostic:BBG:CRC:WAVeform:DELete");

            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        //*****************************************************************
        // main code entry point
        //*****************************************************************
        public override PrimaryOutcome UserRun(object[] passparameters)
        {
            InitSelfTestUtils();

            bool retryFlag = false;
            bool test_fail_flag = false;
            double currentDatum = -99999;
            double boardTemp = 0;
            double[] passDatum = new double[1];
            int testNumber = 0;
            int operationNumber = OperationNumber;

            SetProgressBarTotalSteps(1);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // loop control variables
            bool boardFailure;

            PrimaryOutcome returnValue = PrimaryOutcome.Pass;

            // The value is written to ARB: DDR_PAGE to select the memory that sources the data.
            // Here 0x2000 is used for C0.
            testParams[] testList =
            {
            
                new testParams("Feldspar Test - C0",0x00002000)
            
            };


            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            string testResultMsg = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);

            do // start of board indenpendent iteration loop
            {
                // Clear out previous instrument errors from the log at begininng of test
                Dut.CheckInstErrors();
                returnValue = PrimaryOutcome.Pass;
                boardFailure = false;


                for (int i = 0; i < testList.Length; i++)
                {
                    // break out of the testNumber loop if a failure occurs or abortion requested
                    if (!boardFailure && !AbortRequested)
                    {
                        testNumber = i;

                        // log the test condition name to the file
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                        testResultMsg = string.Format("Test Condition: {0}", testList[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);
                        testResultMsg = string.Format("  DDR Device Data Source: {0}", testList[i].ddrSelectReg);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);


                        do // start of board dependent iteration loop
                        {
                            // The pass or fail result is turned into a datum of 1 or 0 so it can
                            // be checked against numeric limits.
                            if (testFeldspar(testList[i].ddrSelectReg) == true)
                                currentDatum = 1;
                            else
                                currentDatum = 0;
                                        
                            // compare the datum to a limit to determine pass/fail
                            // some comparisons give pass/fail conditions
                            // some give valid data
                            if (!CompareDatumToLimits(testNumber, ref currentDatum, boardTemp, testList[i].testConditionName))
                                returnValue = PrimaryOutcome.Error;

                            // first check flags to allow user "continue" or "pause" if test failed and flags are set accordingly
                            // then check the run out of limits flag to allow measured value to continue the test and allow
                            // the diagnostic message to appear and indicate a test failure
                            CheckFlagsAndPause(testNumber, currentDatum, testList[i].testConditionName, out retryFlag, out boardFailure, out test_fail_flag);

                        } while (retryFlag); // end of retry loop

                        AddTestResult(testNumber, currentDatum, testList[i].testConditionName);

                        //increment progress bar value
                        IncrementProgress();

                     } // end of board failure/abort loop (if this is failing...) 

                } // end of testNumber loop

                
                // Check if we ended due to abort request
                if (AbortRequested)
                    returnValue = PrimaryOutcome.Abort;
                
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);

                // Clear out instrument errors at end of test
                Dut.CheckInstErrors();

            } while (boardFailure); // end of board independent iteration loop


            // Recall latches to original values
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // exit
            return returnValue;
        }

        /// <summary>
        /// This function performs the feldspar process for each DIMM
        /// </summary>
        /// <param name="ddrSelection">ddr page determined by which DIMM (group) used</param>
        private bool testFeldspar(UInt32 ddrSelection)
        {   
            // Each stage is combined into boardOk with &=, so a single failure makes the result
            // false. Later writes are skipped once it is false, but the status checks between the
            // stages still run.
            bool boardOk = true;  
            // values used for different patterns
            UInt16[] feldValue = { 0x0001, 0x0002, 0x0004, 0x0008, 0x0010, 0x0020, 0x0040,
                                   0x0080, 0x0100, 0x0200, 0x0400, 0x0800, 0x1000, 0x2000,
                                   0x4000, 0x8000, 0xFFFE, 0xFFFD, 0xFFFB, 0xFFF7, 0xFFEF,
                                   0xFFDF, 0xFFBF, 0xFF7F, 0xFEFF, 0xFDFF, 0xFBFF, 0xF7FF,
                                   0xEFFF, 0xDFFF, 0xBFFF, 0x7FFF
                                    };

            string testComment;
            string dataString="";
            // Passed to ARB: ARB_END_ADDR_REG, where it sets how far the generated waveform runs.
            UInt32 arbEndAddress = 0x1F8;
            UInt32 dataValue;

            // Set the LVDS driver state to Auto - Driving 
            Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x3F);
            // The order of these writes forms the bring-up sequence. PATH_MUX is toggled 0 then 1,
            // RESET_REG goes 0x1C then 0x18, and V7_LVDS_CTL steps down to 0x1C. The LVDS status
            // check below depends on this ending state.
            Dut.LatchWrite("ARB: PATH_MUX", 0x00);
            Dut.LatchWrite("ARB: PATH_MUX", 0x01);
            Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x1F);
            Dut.LatchWrite("ARB: RESET_REG", 0x1C);
            Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x1F);
            Dut.LatchWrite("ARB: PATH_MUX", 0x01);
            Dut.LatchWrite("ARB: RESET_REG", 0x18);
            Dut.LatchWrite("ARB: PATH_MUX", 0x01);
            Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x1D);
            Dut.LatchWrite("ARB: PATH_MUX", 0x01);
            Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x1C);

            // Check LVDS Status of BBG
            boardOk &= SelfTestUtils.CheckLvdsStatus();

            if (boardOk)
            {
                // The three loopback readings are only logged and do not affect boardOk.
                dataValue = Convert.ToUInt32(Dut.LatchRead("DAC: V7_LVDS_BB1_LOOP_OUT"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    DAC: V7_LVDS_BB1_LOOP_OUT: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

                dataValue = Convert.ToUInt32(Dut.LatchRead("DAC: V7_LVDS_BB2H_LOOP_OUT"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    DAC: V7_LVDS_BB2H_LOOP_OUT: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

                dataValue = Convert.ToUInt32(Dut.LatchRead("DAC: V7_LVDS_BB2L_LOOP_OUT"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    DAC: V7_LVDS_BB2L_LOOP_OUT: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

                // reset the LVDS interface
                Dut.LatchWrite("ARB: RESET_REG", 0x10);
                Dut.LatchWrite("ARB: RESET_REG", 0x00);
            }
            
            // Check ARB Status
            boardOk &= SelfTestUtils.CheckArbStatus();

            if (boardOk)
            {
                dataString = "";
                dataValue = Convert.ToUInt32(Dut.LatchRead("ARB: LVDS_RX_DIAG1"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    ARB: LVDS_RX_DIAG1: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

                dataValue = Convert.ToUInt32(Dut.LatchRead("ARB: LVDS_RX_DIAG2"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    ARB: LVDS_RX_DIAG2: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

                dataValue = Convert.ToUInt32(Dut.LatchRead("ARB: LVDS_RX_DIAG3"));
                dataString = dataValue.ToString("X");
                testComment = string.Format("    ARB: LVDS_RX_DIAG3: {0:X8}", dataString);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, testComment);

               // Reset the ARB Circuit  by first setting the replay mode
               //  and then write 1 to ARB Soft Reset bit and then 0 afterwards
                Dut.LatchWrite("ARB: SAMPLE_RATE", 0x03);
                Dut.LatchWrite("ARB: PATH_MUX", 0x02);
                Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x2C);
                Dut.LatchWrite("ARB: RESET_REG", 0x80);
                Dut.LatchWrite("DAC: V7_LVDS_CTL", 0x1C);
                Dut.LatchWrite("ARB: RESET_REG", 0x00);

                // Reset the CRC Bits to 0
                Dut.LatchWrite("ARB: CRC_RST", 0x1);
                Dut.LatchWrite("ARB: CRC_RST", 0x0);
                Dut.LatchWrite("ARB: DDR_PAGE", ddrSelection);
                Dut.LatchWrite("ARB: ARB_END_ADDR_REG", arbEndAddress);

            }


            // Check ARB Status
            boardOk &= SelfTestUtils.CheckArbStatus();

            //Bypass the scaller
            if (boardOk)
            {
                Dut.LatchWrite("ARB: SCALE_MULT_BYPASS", 0x1);
                Dut.LatchWrite("ARB: DAC_FELD_CONTROL", 0x0F);
                // The 200 ms wait gives waveform generation time to finish before the ARB status
                // is read.
                Dut.WriteDevice(":DIAGnostic:BBG:CRC:WAVeform:GENerate");
                MiscUtils.sleep(200);
            }
            // Check ARB Status
            boardOk &= SelfTestUtils.CheckArbStatus();



            //These are needed to be sent after the waveform is generated or the ARB_CONTROL latch does not
            //  reset and it always show an error
            if (boardOk)
            {
                  Dut.LatchWrite("ARB: A1_CONTROL", 0x00000001);
                  Dut.LatchWrite("ARB: PATH_MUX", 0x00A2);
                  Dut.LatchWrite("ARB: TRIGGER_CONTROL", 0x00002000);
            }
            // Check ARB Status
            boardOk &= SelfTestUtils.CheckArbStatus();


            if (boardOk)
            {
                //Reset the Feldsopar values
                Dut.LatchWrite("ARB: CRC_RST", 0x1);
                Dut.LatchWrite("ARB: CRC_RST", 0x0);
                // CRC is cleared again and LVDS_CONTROL is pulsed 0 then 0x20 before the patterns
                // run. The patterns then start from cleared values.
                Dut.LatchWrite("ARB: TRIGGER_CONTROL", 0x00002100);
                Dut.LatchWrite("ARB: LVDS_CONTROL", 0x0);
                Dut.LatchWrite("ARB: LVDS_CONTROL", 0x20);
                Dut.LatchWrite("ARB: DAC_FELD_CONTROL", 0x000F);

                // do entire feldspar for I and Q data
                foreach (ushort value in feldValue)
                {
                    boardOk &= SelfTestUtils.TestFsPattern(value);
                }
            }
                                            
            return boardOk;
        }
    }
}
