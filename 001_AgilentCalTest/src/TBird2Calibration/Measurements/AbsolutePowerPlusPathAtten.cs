using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Data;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Apa;
using Math = System.Math;
using Agilent.CalTest.TBirdCalibrationModule.Measurements;
using System.Text.RegularExpressions;

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(210, "Absolute Power + Path Atten Calibration",
        OperationTypeEnum.Alignment, OperationRecoverTypeEnum.TopLevel)]
    public class AbsolutePowerPlusPathAtten : CalAbsPowerInternal
    {
        public const int STARTATTENSTEP = 8;
        private List<int> AttensToMeasure = new List<int>();
        private Dictionary<int, Dictionary<int, List<double>>> resultsByHwcAndAttenLatchValue;
        private Dictionary<int, List<double>> mApproximatePowerLevel;
        private List<double> mPathAttenLatches;
        private Dictionary<int, List<double>> mResultsArrays = new Dictionary<int, List<double>>();
        private List<string> mResultArrayNames;

        // Presets the instrument
        protected override void UserSetup()
        {
            base.UserSetup();
            // Steps 0 through STARTATTENSTEP (9 states) are measured; ProcessData relies on these
            // being contiguous.
            for (int i = 0; i <= STARTATTENSTEP; i++)
                AttensToMeasure.Add(i);
            // Check to see if the user has selected to go into Rec Cal & make sure we do not run a
            // detector switch, diplexer switch, or a IF Atten cal
            CallIFAttenSelectionCal();
            // put instrument into posistion for cal
            if (!mInternalRun || mAlighmentRFState)
                mDut.LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 255);
            else
                mDut.LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 63);
        }

        // Set up the number of progress steps for this algorithm
        protected override void SetupProgress()
        {
            // The attenuator term counts eight steps per calset, while MeasureAttenState advances
            // progress for all nine steps.
            SetProgressBarTotalSteps((2 * mCalFreqsByHwcAndLoc.Keys.Count) + 4 + (STARTATTENSTEP * mCalFreqsByRfCalsetAndHwc.Count));
        }

        /// <summary>
        /// Calls IF Atten Selection Cal if the appropriate option is enabled and if the cal results array doesn't already exist
        /// </summary>
        protected override void CallIFAttenSelectionCalIfNotOverridden()
        {

        }

        // Run
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // set up some common variables
            Setup4pathCal();

            bool completeRun = true;

            // Measure the power levels of the sampler paths at different attenuator states
            // at each 2 dB attenuator step
            Dictionary<int, Dictionary<int, List<double>>> rawData = new Dictionary<int, Dictionary<int, List<double>>>();
            Dictionary<int, double> nominalAttenValues = new Dictionary<int, double>();
            try
            {
                foreach (int attenState in this.AttensToMeasure)
                {
                    Dictionary<int, List<double>> measurement;
                    double nominalAtten;
                    this.MeasureAttenState(attenState, out measurement, out nominalAtten);
                    rawData.Add(attenState, measurement);
                    nominalAttenValues.Add(attenState, nominalAtten);
                }


                // Store path gain values
                ProcessData(rawData);

            }
            catch (System.Exception)
            {
                completeRun = false;
                throw;
            }

            UpdateStatus(completeRun);

            // The new arrays are written to the instrument only on a passing status. The temporary
            // state is reset either way.
            if (this.Status == PrimaryOutcome.Pass)
                this.StorePathArrays();

            // -1 hands path attenuation, modulator scale and LO config back to automatic selection
            // before the base alignment runs.
            mDut.PathAttenValueSet(-1);
            mDut.SetModScale(-1);
            mArraysForReadOnly.Clear();
            mArraysForReadWrite.Clear();
            mDut.IntAdjustmentPreset();

            if (this.Status == PrimaryOutcome.Pass)
            {
                mDut.WriteDevice("DIAG:PROD:TEMP:QUI:SAVE 4");
                mHwcModeArrays.Clear();
                mLocModeArrays.Clear();

                // The base absolute-power alignment runs again with the new path tables in place,
                // from assemble through run.
                base.UserAssemble();

                base.UserSetup();

                base.UserRun(null);
            }

            return this.Status;
        }

        private void StorePathArrays()
        {
            foreach (string name in this.mArraysForReadWrite.Keys)
                mDut.CalArrayWrite(name, this.mArraysForReadWrite[name]);
            mDut.CalRefresh();
        }

        /// <summary>
        /// Get the arrays that are going to be used and determine the attenuator steps to go through
        /// </summary>
        private void Setup4pathCal()
        {
            mAttenTripArray = GetCalArrayForRead("MB: ATTEN_TRIP");
            // Values below -100 are taken to be in milli-units and scaled to whole units.
            if (mAttenTripArray[0] < -100)
                mAttenTripArray = ArrayMath.Scale(mAttenTripArray, 0.001);

            resultsByHwcAndAttenLatchValue = new Dictionary<int, Dictionary<int, List<double>>>();
            mApproximatePowerLevel = new Dictionary<int, List<double>>();

            // Get the path indices
            mPathIndices = GetCalArrayForRead("MB: PATH_INDICES");

            mDut.LOConfigSet(-1);
            mDut.Amplitude_dBm = 11;
            mDut.RFState = true;
            List<int> cs2_hwcs = GetCS2Test();
            // The key list is copied first so entries can be removed while looping.
            List<int> calsetsToRemove = mCalFreqsByRfCalsetAndHwc.Keys.ToList();
            foreach (int calset in calsetsToRemove)
            {
                if (!cs2_hwcs.Contains(calset))
                {
                    mCalFreqsByRfCalsetAndHwc.Remove(calset);
                    mResultFreqsByRfCalsetAndHwc.Remove(calset);
                    mCalFreqsByRfCalset.Remove(calset);
                    mResultFreqsByRfCalset.Remove(calset);
                }
            }

            mPathAttenLatches = GetUpdatedArray("MB: PATH_ATTEN_CONTROL", true);
            mDut.GetCalArrayNamesMatchingExpression("PATH_GAIN_AMPL_\\d+$", out mResultArrayNames);
            // Fine path and electronic attenuation are zeroed so only the stepped path attenuator
            // changes the readings.
            mDut.FinePathAttenValueSet(0);
            mDut.ElectronicAttenValueSet(0);
        }

        /// <summary>
        /// Returns the detector types / hwcs for which S-parameters will be measured
        /// </summary>
        protected virtual List<int> GetCS2Test()
        {
            List<int> cs2_hwcs = mCalFreqsByRfCalsetAndHwc.Keys.ToList();
            return cs2_hwcs;
        }

        /// <summary>
        /// Set up the hardware state and measure the magnitude correction for the given attenuator state
        /// </summary>
        /// <param name="attenState">Attenuator state</param>
        protected void MeasureAttenState(int attenState, out Dictionary<int, List<double>> measurement, out double nominalAtten)
        {
            measurement = new Dictionary<int, List<double>>();
            nominalAtten = this.GetNominalAttenuation(attenState);

            mDut.PathAttenValueSet(attenState);
            try
            {
                foreach (int cs in mCalFreqsByRfCalsetAndHwc.Keys)
                {
                    // Update progress on progress bar
                    IncrementProgress("Aligning Path Attenuation");
                    this.PauseService.Check(this);
                    foreach (int hwc in mCalFreqsByRfCalsetAndHwc[cs].Keys)
                    {
                        //skip upconvert
                        if (UPCHWC(hwc) && !mOpt540)
                        {
                            continue;
                        }
                        
                        // Add throws on a duplicate hwc, so a hwc must appear in only one calset;
                        // any exception here is rethrown as an array mismatch.
                        measurement.Add(hwc, new List<double>());

                        if (!resultsByHwcAndAttenLatchValue.ContainsKey(hwc))
                        {
                            resultsByHwcAndAttenLatchValue.Add(hwc, new Dictionary<int, List<double>>());
                        }
                        var attenLatchValue = this.AttenLatchValue(attenState, cs);
                        // Calsets can share a latch value; a hwc already holding results for that
                        // latch is skipped. Its list added above stays empty.
                        if (resultsByHwcAndAttenLatchValue[hwc].ContainsKey(attenLatchValue))
                        {
                            continue;
                        }

                        int nextFreq = 0;
                        foreach (double freq in mCalFreqsByRfCalsetAndHwc[cs][hwc])
                        {
                            this.SetLOConfig(freq, hwc);
                            Dictionary<string, string> extraState = new Dictionary<string, string>();
                            // set the freqeuncy for the next point
                            mDut.Frequency_MHz = freq / 1.0e6;

                            // The modulator scale is set to the hwc's nominal value before each
                            // reading, so every point uses the same scale.
                            mDut.SetModScale(mDut.ModScaleNominal(hwc));
                            extraState.Add("HardwareConfig", hwc.ToString());
                            extraState.Add("ModulatorScale", mDut.ModScaleNominal(hwc).ToString());

                            this.AddSpecificInstrumentState(attenState, extraState);

                            // read back the power value from the detector
                            // & end measurement
                            double powerValue = (double)ReadPowerAtAlcDetector();
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("AttenState: {0}\thwc: {1}\tFreq: {2}\tpower: {3}", attenState, hwc, freq / 1.0e6, powerValue));
                            measurement[hwc].Add(powerValue);

                            nextFreq++;

                            this.PauseService.Check(this);
                        }

                    }

                }            	

            }
            catch (Exception)
            {
                throw new Exception("Arrays mismatch in CalAttenAmplBase.MeasureAttenState");
            }

            return;
        }

        /// <summary>
        /// Set the LO config for the frequency specified
        /// </summary>
        /// <param name="frequency">Frequency to set the LO config for</param>
        private void SetLOConfig(double frequency, int hwc)
        {
            int LOConfigNum = 0;
            double minAbsFreqDev = Double.PositiveInfinity;
            // pick the LO config that will minimize the power that needs to be measured
            foreach (int LOConfigLoc in this.mLocsByHwc[hwc])
            {
                foreach (int freqBand in this.mFrequencyBandsByLoc[LOConfigLoc])
                {
                    // find the band edges
                    double upperBound = freqBand < (this.mFreqCwSwitch.Count - 1) ? this.mFreqCwSwitch[freqBand + 1] - 1 : mDut.FrequencyMax_MHz * 1e6;
                    double lowerBound = this.mFreqCwSwitch[freqBand];
                    if (upperBound >= frequency && frequency >= lowerBound)
                    {
                        // frequency is in this LO Config's range, thus use this LO config
                        minAbsFreqDev = -1;
                        LOConfigNum = LOConfigLoc;
                        break;
                    }
                    // determine the distance to the nearest band edge - pick the config
                    // with the smallest distance
                    double absFreqError = Math.Min(Math.Abs(frequency - upperBound), Math.Abs(frequency - lowerBound));
                    if (absFreqError < minAbsFreqDev)
                    {
                        minAbsFreqDev = absFreqError;
                        LOConfigNum = LOConfigLoc;
                    }
                }
                if (minAbsFreqDev == -1)
                {
                    break;
                }
            }

            mDut.LOConfigSet(LOConfigNum);
        }

        protected Dictionary<int, Dictionary<int, List<double>>> ProcessData(Dictionary<int, Dictionary<int, List<double>>> rawData)
        {
            double clippedFreq;
            Dictionary<string, List<double>> resultAttens = new Dictionary<string, List<double>>();
            Dictionary<string, List<double>> resultPowers = new Dictionary<string, List<double>>();

            Dictionary<string, List<double>> maxPowerSynthsByMode_raw = new Dictionary<string, List<double>>();
            Dictionary<string, List<double>> maxPowerSynthsByMode = new Dictionary<string, List<double>>();

            int numattenStates = mResultArrayNames.Count;
            foreach (string hwc_mode in mHwcByFrequencyModeAndBand.Keys)
            {
                List<double> resultArray = GetCalArrayForReadWrite("MB: PATH_GAIN_LOOKUP_" + hwc_mode);

                mArraysForReadWrite.Add("MB: PATH_GAIN_LOOKUP_" + hwc_mode, resultArray);

                resultAttens.Add(hwc_mode, resultArray);

                // The copy is the working "previous minimum" table; resultAttens keeps the stored
                // list, which is written back to the instrument.
                resultArray = new List<double>(resultArray);
                // Keeps every slot before the top nine latch-step blocks plus one and sets the
                // rest to 60000, so a later Math.Min lets any measured value replace them.
                // Example: 40 elements with 4 result arrays gives 40 - 10*9 - 1 = -51, so the loop
                // starts below zero and throws; the array length and array-name count must make
                // this non-negative.
                var numElements = resultArray.Count - (resultArray.Count / numattenStates) * 9 - 1;
                for (int i = numElements; i < resultArray.Count; i++)
                    resultArray[i] = 60000;
                resultPowers.Add(hwc_mode, resultArray);

                resultArray = GetCalArrayForReadWrite("MB: MAX_ALC_POWER_" + hwc_mode);
                mArraysForReadWrite.Add("MB: MAX_ALC_POWER_" + hwc_mode, resultArray);
                maxPowerSynthsByMode_raw.Add(hwc_mode, resultArray);
                resultArray = new List<double>(resultArray);
                // The max-power working copy starts at 20000 in every slot so the first measured
                // Math.Min always takes effect.
                ArrayMath.DefaultArray(ref resultArray, 20000);
                maxPowerSynthsByMode.Add(hwc_mode, resultArray);
            }
            // Define the attenuator state list
            List<int> attenStates = new List<int>(rawData.Keys);

            
            // Get upper indices
            List<double> upperIndices = GetCalArrayForRead("MB: PATH_INDICES");
            List<double> lowerIndices = GetCalArrayForRead("MB: ABS_INDICES");

            // Get the adjusted path arrays for Atten 
            attenStates.Reverse();
            Predicate<string> mask;
            string arrayName;

            // Get the arrays for the previous minus the one that we are measuring
            // for the first pass through 8 does not have a previous step
            arrayName = mResultArrayNames.Find(s => Regex.IsMatch(s, string.Format("PATH_GAIN_AMPL_{0:00}.*", (numattenStates - attenStates[0] - 1))));
            List<double> maxAlcPowerArray = GetUpdatedArray(arrayName, true);
            // The stored array is in milli-units; scaling by 0.001 yields a copy in the same units
            // as rawData, and the stored array is left as it was.
            maxAlcPowerArray = ArrayMath.Scale(maxAlcPowerArray, .001); // works because this is a by copy call

            // Only steps from attenStates[1] (7) down to 0 get a writable result array; the top
            // step is the reference and is never rewritten.
            for (int i = attenStates[1]; i >= 0; i--)
            {
                mask = s => Regex.IsMatch(s, string.Format("PATH_GAIN_AMPL_{0:00}.*", (numattenStates - i - 1)));
                arrayName = mResultArrayNames.Find(mask);
                mResultsArrays.Add(i, GetCalArrayForReadWrite(arrayName));

                mArraysForReadWrite.Add(arrayName, mResultsArrays[i]);

            }
            foreach (int rfCalset in mResultFreqsByRfCalset.Keys)
            {
                int startIdx = Convert.ToInt32(upperIndices[rfCalset]);
                int sizeForRFCalset = mResultFreqsByRfCalset[rfCalset].Count;
                // Assume no checkpoint

                List<double> computedResult_previous_temp = new List<double>();
                // Starts each point at -100 so the first Math.Max with a real measurement always
                // replaces it.
                ArrayMath.DefaultArray(ref computedResult_previous_temp, -100, 0, mCalFreqsByRfCalset[rfCalset].Count - 1);

                Dictionary<int, int> firstLatchPointByHWC = new Dictionary<int,int>();

                foreach (int num_atten in attenStates)
                {
                    int i = 0;
                    List<double> computedResult_current = new List<double>();

                    // get the previsously measured result
                    List<double> computedResult_previous_byAttenState = new List<double>();

                    // Store as the latch index in the Dictionary
                    Dictionary<int, double> minDelta = new Dictionary<int, double>();

                    // exclude upconvert hwc's
                    foreach (int curr_hwc in mCalFreqsByRfCalsetAndHwc[rfCalset].Keys)
                    {
                        // upconvert hwc
                        if (!UPCHWC(curr_hwc) || mOpt540)
                        {
                            computedResult_current.AddRange(rawData[num_atten][curr_hwc]);
                        }
                    }
                    
                    // Each step below the top is compared with the step one higher (num_atten +
                    // 1), which exists because the steps are contiguous from 0 to STARTATTENSTEP.
                    if (num_atten != attenStates[0])
                    {
                        // exclude upconvert hwc's
                        foreach (int curr_hwc in mCalFreqsByRfCalsetAndHwc[rfCalset].Keys)
                        {
                            // upconvert hwc
                            if (!UPCHWC(curr_hwc) || mOpt540)
                            {
                                computedResult_previous_byAttenState.AddRange(rawData[num_atten + 1][curr_hwc]);

                                // do some preset that we will need later
                                if (!firstLatchPointByHWC.ContainsKey(curr_hwc))
                                    firstLatchPointByHWC.Add(curr_hwc, 0);
                                if (!minDelta.ContainsKey(curr_hwc))
                                    minDelta.Add(curr_hwc, double.PositiveInfinity);
                            }
                        }

                        // this is the meat of the calculation
                        foreach (int curr_hwc in mCalFreqsByRfCalsetAndHwc[rfCalset].Keys)
                        {
                            // upconvert hwc
                            if (!UPCHWC(curr_hwc) || mOpt540)
                            {
                                foreach (double freq in mCalFreqsByRfCalsetAndHwc[rfCalset][curr_hwc])
                                {
                                    // i runs across all non-upconvert hwcs in key order, matching
                                    // the order used to build computedResult_current and
                                    // computedResult_previous_byAttenState; a different order
                                    // would pair the wrong points.
                                    double delta = computedResult_current[i] - computedResult_previous_byAttenState[i];

                                    //These arrays are in dB values
                                    if (delta >= 0.3)
                                    {
                                        // Here we store the maximum value of the current latch step
                                        // The reason that we do this is so that we can look for gaps in the power span
                                        // We should have overlap in each of the frequency ranges.
                                        computedResult_previous_temp[i] = Math.Max(computedResult_previous_temp[i], computedResult_current[i]);

                                    }

                                    // For the last latch step we have an exception to look for dynamic range since the input power
                                    // is limited.  We will check this later on and only use this array if we were unable to
                                    // find an attenuator latch value that we cant use
                                    if (!Clip2BandEdge(freq / 1.0e6, mFrequencyBandsByHwc[curr_hwc], out clippedFreq))
                                    {
                                        minDelta[curr_hwc] = Math.Min(minDelta[curr_hwc], delta);
                                    }

                                    ++i;

                                    this.PauseService.Check(this);
                                }

                                // If the current index has a significant enough delta to be used then mark it in the dictionary
                                if (minDelta[curr_hwc] >= 0.3)
                                {
                                    firstLatchPointByHWC[curr_hwc] = num_atten;
                                }


                            }
                        }

                    }
                }
                    
                double interpolatedSamplerPower = 0;
                bool first = true;
                try
                {
                    // Starting at the highest step, first is true only for the highest step below
                    // the reference, which is the only pass that may update the maximum-power
                    // table.
                    foreach (int num_atten in attenStates)
                    {
                        if (num_atten != attenStates[0])
                        {
                            // from high to low return the value paired with the first non-zero index
                            int num_maxatten = numattenStates - 1 - num_atten;
                            // Clear out the vector
                            mResultsArrays[num_atten].RemoveRange(startIdx, sizeForRFCalset);

                            // Get or calculate the power levels in watts of each of the sampler paths at each frequency
                            // at the attenuator step

                            // Modify the actual result based on the previous step

                            // this is the difference between the current attenuation setting and the next

                            List<double> attensForIter = new List<double>();

                            // exclude upconvert hwc's & maintain the list bounds
                            int startIdx2 = startIdx;
                            // startIdx2 moves through maxAlcPowerArray one hwc at a time; endIdx2
                            // is this hwc's result-frequency count, matching the stored layout.
                            int endIdx2 = 0;
                            foreach (int curr_hwc in mCalFreqsByRfCalsetAndHwc[rfCalset].Keys)
                            {
                                if (!UPCHWC(curr_hwc) || mOpt540)
                                {
                                    endIdx2 = mResultFreqsByRfCalsetAndHwc[rfCalset][curr_hwc].Count;
                                    List<double> deltas = ArrayMath.ResampleArray(mResultFreqsByRfCalsetAndHwc[rfCalset][curr_hwc], maxAlcPowerArray.GetRange(startIdx2, endIdx2), mCalFreqsByRfCalsetAndHwc[rfCalset][curr_hwc]);

                                    // rawData is keyed by step, so attenStates.Count - 1 is the
                                    // highest step (8). The stored reference is subtracted from it
                                    // to give a per-frequency offset that corrects every lower
                                    // step.
                                    List<double> attenDiffMeasured = ArrayMath.MathOperation(rawData[attenStates.Count - 1][curr_hwc], deltas, '-');
                                    List<double> g = ArrayMath.MathOperation(rawData[num_atten][curr_hwc], attenDiffMeasured, '-');

                                    // Finally add to array and convert to milliwatts since path atten is initially W
                                    attensForIter.AddRange(ArrayMath.Scale(g, 1000));

                                    // Now add this to the store which will eventually be exported to the binaries
                                    if (mFrequencyBandsByHwc.ContainsKey(curr_hwc))
                                    {
                                        foreach (int tempBand in mFrequencyBandsByHwc[curr_hwc])
                                        {
                                            foreach (string hwc_mode in mHwcByFrequencyModeAndBand.Keys)
                                            {
                                                if (mHwcByFrequencyModeAndBand[hwc_mode].ContainsKey(tempBand) && mHwcByFrequencyModeAndBand[hwc_mode][tempBand] == curr_hwc)
                                                {
                                                    // Get the width of the 2 dB step in sampler path attenuation - to minimize based on frequency range
                                                    double leftB = mFreqCwSwitch[tempBand];
                                                    // The last band has no next switch point, so its
                                                    // upper edge is the instrument's maximum frequency
                                                    // in Hz; the other bands end 1 Hz before the next
                                                    // switch point.
                                                    double rightB = tempBand <= (mFreqCwSwitch.Count - 2) ? mFreqCwSwitch[tempBand + 1] - 1 : mDut.FrequencyMax_MHz * 1e6;

                                                    // Get the computed result for each band
                                                    List<double> inBandComputedResult = new List<double>();

                                                    foreach (double freq in mCalFreqsByRfCalsetAndHwc[rfCalset][curr_hwc])
                                                    {
                                                        // Extract only the results for the appropriate band edges
                                                        if (freq >= leftB && freq <= rightB)
                                                        {
                                                            inBandComputedResult.Add(freq);
                                                        }
                                                    }
                                                    // If no cal frequency falls in the band, the band
                                                    // edges are resampled instead, so MinValue always
                                                    // has points to work on.
                                                    if (inBandComputedResult.Count == 0)
                                                    {
                                                        inBandComputedResult.Add(leftB);
                                                        inBandComputedResult.Add(rightB);
                                                    }
                                                    // Resample only the data in bands corresponding to the latch step
                                                    List<double> attenStateClipped = ArrayMath.ResampleArray(mCalFreqsByRfCalsetAndHwc[rfCalset][curr_hwc], g, inBandComputedResult);

                                                    

                                                    // The worst (lowest) power in the band is taken so
                                                    // the table entry holds across the whole band.
                                                    interpolatedSamplerPower = ArrayMath.MinValue(attenStateClipped) * 1000;

                                                    // Catch cases where the number is smaller within the band
                                                    resultAttens[hwc_mode][tempBand + num_maxatten * mFreqCwSwitch.Count] = Math.Min(interpolatedSamplerPower, resultPowers[hwc_mode][tempBand + num_maxatten * mFreqCwSwitch.Count]);
                                                    resultPowers[hwc_mode][tempBand + num_maxatten * mFreqCwSwitch.Count] = resultAttens[hwc_mode][tempBand + num_maxatten * mFreqCwSwitch.Count];

                                                    // Grab the maximum value if this is the first pass through or we determined that
                                                    // we need to use this latch step.
                                                    if (first)
                                                    {
                                                        // Call resample and get the power values
                                                        List<double> attenStateClipped2 = ArrayMath.ResampleArray(mCalFreqsByRfCalset[rfCalset], computedResult_previous_temp, inBandComputedResult);

                                                        double interpolatedResultPowers = ArrayMath.MinValue(attenStateClipped2);
                                                        // Update the path attenuator power detect voltage only if we have a change in attenuation step,
                                                        if (firstLatchPointByHWC[curr_hwc] != 0)
                                                        {
                                                            maxPowerSynthsByMode_raw[hwc_mode][tempBand] = Math.Min(interpolatedResultPowers * 1000, maxPowerSynthsByMode[hwc_mode][tempBand]);
                                                            maxPowerSynthsByMode[hwc_mode][tempBand] = maxPowerSynthsByMode_raw[hwc_mode][tempBand];
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    startIdx2 += endIdx2;
                                }
                            }
                            if (first)
                            {
                                first = false;
                            }

                            // And insert the result array into the previously cleared vector
                            try
                            {
                                // The milliwatt values at cal frequencies are resampled onto the
                                // result frequencies so the inserted slice has the same length as
                                // the slice removed.
                                mResultsArrays[num_atten].InsertRange(startIdx, ArrayMath.ResampleArray(mCalFreqsByRfCalset[rfCalset], attensForIter, mResultFreqsByRfCalset[rfCalset]));

                            }
                            catch (Exception)
                            {
                                throw new Exception("Data Arrays Mismatch in ProcessData");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw new Exception("Data Arrays Mismatch in ProcessData");
                }

            }

            return rawData;

        }

        protected int AttenLatchValue(int attenState, int cs)
        {
            // The latch table has NumRFCalsets entries per attenuator step, so the index is calset
            // + NumRFCalsets × step.
            int latchValue = Convert.ToInt32(mPathAttenLatches[cs + (NumRFCalsets * attenState)]);
            return latchValue;
        }

        protected double GetNominalAttenuation(int attenState)
        {
            // Each path attenuator step is nominally 2 dB; step 8 gives 16 dB.
            double atten = 2 * attenState;
            return atten;
        }

        protected void GetAllowableDeviationFromNominal(double nominalAtten, double freq, out double allowedDeviationFromNominalUpper, out double allowedDefiationFromNominalLower)
        {
            // Up to 16 dB nominal, the higher-side tolerance is wider than the lower.
            if (nominalAtten <= 16)
            {
                allowedDeviationFromNominalUpper = 4.5;
                allowedDefiationFromNominalLower = 1.0;

            }
            else
            {
                allowedDeviationFromNominalUpper = 1.0;
                allowedDefiationFromNominalLower = 1.0;
            }
        }

        protected void AddSpecificInstrumentState(int attenState, Dictionary<string, string> state)
        {
            state.Add("PathAttenValue", attenState.ToString());
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

        }
      

    }
}
