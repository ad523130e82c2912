using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.SsApaEnums;
using Agilent.Etms.Drivers.MxgSigGen;
using ESGenums = Agilent.Etms.Drivers.MxgSigGen.Enums;
using Agilent.Etms.Drivers.Interfaces.SsApa;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;


/// <summary>
/// Summary of Algorithm
/// </summary>
namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    #region Algorithm Attribute
    /// <summary>
    /// This class provides support for the "Algorithm" measurement for the CLR Container.
    /// This class contains a user defined algorithm which has been designed to utilize the 
    /// Container provided connections to the measurement hardware (e.g.:source, 
    /// measurement and power meter) within a test system.  This class also provides 
    /// properties to define the measurement's requirements for interfacing with a UUT (Unit
    /// Under Test).
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(508, "ALUM1 LO1 Spurs Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.None)]
    #endregion
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Algorithm", Justification="Naming convention forced by automated code generator")]
    class Alum1Lo1Spurs : TBird2SelfTestBase
    {
        /// <summary>
        /// The list is empty, so SaveLatches and RecallLatches are given zero latches and
        /// latchValues has length zero.
        /// </summary>
        private static string[] latchList = { };
        private static uint[] latchValues = new uint[latchList.Length];


        /// <summary> 
        /// Required designer variable.
        /// </summary> 
        /// <param name="container">Container Block</param>
        public Alum1Lo1Spurs(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Alum1Lo1Spurs()
        {
        }

        /// <summary>
        /// Called once when the algorithm is to begin operation.
        /// Track resource usage and perform application specific user setup here.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// Perform user specific cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }


        /// <summary>
        /// One spur condition: the limit name, the filter band index, the source frequency in GHz
        /// and the LO frequency in GHz.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;   // name of test condition
            public int filterBand;      // RF filer band
            public double bbgFreq;      // BBG frequency
            public double loFreq;       // LO GEN Frequency

            public testParams(string condName, int filter, double bbg, double loGen)
            {
                testConditionName = condName;
                filterBand = filter;
                bbgFreq = bbg;
                loFreq = loGen;
            }
        }


        /// <summary>
        /// Algorithm Run method.
        /// </summary>
        /// <param name="passParameters">
        ///  Run-Time parameter array - If the parameter has been selected this
        ///  array is appended to the end of the passed parameters array. The object
        ///  type will match the type identified in the parameter configuration
        ///  information. When passed from the UI the user entered data will be
        ///  checked to confirm that it matches the identified parameter type. The object
        ///  array will contain the following defined parameters (if selected), and then
        ///  the user defined parameters.<br/>
        ///  ModelName - String - Model Name String.<br/>
        ///  SerialNumber - String - Serial Number String.<br/>
        ///  UserID - String - The name of the user executing
        ///  this Sequence.\code
        ///   object[] parameters = new object[userParamsBase];
        ///   parameters[(int)SysParam.ModelNameString] = testsInformation.ModelNumberString;
        ///   parameters[(int)SysParam.SerialNumberString] = testsInformation.SerialNumberString;
        ///   parameters[(int)SysParam.UserID] = testsInformation.OperatorIdString;
        ///   parameters[userParamsBase + (int)UserParams.Resource] = UserParamsInfo.Resource;
        ///   parameters[userParamsBase + (int)UserParams.MeasArea] = UserParamsInfo.MeasArea;
        ///   parameters[userParamsBase + (int)UserParams.RFPower] = UserParamsInfo.RFPower;
        ///   parameters[userParamsBase + (int)UserParams.Frequency] = UserParamsInfo.Frequency;
        ///   parameters[userParamsBase + (int)UserParams.Include] = UserParamsInfo.Include;
        ///   parameters[userParamsBase + (int)UserParams.XAxis] = "Frequency (Hz)";
        /// \endcode
        /// </param> 
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            // Initialize the Algorithm's make structured measurements.
            this.InitSelfTestUtils();
            bool hasPassed = false;
            bool isReRun = false;
            bool isReRunAll = false;
            bool resultIsValid = false;
            double measuredValue = -99999.0;
            // One slot per entry in testParams; the two sizes must stay equal.
            double[] arrDetValue = new double[9];
            int testCondition = 0;
            int testCount = base.OperationNumber;
            String displayString;
	        double pcbTemperature; 

            base.SetProgressBarTotalSteps(9); 

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Define the spur test conditions to verify
            PrimaryOutcome outcome = PrimaryOutcome.PassedId;
            
            // The result is the raw detector reading, not a delta, so each entry stands alone and
            // the order carries no reference chain.
            testParams[] testParams = new testParams[9]{
                new testParams ("6GHz Spur @7.5GHz LO",   1, 0.1,  7.5),
                new testParams ("6GHz Spur @9GHz LO",     1, 0.1,  9.0),
                new testParams ("6GHz Spur @10.5GHz LO",  1, 0.1, 10.5),
                new testParams ("7.5GHz Spur @9GHz LO",   1, 1.5,  9.0),
                new testParams ("7.5GHz Spur @10.5GHz LO",1, 1.5, 10.5),
                new testParams ("9GHz Spur @7.5GHz LO",   5, 1.5,  7.5),
                new testParams ("9GHz Spur @10.5GHz LO",  2, 1.4, 10.5),
                new testParams ("10.5GHz Spur @7.5GHz LO",5, 1.0,  7.5),
                new testParams ("10.5GHz Spur @9GHz LO",  5, 0.1,  9.0)
            };

            this.initTestSetup();
            
            pcbTemperature   = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20, 0);
            displayString        = string.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", pcbTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);

            double microcktTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);
    
            // Measure the C3 ALUM1 channel
            // Record the data based on walking through each of the defined measurements (from the members area )     	
            do
            {
                this.Dut.CheckInstErrors();

                // set overall outcome to passed
                outcome = PrimaryOutcome.PassedId;

                // initialize to false - switch to true to rerun all tests
                isReRunAll = false;
   
                // Loop through the arbitrary list of spur test conditions that need to be measured
                for (int i = 0; i < testParams.Length; i++)
                {
                    if ((!isReRunAll) && (this.AbortRequested == false))
                    {
                        testCondition = i; // store so accessible to CheckFlagsandPause
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DisplayAndWriteLogFile, System.Environment.NewLine);
                        displayString = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                        displayString = string.Format("  ALUM1 RF Filter Band: {0}", testParams[i].filterBand);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                        displayString = string.Format("  BBG Freq (GHz): {0}", testParams[i].bbgFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                        displayString = string.Format("  ALUM1 LOGen Freq (GHz): {0}", testParams[i].loFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);

                        do
                        {
                            // The whole path is rebuilt on every attempt, including reruns, so
                            // each reading starts from the same settings.
                            this.setRfAndFilter(testParams[i].bbgFreq, testParams[i].loFreq, testParams[i].filterBand);

                            arrDetValue[i] = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20.0);
                            displayString = string.Format("  ** ALUM1 RF Output Detector: {0}", arrDetValue[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                            measuredValue = arrDetValue[i];
                            // measuredValue is passed by ref, so the value recorded can differ
                            // from the raw reading.
                            resultIsValid = this.CompareDatumToLimits(testCondition, ref measuredValue, microcktTemp, testParams[i].testConditionName);
                            if (!resultIsValid) outcome = PrimaryOutcome.FailedLimits;
                            CheckFlagsAndPause(testCondition, measuredValue, testParams[i].testConditionName,
                                                out isReRun, out isReRunAll, out hasPassed);
                        } while (isReRun); // go back to beginning of do loop, rerun measurement

                        this.AddTestResult(testCondition, measuredValue, testParams[i].testConditionName);
                        base.IncrementProgress();
                    }
                }
                // An abort overrides any FailedLimits already set in this pass.
                if (this.AbortRequested == true)
                {
                    outcome = PrimaryOutcome.Aborted;
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DisplayAndWriteLogFile, System.Environment.NewLine);

                this.Dut.CheckInstErrors();
            } while (isReRunAll);

            // Either completed measurement or was aborted.  restore latch & test selfTestConnection
            SelfTestUtils.RecallLatches(latchList, latchValues);
                    
            return outcome;
        }



        #region support methods

        /// <summary>
        /// Only the settings shared by all conditions; band, LO and AT4 are set per condition in
        /// setRfAndFilter.
        /// </summary>
        public void initTestSetup()
        {
            // Set ALUM1 bypass for internal path
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.ALUM1);
            // Adjust ALUM1 AT1  
            SelfTestUtils.SetAlum1At1(0.5);
            // Adjust ALUM1 AT2  
            SelfTestUtils.SetAlum1At2(2.0);
            // Enable ALUM2 isolation
            SelfTestUtils.SetAlum2Isolation();
        }
        /// <summary>
        /// Source output off and AT4 at maximum while the band and LO change and the LO is
        /// levelled; AT4 is opened to 0 dB last, so the reading sees the new settings. bbgFreq is
        /// in GHz and is scaled to Hz for the source.
        /// </summary>
        public void setRfAndFilter(double bbgFreq, double loGenFreq, int filterBand)
        {
            // Fixed source level passed to SetGriffinLevel for every condition.
            double griffinLvl = 1;
            // Disable Griffin RF Output
            SelfTestUtils.DisableGriffinOutput();
            // Set ALUM1 AT4 for maximum attenuation
            SelfTestUtils.SetAlum1At4(14);
            // Select the RF fitler band and fiter path to ALUM2
            SelfTestUtils.SetAlum1FilterBand(filterBand, SelfTestUtils.Alum1OutPath.ALUM2);
            // Set LO gen frequency
            SelfTestUtils.SetLoGenFreq(loGenFreq);
            // Get expected LO  step attenuator value from the calibration file for the selected LO Frequency 
            double at3Tgt, lo, freqValueGHz;
            int iterations = 0;
            SelfTestUtils.GetAlum1LoTarget(loGenFreq, out at3Tgt, out freqValueGHz);
            SelfTestUtils.AdjustAlum1LoLevel(at3Tgt, ref freqValueGHz, out lo, out iterations);
            // Set Griffin frequency to the BBG frequency  
            SelfTestUtils.SetGriffinFrequency(bbgFreq * 1e9);
            SelfTestUtils.SetGriffinLevel(griffinLvl);

            SelfTestUtils.SetAlum1At4(0.0);
        }

        #endregion
    }
}
