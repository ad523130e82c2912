/*
 * Calibrates the path attenuator with the internal LO only, by stepping path attenuator states 0
 * to STARTATTENSTEP and reading power at the ALC detector for every cal frequency of each RF
 * calset and hardware configuration (HWC). UserRun first calls Setup4pathCal, which prepares the
 * DUT and drops calsets whose HWCs are not listed. It then calls MeasureAttenState once per state,
 * which collects power per HWC, and SetLOConfig picks the LO configuration for each frequency.
 * ProcessData turns the readings into per-state path gain lookup arrays and per-band limit tables.
 * It registers these in mArraysForReadWrite, which UserRun writes back to the device only when the
 * status is Pass.
 */
namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.CalTest.Common;
    using Agilent.Apa;
    using Math = System.Math;
    using System.Text.RegularExpressions;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Etms.MeasurementDrivers.Interfaces;

    [CalTestAlgorithmAttribute(209, "Absolute Power + Path Atten Calibration Int LO only", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class AbsolutePowerPlusPathAttenIntLO : CalAbsPowerInternalLOonly
    {
        /// <summary>
        /// Path attenuator states to step through, filled with 0..STARTATTENSTEP in UserSetup, so
        /// nine states.
        /// </summary>
        private List<int> AttensToMeasure = new List<int>();
        /// <summary>
        /// HWC ids read from the device in GetHWCsTest; only calsets containing at least one of
        /// these are measured.
        /// </summary>
        private List<double> HWC2Measure = new List<double>();
        /// <summary>
        /// Highest path attenuator state measured; ProcessData uses STARTATTENSTEP + 1 as the
        /// number of measured state blocks in the lookup array.
        /// </summary>
        public const int STARTATTENSTEP = 8;

        /// <summary>
        /// Per HWC, a map from attenuator latch value to results; MeasureAttenState skips measuring
        /// an HWC whose latch value already has an entry here.
        /// </summary>
        private Dictionary<int, Dictionary<int, List<double>>> resultsByHwcAndAttenLatchValue;
        private Dictionary<int, List<double>> mApproximatePowerLevel;
        /// <summary>
        /// Latch table laid out state-major, one entry per RF calset per attenuator state; indexed
        /// by AttenLatchValue.
        /// </summary>
        private List<double> mPathAttenLatches;
        /// <summary>
        /// Device cal array names ending in PATH_GAIN_AMPL_ plus digits; their count is taken as
        /// the total number of attenuator states in ProcessData.
        /// </summary>
        private List<string> mResultArrayNames;

        /// <summary>
        /// Runs the base setup first, then fills the state list before the IF atten selection step.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            for (int i = 0; i <= STARTATTENSTEP; i++)
                AttensToMeasure.Add(i);

            CallIFAttenSelectionCal();
        }

        protected override void SetupProgress()
        {
            // Total is twice the HWC/LO key count, plus 4, plus STARTATTENSTEP steps for each RF
            // calset; MeasureAttenState advances one step per calset for each measured state.
            SetProgressBarTotalSteps(2 * mCalFreqsByHwcAndLoc.Keys.Count
                + 4 + STARTATTENSTEP * mCalFreqsByRfCalsetAndHwc.Count);
        }

        /// <summary>
        /// Left empty so the IF attenuator calibration is not run as part of this algorithm.
        /// </summary>
        protected override void CallIFAttenSelectionCalIfNotOverridden()
        {
            //dont run IF atten cal
        }

        /// <summary>
        /// Measures all states, derives the tables, and only on Pass saves state, writes every
        /// registered array, refreshes cal data and then hands over to the base run.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            Setup4pathCal();

            bool x = true;
            Dictionary<int, Dictionary<int, List<double>>> pathCalData = new Dictionary<int, Dictionary<int, List<double>>>();
            Dictionary<int, double> attenNominalValues = new Dictionary<int, double>();

            try
            {
                // States are measured in list order 0..8, and pathCalData is keyed by state, which
                // ProcessData later reverses to walk from the highest state down.
                foreach (int attenState in AttensToMeasure)
                {
                    Dictionary<int, List<double>> meaurment;
                    double nominalAtten;
                    MeasureAttenState(attenState, out meaurment, out nominalAtten);
                    pathCalData.Add(attenState, meaurment);
                    attenNominalValues.Add(attenState, nominalAtten);
                }

                // ProcessData edits the arrays in mArraysForReadWrite in place, so it must finish
                // before the write-back below.
                ProcessData(pathCalData);

            }
            catch (Exception)
            {             
                x = false;
                // The exception is rethrown, so on failure UpdateStatus is not reached.
                throw; 

            }
            UpdateStatus(x);

            if (Status == PrimaryOutcome.Pass)
            {
                var rpcMeasDevice = (ITBirdBaseAdjustment)mDut;
                rpcMeasDevice.WriteDevice("DIAG:PROD:TEMP:QUI:SAVE 14");
                // Each array registered by ProcessData is written under its own cal array name
                // before CalRefresh applies them.
                foreach (string s in mArraysForReadWrite.Keys)
                    rpcMeasDevice.CalArrayWrite(s, mArraysForReadWrite[s]);
                rpcMeasDevice.CalRefresh();
               base.UserRun(passParameters); // run the apa
            }     
            return Status;
            
        }

        /// <summary>
        /// Prepares the DUT and the calset dictionaries; must run before MeasureAttenState, which
        /// needs the latch table and the result cache.
        /// </summary>
        private void Setup4pathCal()
        {
            mAttenTripArray = GetCalArrayForRead("MB: ATTEN_TRIP");
            // A first trip value below -100 is taken as being in scaled units and multiplied by
            // 1e-3, e.g. -120000 becomes -120.
            if (this.mAttenTripArray[0] < -100)
                mAttenTripArray = ArrayMath.Scale(this.mAttenTripArray, 1e-3);

            resultsByHwcAndAttenLatchValue = new Dictionary<int, Dictionary<int, List<double>>>();
            mApproximatePowerLevel = new Dictionary<int, List<double>>();

            mPathIndices = GetCalArrayForRead("MB: PATH_INDICES");

            // Sets LO config -1, 11 dBm and RF on, so every reading starts from the same source
            // level.
            mDut.LOConfigSet(-1);
            mDut.Amplitude_dBm = 11;
            mDut.RFState = true;

            GetHWCsTest();
            List<int> rfCalsetIndexes = mCalFreqsByRfCalsetAndHwc.Keys.ToList();


            // The calset keys are copied to a list first, so removing calsets inside this loop
            // does not modify the collection being enumerated.
            foreach (int rfCalsetIndex in rfCalsetIndexes)
            {
                bool flag = false;
                foreach (int hwc in mCalFreqsByRfCalsetAndHwc[rfCalsetIndex].Keys)
                {
                    if (HWC2Measure.Contains((double)hwc))
                        flag = true;
                }																  
                if (!flag)
                {
                    // A calset is dropped from all four frequency dictionaries together, so later
                    // loops over any of them see the same set of calsets.
                    mCalFreqsByRfCalsetAndHwc.Remove(rfCalsetIndex);
                    mResultFreqsByRfCalsetAndHwc.Remove(rfCalsetIndex);
                    mCalFreqsByRfCalset.Remove(rfCalsetIndex);
                    mResultFreqsByRfCalset.Remove(rfCalsetIndex);
                }
            }


            // Fresh latch values read here are the ones AttenLatchValue indexes during
            // measurement.
            mPathAttenLatches = GetUpdatedArray("MB: PATH_ATTEN_CONTROL", true);

            /* Get set up for reading the results */
            var rpcDevice = (ITBirdBaseAdjustment)mDut;
            // Only names that end in digits match, since the pattern is anchored with $.
            rpcDevice.GetCalArrayNamesMatchingExpression(@"PATH_GAIN_AMPL_\d+$", out mResultArrayNames);

            // Fine path and electronic attenuators are zeroed so that only the path attenuator
            // state changes between readings.
            mDut.FinePathAttenValueSet(0);
            rpcDevice.ElectronicAttenValueSet(0);
        }
        
        /// <summary>
        /// Virtual so a subclass can choose which HWCs are measured; Setup4pathCal calls it before
        /// filtering calsets.
        /// </summary>
        protected virtual void GetHWCsTest()
        {
            HWC2Measure = GetCalArray("MB: FREQ_BAND_TO_HW_MODE_ID");
        }

        /// <summary>
        /// Sets the path attenuator to attenState, then for each calset and HWC reads ALC detector
        /// power at every cal frequency, giving one list per HWC in cal frequency order.
        /// </summary>
        protected void MeasureAttenState(int attenState, out Dictionary<int, List<double>> measurement, out double nominalAtten)
        {
            measurement = new Dictionary<int, List<double>>();

            nominalAtten = GetNominalAttenuation(attenState);

            mDut.PathAttenValueSet(attenState);

            try
            {
                foreach (int rfCalsetIndex in mCalFreqsByRfCalsetAndHwc.Keys)
                {
                    IncrementProgress("Aligning Path Attenuation");
                    this.PauseService.Check(this);

                    foreach (int hwc in mCalFreqsByRfCalsetAndHwc[rfCalsetIndex].Keys)
                    {
                        // Add throws if the same HWC appears in two calsets; that exception is
                        // replaced by the generic mismatch message below.
                        measurement.Add(hwc, new List<double>());

                        //If we already measured for this latch value just use that result and keep going
                        if (!resultsByHwcAndAttenLatchValue.ContainsKey(hwc))
                        {
                            resultsByHwcAndAttenLatchValue.Add(hwc, new Dictionary<int, List<double>>());
                        }

                        int attenLatchValue = AttenLatchValue(attenState, rfCalsetIndex);

                        // When a result is already cached for this latch value, the HWC keeps an
                        // empty list and no readings are taken.
                        if (resultsByHwcAndAttenLatchValue[hwc].ContainsKey(attenLatchValue))
                        {
                            continue;
                        }
                        int freqCounter = 0;

                        foreach (double freq in mCalFreqsByRfCalsetAndHwc[rfCalsetIndex][hwc])
                        {
                            // The LO config is chosen per frequency before tuning, because one HWC
                            // can span several LO configs.
                            SetLOConfig(freq, hwc);

                            double approximagePower;

                            Dictionary<string, string> specificInstrState = new Dictionary<string, string>();
                            mDut.Frequency_MHz = freq / 1e6;
                            mDut.SetModScale(mDut.ModScaleNominal(hwc));
                            specificInstrState.Add("HardwareConfig", hwc.ToString());
                            specificInstrState.Add("ModulatorScale", mDut.ModScaleNominal(hwc).ToString());
                            AddSpecificInstrumentState(attenState, specificInstrState);

                            // Each reading is appended in frequency order, which ProcessData
                            // relies on when it lines up readings with cal frequencies by
                            // position.
                            approximagePower = ReadPowerAtAlcDetector();
                         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                                String.Format("AttenState: {0}\thwc: {1}\tFreq: {2}\tpower: {3}",
                                attenState, hwc, freq / 1e6, approximagePower));

                            measurement[hwc].Add(approximagePower);

                            ++freqCounter;

                        }

                    }
                }
            }
            catch (Exception)
            {
                // Any failure inside the loops, including a DUT error, is reported with this one
                // message and the original exception is not attached.
                throw new Exception("Arrays mismatch in CalAttenAmplBase.MeasureAttenState");
            }

        }

        /// <summary>
        /// Picks the LO config of hwc whose frequency band contains frequency; if none contains it,
        /// the config with the nearest band edge wins, and ties keep the first one found.
        /// </summary>
        private void SetLOConfig(double frequency, int hwc)
        {
            int locIndex = 0;
            double minDistance = double.PositiveInfinity;

            foreach (int loc in mLocsByHwc[hwc])
            {
                foreach (int frequencyIndex in mFrequencyBandsByLoc[loc])
                {
                    // A band runs from its switch point to 1 Hz below the next switch point; the
                    // last band ends at the DUT maximum frequency, converted from MHz to Hz.
                    double upper = (frequencyIndex < mFreqCwSwitch.Count - 1) ? mFreqCwSwitch[frequencyIndex + 1] - 1 : mDut.FrequencyMax_MHz * 1e6;
                    double lower = mFreqCwSwitch[frequencyIndex];

                    if (upper >= frequency && frequency >= lower)
                    {
                        // -1 is a sentinel that ends both loops, because no real distance can be
                        // negative.
                        minDistance = -1;
                        locIndex = loc;
                        break;
                    }
                    else
                    {
                        double distance = Math.Min(Math.Abs(frequency - upper), Math.Abs(frequency - lower));

                        // Example: a band 1e9 to 1.999999999e9 and a frequency of 2.1e9 give a
                        // distance of 100000001; a later band only wins with a strictly smaller
                        // distance.
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            locIndex = loc;
                        }
                    }
                }

                if (minDistance == -1)
                {
                    break;
                }
            }

            // If mLocsByHwc[hwc] is empty, LO config 0 is set.
            mDut.LOConfigSet(locIndex);
        }

        /// <summary>
        /// Fills the ID lookup tables, limits and per-state PATH_GAIN_AMPL arrays from the raw
        /// readings, modifying the registered device arrays in place; rawData is returned
        /// unchanged.
        /// </summary>
        protected Dictionary<int, Dictionary<int, List<double>>> ProcessData(Dictionary<int, Dictionary<int, List<double>>> rawData)
        {
            int numattenStates = mResultArrayNames.Count;


            Dictionary<string, List<double>> powercal = new Dictionary<string, List<double>>();
            Dictionary<string, List<double>> maxGain = new Dictionary<string, List<double>>();
            Dictionary<string, List<double>> limits = new Dictionary<string, List<double>>();
            Dictionary<string,List<double>> limit80pct= new Dictionary<string, List<double>>();
            /*These lookup tables are calculated for the full range of attenuator states*/
            string s = "ID";

            List<double> tempLookup = GetCalArrayForReadWrite("MB: PATH_GAIN_LOOKUP_" + s);
            mArraysForReadWrite.Add("MB: PATH_GAIN_LOOKUP_" + s, tempLookup);
            powercal.Add(s, tempLookup);
            tempLookup = new List<double>(tempLookup);
            // Example: 100 entries and 10 result arrays give 10 per state, so k = 100 - 90 - 1 = 9
            // and entries 9..99 of the limit copy start at 60000.
            int k = tempLookup.Count - tempLookup.Count / numattenStates * (STARTATTENSTEP + 1) - 1;
            for (int i = k; i < tempLookup.Count; i++)
                tempLookup[i] = 60000;
            limits.Add(s, tempLookup);


            tempLookup = GetCalArrayForReadWrite("MB: MAX_ALC_POWER_" + s);
            mArraysForReadWrite.Add("MB: MAX_ALC_POWER_" + s, tempLookup);
            maxGain.Add(s, tempLookup);
            tempLookup = new List<double>(tempLookup);
            // The limit copy for MAX_ALC_POWER is reset to 20000; per-band results can only lower
            // it, since Math.Min is used below.
            ArrayMath.DefaultArray<double>(ref tempLookup, 20000);
            limit80pct.Add(s, tempLookup);
           
            /*attenStates* represenets the order in which data is measured
             * attenStates[0] is always the last state*/
            List<int> attenStates; /*the order of measurement*/
            List<double> path_indices;
            List<double> abs_indices;
            List<double> tmp;
            List<double> tempTrips;
            List<double> freqList;

            attenStates = new List<int>(rawData.Keys);
            path_indices = GetCalArrayForRead("MB: PATH_INDICES");
            abs_indices = GetCalArrayForRead("MB: ABS_INDICES");



            // With keys inserted 0..8, reversal gives 8 down to 0, so attenStates[0] is the
            // highest state and attenStates[1] the next one below it.
            attenStates.Reverse();
            /*These are the lookup tables for each atten stage */
            string s1 = mResultArrayNames.Find(delegate(string ss) { return Regex.IsMatch(ss, string.Format("PATH_GAIN_AMPL_{0:00}.*", numattenStates-attenStates[0]-1));});

            // This array is only read: it supplies the reference gains for the highest state,
            // scaled by 1e-3 to match the raw readings.
            tempTrips = GetUpdatedArray(s1, true);
            tempTrips = ArrayMath.Scale(tempTrips, 1e-3);


            // One writable lookup per remaining state, from attenStates[1] down to 0; e.g. with 10
            // arrays, state 0 maps to PATH_GAIN_AMPL_09.
            Dictionary<int, List<double>> lookups = new Dictionary<int, List<double>>();
            //Recording the atten lookup
            for (int ii = attenStates[1]; ii >= 0; ii--)
            {

                s1 = mResultArrayNames.Find(delegate(string ss) { return Regex.IsMatch(ss, string.Format("PATH_GAIN_AMPL_{0:00}.*", numattenStates-ii-1)); });
                lookups.Add(ii, GetCalArrayForReadWrite(s1));
                mArraysForReadWrite.Add(s1, lookups[ii]);
            }

            foreach (int rfcalsetindex in mResultFreqsByRfCalset.Keys)
            {

                // Start offset of this calset's block inside each result array; its length is the
                // calset's result frequency count.
                int tempIndex = Convert.ToInt32(path_indices[rfcalsetindex]);
                
                int numFreqsinCalSet = mResultFreqsByRfCalset[rfcalsetindex].Count;

                /*if we find a single case where any of the training data doesnt satisfy the sensetivity limit,
                 * the point is marked as bad*/
                List<double> badmask;
                badmask = new List<double>();
                // One entry per cal frequency, starting at -100; it ends up holding the highest
                // power reached at a state whose step to the next higher state was at least 0.5.
                ArrayMath.DefaultArray<double>(ref badmask, -100, 0, mCalFreqsByRfCalset[rfcalsetindex].Count - 1);

                /*KEY is HWC, VALUE is the attenstate*/
                Dictionary<int, int> lastPassedArenState = new Dictionary<int, int>();

                // For each state below the highest, compares its reading with the next higher
                // state at the same frequency position; the flattened lists follow HWC key order.
                foreach (int ii in attenStates)
                {
                    int counter = 0;
                    List<double> tempRawData = new List<double>();
                    List<double> raw8dbData = new List<double>();
                    Dictionary<int, double> attensensLimitRangeVsHwcs = new Dictionary<int, double>();
                 
                   

                    foreach( int hw in mCalFreqsByRfCalsetAndHwc[rfcalsetindex].Keys)
                        tempRawData.AddRange(rawData[ii][hw]);

                    if (ii != attenStates[0])
                    {
                        foreach (int hw in mCalFreqsByRfCalsetAndHwc[rfcalsetindex].Keys)
                        {

                            raw8dbData.AddRange(rawData[ii + 1][hw]);
                            if (!lastPassedArenState.ContainsKey(hw))
                                lastPassedArenState.Add(hw, 0);
                            if (!attensensLimitRangeVsHwcs.ContainsKey(hw))
                                attensensLimitRangeVsHwcs.Add(hw, Double.PositiveInfinity);

                        }

                        foreach (int hw in mCalFreqsByRfCalsetAndHwc[rfcalsetindex].Keys)
                        {

                            foreach (double freq in mCalFreqsByRfCalsetAndHwc[rfcalsetindex][hw])
                            {

                                double absfreq;
                                // Stepping down one attenuator state should raise detector power,
                                // so a difference below 0.5 is not treated as a good step.
                                double attenDifference = tempRawData[counter] - raw8dbData[counter];
                                if (attenDifference >= 0.5)
                                    badmask[counter] =
                                        Math.Max(badmask[counter], tempRawData[counter]);
                                // Only frequencies where Clip2BandEdge returns false count toward
                                // the per-HWC minimum step.
                                if (!Clip2BandEdge(freq / 1e6, mFrequencyBandsByHwc[hw], out absfreq))
                                {
                                    attensensLimitRangeVsHwcs[hw] = Math.Min(attensensLimitRangeVsHwcs[hw], attenDifference);
                                }
                                counter++;
                            }

                            //raw data seems good for now lets wait for potential contradictions
                            if (attensensLimitRangeVsHwcs[hw] >= 0.5)
                            {
                                // States are visited downward, so this ends as the lowest state
                                // whose minimum step was at least 0.5; 0 also stays the value when
                                // no state passed.
                                lastPassedArenState[hw] = ii;
                            }
                        }
                    }
                }

                double maxvalue = 0;

                bool ignoreLimitSetting3Db = true;

                try
                {
                    foreach (int attenstate in attenStates)
                    {
                        // Row index into the ID tables for this state, counted from the top; e.g.
                        // 10 arrays and state 7 give row 2.
                        int ii = numattenStates - 1 - attenstate;

                        if (attenstate == attenStates[0])
                        {
                            continue;
                        }

                        // The calset's block is removed here and a resampled block of the same
                        // length is inserted at the same offset below, so other calsets' entries
                        // keep their positions.
                        lookups[attenstate].RemoveRange(tempIndex, numFreqsinCalSet);
                        tmp = new List<double>();
                        int i1 = tempIndex;
                        int counter = 0;

                        foreach( int hwcs in mCalFreqsByRfCalsetAndHwc[rfcalsetindex].Keys)
                        {
                            counter = mResultFreqsByRfCalsetAndHwc[rfcalsetindex][hwcs].Count;
                            // Reference gains for this HWC's slice of the trip array, resampled
                            // from result frequencies onto cal frequencies.
                            freqList = ArrayMath.ResampleArray(mResultFreqsByRfCalsetAndHwc[rfcalsetindex][hwcs], tempTrips.GetRange(i1, counter), mCalFreqsByRfCalsetAndHwc[rfcalsetindex][hwcs]);
                            // attenStates.Count - 1 is the highest measured state, so this is the
                            // offset between its readings and the reference gains.
                            List<double> tempdB_rawData = ArrayMath.MathOperation(rawData[attenStates.Count - 1][hwcs],freqList, '-');
                            // The state's readings minus that offset give its gain on the
                            // reference scale, stored times 1000 like the device arrays.
                            List<double> tempdB_rawData2 = ArrayMath.MathOperation(rawData[attenstate][hwcs], tempdB_rawData, '-');
                            tmp.AddRange(ArrayMath.Scale(tempdB_rawData2, 1e3));
                            if (mFrequencyBandsByHwc.ContainsKey(hwcs))
                            {
                                foreach (int locs in mFrequencyBandsByHwc[hwcs])
                                {
                                    // Only bands whose ID-mode HWC is this HWC are updated, so
                                    // each band gets its value from its own HWC.
                                    if (mHwcByFrequencyModeAndBand[s].ContainsKey(locs) && mHwcByFrequencyModeAndBand[s][locs] == hwcs)
                                    {
                                        double bandStart = mFreqCwSwitch[locs];
                                        double bandEnd = (locs <= mFreqCwSwitch.Count - 2)? mFreqCwSwitch[locs+1] - 1 : mDut.FrequencyMax_MHz*1e6;
                                        List<double> tempBandFreqs = new List<double>();
                                        foreach (double freq in mCalFreqsByRfCalsetAndHwc[rfcalsetindex][hwcs])
                                        {
                                            if (freq <= bandEnd && freq >= bandStart)
                                            {
                                                tempBandFreqs.Add(freq);
                                            }
                                        }
                                        // When no cal frequency falls in the band, its two edges
                                        // are sampled instead, so the minimum below is never taken
                                        // over an empty list.
                                        if (tempBandFreqs.Count == 0)
                                        {
                                            tempBandFreqs.Add(bandStart); tempBandFreqs.Add(bandEnd);
                                        }

                                        List<double> rawDataInBandEdges = ArrayMath.ResampleArray(mCalFreqsByRfCalsetAndHwc[rfcalsetindex][hwcs],tempdB_rawData2, tempBandFreqs);

                                        // The band's smallest gain is kept, scaled by 1000, so the
                                        // table entry holds the worst case over the band.
                                        maxvalue = ArrayMath.MinValue(rawDataInBandEdges) * 1000;

                                        // Entry index is band + row * band count, e.g. band 3, row
                                        // 2 and 10 bands give 23; through limits, later calsets
                                        // can only lower it.
                                        powercal[s][locs + ii * mFreqCwSwitch.Count] = Math.Min(maxvalue, limits[s][locs + ii * mFreqCwSwitch.Count]);
                                        limits[s][locs + ii * mFreqCwSwitch.Count] = powercal[s][locs + ii * mFreqCwSwitch.Count];

                                        // True only for the first state processed per calset,
                                        // attenStates[1], so MAX_ALC_POWER is set from the badmask
                                        // once per calset.
                                        if (ignoreLimitSetting3Db)
                                        {
                                            List<double> badmaskInBand = ArrayMath.ResampleArray(mCalFreqsByRfCalset[rfcalsetindex], badmask, tempBandFreqs);

                                            double minValue = ArrayMath.MinValue(badmaskInBand);
                                            // An HWC whose last passing state is 0 leaves
                                            // MAX_ALC_POWER unchanged.
                                            if (lastPassedArenState[hwcs] != 0)
                                            {
                                                maxGain[s][locs] = Math.Min(minValue * 1000, limit80pct[s][locs]);

                                                limit80pct[s][locs] = maxGain[s][locs];
                                            }

                                        }
                                    }
                                }
                            }

                            i1 += counter;
                        }

                        // Cleared after the first state so the badmask limit is not applied again
                        // for lower states.
                        ignoreLimitSetting3Db = false;

                        // The new block is resampled from cal frequencies back to the calset's
                        // result frequencies, so it has the length removed above.
                        lookups[attenstate].InsertRange(tempIndex, (List<double>)ArrayMath.ResampleArray(mCalFreqsByRfCalset[rfcalsetindex], tmp, mResultFreqsByRfCalset[rfcalsetindex]));
                    }
                }
                catch (Exception)
                {
                    // Any indexing or resampling failure is reported with this message and the
                    // original exception is dropped.
                    throw new Exception("Data Arrays Mismatch in ProcessData");
                }



        }

            // Callers get the input back; all results live in the arrays registered in
            // mArraysForReadWrite.
            return rawData;
        }

        protected int AttenLatchValue(int attenState, int rfCalset)
        {
            // State-major lookup: e.g. 4 calsets, state 2 and calset 1 read entry 9.
            int pi = Convert.ToInt32(mPathAttenLatches[rfCalset + NumRFCalsets * attenState]);
            return pi;
        }
        protected double GetNominalAttenuation(int attenState)
        {
            // Linear in the state, e.g. state 8 gives 16.
            double nominalAtten = 2 * attenState;
            return nominalAtten;
        }

        protected void GetAllowableDeviationFromNominal(double nominalAtten, double freq, out double allowedDeviationFromNominalUpper, out double allowedDefiationFromNominalLower)
        {
            
            // Nominal values up to 16 allow 4.5 above and 1 below; larger values allow 1 either
            // way; freq does not affect the result.
            if (nominalAtten <= 16)
            {
                allowedDeviationFromNominalUpper = 4.5; allowedDefiationFromNominalLower = 1;
            }
            else
            {
                allowedDeviationFromNominalUpper = 1; allowedDefiationFromNominalLower = 1;
            }

        }

        protected void AddSpecificInstrumentState(int attenState, Dictionary<string, string> state)
        {
            // Dictionary.Add throws if the state already has a PathAttenValue key.
            state.Add("PathAttenValue", attenState.ToString());
        }
    }
}
