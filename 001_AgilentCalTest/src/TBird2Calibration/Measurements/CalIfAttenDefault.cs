using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils.TestData2;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa;
using Math = System.Math;

using Agilent.Etms.Common.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;

//$REFERENCE System
//$REFERENCE System.ComponentModel
//$REFERENCE System.Collections
//$REFERENCE System.Linq

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    /// <summary>
    /// Run the IF Atten Default Calibration
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm((int)RFSystemAlignmentsEnum.IFAttenDefault, "IF Nom Atten Selection", OperationTypeEnum.Aux, OperationRecoverTypeEnum.Retry)]
    public class CalIfAttenDefault : TBird2AdjustmentBase
    {
        #region " Constructors "
        public CalIfAttenDefault(IContainer container) : base(container) { }
        public CalIfAttenDefault() { }
        #endregion " Constructors "
        #region " Calibration Values "
        static List<double> mLOFreqTable = new List<double>();
        static List<double> mIfAttenStateLatch;
        static List<double> mNomIF;
        static List<double> mIF_Indices = new List<double>();
        static List<double> mOffsetFreq;
        #endregion " Calibration Values "

        protected override void UserAssemble()
        {
            base.UserAssemble();
        }


        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
            // Arrays are loaded into static fields, so they are shared by every instance of this
            // step.
            LoadCalArrays(mDut);
        }

        private void LoadCalArrays(ITBird2Adjustment mDut)
        {
            mLOFreqTable = GetCalArrayForRead("MB: LO_FREQ_TABLE");
            mIfAttenStateLatch = GetCalArrayForRead("MB: IF_ATTEN_LATCH_VALS");
            mNomIF = GetCalArrayForRead("MB: NOM_IF_ATTEN_SETTING");
            mIF_Indices = GetCalArrayForRead("MB: IF_INDICES");
            mOffsetFreq = GetCalArrayForRead("MB: LO_OFFSET_FREQ");
        }
        /// <summary>
        /// This Functions Determines The IF Atten States That Best Null The ABUS Out 30 dB On The Atten Sweep. Uses IF CalSets & ABUSES 1-16 (Currently 17)
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            //Restructured to pass in all required external values so that this can be called
            //    by more than one module and also so that the variables that it sets are local to
            //    the routine.  This will simplify overall validation and testing.
            int IFAttenSelection = RunIFDefaultCal(mDut, mLOFreqTable, mIfAttenStateLatch, mNomIF, mIF_Indices, mCalFreqsByIfCalsetAndHwc,
                mCalFreqsByHwcAndLocAtIF, mCalFreqsByIfCalset, mIfPol, mOffsetFreq);

            //Process any error condition such as the abort being detected.
            if (AbortRequested)
                Status = PrimaryOutcome.Abort;
            else if (IFAttenSelection < 4 || IFAttenSelection > 12) 
            {
                // This same message is written for a result that is too high as well as too low.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllDebug, "Not enough gain in ALUM1 to pass ...FAIL");
                Status = PrimaryOutcome.Fail;
            }
            //The else should be true on no error conditions that have been handled up to this point.
            else Status = PrimaryOutcome.Pass;

            return Status;
        }
        /// <summary>
        /// This Method Determines the default IF Atten State for 30 dB IF Gain Level.  
        /// </summary>
        /// <param name="dut"></param>
        /// <param name="LOFreqTable"></param>
        /// <param name="IfAttenStateLatch"></param>
        /// <param name="NomIF"></param>
        /// <param name="IF_Indices"></param>
        /// <param name="CalFreqsByIfCalsetAndHwc"></param>
        /// <param name="CalFreqsByHwcAndLocAtIF"></param>
        /// <param name="CalFreqsByIfCalset"></param>
        /// <param name="ifPol"></param>
        /// <param name="offsetFreq"></param>
        /// <returns></returns>
        static public int RunIFDefaultCal(ITBird2Adjustment dut, List<double> LOFreqTable, List<double> IfAttenStateLatch, List<double> NomIF, List<double> IF_Indices,
            Dictionary<int, Dictionary<int, List<double>>> CalFreqsByIfCalsetAndHwc, Dictionary<int, Dictionary<int, List<double>>> CalFreqsByHwcAndLocAtIF,
            Dictionary<int, List<double>> CalFreqsByIfCalset, List<double> ifPol, List<double> offsetFreq)
        {
            bool success = true;
            int Hwc;
            int HighLO;
            int LowLO;
            int midLO = 7680;
            int mb_hwc = 0;

            dut.RFState = true;
            dut.Frequency_MHz = 100;

            // States per cal set equal the latch table length over the IF index count, so the
            // latch table must hold a whole number of rows.
            int numAttenStates = IfAttenStateLatch.Count / IF_Indices.Count;            //Cache and use this rather than constantly recalculate it.

            dut.TemperatureCompStateSet("FALSE");
            dut.HardWareConfigSet(-1);

            dut.Amplitude_dBm = -60;

            foreach (int CSkey in CalFreqsByIfCalset.Keys)
            {
                // Cal set 0 is skipped, so its NomIF entry keeps the value read from calibration
                // memory.
                if (CSkey > 0)
                {
                    //Get the list of hardware configuration codes present in this cal set ...
                    List<int> tmpKeys = new List<int>(CalFreqsByIfCalsetAndHwc[CSkey].Keys);

                    //First encountered hardware configuration is used to get its valid local oscillator frequency cal set.
                    Hwc = tmpKeys[0];

                    //Now figure out what other LO frequencies it contains.
                    List<int> tmpKeys2 = new List<int>(CalFreqsByHwcAndLocAtIF[Hwc].Keys);

                    // Find Min And Max LO Frequencies.
                    LowLO = tmpKeys2[0];
                    // This assumes the LO keys come back in ascending order; the dictionary does
                    // not guarantee it.
                    HighLO = tmpKeys2[tmpKeys2.Count - 1];

                    // Integer midpoint of the lowest and highest LO index; e.g. 3 and 8 give 5.
                    // That key must exist in the inner dictionary, or the lookup below throws.
                    midLO = (LowLO + HighLO) / 2;

                    //Note that the T-Bird HW calls does not set a particular hardware configuration per cal set.

                    dut.LOConfigSet(midLO);         //The hardware configuration code to a local oscillator frequency.
                    dut.Amplitude_dBm = 5;

                    double amps = dut.ModScaleNominal(Hwc);
                    dut.SetModScale(amps);          

                    mb_hwc = Hwc;

                    // Get Representative Frequency.
                    int i = (CalFreqsByHwcAndLocAtIF[Hwc][midLO].Count) / 2;
                    // Middle calibration frequency of this LO band, used as the representative
                    // tuning point; a count of 5 picks index 2.
                    double CS_FREQ = CalFreqsByHwcAndLocAtIF[Hwc][midLO][i];

                    // Convert To RF Frequency.
                    double LO_FREQ = LOFreqTable[midLO];
                    // The RF frequency comes back in Hz and is scaled to MHz for the tuning call.
                    double DET_FREQ = GetRFFrequency(CS_FREQ, Hwc, LO_FREQ, ifPol, offsetFreq) / 1E6;

                    dut.Frequency_MHz = DET_FREQ;

                    // Have ALUM2 MODSOURCE (10) For All Cal Sets.
                    dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);

                    // Find Optimal IF-Gain State.
                    success = findDefaultAttens(CSkey, dut, IF_Indices.Count, numAttenStates, NomIF, IfAttenStateLatch) && success;
                }
            }
            dut.Amplitude_dBm = -60;
            
            // Turn Off The Return Loss Bridge.
            dut.LatchWrite("DAC: OUTP_ATTEN_OVERRIDE", 15);


            // Publish Results
            PublishResults(NomIF);

            bool UpdateSimPass = false;
            // The full list, including entry 0, is written to calibration memory before entry 0 is
            // dropped locally.
            if (success)
            {
                dut.CalArrayWrite("MB: NOM_IF_ATTEN_SETTING", NomIF);
                dut.CalRefresh();
            }

            dut.UnSetModScale();

            // Removing Extra State
            NomIF.RemoveAt(0);

            // Looking At The First IF-Cal Set
            dut.LatchWrite("MB: FW_OVERRIDE_MUX_SEL_6", 0);

            // Returning Min Value Relative Both The Input And IF Cal Sets
            if (!success) return -1;
            return Convert.ToInt32(ArrayMath.MinValue(NomIF));
        }
        /// <summary>
        /// Calculates The RF Frequency From The IF Frequency
        /// </summary>
        /// <param name="IF"></param>
        /// <param name="hwc"></param>
        /// <param name="lo"></param>
        /// <param name="ifPol"></param>
        /// <param name="offsetFreq"></param>
        /// <returns></returns>
        static protected double GetRFFrequency(double IF, int hwc, double lo, List<double> ifPol, List<double> offsetFreq)
        {
            // ifPol of 0 places the RF above the LO plus the IF, and anything else places it below
            // the LO; e.g. IF 100e6, offset 0, LO 5000e6 gives 5100e6 or 4900e6.
            double RF = ((ifPol[hwc] == 0) ? (IF - offsetFreq[hwc] + lo) : lo - IF - offsetFreq[hwc]);

            return RF;
        }
        /// <summary>
        /// Find The IF Atten State That Leads To THe Minimum ABUS Value.
        /// </summary>
        /// <param name="cs"></param>
        /// <param name="dut"></param>
        /// <param name="IFIndicesCount"></param>
        /// <param name="numAttenStates"></param>
        /// <param name="NomIF"></param>
        /// <param name="IfAttenStateLatch"></param>
        /// <returns></returns>
        static private bool findDefaultAttens(int cs, ITBird2Adjustment dut, int IFIndicesCount, int numAttenStates, List<double> NomIF, List<double> IfAttenStateLatch)
        {
            // Get CS-Dependent Abus Target Level.
            double ABUSLevel, prevABUSLevel;
            // The target depends on which detector serves the cal set.
            double targetABUSLevel = GetTargetAbus(cs);

            // The search starts from the stored default, so a prior value near the answer shortens
            // the sweep.
            int IFAttenState = Convert.ToInt32(NomIF[cs]);

            SetIFAttenState(IFAttenState, cs, dut, IFIndicesCount, IfAttenStateLatch);

            string abusName = getAbusName(cs);

            ABUSLevel = MeasureAbus(abusName, IFAttenState, cs, dut);

            bool success = true;
            int i;
            if (ABUSLevel < targetABUSLevel)
            {
                do
                {
                    prevABUSLevel = ABUSLevel;
                    IFAttenState++;
                    SetIFAttenState(IFAttenState, cs, dut, IFIndicesCount, IfAttenStateLatch);
                    ABUSLevel = MeasureAbus(abusName, IFAttenState, cs, dut);
                } while (ABUSLevel < targetABUSLevel && IFAttenState < 29);

                // -1 because the loop takes it 1 above the desired setting
                i = (IFAttenState - 1);
                NomIF[cs] = i;
            }
            else
            {
                // Going Down
                do
                {
                    prevABUSLevel = ABUSLevel;

                    // The guard keeps the state from going negative; at 0 the loop condition also
                    // ends the search, so the state is re-measured once at 0 before exiting.
                    if (IFAttenState > 0) IFAttenState--;  //Only decrement the attenuator if we are in bounds
                    SetIFAttenState(IFAttenState, cs, dut, IFIndicesCount, IfAttenStateLatch);
                    ABUSLevel = MeasureAbus(abusName, IFAttenState, cs, dut);
                } while (ABUSLevel > targetABUSLevel && IFAttenState > 0);

                // The downward search keeps the first state at or below target, not the one before
                // it, unlike the upward branch.
                i = IFAttenState;
                NomIF[cs] = i;
            }

            //If the optimization level exceeds allowable limits then log the issue and ensure that it fails.
            if (i < 3 || i >= 28)
            {
                if (i >= 28)
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllDebug, String.Format("Cal has railed the IF Atten State \t FAIL"));
                else LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllDebug, String.Format("Cal wants IF Atten State to be less than 3 dB.  Bad Hardware! \t FAIL"));
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Implements The IF State Specific Abus Target Levels.
        /// </summary>
        /// <param name="cs"></param>
        /// <returns></returns>
        static private double GetTargetAbus(int cs)
        {
            // Special Case CS 11 & 16 - Both are On ALUM2. Used To Look For The Null On The Mixer IF Output.
            if (cs == 16 || cs == 11) return -0.005;

            // Cal States 13 - 15 Are Used Off Of ALUM1. Target Null On The Alum1 Pin-Diode Detector.
            else if (cs >= 13 && cs <= 15) return -0.016;

            // Remaining IF Cal States Use The ALUM2 Top/Bottom Pin-Diode Detectors. Target Null On This Detector.
            else return -0.002;
        }
        /// <summary>
        /// This Function Measures The ABUS Values With A Delay After IF-State Switching.
        /// </summary>
        /// <param name="abusName"></param>
        /// <param name="IFattenState"></param>
        /// <param name="cs"></param>
        /// <param name="dut"></param>
        /// <returns></returns>
        static private double MeasureAbus(string abusName, int IFattenState, int cs, ITBird2Adjustment dut)
        {
            // Delay Filter Change.
            Thread.Sleep(100);
            double result = dut.AbusRead(abusName, 1024, 1, 1);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, String.Format("Cal State: {0}\tAtten State: {1}\tAbus: {2}", cs, IFattenState, result));

            return result;
        }
        /// <summary>
        /// Creates The String Enumerator For Each CSs Abus
        /// </summary>
        /// <param name="cs"></param>
        /// <returns></returns>
        static private string getAbusName(int cs)
        {
            // General String Names For AlumMount.
            string alumMount_AbusName = "ALUM2: MIXER3_IF_DRIVE_DET";
            string alumOut_AbusName = "ALUM2: AMF_RF_OUT_DET";
            string alum1_AbusName = "ALUM1: RF_OUT_DET";

            // Case Special CS16 uses Mixer3_If_Drive.
            if (cs == 16) return alumMount_AbusName;

            // IF-States 13,14,15 use ALUM1 Rf_Out Detector.
            else if (cs >= 13) return alum1_AbusName;

            // IF-States (1-12) use ALUM2 Pin-Diode. 
            else if (cs >= 6 && cs <= 10) return alumOut_AbusName;
            else return alumMount_AbusName;
        }
        /// <summary>
        /// Sets The IF-Attenuation State
        /// </summary>
        /// <param name="IFAttenState"></param>
        /// <param name="cs"></param>
        /// <param name="dut"></param>
        /// <param name="IFIndicesCount"></param>
        /// <param name="IfAttenStateLatch"></param>
        static private void SetIFAttenState(int IFAttenState, int cs, ITBird2Adjustment dut, int IFIndicesCount, List<double> IfAttenStateLatch)
        {
            // The latch table is flattened state-major, so the index is state times the IF index
            // count plus the cal set; e.g. state 5, 17 indices, cal set 3 gives element 88.
            double cfg = IfAttenStateLatch[IFAttenState * IFIndicesCount + cs];

            dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", cfg);
        }

        /// <summary>
        /// Plot The Results
        /// </summary>
        /// <param name="plotNum"></param>
        /// <param name="atten"></param>
        /// <param name="freqs"></param>
        /// <param name="values"></param>
        private void PlotResults(int plotNum, int atten, List<double> freqs, List<double> values)
        {
            string graphTitle = string.Format("IF Atten (Hwc={0})", plotNum);
            IXYGraphProperties thisGraph;
            if (!mGraphs.TryGetValue(graphTitle, out thisGraph))
            {
                // The graph's frequency span comes from the cal set frequencies, converted from Hz
                // to MHz.
                CreateGraph(graphTitle, "Frequency (MHz)", "IF GAIN", ArrayMath.MinValue(mCalFreqsByIfCalset[plotNum]) / 1E6, ArrayMath.MaxValue(mCalFreqsByIfCalset[plotNum]) / 1E6, ref thisGraph);
                mGraphs.Add(graphTitle, thisGraph);
            }

            IXYCurveProperties thisCurve = CreateCurve(thisGraph, string.Format("IFAtten={0}", atten));
            thisCurve.XData = freqs.ToArray();
            thisCurve.YData = values.ToArray();

            GraphingService.PlotCurveOnGraph(thisGraph, thisCurve);
        }
        /// <summary>
        /// Outputs The Result
        /// </summary>
        /// <param name="NomIF"></param>
        /// <returns></returns>
        static private bool PublishResults(List<double> NomIF)
        {
            bool success = true;

            for (int i = 0; i < NomIF.Count; i++)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.AllInfo, String.Format("CS: {0}\tDefault IF Atten: {1}", i, NomIF[i]));
            }

            return success;
        }
        /// <summary>
        /// Clerk Reporting
        /// </summary>
        /// <param name="path"></param>
        /// <param name="IFAtten"></param>
        /// <param name="frequency_MHz"></param>
        /// <param name="value"></param>
        /// <param name="valueUnits"></param>
        /// <param name="uL"></param>
        /// <param name="lL"></param>
        protected void UpdateResults(int path, int IFAtten, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            ResultsService.Open(this, "CalPoint", "TestPoint");
            ResultsService.AddValue(this, "Frequency", frequency_MHz, new PropertyKindAttribute(PropertyKinds.Input), new UnitsAttribute("MHz"));
            ResultsService.AddValue(this, "Switch Path", path, new PropertyKindAttribute(PropertyKinds.Input), new UnitsAttribute("None"));
            ResultsService.AddValue(this, "IFAttenState", IFAtten, new PropertyKindAttribute(PropertyKinds.Input), new UnitsAttribute("None"));
            ResultsService.AddValue(this, "Datum", value, new PropertyKindAttribute(PropertyKinds.Output), new UnitsAttribute(valueUnits));

            ResultsService.Open(this, "Limit", "Limit");
            ResultsService.AddValue(this, "UL", uL, valueUnits);
            ResultsService.AddValue(this, "LL", lL, valueUnits);

            ResultsService.Publish(this);
            // Publish is called twice on the same open record.
            ResultsService.Publish(this);
        }
    }
}
