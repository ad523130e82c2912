using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.SsApaEnums;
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
    [CalTestAlgorithm(505, "ALUM1 AT2 Attenuator Test", OperationTypeEnum.SelfTest, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    #endregion
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "Algorithm", Justification="Naming convention forced by automated code generator")]
    class Alum1AT2Atten : TBird2SelfTestBase
    {
        /// <summary>
        /// The list is empty, so SaveLatches and RecallLatches are given zero latches and
        /// latchValues has length zero; any name added here gets a slot sized at type load.
        /// </summary>
        private static string[] latchList = { };
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary> 
        /// Required designer variable.
        /// </summary> 
        /// <param name="container">Container Block</param>
        public Alum1AT2Atten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Alum1AT2Atten()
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
        /// One attenuator step to check: the name used for limits and results, and the AT2 setting
        /// in dB applied for that step.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;   // name of test condition
            public double attenLatch;          // Atten setting latch value

            public testParams(string condName, double atten)
            {
                testConditionName = condName;
                attenLatch = atten;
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
            // Rerun flags are outputs of CheckFlagsAndPause; isReRunAll also gates the step loop
            // so a full rerun skips the remaining steps and restarts the outer loop.
            bool hasPassed       = false;
            bool isReRun         = false; 
            bool isReRunAll      = false;
            bool resultIsValid   = false; 
            double measuredValue = -99999.0;
            // One slot per entry in testParams; the two sizes must stay equal or the step loop
            // indexes past the end.
            double[] arrAttenDelta = new double[7];
            int testCondition = 0;
            int testCount = base.OperationNumber;
            String displayString;
	        double pcbTemperature; 
	        double griffinLvl = 0;
	        // Detector reading that AdjustAlum1RfDet and AdjustRfLvlViaGriffin aim for before the
	        // reference is taken.
	        double desiredVoltage = -0.16;      // detector target level

            double at5Nominal;  // ALUM1: AT4 set to nominal atten during this test
	        double initialGriffinLvl = 0; 
            base.SetProgressBarTotalSteps(7); 

            // Paired with RecallLatches at the end; only reached on normal exit, so an exception
            // in between leaves the latches unrestored.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Define the Basic Step Size To Verify
            PrimaryOutcome outcome = PrimaryOutcome.PassedId;
            
            // Settings climb in 2 dB steps from 0 to 14; each delta is measured against the
            // previous step's reading, so order matters.
            testParams[] testParams = new testParams[7]{
                new testParams ("2-0dB RF Delta",   2.0),
                new testParams ("4-2dB RF Delta",   4.0),
                new testParams ("6-4dB RF Delta",   6.0),
                new testParams ("8-6dB RF Delta",   8.0),
                new testParams ("10-8dB RF Delta",   10.0),
                new testParams ("12-10dB RF Delta",   12.0),
                new testParams ("14-12dB RF Delta",   14.0),
            };
            // at5Nominal comes back as the AT4 value from the calibration lookup and is the
            // starting point for the detector level adjustment.
            this.initTestSetup(out at5Nominal, initialGriffinLvl);            
            
            // Logged only; the limit comparison uses the microcircuit temperature below instead.
            pcbTemperature = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20, 0);
            displayString = string.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", pcbTemperature);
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

                // Reset ALUM1 AT2 to 0 dB of attenuation
                SelfTestUtils.SetAlum1At2(0);

                // Adjust AT4 and ALUM1 RF_OUT_DET to the defined values (intial digital settings at the beginning of
                // the Test and G6 specifications allow a wider range from the start.
                AdjustAlum1RfDet(at5Nominal, desiredVoltage, initialGriffinLvl);

                // set reference 
                double refValue = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 30.0);

                // Loop through the arbitrary list of attenuator steps that need to be measured
                for (int i = 0; i < testParams.Length; i++)
                {
                    // Once a full rerun or abort is requested the remaining steps are skipped, not
                    // broken out of, so the for loop still runs to the end.
                    if ((!isReRunAll) && (this.AbortRequested == false))
                    {
                        testCondition = i; // store so accessible to CheckFlagsandPause
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DisplayAndWriteLogFile, System.Environment.NewLine);
                        displayString = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                        displayString = string.Format("  AT2 Attenuator Setting (dB): {0}", testParams[i].attenLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);

                        // A single-step rerun re-applies the setting and re-reads against the same
                        // refValue, since refValue only advances after this loop.
                        do
                        {
                            SelfTestUtils.SetAlum1At2(testParams[i].attenLatch);
                            griffinLvl = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20.0);
                            // Step delta in detector units, e.g. reference -0.160 and reading
                            // -0.130 gives 0.030.
                            arrAttenDelta[i] = griffinLvl - refValue;
                            displayString = string.Format("  ** ALUM1: RF_OUT_DET Delta: {0}",arrAttenDelta[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, displayString);
                            measuredValue = arrAttenDelta[i];
                            
                            // measuredValue is passed by ref, so the value recorded and shown can
                            // differ from the raw delta.
                            resultIsValid = this.CompareDatumToLimits(testCondition, ref measuredValue, microcktTemp, testParams[i].testConditionName);
                            if (!resultIsValid) outcome = PrimaryOutcome.FailedLimits;

                            CheckFlagsAndPause(testCondition, measuredValue, testParams[i].testConditionName,
                                                out isReRun, out isReRunAll, out hasPassed);
                        } while (isReRun); // go back to beginning of do loop, rerun measurement

                        // The last reading becomes the reference for the next 2 dB step, so each
                        // result is the change from the adjacent setting, not from 0 dB.
                        refValue = griffinLvl;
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
        /// Puts the path into a known state: source off, AT2 at maximum while the LO is levelled,
        /// then AT1 and AT4 from calibration at 6 GHz. initialGriffinLvl is by value, so callers
        /// see no change.
        /// </summary>
        public void initTestSetup(out double at4Nom, double initialGriffinLvl)
        {
            // Disable Griffin RF Output
            SelfTestUtils.DisableGriffinOutput();
            // Set ALUM1 AT2 for maximum attenuation
            SelfTestUtils.SetAlum1At2(14);
            // Set ALUM1 bypass for internal path
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.ALUM1);
            // Select the low RF fitler band for C3 and fiter path to ALUM2
            SelfTestUtils.SetAlum1FilterBand(1, SelfTestUtils.Alum1OutPath.ALUM2);
            // Set LO gen frequency to 7.5GHz
            SelfTestUtils.SetLoGenFreq(7.5);
            // Get expected LO  step attenuator value from the calibration file for the selected LO Frequency 
            double at3Tgt, lo, freqValueGHz;
            int iterations = 0;
            SelfTestUtils.GetAlum1LoTarget(7.5, out at3Tgt, out freqValueGHz);
            SelfTestUtils.AdjustAlum1LoLevel(at3Tgt, ref freqValueGHz, out lo, out iterations);
            // Set Griffin frequency to 1.5 GHz  
            SelfTestUtils.SetGriffinFrequency(1.5 * 1e9);
            SelfTestUtils.SetGriffinLevel(initialGriffinLvl);
            // Get expected RF Path step attenuator values from the calibration file at 6 GHz
            double at1Nom, at2Nom, at3Nom, at5Nom;
            // at3Nom is what gets written to AT1 below; at1Nom, at2Nom and at5Nom are read but not
            // applied here.
            SelfTestUtils.GetAlum1RfTarget(6, out at1Nom, out at2Nom, out at3Nom, out at5Nom, out at4Nom); 
            // Adjust ALUM1 AT1  
            SelfTestUtils.SetAlum1At1(at3Nom);
            // Adjust ALUM1 AT4  
            SelfTestUtils.SetAlum1At4(at4Nom);
            // Enable ALUM2 isolation
            SelfTestUtils.SetAlum2Isolation();
        }

        /// <summary>
        /// Coarse AT4 correction in two passes, then fine levelling with the source. at4Setting and
        /// initialGriffinLvl are by value, so the caller's copies stay unchanged.
        /// </summary>
        public void AdjustAlum1RfDet(double at4Setting, double desiredVoltage, double initialGriffinLvl)
        {
            String displayString;
            double measVal, delta;
            int iterations, griffinIterations;

            // Expect RF detector level to be within a couple dB
            for (int i = 0; i < 2; i++)
            {
                measVal = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20.0);
                // Converts the detector ratio to an estimated dB error, e.g. -0.32 / -0.16 gives
                // 16.7 * log10(2), about 5.0 dB.
                delta = 16.7 * Math.Log10(measVal / desiredVoltage);
                // Errors of 1 dB or less are left for the source adjustment below.
                if (Math.Abs(delta) > 1)
                {
                    // Rounds the correction to the attenuator's 2 dB grain, e.g. 5.0 becomes 4 and
                    // 3.0 becomes 4 since Math.Round rounds halves to even.
                    delta = Math.Round(delta / 2, 0) * 2;
                    // Clamped to the 0 to 14 dB range used by the step table.
                    if (at4Setting + delta > 14)
                        at4Setting = 14;
                    else if (at4Setting + delta < 0)
                        at4Setting = 0;
                    else
                        at4Setting += delta;

                    SelfTestUtils.SetAlum1At4(at4Setting);
                }

            }
            displayString = string.Format("ALUM1 AT4 adjusted to: {0}", at4Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.WriteLogFile, @displayString);

            // Final fine adjustment; its measured value and iteration counts are discarded.
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM1: RF_OUT_DET", desiredVoltage, ref initialGriffinLvl, out measVal, out iterations, out griffinIterations);
        }

        #endregion
    }
}
