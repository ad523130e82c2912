#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa;
using Math = System.Math;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.Configuration;
using Agilent.CalTest.Common.Graphics;
using Agilent.CalTest.Common.Results;
using ModuleResults = Agilent.CalTest.Common.Results.ModuleResults;
using PerformanceResults = Agilent.CalTest.Common.Results.PerformanceResults;
using Agilent.CalTest.Common.Tables;
using Agilent.CalTest.Common.Trace;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.LocalizationSupport;
using Agilent.CalTest.Standalone.FiberCombiner;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.SubmoduleIntegration;
using Agilent.TMDeveloper.Core.Facilities;
using Agilent.TMFramework.DeviceManagement.DeviceModel;
using Agilent.TMFramework.TestStand.AddIns.CodeModules.Standalone;
using Agilent.TMComponents.AssemblyUtils;

#endregion Using directives

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(205, "Absolute Power Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class CalAbsPowerInternal : TBird2AdjustmentBase
    {
        #region Storage Types
        //*****************************************************
        //Storage Types
        //*****************************************************
        private LogVerbosityEnum mLogVerbosityFlag = LogVerbosityEnum.None;
        // Loaded configuration values
        protected int mLocToCal = -1;
        //////////////////////////////////////////////////////////////////////
        //Variables That Are Read From The Caltable
        //////////////////////////////////////////////////////////////////////
        protected List<double> mAttenTripArray;
        protected List<double> mAmplAbs;
        protected List<double> mAmplAbsFreqs; //Contains all ABS FREQS!
        protected List<double> mPathIndices;
        protected List<double> mAbsIndices;
        protected List<double> mIFattenArray;
        protected Dictionary<int, List<double>> gainValuesByState;
        protected List<double> mUPC_Control;
        protected List<double> mModLinDac;
        protected List<double> mModLinCtl;
        protected List<double> mUPCControl;
        protected bool mInternalLOStateAtStart = false;
        protected bool mOpt540 = false; // for detection of HWC that has been optioned out of an instrument with a modern personality.
        protected bool mInternalRun = true;
        protected bool mAlighmentRFState = false;
        private double mHighModScale;
        private bool mOAArraysPresent = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor to be used by test plan editor
        /// </summary>
        /// <param name="container">Host IContainer</param>
        public CalAbsPowerInternal(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor to be used for running the module
        /// </summary>
        public CalAbsPowerInternal()
            : base()
        {
        }
        #endregion

        #region User Version of Methods
        //*****************************************************
        //Calibration Initialization and Preparation
        //*****************************************************
        protected override void UserAssemble()
        {
            mDut = (ITBird2Adjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ITBird2Adjustment), true);
            Dut = (ITBirdBaseAdjustment)mDut;
            //Set state of RF switch on alignment PCAs
            List<string> mProfileArrays;

            if (mInternalRun)
            {
                // On firmware after A.01.20, the RF switch is left in whatever state the
                // instrument reports for CAL:POW:AMAX. On older firmware the switch is always
                // closed.
                if (mDut.FWRev.FwRevAfter("A.01.20"))
                    mAlighmentRFState = mDut.QueryDevice("CAL:POW:AMAX?") == "0"; //keep switch in state that calibration supports
                else
                    mAlighmentRFState = true; //All measurements w/ RF switch closed

            }
            else
                mAlighmentRFState = true;

            CalibrationBegin();

#region Spacing Values
            //RF
            calSpacingByRfCalset = GetUpdatedArray("MB: PATH_FREQ_STEP", true);
            //IF
            calSpacingByIfCalset = GetUpdatedArray("MB: IF_FREQ_STEP", true);
            //OA
            calSpacingByOaCalset = GetUpdatedArray("HBD: OA_FREQ_STEP", true);
#endregion

#region Frequency Mapping Arrays
            mIfCenter = GetUpdatedArray("MB: IF_CENTER_TABLE", true);
            mFreqCwSwitch = GetUpdatedArray("MB: FREQ_BAND_CW_SWITCH", true);
            mFreqConversion = GetUpdatedArray("MB: LO_OFFSET_FREQ", true);
            mIfCalsetMapping = GetUpdatedArray("MB: IF_CAL_SET_MAPPING", true);
            mRfCalsetMapping = GetUpdatedArray("MB: RF_CAL_SET_MAPPING", true);
            mOaCalsetMapping = GetUpdatedArray("MB: OA_CAL_SET_MAPPING", true);

            // OA frequencies are built only when an OA calset mapping exists. RunModLinCal
            // iterates the OA results and relies on this.
            if (mOaCalsetMapping.Count > 0) mOAArraysPresent = true;

            mIfPol = GetUpdatedArray("MB: IF_POLARITY", true);
            mLo3Freq = GetUpdatedArray("MB: LO_FREQ_TABLE", true);
            mAbsStep = GetUpdatedArray("MB: ABS_FREQ_STEP", true);

            mIfAttens = GetUpdatedArray("MB: IF_ATTEN_LATCH_VALS", true);
            mFinePathAttenControl = GetUpdatedArray("MB: FINE_PATH_ATTEN_CONTROL", true);
            mPathAttenControl = GetUpdatedArray("MB: PATH_ATTEN_CONTROL", true);
            mElecAttenValues = GetUpdatedArray("HBD: ELEC_ATTEN_VALS", true);
            mUPC_Control = GetCalArrayForRead("MB: UPC_CONTROL");
            mOpt540 = ((ITBirdBaseAdjustment)mDut).Options.Contains("540"); //determines if this HWC exists in current personality (could have been optioned out of an instrument with a modern personality)
#endregion
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(@".*HW_MODE.*", out mProfileArrays);
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(@".*HW_MODE_\d+", out List<string> oldNames);
            // When the wider and the numbered-suffix searches return different counts, the
            // numbered names are dropped from the wider list. This stops the same array from being
            // added twice to the dictionary, where Add would throw.
            if (mProfileArrays.Count != oldNames.Count) //sometimes getCalArrayNamesMatchingExpression will return multiple copies of the same calarray, depending on whether the VISA is talking to the application directly or indirectly through a gateway.
                mProfileArrays.RemoveAll(p => oldNames.Contains(p));
            foreach (string array in mProfileArrays)
            {
                mHwcModeArrays.Add(array, GetUpdatedArray(array, true));
            }

            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(@".*LO_MODE.*", out mProfileArrays);
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(@".*LO_MODE_\d+", out oldNames);
            if (mProfileArrays.Count != oldNames.Count) //sometimes getCalArrayNamesMatchingExpression will return multiple copies of the same calarray, depending on whether the VISA is talking to the application directly or indirectly through a gateway.
                mProfileArrays.RemoveAll(p => oldNames.Contains(p));
            foreach (string array in mProfileArrays)
            {
                mLocModeArrays.Add(array, GetUpdatedArray(array, true));
            }
            mDut.GetFrequencyModesAndBandByHwc(mFreqCwSwitch, mHwcModeArrays, mLocModeArrays, ref mFrequencyModesByHwc, ref mFrequencyBandsByHwc, ref mFrequencyBandsByLoc, ref mLocsByHwc, ref mHwcByLoc, ref mHwcByFrequencyModeAndBand);
            mDut.GetCalFrequenciesByHwcAndLoc(mFreqCwSwitch, mLo3Freq, mAbsStep, mFreqConversion, mIfPol, mHwcModeArrays, mLocModeArrays, ref mCalFreqsByHwcAndLoc, ref mResultFreqsByHwcAndLoc, ref mCalFreqsByHwcAndLocAtIF, ref mResultFreqsByHwcAndLocAtIF, ref mTotalLocFreqs);
            mDut.GetCalFrequenciesByCalset(mFreqCwSwitch, mFrequencyBandsByHwc, mCalFreqsByHwcAndLoc, mRfCalsetMapping, calSpacingByRfCalset, "RF", mIfPol, mFreqConversion, mLo3Freq, ref mCalFreqsByRfCalset, ref mResultFreqsByRfCalset, ref mCalFreqsByRfCalsetAndHwc, ref mResultFreqsByRfCalsetAndHwc, ref mTotalRFFreqs);
            mDut.GetCalFrequenciesByCalset(mFreqCwSwitch, mFrequencyBandsByHwc, mCalFreqsByHwcAndLocAtIF, mIfCalsetMapping, calSpacingByIfCalset, "IF", mIfPol, mFreqConversion, mLo3Freq, ref mCalFreqsByIfCalset, ref mResultFreqsByIfCalset, ref mCalFreqsByIfCalsetAndHwc, ref mResultFreqsByIfCalsetAndHwc, ref mTotalIfFreqs);
            if (mOAArraysPresent)
                mDut.GetCalFrequenciesByCalset(mFreqCwSwitch, mFrequencyBandsByHwc, mCalFreqsByHwcAndLoc, mOaCalsetMapping, calSpacingByOaCalset, "OA", mIfPol, mFreqConversion, mLo3Freq, ref mCalFreqsByOaCalset, ref mResultFreqsByOaCalset, ref mCalFreqsByOaCalsetAndHwc, ref mResultFreqsByOaCalsetAndHwc, ref mTotalOaFreqs);

            ((ITBirdBaseAdjustment)mDut).LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 255);
        }

        protected override void UserSetup()
        {
            SetMode();
            SetupProgress();

            string strLogVerb = this.ConfigurationService.GetFlag("LogVerbosity");
            try
            {
                mLogVerbosityFlag = (LogVerbosityEnum)Enum.Parse(typeof(LogVerbosityEnum), strLogVerb, true);
            }
            catch
            {
                mLogVerbosityFlag = LogVerbosityEnum.None;
            }

            //Arrays Read From the CalTable
            mAttenTripArray = GetCalArrayForRead("MB: ATTEN_TRIP");
            // Values below -100 are taken as mdB and scaled to dB, so both storage units give trip
            // levels in dBm.
            if (mAttenTripArray[0] < -100) mAttenTripArray = mAttenTripArray.Scale(.001);
            mPathIndices = GetCalArrayForRead("MB: PATH_INDICES");
            mAbsIndices = GetCalArrayForRead("MB: ABS_INDICES");
            mAmplAbsFreqs = GetCalArrayForRead("MB: ABS_FREQ");

            mDut.WriteDevice(":POW:TEMP:COMP OFF");

            mIFattenArray = GetCalArrayForRead("MB: NOM_IF_ATTEN_SETTING");

            IncrementProgress("Aligning Absolute Power");

            gainValuesByState = new Dictionary<int, List<double>>();
            ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression("PATH_GAIN_AMPL_\\d+$", out List<string> gainStates);
            // Gain states are sorted by their numeric suffix rather than as text, so that 10 sorts
            // after 9.
            gainStates.Sort((a, b) => { return (Convert.ToInt32(Regex.Match(a, @"\d+").Value).CompareTo(Convert.ToInt32(Regex.Match(b, @"\d+").Value))); });
            string state;
            int stateNum;

            foreach (string match in gainStates)
            {
                state = match;
                Match result = Regex.Match(state, @"\d+");
                if (result.Success)
                {
                    stateNum = Convert.ToInt32(result.Value);
                    // If more than one name yields the same number, only the first array read is
                    // kept.
                    if (!gainValuesByState.ContainsKey(stateNum))
                    {
                        gainValuesByState.Add(stateNum, GetCalArrayForRead(state));
                    }
                }
            }
            IncrementProgress("Aligning Absolute Power");
            ((ITBirdBaseAdjustment)mDut).RFState = true;

            CallIFAttenSelectionCalIfNotOverridden();

            IncrementProgress("Aligning Absolute Power");

            mDut.FinePathAttenValueSet(0);
            ((ITBirdBaseAdjustment)mDut).ElectronicAttenValueSet(0);

            if (!mInternalRun || mAlighmentRFState)
                ((ITBirdBaseAdjustment)mDut).LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 255);   //Setup all PCAs for RF power out (atten states by size, tracking filter switch to PSensor input, RF switch closed (removed prior to run) )
            else
                ((ITBirdBaseAdjustment)mDut).LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 63);   //Setup all PCAs for RF power out (atten states by size, tracking filter switch to PSensor input, RF switch open (removed prior to run) )
        }


        protected virtual void CallIFAttenSelectionCalIfNotOverridden()
        {
            CallIFAttenSelectionCal();

            if (((ITBirdBaseAdjustment)mDut).Options.Contains("540"))
            {
                RunModLinCal();
            }
        }

        /// <summary>
        /// Method to set the modlin dac and control to achieve .9 dB of compression.  One interesting point is where does the .9dB come from.
        /// The factory adjusted point represented a 1dB compression during adj, but the customer adjusted point is closer to .9 dB of compression
        /// 
        /// THINGS THAT CAN BE DONE TO IMPROVE THIS ALGORITHM
        /// A. If sw time is important, could dec cmpr meas count from 5 to 4 to save almost 9 seconds - however, risks dropping below P1A which results in hw err during adj wuit of 1.5dB 
        /// B. Could also cut dac typ val from 0x80 to 0x60 to imp all cmpr meas by 16 ms for HCBR4 and 60 ms for typ 2 (no timing improvement)
        /// 
        /// 
        /// </summary>
        public bool RunModLinCal()
        {
            bool status = true;

            Dictionary<int, int> dacCompression = new Dictionary<int, int>();

            int offSet = 0;

            mModLinDac = GetCalArrayForReadWrite("MB: LIN_MOD_DAC");
            mModLinCtl = GetCalArrayForRead("MB: LIN_MOD_CONTROL");
            mUPCControl = GetCalArrayForRead("MB: UPC_CONTROL");

            double freqGHz;
            foreach (int oaCalset in mResultFreqsByOaCalsetAndHwc.Keys)
            {
                foreach (int hwc in mResultFreqsByOaCalsetAndHwc[oaCalset].Keys)
                {
                    //I SHOULD NOT BE ADJUSTING THE HCBR2 as it is for option 520 during radar test
                    if (mUPCControl[hwc] == 4096) continue;

                    // Compression is searched once per DAC-select value. Later HWCs sharing that
                    // select value reuse the first result.
                    if (!dacCompression.ContainsKey(Convert.ToInt16(mModLinCtl[hwc])))//I should calc the nom compression once for ea dac select value
                    {
                        // DAC-select values start at 8. Select 8 maps to LIN_MOD_DAC index 0, and
                        // each select owns a 256-wide latch range. For example, select 10 reads
                        // index 2 and gets offset 512.
                        dacCompression.Add(Convert.ToInt16(mModLinCtl[hwc]), Convert.ToInt16(mModLinDac[Convert.ToInt16(mModLinCtl[hwc]) - 8]));

                        offSet = (Convert.ToInt16(mModLinCtl[hwc]) - 8) * 256;
                        // The tuning point is the midpoint between the first and last result
                        // frequencies of the calset, divided by 1e6.
                        freqGHz = (mResultFreqsByOaCalsetAndHwc[oaCalset][hwc][mResultFreqsByOaCalsetAndHwc[oaCalset][hwc].Count - 1] + mResultFreqsByOaCalsetAndHwc[oaCalset][hwc][0]) / (2 * 1e6);
                        mDut.Frequency_MHz = freqGHz;
                        dacCompression[Convert.ToInt16(mModLinCtl[hwc])] = findCompressionpoint(freqGHz, offSet, mModLinDac[Convert.ToInt16(mModLinCtl[hwc]) - 8], hwc);

                        if ((dacCompression[Convert.ToInt16(mModLinCtl[hwc])] <= 0) || (dacCompression[Convert.ToInt16(mModLinCtl[hwc])] >= 255))
                        {
                            status = false;
                            LoggingUtils.WriteTextBasedOnVerbosity((LogVerbosityEnum)(-2), $"Error:  ModLin Dac for HWC {hwc} is Railed at a value of {dacCompression[Convert.ToInt16(mModLinCtl[hwc])]}  ...FAIL");
                        }
                    }
                }
            }

            int ck = 0;
            // Select values 8 to 13 are written back to LIN_MOD_DAC indices 0 to 5. Each of these
            // selects must have been found above, otherwise the dictionary lookup throws.
            for (int dacIdx = 8; dacIdx <= 13; dacIdx++)
            {
                mModLinDac[ck++] = dacCompression[dacIdx];
            }

            mDut.CalArrayWrite("MB: LIN_MOD_DAC", mModLinDac);
            mDut.CalRefresh();
            // Releases the forced mod scale after tuning.
            mDut.SetModScale(-1);

            return status;
        }

        protected int findCompressionpoint(double dutFreqMHz, int dacSelect, double dacSetting, int hwc)
        {

            double nomScale = Dut.ModScaleNominal(hwc);
            double compression;
            // The target is 0.9 dB of compression with a 0.02 dB deadband. Settings between 0.88
            // and 0.92 dB are accepted unchanged.
            double tgt_cmpr = .02;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, $"Dut Freq: {dutFreqMHz} MHz");

            // set the nominal mod scale
            mDut.SetModScale(nomScale);

            // set the search DAC value to start at the specified nominal
            // set lin dac lo
            Dut.LatchWrite("MB: LIN_MOD_DAC", dacSelect + dacSetting);

            // find the compression via the secified step, 1 (one) for internal, by popping the Hsw and comput
            compression = GetCompression(mDut, nomScale);

            if (compression > .9 + tgt_cmpr)
            {
                // Steps the DAC down until compression is within the upper limit, stopping at 0.
                do
                {
                    Dut.LatchWrite("MB: LIN_MOD_DAC", dacSelect + (dacSetting -= 1));
                    compression = GetCompression(mDut, nomScale);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, $"Dac Select: {dacSelect}\tDac Setting: {dacSetting}\tComp: {compression}");
                } while ((compression > .9 + tgt_cmpr) && (dacSetting > 0));
            }
            else if (compression < .9 - tgt_cmpr)
            {
                //ok, let's increment till the compression hits our bad spec and then back off to the good side
                do
                {
                    Dut.LatchWrite("MB: LIN_MOD_DAC", dacSelect + (dacSetting += 1));
                    compression = GetCompression(mDut, nomScale);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, $"Dac Select: {dacSelect}\tDac Setting: {dacSetting}\tComp: {compression}" + $"\tMeasPower: {mHighModScale}");
                } while ((compression < .9 - tgt_cmpr) && (dacSetting < 255));
            }

            return Convert.ToInt16(dacSetting);
        }

        protected double GetCompression(ITBird2Adjustment mDut, double nomScale)
        {
            mDut.SetModScale(nomScale);
            double compression;
            double unComPwr;
            bool aborted;
            Sleep(10, out aborted);
            unComPwr = this.ReadPowerAtAlcDetector();

            // Compression is the change in detector power when the mod scale moves 1 dB below
            // nominal. The 10 ms settle before each read lets the detector follow.
            mDut.SetModScale(nomScale - 1);
            Sleep(10, out aborted);
            mHighModScale = this.ReadPowerAtAlcDetector();

            compression = mHighModScale - unComPwr;

            return compression;
        }

        protected virtual void SetMode()
        {
            if (mDut.FreqModeGet().Contains("Internal"))
            {
                mInternalLOStateAtStart = true;
                ((ITBirdBaseAdjustment)mDut).FreqModeSet("ED");
            }
        }

        protected virtual void SetupProgress()
        {
            //total progress steps:
            //    2*N: Where N is the total number of LO frequencies (each will require a radar state change + a measurement of Power)
            //    4: Band switch, Atten Sel Cal, Refresh+pretune, Write tables
            SetProgressBarTotalSteps((2 * mCalFreqsByHwcAndLoc.Keys.Count) + 4);
        }

        protected virtual void CallIFAttenSelectionCal()
        {
            int retVal;

            //***IF Atten default Value CalColl
            retVal = CalIfAttenDefault.RunIFDefaultCal(mDut, GetCalArrayForRead("MB: LO_FREQ_TABLE"),
                GetCalArrayForRead("MB: IF_ATTEN_LATCH_VALS"),
                GetCalArrayForRead("MB: NOM_IF_ATTEN_SETTING"),
                GetCalArrayForRead("MB: IF_INDICES"),
                mCalFreqsByIfCalsetAndHwc, mCalFreqsByHwcAndLocAtIF,
                mCalFreqsByIfCalset, GetCalArrayForRead("MB: IF_POLARITY"),
                GetCalArrayForRead("MB: LO_OFFSET_FREQ"));
            mDut.LOConfigSet(-1);

            // Fewer than 3 from the IF attenuator cal is treated as failure, and the run stops.
            if (retVal < 3)
                throw new Exception("Unable to adjust IF Atten Selection");
        }

        //*****************************************************
        //Calibration Main Code
        //*****************************************************
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            bool status = true;
            mAmplAbs = GetCalArrayForReadWrite("MB: AMPL_ABS");

            ((ITBirdBaseAdjustment)mDut).RFState = true;
            List<double> setPowers;
            List<double> measPowers;
            List<int> attenState;
            List<double> modScale;
            List<int> loc;
            MeasureAbsPower(out setPowers, out measPowers, out attenState, out modScale, out loc);
            ProcessAbsResults(setPowers, measPowers, attenState, modScale, loc);
            status &= PublishResults(setPowers, measPowers);

            IncrementProgress("Aligning Absolute Power");

            UpdateStatus(status);

            // On failure, the nominal IF attenuator table read at setup is written back and
            // refreshed.
            if (!status)
            { //Only Hcbr4 and CPI cals use it, but keeps it consistenst betw STD and INT cals and can not hurt
                ((ITBirdBaseAdjustment)mDut).CalArrayWrite("MB: NOM_IF_ATTEN_SETTING", mIFattenArray);
                ((ITBirdBaseAdjustment)mDut).CalRefresh();
            }
            return base.Status;
        }

        protected virtual void MeasureAbsPower(out List<double> setPowers, out List<double> measurements, out List<int> attenStateAtMeas, out List<double> modScaleAtMeas, out List<int> locAtMeas)
        {
            measurements = new List<double>();
            attenStateAtMeas = new List<int>();
            locAtMeas = new List<int>();
            setPowers = new List<double>();
            modScaleAtMeas = new List<double>();

            int ck = 0;

            double tripPowerOffSet = 3;
            double setPower;
            double modScaleRead;
            double inPower;
            bool mExtModTurnedOn = false;
            double clippedScale;
            foreach (int hwc in mCalFreqsByHwcAndLoc.Keys)
            {//added to guard against extended mod scale adjusting low band
                // UPC HWCs are skipped unless option 540 is fitted. ProcessAbsResults uses the
                // same test, so both methods walk the same sequence of points.
                if (!(UPCHWC(hwc)) || mOpt540) //only run the cal if the HWC is not an UPC instrument, or is an UPC instrument with option 540 installed
                {
                    foreach (int loc in mCalFreqsByHwcAndLoc[hwc].Keys)
                    {
                        // A negative mLocToCal means every location is calibrated. Otherwise only
                        // the matching location is calibrated.
                        if ((mLocToCal < 0) || (loc == mLocToCal))
                        {
                            mDut.LOConfigSet(loc);
                            for (int freqIdx = 0; freqIdx < mCalFreqsByHwcAndLoc[hwc][loc].Count; freqIdx++)
                            {
                                // The set power sits 3 dB below this HWC's attenuator trip point.
                                // For example, a trip of 5 dBm gives a set power of 2 dBm.
                                setPower = mAttenTripArray[hwc] - tripPowerOffSet;
                                ((ITBirdBaseAdjustment)mDut).Amplitude_dBm = setPower;
                                //The range is 20 - 110 dBm throughout but the cals were done with the index of the
                                //paths selected are wrong, the below line corrects the path index for proper index selection
                                bool clipped = Clip2BandEdge((mCalFreqsByHwcAndLoc[hwc][loc][freqIdx] / 1e6), mFrequencyBandsByLoc[loc], out clippedScale);
                                SetPathAttenState(Math.Round(clippedScale * 1e6, 0), setPower, loc);
                                SetFrequencyOverride((mCalFreqsByHwcAndLoc[hwc][loc][freqIdx] / 1e6), hwc, loc, freqIdx); //make sure we are where we want to be
                                setPowers.Add(setPower);
                                // Change to ensure consistant pmon readings for abs cal adjs which have moved and deimpacted the cal levels.
                                modScaleRead = mDut.ModScaleGet();
                                // Mod scale is capped at -6 dB on UPC HWCs and at -2 dB on the
                                // others before reading, so every reading is taken at a known
                                // scale. The capped value is recorded, because ProcessAbsResults
                                // subtracts it from the measured power.
                                if (UPCHWC(hwc) && modScaleRead > -6)
                                {
                                    mExtModTurnedOn = true;
                                    modScaleRead = -6;
                                    mDut.SetModScale(6);
                                }
                                if (!UPCHWC(hwc) && modScaleRead > -2)
                                {
                                    mExtModTurnedOn = true;
                                    modScaleRead = -2;
                                    mDut.SetModScale(2);
                                }
                                modScaleAtMeas.Add(modScaleRead);
                                inPower = ReadPowerAtAlcDetector();
                                measurements.Add(inPower);
                                // Once any point has forced the scale, this flag stays set for the
                                // rest of the run. The scale is then released at every later point
                                // as well.
                                if (mExtModTurnedOn)
                                    mDut.SetModScale(-1);// before next DC wanted  change of frequency
                                //Add the atten path for each set of frequencies
                                attenStateAtMeas.Add(Convert.ToInt32(((ITBirdBaseAdjustment)mDut).LatchRead("MB: HWC_READBACK_PATH_ATTEN_STATE")));
                                locAtMeas.Add(loc);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic,
                                    $"CI: {ck}\thwc: {hwc}\tLOC: {loc}\tfreq_MHz: {mCalFreqsByHwcAndLoc[hwc][loc][freqIdx] / 1e6}\tset power: {setPower}\tmeas Power: {inPower}\tmod Scale: {modScaleRead}");

                                ck++;
                                PauseService.Check(this);
                            }
                        }
                    }

                    IncrementProgress("Aligning Absolute Power");
                }
            }
        }

        protected virtual void ProcessAbsResults(List<double> setPower, List<double> measurements, List<int> attenStateAtMeas, List<double> modScale, List<int> locAtMeas)
        {
            //  Initialize variables
            double absError = 0;
            int ck = 0;
            foreach (int hwc in mCalFreqsByHwcAndLoc.Keys)
            {
                if (!(UPCHWC(hwc)) || mOpt540) //only run the cal if the HWC is not an UPC instrument, or is an UPC instrument with option 540 installed
                {
                    Dictionary<int, Dictionary<int, List<double>>> pathGain_mdB = GetPathGainData();
                    foreach (int loc in mCalFreqsByHwcAndLoc[hwc].Keys)
                    {
                        if ((mLocToCal < 0) || (loc == mLocToCal))
                        {
                            int mIndex;
                            int freqIdx;
                            mIndex = Convert.ToInt32(mAbsIndices[loc]);

                            for (int locFreq = 0; locFreq < mCalFreqsByHwcAndLoc[hwc][loc].Count; locFreq++)
                            {
                                // Any failure at a point, such as an index beyond the measured
                                // data or a missing gain state, is swallowed. That point keeps its
                                // previous AMPL_ABS value and the loop goes on.
                                try
                                {
                                    //  Calculate absolute error
                                    double dutFrequency = mResultFreqsByHwcAndLoc[hwc][loc][locFreq];
                                    int rfCalset = Convert.ToInt32(mRfCalsetMapping[hwc]);
                                    //this section is required for isolated direct location call that could be adjusted separately
                                    List<double> measPowersToInterpolate;
                                    int attenState;
                                    double modScaleAtMeas;

                                    if (mLocToCal < 0)
                                    {
                                        // A full run stores measurements for every location in one
                                        // flat list, so this location's block starts at its ABS
                                        // index; a single-location run holds only this location's
                                        // points and is indexed from zero.
                                        measPowersToInterpolate = measurements.GetRange(mIndex, mCalFreqsByHwcAndLoc[hwc][loc].Count);
                                        // Path-gain tables are indexed in the opposite order to
                                        // the readback attenuator state, so the state is mirrored:
                                        // with 4 gain tables (0..3), readback state 1 selects
                                        // table 2.
                                        attenState = (pathGain_mdB[rfCalset].Count - 1) - attenStateAtMeas[mIndex + locFreq];
                                        modScaleAtMeas = modScale[mIndex + locFreq];
                                    }
                                    else
                                    {
                                        measPowersToInterpolate = measurements;
                                        attenState = (pathGain_mdB[rfCalset].Count - 1) - attenStateAtMeas[locFreq];
                                        modScaleAtMeas = modScale[locFreq];
                                    }
                                    freqIdx = Convert.ToInt32(mPathIndices[rfCalset]);

                                    // Measurements are taken at this location's cal frequencies
                                    // and interpolated onto the result frequency, so the result
                                    // grid can differ from the measurement grid.
                                    double interpMeasuredPower = ArrayMath.InterpolateArray(dutFrequency, mCalFreqsByHwcAndLoc[hwc][loc], measPowersToInterpolate, mCalFreqsByHwcAndLoc[hwc][loc].Count);
                                    // Path gain is interpolated over the RF calset's own frequency
                                    // grid. The calset's slice starts at its PATH_INDICES entry
                                    // and is as long as that calset's result frequency count.
                                    double interpPathGain = ArrayMath.InterpolateArray(dutFrequency, mResultFreqsByRfCalset[rfCalset],
                                        pathGain_mdB[rfCalset][attenState].GetRange(freqIdx, mResultFreqsByRfCalset[rfCalset].Count), mResultFreqsByRfCalset[rfCalset].Count);
                                    // The measurement is scaled to mdB to match the path-gain
                                    // tables and the stored correction. The mod scale used at
                                    // measurement is removed so every point is referred to the
                                    // same scale. For example, 1.5 dB measured, 2000 mdB path gain
                                    // and a -2 dB scale give 1500 - 2000 + 2000 = 1500 mdB.
                                    absError = ((interpMeasuredPower * 1000)   //The PNA reads in Watts not dbm thus the PNA reading must be converted to dbm and move to its mdb value
                                        - interpPathGain
                                        - modScaleAtMeas * 1000); // modscale is either nom value or 1db above nom value (in dB)

                                    //Since the HW atten is not always certain the value should clipped to prevent windowing issues during storage
                                    absError = MiscUtils.clip(absError, -65000, 15000); //clips between -65 and 15 (15 to allow +4 db adjustments)
                                    //  Fill in results table
                                    mAmplAbs[mIndex + locFreq] = absError;
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic,
                                        $"CI: {ck}\thwc: {hwc}\tloc: {loc}\tfreq(MHz): {mCalFreqsByHwcAndLoc[hwc][loc][locFreq] / 1e6}\tmeasPower: {interpMeasuredPower}\tpathGain: {interpPathGain / 1000}\tscale: {modScaleAtMeas}\tindex: {mIndex + locFreq}\tVaule: {absError}\tcs: {rfCalset}\tattenState@meas: {attenStateAtMeas[mIndex + locFreq]}\tgainState: {attenState}\tcsStartIndx: {freqIdx}");
                                    ck++;
                                    PauseService.Check(this);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    IncrementProgress();
                }
            }
        }

        protected Dictionary<int, Dictionary<int, List<double>>> GetPathGainData()
        {
            Dictionary<int, Dictionary<int, List<double>>> pathGain_mdB = new Dictionary<int, Dictionary<int, List<double>>>();
            foreach (int calSet in mCalFreqsByRfCalset.Keys)
            {//RF calset is enough as if we are in the same RF cal-set we are in the same HWC
                pathGain_mdB.Add(calSet, new Dictionary<int, List<double>>());
                ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression("PATH_GAIN_AMPL_\\d+$", out List<string> gainStates);
                //Calling convention is one greedy match
                gainStates.Sort((a, b) => { return (Convert.ToInt32(Regex.Match(a, @"\d+").Value).CompareTo(Convert.ToInt32(Regex.Match(b, @"\d+").Value))); });
                foreach (string match in gainStates)
                {
                    string state = match;
                    Match res = Regex.Match(state, @"\d+");
                    if (res.Success)
                    {
                        int stateNum = Convert.ToInt32(res.Value);
                        if (!pathGain_mdB[calSet].ContainsKey(stateNum))
                        {
                            pathGain_mdB[calSet].Add(stateNum, GetUpdatedArray(state, true));
                        }
                    }
                }
            }

            return pathGain_mdB;
        }

        public virtual bool PublishResults(List<double> setPower, List<double> measurements)
        {
            //Process and publish results
            double clip = 20;
            bool status = true;
            double clipRF;
            List<double> freqs = new List<double>();
            int ck = 0;
            foreach (int hwcIdx in mCalFreqsByHwcAndLoc.Keys)
            {
                if (UPCHWC(hwcIdx) && !mOpt540) continue; //skipped in measurement as well
                foreach (int locIdx in mCalFreqsByHwcAndLoc[hwcIdx].Keys)
                {
                    if ((mLocToCal < 0) || (locIdx == mLocToCal))
                    {
                        foreach (double cs in mCalFreqsByHwcAndLoc[hwcIdx][locIdx])
                        {
                            //Allow .008 upper clip (.018 total) because of shimmer
                            if (Clip2BandEdge(cs / 1e6, mFrequencyBandsByLoc[locIdx], out clipRF)) clip = double.PositiveInfinity;
                            else clip = (cs > 20e9) ? 4.0 : 2.0;
                            //  Update outcome
                            UpdateResults(locIdx, cs, measurements[ck] - setPower[ck], "dB", clip, -1.0 * clip);
                            if (measurements[ck] - setPower[ck] > clip || measurements[ck] - setPower[ck] < -1.0 * clip) status = false;
                            freqs.Add(cs);
                            ck++;
                        }
                    }
                }
            }

            string graphKey = "Abs Ampl Correction (dB)";
            if (!(mGraphs.TryGetValue(graphKey, out IXYGraphProperties graphProps)))
            {
                CreateGraph(graphKey, "Frequency (MHz)", "Correction (dB)", mAmplAbsFreqs.MinValue() / 1e6, (mAmplAbsFreqs.MaxValue() / 1e6), ref graphProps);
                mGraphs.Add(graphKey, graphProps);
            }

            IXYCurveProperties curveProps = CreateCurve(graphProps, "Correction");
            curveProps.LineType = Agilent.Gondor.Base.LineType.Line;
            curveProps.SymbolType = Agilent.Gondor.Base.SymbolType.Redcross;
            curveProps.XData = freqs.Scale(1e-6).ToArray();
            curveProps.YData = (measurements.MathOperation(setPower, '-')).ToArray();
            GraphingService.PlotCurveOnGraph(graphProps, curveProps);

            //set the device back to full temp correction in case anyone is reading output from device for display at completion of run
            if (status) mDut.WriteDevice("DIAG:PROD:TEMP:QUI:SAVE 0");

            ((ITBirdBaseAdjustment)mDut).WriteDevice(":POW:TEMP:COMP ON");

            return status;
        }

        protected void UpdateResults(int LOC, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            if (mLogVerbosityFlag > LogVerbosityEnum.None)
            {
                //Record outcome
                string recordStr = MiscUtils.generateRecordString(value, lL, uL, $"{frequency_MHz};{LOC}");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, recordStr);
            }
        }

        protected bool UPCHWC(int hwc)
        {
            // A UPC_CONTROL value of 4096 marks a non-UPC HWC. Any other value counts as UPC.
            if (mUPC_Control[hwc] == 4096) return false;
            else return true;
        }

        protected override void UserCleanup()
        {
            //clean up drivers
            ((ITBirdBaseAdjustment)mDut).WriteDevice(":POW:TEMP:COMP ON");
            mDut.UnSetModScale();
            ((ITBirdBaseAdjustment)mDut).WriteDevice("DIAG:POW:ATT:PATH:OVER:STAT OFF");
            ((ITBirdBaseAdjustment)mDut).WriteDevice("DIAG:POW:ATT:ELEC:OVER:STAT OFF");
            ((ITBirdBaseAdjustment)mDut).LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 0); //put the IF attens back to auto
            ((ITBirdBaseAdjustment)mDut).CalRefresh();
            ((ITBirdBaseAdjustment)mDut).HardWareConfigSet(-1);
            mDut.LOConfigSet(-1);
            ((ITBirdBaseAdjustment)mDut).RFState = mAlighmentRFState;
            System.Threading.Thread.Sleep(100);
            CalibrationEnd();

            // Internal LO mode is restored only if SetMode switched it to external at the start.
            if (mInternalLOStateAtStart) ((ITBirdBaseAdjustment)mDut).FreqModeSet("ID");
            UserCleanupNoPreset();
        }
        #endregion User Version of Methods
    }
}
