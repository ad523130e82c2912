/*
 * Runs absolute-power calibration only for the LO configurations listed by the device's
 * FREQ_BAND_TO_LO_MODE_ID array below the first band whose CW switch frequency exceeds 20 GHz,
 * overriding steps of the base absolute-power calibration. MeasureAbsPower builds that LO list
 * with findIntLOCs, then for each hardware config and listed LO records set power, mod scale, ALC
 * detector reading and latched attenuator state per frequency in per-LO dictionaries. Its out
 * lists are returned empty; ProcessAbsResults and PublishResults read the dictionaries instead, so
 * they must run after MeasureAbsPower. ProcessAbsResults writes scaled absolute values into
 * mAmplAbs, and PublishResults checks each measured-minus-set power against a ±20 dB window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Permissions;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.Filters;
using Agilent.CalTest.Common.DataTypes;
using Agilent.CalTest.Common.InstrumentDrivers;
using Agilent.CalTest.Common.Measurements;
using Agilent.CalTest.Common.Internal;
using Agilent.CalTest.TBirdCalibration.Measurements.Internal;
using TelorHashTable = System.Collections.Generic.Dictionary<int, double>;
/* some common using patterns for modules */
using TMDEConstants = Agilent.TMFramework.DUTApplications.Services.TMDEConstants;
using System.Windows.Forms;
using Agilent.CalTest.Common.UserControls;
using Agilent.CalTest.Modules.TBirdCalibrationModule;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.TelorDataAccess;
using Agilent.CalTest.Modules.TBirdCalibrationModule.Measurements;
using Agilent.CalTest.Modules.TBirdCalibrationModule.Measurements.Internal;
using Agilent.TMFramework.DUTApplications;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa;
using Math = System.Math;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Linq;

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    [CalTestAlgorithm(204, "Absolute Power Internal LO Only Calibration")]
    [DesignerCategory("Code")]
    class CalAbsPowerInternalLOonly : CalAbsPowerInternal
    {
        /// <summary>
        /// LO IDs kept by findIntLOCs; every pass below skips any LO not in this list.
        /// </summary>
        List<double> mIDLOCs;
        /// <summary>
        /// Each of these four dictionaries is keyed by LO, and its list is indexed by the frequency
        /// position i within that LO, filled in the same order by MeasureAbsPower.
        /// </summary>
        Dictionary<int, List<double>> mMeasurements;
        Dictionary<int, List<double>> mModScaleAtMeasurements;
        Dictionary<int, List<double>> mAttenStateAtMeas;
        Dictionary<int, List<double>> mSetPowers;

        protected override void MeasureAbsPower(out List<double> setPowers, out List<double> measurements, out List<int> attenStateAtMeas, out List<double> modScaleAtMeas, out List<int> locAtMeas)
        {
            mMeasurements = new Dictionary<int, List<double>>();
            mModScaleAtMeasurements = new Dictionary<int, List<double>>();
            mAttenStateAtMeas = new Dictionary<int, List<double>>();
            mSetPowers = new Dictionary<int, List<double>>();
            findIntLOCs();
            measurements = new List<double>();
            attenStateAtMeas = new List<int>();
            locAtMeas = new List<int>();
            setPowers = new List<double>();
            modScaleAtMeas = new List<double>();

            foreach(int hwc in mCalFreqsByHwcAndLoc.Keys)
            {
                // Every frequency of this hardware config is measured at 3 below its attenuator
                // trip point.
                double setPower = mAttenTripArray[hwc] - 3;
                foreach(int loc in mCalFreqsByHwcAndLoc[hwc].Keys)
                {
                    if (!mIDLOCs.Contains(loc)) continue;

                    // Dictionary.Add throws if the same LO appears under more than one hardware
                    // config.
                    mMeasurements.Add(loc, new List<double>());
                    mModScaleAtMeasurements.Add(loc, new List<double>());
                    mAttenStateAtMeas.Add(loc, new List<double>());
                    mSetPowers.Add(loc, new List<double>());

                    mDut.LOConfigSet(loc);
                    for(int i = 0; i<mCalFreqsByHwcAndLoc[hwc][loc].Count; i++)
                    {
                       ((ITBirdBaseAdjustment)mDut).Amplitude_dBm = setPower;
                       
                        double freqSetToPath;
                        // Frequencies are converted from Hz to MHz here, and freqSetToPath is
                        // converted back and rounded to whole Hz before it sets the path
                        // attenuation.
                        bool outsideAbsBand = 
                            Clip2BandEdge(
                            mCalFreqsByHwcAndLoc[hwc][loc][i] / 1e6,
                            mFrequencyBandsByLoc[loc],
                            out freqSetToPath);
 
                        SetPathAttenState(Math.Round(freqSetToPath * 1e6,0), 
                            setPower,
                            loc);

                        SetFrequencyOverride(mCalFreqsByHwcAndLoc[hwc][loc][i] / 1e6, hwc, loc, i);
                        mSetPowers[loc].Add(setPower);
                        mModScaleAtMeasurements[loc].Add(((ITBirdBaseAdjustment)mDut).ModScaleGet());
 
                        double measurement = ReadPowerAtAlcDetector();
 
                  mMeasurements[loc].Add(measurement);
                        // The attenuator state is latched after the reading; ProcessAbsResults
                        // uses it to pick the path-gain table row for this point.
                        mAttenStateAtMeas[loc].Add(Convert.ToInt16(((ITBirdBaseAdjustment)mDut).LatchRead("MB: HWC_READBACK_PATH_ATTEN_STATE")));
                    }
                }
                // Progress advances once per hardware config, not per frequency.
                IncrementProgress();
            }
        }

        private void findIntLOCs()
        {
            List<double> cwSwitch = GetCalArrayForRead("MB: FREQ_BAND_CW_SWITCH");
            mIDLOCs = GetCalArrayForRead("MB: FREQ_BAND_TO_LO_MODE_ID");

            // FindIndex returns -1 when no band exceeds 20e9, and the whole ID list is then kept.
            // Example: cwSwitch = [3e9, 10e9, 26e9, 44e9] gives idLocIndex 2 and numToRemove 2, so
            // only the first two IDs remain.
            int idLocIndex = cwSwitch.FindIndex(f => f > 20e9);

            if((idLocIndex >= cwSwitch.Count) || (idLocIndex<0))
            {
                return;
            }

            int numToRemove = cwSwitch.Count - idLocIndex;

      // The two arrays are matched by position, and RemoveRange throws if mIDLOCs has fewer
      // entries than cwSwitch.
      mIDLOCs.RemoveRange(idLocIndex, numToRemove);
        }

        protected override void ProcessAbsResults(List<double> setPower, List<double> measurements, List<int> attenStateAtMeas, List<double> modScale, List<int> locAtMeas)
        {
            foreach(int hwc in mCalFreqsByHwcAndLoc.Keys)
            {
                Dictionary<int, Dictionary<int, List<double>>> measPathGlut = GetPathGainData();

                foreach(int loc in mCalFreqsByHwcAndLoc[hwc].Keys)
                {
                    if(!mIDLOCs.Contains(loc)) continue;
                    // mAbsIndices[loc] is this LO's start slot in mAmplAbs; frequency i is written
                    // to slot index + i.
                    int index = Convert.ToInt16(mAbsIndices[loc]);

                    for (int i = 0; i < mCalFreqsByHwcAndLoc[hwc][loc].Count; i++)
                    {
                        double freq = this.mResultFreqsByHwcAndLoc[hwc][loc][i];
                        int rfCalset = Convert.ToInt32(mRfCalsetMapping[hwc]);
                        var measList = this.mMeasurements[loc];

                        // Table rows are addressed in reverse attenuator-state order. For example,
                        // with 4 rows and state 1, GLUTIndex = 4 - 1 - 1 = 2.
                        int GLUTIndex = measPathGlut[rfCalset].Count - 1 - Convert.ToInt32(mAttenStateAtMeas[loc][i]);
                        double med_modscale = mModScaleAtMeasurements[loc][i];
                        int path = Convert.ToInt32(mPathIndices[rfCalset]);
 

                        // The LO's measured powers are interpolated at the result frequency; when
                        // freq equals a cal frequency, this is that point's measurement.
                        double measPower1 = ArrayMath.InterpolateArray(
                                                    freq,
                                                    mCalFreqsByHwcAndLoc[hwc][loc],
                                                    measList, mCalFreqsByHwcAndLoc[hwc][loc].Count);
                        // GetRange takes one gain value per result frequency of this calset,
                        // starting at the path offset within the row.
                        double pathGain1 = ArrayMath.InterpolateArray(
                                                    freq,
                                                    mResultFreqsByRfCalset[rfCalset],
                                                    measPathGlut[rfCalset][GLUTIndex].GetRange(path, mResultFreqsByRfCalset[rfCalset].Count),
                                                    mResultFreqsByRfCalset[rfCalset].Count);

                        // All terms are in thousandths. For example, measPower1 -10, pathGain1
                        // 5000 and modscale 0.5 give -10000 - 5000 - 500 = -15500, which lies
                        // inside the clip range.
                        double absValue = measPower1 * 1000 - pathGain1 - med_modscale * 1000;
                        absValue = MiscUtils.clip(absValue, -65000, -1000);
                        this.mAmplAbs[index + i] = absValue;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.quiet,
                            string.Format("hwc: {0}\tloc: {1}\tfreq(MHz): {2}\tmeasPower: {3}\tpathGain: {4}\tscale: {5}\t index: {6}\tVaule: {7}",
                            hwc, loc, mCalFreqsByHwcAndLoc[hwc][loc][i] / 1e6, measPower1, pathGain1/1000, med_modscale, index+i, absValue));
                        PauseService.Check(this);
                    }
                }
                IncrementProgress();
            }
        }

        /// <summary>
        /// The IF attenuator selection step does nothing in this calibration.
        /// </summary>
        protected override void CallIFAttenSelectionCal()
        {}

        protected override void SetMode()
        {
            ((ITBirdBaseAdjustment)mDut).FreqModeSet("ID");
        }

        public override bool PublishResults(List<double> setPower, List<double> measurements)
        {
            double freqSetToPath;
            bool pass = true;
            double lowerLimit = 20;
            List<double> freqs = new List<double>();
            int index = 0;

            foreach(int hwc in mCalFreqsByHwcAndLoc.Keys)
            {

                foreach(int loc in mCalFreqsByHwcAndLoc[hwc].Keys)
                {
                    if(!mIDLOCs.Contains(loc)) continue;

                    // Index restarts for each LO because the per-LO lists start at 0 and follow
                    // the same frequency order as the measurement loop.
                    index = 0;

                    foreach(double freq in mCalFreqsByHwcAndLoc[hwc][loc])
                    {
                        // A true result from Clip2BandEdge sets an infinite limit, so that point
                        // is reported but can never fail; other points use the ±20 dB window.
                        if ( Clip2BandEdge(
                            freq / 1e6, mFrequencyBandsByLoc[loc], out freqSetToPath))
                        {
                            lowerLimit = double.PositiveInfinity;
                        }
                        else
                        {
                            lowerLimit = 20;
                        }

                        UpdateResults(loc, freq, 
                            mMeasurements[loc][index] - mSetPowers[loc][index],
                            "dB", lowerLimit, 
                            -1 * lowerLimit);

                        // Example: measurement -5 and set power -8 give 3, which is inside ±20 and
                        // passes. With the infinite limit neither comparison can be true.
                        if((mMeasurements[loc][index] - mSetPowers[loc][index])>lowerLimit ||
                          (mMeasurements[loc][index] - mSetPowers[loc][index])<(-1 * lowerLimit))
                        {
                            pass = false;
                        }

                        freqs.Add(freq);
                        index = index + 1;
                    }
                }
            }

            // The device command is written only when every checked point passed.
            if(pass)
                ((ITBirdBaseAdjustment)mDut).WriteDevice(
                    "DIAG:PROD:TEMP:QUI:SAVE 10"); 

            return pass;
        }
    }
}
