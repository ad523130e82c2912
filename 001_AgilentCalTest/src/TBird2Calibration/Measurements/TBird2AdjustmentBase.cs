/*
 * Abstract base for TBird2 adjustment measurements. UserAssemble binds the DUT submodule, presets
 * it and reads its calibration arrays. It then has the DUT derive frequency modes, band, LO and
 * hardware-configuration mappings, and calibration frequency lists per RF, IF and OA calset into
 * protected fields for derived classes. Helpers pick a path attenuator step from interpolated ALC
 * power and a gain lookup, program frequencies above the DUT maximum through latches, clip
 * frequencies to band edges, and convert ALC debug latches to dB. On firmware after A.01.20,
 * frequency limit latches are widened during assembly and restored in UserCleanup, which relies on
 * values saved in UserAssemble.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa;
using Math = System.Math;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.TBirdCalibration.Measurements;

namespace Agilent.CalTest.TBird2Calibration.Measurements {
    public abstract class TBird2AdjustmentBase : TBirdAdjustmentBase {
        /// <summary>
        /// UserAssemble also resolves this explicitly and copies it to the base Dut property, so
        /// both names refer to the same DUT object.
        /// </summary>
        [Resource(ResourceKind.Submodule, "DUT"),]
        protected ITBird2Adjustment mDut;
        /// <summary>
        /// Reads the ATTEN_TRIP array from the DUT on every access and returns its entry count;
        /// nothing is cached.
        /// </summary>
        protected int NumHwcs {
            get {
                return (Dut.CalArrayRead("MB: ATTEN_TRIP").Count);
            }
        }
        /// <summary>
        /// Counts PATH_FREQ_STEP entries, the same array that fills calSpacingByRfCalset, re-read
        /// from the DUT on each access.
        /// </summary>
        protected int NumRFCalsets {
            get {
                return (Dut.CalArrayRead("MB: PATH_FREQ_STEP").Count);
            }
        }
        /// <summary>
        /// These lists are null until UserAssemble fills them from the DUT's calibration arrays.
        /// </summary>
        protected List<double> calSpacingByRfCalset;
        protected List<double> calSpacingByIfCalset;
        protected List<double> calSpacingByOaCalset;
        protected List<double> mIfCenter;
        protected List<double> mFreqCwSwitch;
        protected List<double> mIfCalsetMapping;
        protected List<double> mRfCalsetMapping;
        protected List<double> mOaCalsetMapping;
        protected List<double> mFreqConversion;
        protected List<double> mIfPol;//IF Polarity;
        protected List<double> mLo3Freq;//LO Freq;
        protected List<double> mAbsStep;
        protected List<double> mIfAttens;
        protected List<double> mFinePathAttenControl;
        protected List<double> mPathAttenControl;
        protected List<double> mElecAttenValues;
        /// <summary>
        /// Loaded from the same LO_FREQ_TABLE as mLo3Freq, but through GetCalArrayForRead instead
        /// of GetUpdatedArray.
        /// </summary>
        protected List<double> q;

        /// <summary>
        /// Keyed by the cal array name found by the HW_MODE or LO_MODE search. SetPathAttenState
        /// indexes the LO mode arrays by band index, the position in mFreqCwSwitch.
        /// </summary>
        protected Dictionary<string, List<double>> mHwcModeArrays = new Dictionary<string, List<double>>();
        protected Dictionary<string, List<double>> mLocModeArrays = new Dictionary<string, List<double>>();
        /// <summary>
        /// Hold the DAC frequency limit latches as read before they are widened. They are only set
        /// on firmware after A.01.20 and are written back in UserCleanup.
        /// </summary>
        protected double mMinFreq;
        protected double mMaxfreq;
        #region propertyies to access information about the DUT
        /// <summary>
        /// These dictionaries and the totals below start null or zero and are filled through ref
        /// arguments by the DUT's GetFrequencyModesAndBandByHwc and GetCalFrequencies calls in
        /// UserAssemble.
        /// </summary>
        protected Dictionary<int, List<double>> mCalFreqsByRfCalset;
        protected Dictionary<int, List<double>> mResultFreqsByRfCalset;
        protected Dictionary<int, List<double>> mCalFreqsByIfCalset;
        protected Dictionary<int, List<double>> mResultFreqsByIfCalset;
        protected Dictionary<int, List<double>> mCalFreqsByOaCalset;
        protected Dictionary<int, List<double>> mResultFreqsByOaCalset;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByHwcAndLoc;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByHwcAndLoc;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByHwcAndLocAtIF;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByHwcAndLocAtIF;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByOaCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByOaCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByRfCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByRfCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByIfCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByIfCalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mCalFreqsByOACalsetAndHwc;
        protected Dictionary<int, Dictionary<int, List<double>>> mResultFreqsByOACalsetAndHwc;
        protected Dictionary<int, List<int>> mFrequencyBandsByLoc;
        protected Dictionary<int, List<int>> mFrequencyBandsByHwc;
        protected Dictionary<int, List<int>> mLocsByHwc;
        protected Dictionary<int, List<string>> mFrequencyModesByHwc;
        protected Dictionary<int, int> mHwcByLoc;
        protected Dictionary<string, Dictionary<int, int>> mHwcByFrequencyModeAndBand;
        protected int mTotalRFFreqs;
        protected int mTotalLocFreqs;
        protected int mTotalIfFreqs;
        protected int mTotalOaFreqs;
        #region Backdoors
        public TBird2AdjustmentBase(System.ComponentModel.IContainer container)
            : base(container) {
        }
        public TBird2AdjustmentBase() {
        }

        #endregion Backdoors
        #endregion
        /// <summary>
        /// The order matters: the mode arrays must be loaded before the DUT derives the band and
        /// HWC mappings, and those mappings and the per-HWC/LOC tables must exist before the three
        /// per-calset passes run.
        /// </summary>
        protected override void UserAssemble() {
            List<string> frequencyMode;
            string HardwareConfigurationNumber;
            base.UserAssemble();

            // Dut = mDut below lets base-class code that works on Dut act on the same TBird2
            // submodule.
            mDut = (ITBird2Adjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ITBird2Adjustment), true);
            Dut = mDut;
            Dut.AdjustmentPreset();
            calSpacingByRfCalset = GetUpdatedArray("MB: PATH_FREQ_STEP", true);
            calSpacingByIfCalset = GetUpdatedArray("MB: IF_FREQ_STEP", true);
            calSpacingByOaCalset = GetUpdatedArray("HBD: OA_FREQ_STEP", true);
            mIfCenter = GetUpdatedArray("MB: IF_CENTER_TABLE", true);
            mFreqCwSwitch = GetUpdatedArray("MB: FREQ_BAND_CW_SWITCH", true);
            mFreqConversion = GetUpdatedArray("MB: LO_OFFSET_FREQ", true);
            mIfCalsetMapping = GetUpdatedArray("MB: IF_CAL_SET_MAPPING", true);
            mRfCalsetMapping = GetUpdatedArray("MB: RF_CAL_SET_MAPPING", true);
            mOaCalsetMapping = GetUpdatedArray("MB: OA_CAL_SET_MAPPING", true);
            q = GetCalArrayForRead("MB: LO_FREQ_TABLE");
            mIfPol = GetUpdatedArray("MB: IF_POLARITY", true);
            mLo3Freq = GetUpdatedArray("MB: LO_FREQ_TABLE", true);
            mAbsStep = GetUpdatedArray("MB: ABS_FREQ_STEP", true);
            mIfAttens = GetUpdatedArray("MB: IF_ATTEN_LATCH_VALS", true);
            mFinePathAttenControl = GetUpdatedArray("MB: FINE_PATH_ATTEN_CONTROL", true);
            mPathAttenControl = GetUpdatedArray("MB: PATH_ATTEN_CONTROL", true);
            mElecAttenValues = GetUpdatedArray("HBD: ELEC_ATTEN_VALS", true);
            // The HW_MODE pattern also catches numbered names. When the broad and numbered
            // searches return different counts, the numbered names are dropped. For example,
            // {HW_MODE_AB, HW_MODE_1} leaves only HW_MODE_AB, while {HW_MODE_1, HW_MODE_2} is kept
            // whole.
            Dut.GetCalArrayNamesMatchingExpression(".*HW_MODE.*", out frequencyMode);
            Dut.GetCalArrayNamesMatchingExpression(".*HW_MODE_\\d+", out List<string> oldNames);
            if (frequencyMode.Count != oldNames.Count)
            {
                frequencyMode.RemoveAll(p => oldNames.Contains(p));
            }
            foreach (string arrayName in frequencyMode) {
                HardwareConfigurationNumber = arrayName;
                // Dictionary.Add throws if the same array name is returned twice.
                mHwcModeArrays.Add(HardwareConfigurationNumber, GetUpdatedArray(HardwareConfigurationNumber, true));
            }

            // The current limits are saved first so UserCleanup can restore them. Then 0.1e6 and
            // 4000e6 are written as the new minimum and maximum.
            if (MiscUtils.FwRevAfter(mDut.FWRev, "A.01.20")) {
                mMinFreq = mDut.LatchRead("DAC: V7_FREQ_MIN");
                mMaxfreq = mDut.LatchRead("DAC: V7_FREQ_MAX");
                mDut.LatchWrite("DAC: V7_FREQ_MIN", 0.1e6);
                mDut.LatchWrite("DAC: V7_FREQ_MAX", 4000e6);
            }
            // Applies the same numbered-name filtering to the LO_MODE arrays, reusing
            // frequencyMode and oldNames as out targets.
            Dut.GetCalArrayNamesMatchingExpression(".*LO_MODE.*", out frequencyMode);
            Dut.GetCalArrayNamesMatchingExpression(".*LO_MODE_\\d+", out oldNames);
            if (frequencyMode.Count != oldNames.Count)
            {
                frequencyMode.RemoveAll(p => oldNames.Contains(p));
            }
            foreach (string arrayName in frequencyMode) {
                HardwareConfigurationNumber = arrayName;
                mLocModeArrays.Add(HardwareConfigurationNumber, GetUpdatedArray(HardwareConfigurationNumber, true));

            }
            //get frequencyModes,frequency bands, lo configuration, freq bands by lo and hw config

            mDut.GetFrequencyModesAndBandByHwc(mFreqCwSwitch, mHwcModeArrays, mLocModeArrays,
                ref mFrequencyModesByHwc, ref mFrequencyBandsByHwc, ref mFrequencyBandsByLoc,
                ref mLocsByHwc, ref mHwcByLoc, ref mHwcByFrequencyModeAndBand);


            //CalByHwcAndLoc contains the calibratiion frequency for indiviaual loc and hwcs
            mDut.GetCalFrequenciesByHwcAndLoc(mFreqCwSwitch,
                mLo3Freq,
                mAbsStep,
                mFreqConversion,
                mIfPol,
                mHwcModeArrays,
                mLocModeArrays,
                ref mCalFreqsByHwcAndLoc,
                ref mResultFreqsByHwcAndLoc,
                ref mCalFreqsByHwcAndLocAtIF,
                ref mResultFreqsByHwcAndLocAtIF,
                ref mTotalLocFreqs);

            //use the above information to generate the calfreqby rfcal,if,oa
            mDut.GetCalFrequenciesByCalset(mFreqCwSwitch,
                mFrequencyBandsByHwc,
                mCalFreqsByHwcAndLoc,
                mRfCalsetMapping,
                calSpacingByRfCalset,
                "RF",
                mIfPol,
                mFreqConversion,
                mLo3Freq,
                ref mCalFreqsByRfCalset,
                ref mResultFreqsByRfCalset,
                ref mCalFreqsByRfCalsetAndHwc,
                ref mResultFreqsByRfCalsetAndHwc,
                ref mTotalRFFreqs);

            // The IF pass builds its tables from the at-IF per-HWC/LOC frequencies, using the IF
            // mapping and spacing.
            mDut.GetCalFrequenciesByCalset(mFreqCwSwitch,
                mFrequencyBandsByHwc,
                mCalFreqsByHwcAndLocAtIF,
                mIfCalsetMapping,
                calSpacingByIfCalset,
                "IF",//TBird2
                mIfPol,
                mFreqConversion,
                mLo3Freq,
                ref mCalFreqsByIfCalset,
                ref mResultFreqsByIfCalset,
                ref mCalFreqsByIfCalsetAndHwc,
                ref mResultFreqsByIfCalsetAndHwc,
                ref mTotalIfFreqs);
            // The OA pass reuses the RF-side per-HWC/LOC frequencies but applies the OA calset
            // mapping and OA step sizes.
            mDut.GetCalFrequenciesByCalset(mFreqCwSwitch,
                mFrequencyBandsByHwc,
                mCalFreqsByHwcAndLoc,
                mOaCalsetMapping,
                calSpacingByOaCalset,
                "OA",//TBird2
                mIfPol,
                mFreqConversion,
                mLo3Freq,
                ref mCalFreqsByOaCalset,
                ref mResultFreqsByOaCalset,
                ref mCalFreqsByOaCalsetAndHwc,
                ref mResultFreqsByOaCalsetAndHwc,
                ref mTotalOaFreqs);
        }
        /// <summary>
        /// index is the last band whose start frequency is at or below frequency. A frequency below
        /// mFreqCwSwitch[0] gives -1, and the list reads that follow throw.
        /// </summary>
        protected void SetPathAttenState(double frequency, double alcLevel, int loc) {
            double selectedAtten;
            double uncalPathGain;
            int index = mFreqCwSwitch.FindLastIndex(f => frequency >= f);
            string modifier = "";
            // The first LO mode array, in dictionary order, whose entry for this band equals loc
            // supplies the table suffix. A name ending in "AB" selects PATH_GAIN_LOOKUP_AB. If no
            // array matches, the suffix stays empty.
            foreach (string key in mLocModeArrays.Keys) {
                if (mLocModeArrays[key][index] == loc) {
                    modifier = Regex.Match(key, @"\D\D$").Value;
                    break;
                }
            }

            var absIndices = GetUpdatedArray("MB: ABS_INDICES", true);
            var absfreq = GetUpdatedArray("MB: ABS_FREQ", true);
            var amplAbs = GetUpdatedArray("MB: AMPL_ABS", true);
            // ABS_INDICES holds the start offset of each loc's segment in ABS_FREQ and AMPL_ABS.
            // The segment length runs to the next start, or to the end of AMPL_ABS for the last
            // loc. With indices {0,5,12} and 20 amplitudes, loc 1 gives start 5 and count 7, and
            // loc 2 gives start 12 and count 8.
            int absindex = Convert.ToInt32(absIndices[loc]);
            int absCount = Convert.ToInt32((loc < absIndices.Count - 1) ? absIndices[loc + 1] - absindex : amplAbs.Count - absindex);

            double alcOutputPower = ArrayMath.InterpolateArray(frequency, absfreq.GetRange(absindex, absCount), amplAbs.GetRange(absindex, absCount), absCount);
            // Amplitude, path gain and headroom tables are stored in thousandths of a dB, hence
            // the divisions by 1000. The difference is the least gain the path must supply to
            // reach alcLevel.
            double minPathGain = alcLevel - alcOutputPower / 1000.0;
            var pathGainTable = GetUpdatedArray("MB: PATH_GAIN_LOOKUP_" + modifier, true);
            // This is the number of attenuator steps per RF calset. For example, 40 control
            // entries over 4 calsets gives 10.
            int numStepVals = mPathAttenControl.Count / calSpacingByRfCalset.Count;
            // Headroom is looked up by the HWC that owns loc. A loc missing from mHwcByLoc throws.
            double headroom = GetUpdatedArray("MB: HEADROOM", true)[mHwcByLoc[loc]] / 1000; // dB
            selectedAtten = 0;
            // The gain table is step-major: step i for this band is at index + i × band count. The
            // first step whose gain beats minPathGain plus headroom maps to numStepVals − i − 1.
            // With 10 steps and a hit at i = 3, the result is 6. If no step qualifies, the result
            // stays 0.
            for (int i = 0; i < numStepVals; i++) {
                uncalPathGain = (pathGainTable[index + i * mFreqCwSwitch.Count]) / 1000.0;
                if (uncalPathGain > (minPathGain + headroom)) {
                    selectedAtten = numStepVals - i - 1;
                    break;
                }
            }

            mDut.PathAttenValueSet((int)selectedAtten);
        }
        #region BackDoors to control the state
        /// <summary>
        /// This method should be used to work below leveleer cal that approximates the
        /// frequenc where EsaAPi does not work.
        /// </summary>
        /// <param name="frequency_MHz"></param>
        public void SetFrequencyOverride(double frequency_MHz) {
            // Above the DUT maximum, the frequency in Hz times 1024 is split into a low 32-bit
            // word and a 14-bit high word. For 5000 MHz, 5.12e12 gives high 1192 and low
            // 398983168. The trigger latch is written after both halves.
            if ((frequency_MHz) > mDut.FrequencyMax_MHz) {
                long freqcw = Convert.ToInt64((frequency_MHz) * 1e6) * 1024;
                long mask = Convert.ToInt64(Math.Pow(2, 32) - 1);
                long freqcwLo = freqcw & mask;
                // Fourteen ones shifted to bits 32–45, so any control-word bits above bit 45 are
                // discarded.
                long mask1 = Convert.ToInt32(Math.Pow(2, 14) - 1);
                mask1 = mask1 << 32;
                long freqcwHi = freqcw & mask1;
                freqcwHi = freqcwHi >> 32;
                mDut.LatchWrite("DAC: V7_FREQ_L", freqcwLo);
                mDut.LatchWrite("DAC: V7_FREQ_H", freqcwHi);
                mDut.LatchWrite("DAC: V7_FW_TRIGGER", 1);
            } else mDut.Frequency_MHz = frequency_MHz;
        }
        /// <summary>
        /// This method should be used with the leveler calibration to enforce the frequency is within the band of
        /// the device under test.
        /// </summary>
        /// <returns></returns>
        public Boolean Clip2BandEdge(double dutFreq_MHz, List<int> bands, out double clippedFreq_MHz) {
            // Each band spans from its mFreqCwSwitch start, in Hz, up to the next start, or up to
            // FrequencyMax_MHz for the last band. A frequency inside any listed band returns false
            // unchanged. An empty list returns true with the frequency unchanged.
            Boolean clipped = true;
            double minDist = double.PositiveInfinity;
            clippedFreq_MHz = dutFreq_MHz;
            foreach (int band in bands) {
                double fNext, fPrev;
                fPrev = mFreqCwSwitch[band];
                fNext = band == mFreqCwSwitch.Count - 1 ? mDut.FrequencyMax_MHz * 1e6 : mFreqCwSwitch[band + 1];

                if ((fPrev / 1e6 <= dutFreq_MHz) && (dutFreq_MHz < fNext / 1e6)) { //get out if the frequency is within the band
                    clipped = false;
                    clippedFreq_MHz = dutFreq_MHz;
                    break;
                } else if (dutFreq_MHz < fPrev / 1e6 && Math.Abs(dutFreq_MHz - fPrev / 1e6) < minDist) {
                    clipped = true;
                    clippedFreq_MHz = fPrev / 1e6;
                    minDist = Math.Abs(dutFreq_MHz - clippedFreq_MHz);
                } else if (dutFreq_MHz > fNext / 1e6 && Math.Abs(dutFreq_MHz - fNext / 1e6) < minDist) {
                    clipped = true;
                    clippedFreq_MHz = fNext / 1e6 - 1e-6;
                    minDist = Math.Abs(dutFreq_MHz - clippedFreq_MHz);
                }

            }
            return clipped;
        }
        /// <summary>
        /// This interface configures the state needed to set the frequency and power using an overide
        /// function.
        /// </summary>
        /// <param name="DutFreq_MHz">freq for which to configure the state</param>
        /// <param name="hwc">Hardware configuration for configureing ITBird2Diaplexres</param>
        /// <param name="loc">LO config for configuring switches</param>
        /// <param name="freqIndex">Frequency index indicating the frequency band</param>
        public void SetFrequencyOverride(double DutFreq_MHz, int hwc, int loc, int freqIndex) { //incorrect. Use the one that accepts frequency only.
            // Only the frequency is forwarded; hwc, loc and freqIndex have no effect.
            SetFrequencyOverride(DutFreq_MHz);
        }
        #endregion
        public override double ReadPowerAtAlcDetector() {
            double mlogPwr;
            double alcAverage;

            // This is the squared detector average, so the log below uses a factor of 10.
            alcAverage = mDut.LatchRead("DAC: V7_ALC_DEBUG_VDET_SQ_AVG");

            if ((alcAverage >= Math.Pow(2, 28)) || (alcAverage <= 0))     // If Griffin 2 saturation occurs or power is zero.
            {
                mlogPwr = -50;
            } else {
                // For example, an average of 2^21 gives 10·log10(20) ≈ 13.01 dB, and 2^21/20 gives
                // 0 dB. The -50 above is returned as a fixed floor value.
                mlogPwr = 10 * Math.Log10((double)(20 * alcAverage) / Math.Pow(2, 21));       // Calculate power as per eqn in V7 spreadsheet
            }

            return mlogPwr;
        }

        protected double GriffinScale() {
            long path_debug_0;
            double alcScale;
            double alcScalePwr;

            // Bits 16 and up of the latch are taken as the scale, with 2^15 as unity. 0x8000 gives
            // 0 dB and 0x4000 gives about −6.02 dB. A zero field makes Log10 return negative
            // infinity.
            path_debug_0 = Convert.ToInt64(mDut.LatchRead("DAC: V7_PATH_DEBUG_0"));

            /* (path_debug_0 & 0xffff0000) >> 16  convert from 4.12 to 1.15 format*/
            alcScale = (Convert.ToDouble(path_debug_0 >> 16)) / (Math.Pow(2, 15));
            alcScalePwr = 20 * Math.Log10((double) (alcScale));
            return alcScalePwr;

        }
        /// <summary>
        /// The limit restore uses the same firmware test as UserAssemble, so the saved values are
        /// written back only when they were captured.
        /// </summary>
        protected override void UserCleanup() {
            if (MiscUtils.FwRevAfter(mDut.FWRev, "A.01.20")) {
                mDut.LatchWrite("DAC: V7_FREQ_MIN", mMinFreq);
                mDut.LatchWrite("DAC: V7_FREQ_MAX", mMaxfreq);
            }
            Dut.AdjustmentPreset();
            base.UserCleanup();
        }
        /// <summary>
        /// Skips both the frequency limit restore and the DUT preset, leaving any widened limit
        /// latches in place.
        /// </summary>
        protected void UserCleanupNoPreset() {
            base.UserCleanup();
        }
        /// <summary>
        /// Sets frequency mode "ED" and sends the LO communication type command to the DUT.
        /// </summary>
        protected override void UserSetup() {
            mDut.FreqModeSet("ED");
            mDut.WriteDevice("SYST:LO:COMM:TYPE USB");
        }
    /// <summary>
    /// The hardware configuration is selected before the frequency is applied. The frequency is
    /// taken in Hz and converted to MHz for the DUT property.
    /// </summary>
    virtual protected void SetFrequency(double frequency_Hz, int hwc) {
        mDut.HardWareConfigSet((int) hwc);
        mDut.Frequency_MHz = frequency_Hz/1e6;
    }

    }
}
