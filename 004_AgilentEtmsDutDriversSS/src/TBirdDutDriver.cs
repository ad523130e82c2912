/*
 * Drives a signal-source DUT over text commands, latch reads and cal-array reads, adding
 * attenuator control, frequency-grid building and vernier level limits to its base class. Cal
 * arrays feed GetFrequencyModesAndBandByHwc, which groups frequency bands by hwc.
 * GetCalFrequenciesByHwc and GetCalFrequenciesByOutputAttenuatorBand turn those groups into
 * stepped frequency grids. On the first vernier query, loadVminArrays uses those grids and the
 * output-attenuator corrections to build per-atten-band Vmin/Vmax tables, which Vernier_dBm reads
 * by level name. ApplyDutState sends a string dictionary of states to the individual setters.
 * Several private caches are filled on first use and never refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Etms.Measurements.Verifications;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.Drivers.Standalone;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Agilent.Etms.DutDrivers.SS
{
    /// <summary>
    /// Implements the two adjustment interfaces on top of TBirdDutBase. The cwSwitchPoints group,
    /// the loss cache and the vernier tables are each read from the connected DUT's cal arrays the
    /// first time they are needed. After that they stay as they are for the life of the instance.
    /// </summary>
    public class TBirdDutDriver : Agilent.Etms.DutDrivers.SS.TBirdDutBase, Agilent.Etms.MeasurementDrivers.Interfaces.ITBirdAdjustment, Agilent.Etms.MeasurementDrivers.Interfaces.ITBirdBaseAdjustment
    {
        #region "Constructor"
        /// <summary>
        /// Holds the dither mode last written by DitherModeSet, starting at "OFF". DitherModeSet
        /// compares against it to skip a redundant write, so it matches the DUT only while nothing
        /// else changes dither.
        /// </summary>
        string mDitherMode = "OFF";

        /// <summary>
        /// Only passes the IDirectIO to the base class. All caches start empty and fill lazily.
        /// </summary>
        public TBirdDutDriver(IDirectIO directIO)
            : base(directIO)
        {

        }
        #endregion

        #region methods

        /// <inheritdoc/>
        virtual public int MidHwid { get { WriteDevice("serv:card:data? \"MID\""); return Convert.ToInt16(ReadDevice().Split(',')[0]); } }

        /// <inheritdoc/>
        virtual public int HbdHwid { get { WriteDevice("serv:card:data? \"HBD\""); return Convert.ToInt16(ReadDevice().Split(',')[0]); } }

        /// <inheritdoc/>
        virtual public int EatHwid { get { WriteDevice("serv:card:data? \"EAT\""); return Convert.ToInt16(ReadDevice().Split(',')[0]); } }

        /// <inheritdoc/>
        public override void Preset()
        {
            // Runs the base preset first, then asks for option FR1. The EnableOption override
            // below only acts on firmware A.01.20 or newer, so on older firmware only the base
            // preset takes effect.
            base.Preset();
            EnableOption("FR1");
        }

        /// <inheritdoc/>
        public override void InitilizeFrequencyControl()
        {
        }

        /// <inheritdoc/>
        public override void AdjustmentPreset()
        {
            // Takes the same order as Preset: the base adjustment preset first, then option FR1
            // through the firmware-gated EnableOption.
            base.AdjustmentPreset();
            EnableOption("FR1");
        }

        /// <inheritdoc/>
        public override double ModScaleNominal(int hwc)
        {
            // Converts a headroom value in dB to a linear scale as 10^(-headroom/20). For example,
            // 6 dB gives about 0.501. When the per-hwc array exists it is indexed by hwc.
            // Otherwise the single MOD_HEADROOM value at index 0 is used whatever hwc is. An hwc
            // outside the per-hwc array throws ArgumentOutOfRangeException.
            List<double> hwcHeadroom;

            if (CalArrayExist("MID: HW_CONFIG_MOD_HEADROOM"))
            {

                hwcHeadroom = CalArrayRead("MID: HW_CONFIG_MOD_HEADROOM");
                return Math.Pow(10.0, (-1.0 * hwcHeadroom[hwc] / 20.0));

            }
            else
            {
                hwcHeadroom = CalArrayRead("MID: MOD_HEADROOM");
                return Math.Pow(10.0, (-1.0 * hwcHeadroom[0] / 20.0));
            }
        }


        /// <summary>
        /// Cached crossover frequencies in Hz from FREQ_BAND_CW_SWITCH. It also acts as the "cache
        /// filled" marker: it is null only until GetAttenOf0dBElectronicAttenuator first calls
        /// CacheArraysForAttenLoss.
        /// </summary>
        private List<double> cwSwitchPoints;
        /// <summary>
        /// Maps an hwc index to an atten band number, stored as doubles, from HW_CONFIG_TO_ATTEN.
        /// </summary>
        private List<double> attenBandByHwc;
        /// <summary>
        /// Maps freqMode to (freqBand to hwc), filled by CacheArraysForAttenLoss. Only mode 0 is
        /// read, by GetAttenOf0dBElectronicAttenuator.
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand;
        /// <summary>
        /// Result-frequency grid per atten band, filled by CacheArraysForAttenLoss. It is the x
        /// axis for interpolating the 0 dB electronic attenuator loss.
        /// </summary>
        private Dictionary<int, List<double>> attenResultFreqs;
        /// <summary>
        /// This m-prefixed group holds the outputs of GetCalFrequenciesByHwc and
        /// GetCalFrequenciesByOutputAttenuatorBand. loadVminArrays and RetrieveBandInformation fill
        /// it, separately from the CacheArraysForAttenLoss fields above. mAttenResultFreqs is the x
        /// axis for every vernier interpolation.
        /// </summary>
        private Dictionary<int, List<int>> mFrequencyModesByHwc;
        private Dictionary<int, List<int>> mFrequencyBandsByHwc;
        private Dictionary<int, Dictionary<int, int>> mHwcByFrequencyModeAndBand;
        private Dictionary<int, List<double>> mCalFreqsByHwc;
        private Dictionary<int, List<double>> mResultFreqsByHwc;
        /// <summary>
        /// Total number of points across all per-hwc grids, counted by GetCalFrequenciesByHwc.
        /// </summary>
        private int mTotalPathCalFrequencies;
        private Dictionary<int, List<int>> mHwcByAttenBand;
        private Dictionary<int, List<double>> mAttenCalFreqs;
        private Dictionary<int, List<double>> mAttenResultFreqs;
        /// <summary>
        /// Total number of points across all per-atten-band grids.
        /// </summary>
        private int mTotalAttenFreqs;

        /// <param name="hwcByFrequencyModeAndBand">Dictionary containing the HW config for selected (FrequencyMode, FrequencyBand)</param>
        public void GetCalFrequenciesByHwc(out Dictionary<int, List<int>> frequencyModesByHwc, out Dictionary<int, List<int>> frequencyBandsByHwc,
            out Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand, out Dictionary<int, List<double>> calFreqs, out Dictionary<int, List<double>> resultFreqs,
            out int totalFreqs)
        {
            // Builds one frequency grid per hwc. GetCalFreqsForHwc gives the hwc's covered span
            // and that span snapped outward to multiples of the hwc's step. The cal list starts at
            // the true minimum and ends at the true maximum, with interior points at snappedMin +
            // ii*step. The result list holds the snapped ends instead. Example with step 100e6 and
            // span 250e6..780e6: snapped ends are 200e6 and 800e6, so numPts = 7. Cal = 250e6,
            // 300e6..700e6, 780e6; result = 200e6, 300e6..700e6, 800e6.
            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();
            Dictionary<string, List<double>> modeArrays = new Dictionary<string, List<double>>();
            totalFreqs = 0;

            // Band edge arrays are indexed by band number. The path step array is indexed by hwc.
            List<double> bandLowArray = CalArrayRead("MID: FREQ_BAND_LOW");
            List<double> bandHighArray = CalArrayRead("MID: FREQ_BAND_HIGH");
            List<double> pathFreqStep = CalArrayRead("MID: SWEPT_PATH_FREQ_STEP");
            // Collects every cal array whose name contains HW_MODE, keyed by name.
            // GetFrequencyModesAndBandByHwc takes the mode number from the first digit in each
            // name.
            GetCalArraysMatchingExpression(".*HW_MODE.*", out modeArrays);
            GetFrequencyModesAndBandByHwc(modeArrays, out frequencyModesByHwc, out frequencyBandsByHwc, out hwcByFrequencyModeAndBand);
            double minCalFrequency, maxCalFrequency;
            long minResultFrequency, maxResultFrequency;
            int hwc, numPts;
            // Iterates only hwcs that appear with a non-negative entry in at least one mode array
            // within the frequency limit.
            foreach (int key in frequencyBandsByHwc.Keys)
            {
                hwc = key;
                // Any exception for one hwc is swallowed and that hwc is skipped. Examples are a
                // step array shorter than the hwc index, or a zero step that divides by zero. A
                // failure in GetCalFreqsForHwc happens before the Add calls, so the hwc gets no
                // entry at all.
                try
                {
                    GetCalFreqsForHwc(bandLowArray, bandHighArray, frequencyBandsByHwc[hwc], pathFreqStep[hwc],
                        out minCalFrequency, out maxCalFrequency, out minResultFrequency, out maxResultFrequency);
                    calFreqs.Add(hwc, new List<double>());
                    resultFreqs.Add(hwc, new List<double>());
                    // Both ends are multiples of the step, so the Int64 division is exact and the
                    // +1 counts both end points. 200e6..800e6 at 100e6 gives 6 + 1 = 7.
                    numPts= Convert.ToInt32((maxResultFrequency - minResultFrequency) / Convert.ToInt64(pathFreqStep[hwc]) + 1);

                    // The cal list keeps the unsnapped minimum while the result list keeps the
                    // snapped one. The two lists differ only at their first and last entries.
                    calFreqs[hwc].Add(minCalFrequency);
                    resultFreqs[hwc].Add(minResultFrequency);
                    totalFreqs++;
                    // Runs numPts - 2 times, adding interior points that are identical in both
                    // lists. When numPts is 2 the loop adds nothing and the grid is just the two
                    // ends.
                    for (int ii = 1; ii < numPts - 1; ii++)
                    {
                        calFreqs[hwc].Add(minResultFrequency + ii * pathFreqStep[hwc]);
                        resultFreqs[hwc].Add(minResultFrequency + ii * pathFreqStep[hwc]);
                        totalFreqs++;
                    }
                    // The last point again differs between the lists: the true maximum for cal and
                    // the snapped maximum for result.
                    calFreqs[hwc].Add(maxCalFrequency);
                    resultFreqs[hwc].Add(maxResultFrequency);
                    totalFreqs++;
                }
                catch
                {
                    // do nothing since HWC may not have a corresponding band or mode
                }
            }
        }

        /// <inheritdoc/>
        public override Dictionary<string, double> GetTempReadings()
        {
            // Returns a single entry, "AMF TEMP", holding the mean of 100 AbusRead samples of AMF:
            // TEMP_SENSE. Each sample is rounded to two decimals before it is summed.
            Dictionary<string, double> tempReadings = new Dictionary<string, double>();
            int numTempReadings = 100;
            double amfTemp = 0;

            for (int i = 0; i < numTempReadings; i++)
            {
                // The sum starts at 0 and is divided by numTempReadings after the loop. Changing
                // the sample count only needs this one constant.
                amfTemp += Math.Round(AbusRead("AMF: TEMP_SENSE", 128, 1.0, 0), 2);
            }
            tempReadings.Add("AMF TEMP", amfTemp / numTempReadings);
            return tempReadings;
        }

        /// <inheritdoc/>
        public override double GetCurrentTempForPhaseCal()
        {
            // Takes one AbusRead of the same sensor with different scaling arguments than
            // GetTempReadings, rounded to two decimals and not averaged.
            return Math.Round(AbusRead("AMF: TEMP_SENSE", 12800, 100, 0), 2);
        }

        /// <inheritdoc/>
        public override int GetCurrentMechAttenState()
        {
            // Maps the raw mechanical attenuator latch value back to a state index by its position
            // in HBD: MECH_ATTEN_LATCH_VALS. For example, latch values [0, 3, 5] and a reading of
            // 5 give state 2. A reading not in the list gives -1 from IndexOf.
            return CalArrayRead("HBD: MECH_ATTEN_LATCH_VALS").IndexOf(LatchRead("MID: MECH_ATTN_CONTROL"));
        }

        /// <inheritdoc/>
        public override void SetAgileAttenStateForPower(double power)
        {
            // Auto attenuation is turned on before the amplitude and RF state are set and turned
            // off only at the end. This lets the DUT pick the attenuator state for this power, and
            // then holds the mechanical setting with bypass off.
            WriteDevice("POW:ATT:AUTO ON");
            Amplitude_dBm = power;
            RFState = true;
            WriteDevice(":POW:ATT:HOLD:MODE MECH");
            AttenBypassStateSet(false);
            WriteDevice("POW:ATT:AUTO OFF");
        }

        /// <summary>
        /// Fills the fields GetAttenOf0dBElectronicAttenuator needs: the CW switch frequencies, the
        /// hwc-to-atten-band map, the freqMode/band-to-hwc map and the per-atten-band result grids.
        /// The other outputs of the two grid calls are kept only in locals and dropped.
        /// </summary>
        private void CacheArraysForAttenLoss()
        {
            // cache cw switch crossover points
            cwSwitchPoints = this.CalArrayRead("MID: FREQ_BAND_CW_SWITCH");

            // cache atten band by HWC
            attenBandByHwc= this.CalArrayRead("MID: HW_CONFIG_TO_ATTEN");

            Dictionary<int, List<double>> calFreqs, resultFreqs;
            Dictionary<int, List<int>> frequencyModesByHwc, frequencyBandsByHwc;

            // cache non-band swept atten for each HWC
            int totalFreqs;
            // Only hwcByFrequencyModeAndBand goes to a field. frequencyBandsByHwc is passed on to
            // the atten band grouping next.
            this.GetCalFrequenciesByHwc(out frequencyModesByHwc, out frequencyBandsByHwc, out hwcByFrequencyModeAndBand, out calFreqs, out resultFreqs, out totalFreqs);

            // cache band swept atten
            Dictionary<int, List<int>> hwcByAttenBand;
            Dictionary<int, List<double>> attenCalFreqs;
            int totalAttenFreqs;
            // Only the result grids, attenResultFreqs, are kept. The atten band grid must be built
            // from the same frequencyBandsByHwc so its bands match the hwc map above.
            GetCalFrequenciesByOutputAttenuatorBand(frequencyBandsByHwc, out hwcByAttenBand, out attenCalFreqs, out attenResultFreqs, out totalAttenFreqs);
        }

        /// <inheritdoc/>
        public override double GetAttenOf0dBElectronicAttenuator(double frequency, int mechAttenState)
        {
            // cwSwitchPoints is assigned first inside CacheArraysForAttenLoss, so the null test
            // means the cache has not been built yet.
            if (cwSwitchPoints == null)
            {
                CacheArraysForAttenLoss();
            }
            // Chooses an atten band in four steps. First it finds the last CW switch point at or
            // below the frequency. That index is treated as a band in freqMode 0, mapped to an
            // hwc, then to an atten band. Example: points [0, 3.2e9, 10e9] and 5e9 give index 1;
            // if mode 0 maps band 1 to hwc 4 and HW_CONFIG_TO_ATTEN[4] is 2, the result is 2. The
            // variable named hwc holds that atten band. A frequency below the first point gives
            // -1, which is not a key, and throws.
            int hwc = Convert.ToInt32(attenBandByHwc[hwcByFrequencyModeAndBand[0][Convert.ToInt32(cwSwitchPoints.FindLastIndex(bz => frequency >= bz))]]);
            
            Dictionary<int, List<double>> outputAttenByAttenBand;
            // Electronic state 1 is fixed here. The loss per atten band for that state and the
            // requested mechanical state comes from the GetOutputAttenLoss cache after the first
            // call.
            this.GetOutputAttenLoss(1, mechAttenState, out outputAttenByAttenBand);
            // Interpolates the chosen atten band's loss curve at the frequency over that band's
            // result grid. Both lists come from the same band slicing, so their lengths match.
            return Agilent.Apa.ArrayMath.InterpolateArray(frequency, attenResultFreqs[hwc], outputAttenByAttenBand[hwc], attenResultFreqs[hwc].Count);
        }

        /// <summary>
        /// Loss cache keyed electronic state, then mechanical state, then atten band, with one loss
        /// list in dB per band. Entries are added once and never replaced or cleared.
        /// </summary>
        Dictionary<int, Dictionary<int, Dictionary<int, List<double>>>> outputAttenLossByElecAndMechState = new Dictionary<int, Dictionary<int, Dictionary<int, List<double>>>>();

        /// <summary>
        /// Gets the attenuation for the given electronic and mechanical attenuator states by output attenuator band.
        /// Note that only frequencies within the output attenuator cal band limits are returned.
        /// </summary>
        private void GetOutputAttenLoss(int electronicAttenuation, int mechanicalAttenuation, out Dictionary<int, List<double>> attenuationByAttenBand)
        {
            // On a cache hit the stored dictionary itself is returned, not a copy. Changes a
            // caller makes to it alter every later result for that state pair.
            if (outputAttenLossByElecAndMechState.ContainsKey(electronicAttenuation) && outputAttenLossByElecAndMechState[electronicAttenuation].ContainsKey(mechanicalAttenuation))
            {
                attenuationByAttenBand = outputAttenLossByElecAndMechState[electronicAttenuation][mechanicalAttenuation];
            }
            else
            {
                attenuationByAttenBand = new Dictionary<int, List<double>>();

                List<double> amplist = null;
                List<double> phaselist = null;
                List<double> amplistNull = null;
                List<double> phaselistNull = null;
                // The two override arrays are parallel. The first index where both the mechanical
                // and the electronic entry match the request selects the arrays named with that
                // two-digit index. For example, a match at index 3 selects names ending in
                // OVERRIDE_03.
                List<double> mechAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression("MECH_ATTEN_OVERRIDE"));
                List<double> elecAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression("ELEC_ATTEN_OVERRIDE"));
                int overrideIndex = -1;
                for (int ii = 0; ii < mechAttenOverride.Count; ii++)
                {
                    if (mechAttenOverride[ii] == mechanicalAttenuation && elecAttenOverride[ii] == electronicAttenuation)
                    {
                        overrideIndex = ii;
                        break;
                    }
                }
                if (overrideIndex >= 0)
                {
                    List<String> overrideArrayNames = new List<string>();
                    // Every override name containing AMPL is read into amplist and every other
                    // name into phaselist. If several names match, the last one read wins.
                    GetCalArrayNamesMatchingExpression(String.Format(".*OVERRIDE_{0:00}", overrideIndex), out overrideArrayNames);
                    foreach (String arrayName in overrideArrayNames)
                    {
                        if (arrayName.Contains("AMPL"))
                            amplist = CalArrayRead(arrayName);
                        else
                            phaselist = CalArrayRead(arrayName);
                    }
                    // With an override, the mechanical "Null" lists become zeros of the same
                    // length, so only the override data adds to the nominal values below. If no
                    // AMPL array matched, amplist is null and this line throws.
                    amplistNull = Agilent.Apa.ArrayMath.Zeros(amplist.Count);
                    phaselistNull = Agilent.Apa.ArrayMath.Zeros(phaselist.Count);
                }
                else
                {
                    List<string> matchingArrayNames=new List<string>();
                    // Without an override, the pattern picks OUTPUT_ATTEN arrays whose names
                    // contain MECH_ or ELEC_ followed by a digit. The first run of digits anywhere
                    // in the name is taken as the state, so names must carry no earlier digits.
                    GetCalArrayNamesMatchingExpression(".*OUTPUT_ATTEN.*(MECH|ELEC)_\\d", out matchingArrayNames);
                    foreach(String arrayName in matchingArrayNames)
                    {
                        Match match=Regex.Match(arrayName, @"\d+");
                        if(match.Success)
                        {
                            int arrayElecAttenState=Convert.ToInt32(match.Value);
                            // Arrays named ELEC whose number equals the electronic state fill
                            // amplist and phaselist. All others, which the pattern limits to MECH
                            // names, fill the "Null" lists when their number equals the mechanical
                            // state.
                            if (arrayName.Contains("ELEC"))
                            {
                                if(arrayElecAttenState==electronicAttenuation)
                                {
                                    if (arrayName.Contains("AMPL"))
                                        amplist=CalArrayRead(arrayName);
                                    else
                                        phaselist = CalArrayRead(arrayName);
                                }
                            }
                            else
                            {
                                if (arrayElecAttenState == mechanicalAttenuation)
                                {
                                    if (arrayName.Contains("AMPL"))
                                        amplistNull = CalArrayRead(arrayName);
                                    else
                                        phaselistNull = CalArrayRead(arrayName);
                                }
                            }
                        }
                    }
                }
                // Nominal attenuation in dB for each electronic and each mechanical state, indexed
                // by state number.
                List<double> elecAttenVals = CalArrayRead("HBD: ELEC_ATTEN_VALS");
                List<double> mechAttenVals = CalArrayRead("HBD: MECH_ATTEN_VALS");

                // OUTPUT_ATTEN_INDICES holds the start offset of each atten band inside the
                // concatenated arrays. Band ii covers [indices[ii], indices[ii+1]), and the last
                // band runs to the end of the mechanical list. Example: indices [0, 40, 40, 95]
                // with 120 points give band 0 = 0..39, band 1 empty, band 2 = 40..94, band 3 =
                // 95..119.
                List<double> hwcAttenBands = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));
                
                for (int ii = 0; ii < hwcAttenBands.Count; ii++)
                {
                    int current= Convert.ToInt32( hwcAttenBands[ii]);
                    int next = (ii<hwcAttenBands.Count-1)? Convert.ToInt32(hwcAttenBands[ii + 1]):amplistNull.Count;
                    // An empty band gets no dictionary key at all, so callers indexing by that
                    // band number get KeyNotFoundException.
                    if (current == next)
                        continue;

                    attenuationByAttenBand.Add(ii, new List<double>());
                    for (int jj = current; jj < next; jj++)
                    {
                        // The stored corrections are divided by 1000 to give dB, added to the
                        // nominal dB values, and the total is negated. Example: 250 and 150 with
                        // nominal 0 and 10 dB give -(0.25 + 0.15 + 0 + 10) = -10.4.
                        attenuationByAttenBand[ii].Add(-1 * (amplist[jj] / 1000 + amplistNull[jj] / 1000 + elecAttenVals[electronicAttenuation] + mechAttenVals[mechanicalAttenuation]));
                    }
                }

                // store atten loss in cache
                if (!outputAttenLossByElecAndMechState.ContainsKey(electronicAttenuation))
                {
                    outputAttenLossByElecAndMechState.Add(electronicAttenuation, new Dictionary<int, Dictionary<int, List<double>>>());
                }
                outputAttenLossByElecAndMechState[electronicAttenuation].Add(mechanicalAttenuation, attenuationByAttenBand);
            }
        }

        /// <param name="calFreqs">Frequencies to be used for Output Attenuator Cal</param>
        /// <param name="resultFreqs">Frequencies at actually read (after accounting for freq spacing)</param>
        public void GetCalFrequenciesByOutputAttenuatorBand(Dictionary<int, List<int>> frequencyBandsByHwc, out Dictionary<int, List<int>> hwcByAttenBand,
            out Dictionary<int, List<double>> calFreqs, out Dictionary<int, List<double>> resultFreqs,
            out int totalFreqs)
        {
            // Builds one grid per atten band, spanning the union of the spans of every hwc mapped
            // to it. The step is taken from OUTPUT_ATTEN_FREQ_STEP, indexed by atten band. The
            // point layout matches GetCalFrequenciesByHwc: true ends in the cal list, snapped ends
            // in the result list, shared interior points.
            totalFreqs = 0;
            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();

            List<double> hwcByAttenBandMap = CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
            List<double> attenFreqSpacing;
            attenFreqSpacing = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_FREQ_STEP"));
            List<double> bandLowArray = CalArrayRead("MID: FREQ_BAND_LOW");
            List<double> bandHighArray = CalArrayRead("MID: FREQ_BAND_HIGH");
            
            hwcByAttenBand = new Dictionary<int, List<int>>();
            int hwc, attenBand;
            // Walks HW_CONFIG_TO_ATTEN by hwc index. Only hwcs that have bands in
            // frequencyBandsByHwc are grouped, so an atten band with none of them gets no grid and
            // no key.
            for (hwc = 0; hwc < hwcByAttenBandMap.Count; hwc++)
            {
                attenBand = Convert.ToInt32(hwcByAttenBandMap[hwc]);
                if (frequencyBandsByHwc.ContainsKey(hwc))
                {
                    if (!hwcByAttenBand.ContainsKey(attenBand))
                        hwcByAttenBand.Add(attenBand, new List<int>());
                    hwcByAttenBand[attenBand].Add(hwc);
                }
            }

            double freqSpacing;
            long minResultFrequency, maxResultFrequency;
            double minCalFrequency, maxCalFrequency;
            int numPts;
            // For each atten band, GetCalFrequenciesforAttenBand gives the union span. No
            // exception is caught here, so a failing band stops the whole build.
            foreach (int key in hwcByAttenBand.Keys)
            {
                attenBand = key;
                freqSpacing = attenFreqSpacing[attenBand];
                GetCalFrequenciesforAttenBand(hwcByAttenBand, bandLowArray,
                  bandHighArray, frequencyBandsByHwc, attenBand, freqSpacing, out minCalFrequency, out maxCalFrequency,
                   out minResultFrequency, out maxResultFrequency);

                calFreqs.Add(key, new List<double>());
                resultFreqs.Add(key, new List<double>());
                // numPts counts both snapped ends. For example, 0..1000e6 at 250e6 gives 5 points,
                // three of them interior.
                numPts = Convert.ToInt32((maxResultFrequency - minResultFrequency) / Convert.ToInt64(freqSpacing) + 1);
                
                calFreqs[attenBand].Add(minCalFrequency);
                resultFreqs[attenBand].Add(minResultFrequency);
                totalFreqs++;
                // work with integer values
                for (int ii = 1; ii < numPts - 1; ii++)
                {
                    // freqSpacing is a double here, so interior points are computed in floating
                    // point from the Int64 snapped minimum.
                    calFreqs[attenBand].Add(minResultFrequency + ii * freqSpacing);
                    resultFreqs[attenBand].Add(minResultFrequency + ii * freqSpacing);
                    totalFreqs++;
                }
                calFreqs[attenBand].Add(maxCalFrequency);
                resultFreqs[attenBand].Add(maxResultFrequency);
                totalFreqs++;
            }
        }

        /// <summary>
        /// This function generates a dictionary wherein each key corresponds to a HW configuration,
        /// and the value is a list of corresponding FreqBand. Duplicated frequency mode entries in
        /// the return dictionary, modeArrays, are eliminated.
        /// </summary>
        /// <param name="modeArrays">A dictionary containing the extracted cal arrays. 
        /// The Key is the mode array name and the Value is the contents of the array. </param>
        /// <param name="frequencyModesByHwc">Dictionary containing the FreqModes for each HW config.
        /// The key is the Hardware config (0-15) and the value is a list of FreqModes.</param>
        /// <param name="frequencyBandsByHwc">Dictionary containing the Freq Bands for each HW config. 
        /// The key is the Hardware config (0-15) and the value is a list of FreqBands corresponding to that HW config.</param>
        /// <param name="hwcByFrequencyModeAndBand">Dictionary containing the HW config for selected (FrequencyMode, FrequencyBand).
        /// The key is the FrequencyMode (0-6) and the value maps each FrequencyBand to its HW config.</param>
        public void GetFrequencyModesAndBandByHwc(Dictionary<string, List<double>> modeArrays, out Dictionary<int, List<int>> frequencyModesByHwc,
            out Dictionary<int, List<int>> frequencyBandsByHwc, out Dictionary<int, Dictionary<int, int>> hwcByFrequencyModeAndBand)
        {
            // Works out the band limit first. maxFreqBand is the first band whose high edge
            // exceeds FrequencyMax_MHz in Hz, and the loop stops before that band. Example: highs
            // [1e9, 3e9, 6e9] with a 4 GHz maximum give 2, so only bands 0 and 1 are read. If no
            // band exceeds the maximum, FindIndex returns -1 and nothing is added.
            frequencyBandsByHwc = new Dictionary<int, List<int>>();
            frequencyModesByHwc = new Dictionary<int, List<int>>();
            hwcByFrequencyModeAndBand = new Dictionary<int, Dictionary<int, int>>();
            List<int> hwcs = new List<int>();

            List<double> bandHighArray = CalArrayRead("MID: FREQ_BAND_HIGH");
            int maxFreqBand = bandHighArray.FindIndex(d => d > FrequencyMax_MHz * 1e6);

            foreach (string freqModeArray in modeArrays.Keys)
            {
                List<double> freqModeCal = modeArrays[freqModeArray];
                // The mode number is the first single digit in the array name. For example, "MID:
                // FREQ_BAND_TO_HW_MODE_5" gives 5. Two arrays whose names share that first digit
                // make the Add below throw on the duplicate band.
                int freqMode = Convert.ToInt32(Regex.Match(freqModeArray, @"\d").Value);
                for (int freqBand = 0; freqBand < maxFreqBand; freqBand++)
                {
                    // A negative entry means the band has no hwc in this mode, and all three maps
                    // skip it.
                    int hwc = Convert.ToInt32(freqModeCal[freqBand]);
                    if (hwc >= 0)
                    {
                        if(!hwcByFrequencyModeAndBand.ContainsKey(freqMode))
                            hwcByFrequencyModeAndBand.Add(freqMode, new Dictionary<int,int>());
                        // Each mode's inner map is created on first use. The hwc's two lists are
                        // created together, so both always exist for any hwc key.
                        hwcByFrequencyModeAndBand[freqMode].Add(freqBand, hwc);
                    
                        if (!frequencyBandsByHwc.ContainsKey(hwc))
                        {
                            frequencyBandsByHwc.Add(hwc, new List<int>());
                            frequencyModesByHwc.Add(hwc, new List<int>());
                        }
                    }
                    // The Contains checks keep each hwc's mode and band lists free of duplicates,
                    // in first-seen order.
                    if (hwc >= 0 && !frequencyModesByHwc[hwc].Contains(freqMode))
                    {
                        frequencyModesByHwc[hwc].Add(freqMode);
                    }
                    if (hwc>=0 && !frequencyBandsByHwc[hwc].Contains(freqBand))
                    {
                        frequencyBandsByHwc[hwc].Add(freqBand);
                    }
                }
            }
        }


        /// <summary>
        /// Always returns a new empty dictionary and reads nothing from the DUT.
        /// </summary>
        public void GetHwcAttenBand(out Dictionary<int, List<int>> hwcByAttenBand)
        {
            hwcByAttenBand = new Dictionary<int, List<int>>();
        }

        public void GetCalFreqsForHwc(List<double> bandLowArray, List<double> bandHighArray, List<int> bandsForThisHwc,
            double freqSpacing, out double minCalFrequency, out double maxCalFrequency, out long minResultFrequency, out long maxResultFrequency)
        {
            // The span is the union of the band edges, clamped to the instrument limits in Hz. The
            // snapped minimum is floored to a multiple of the step. The snapped maximum is the
            // next multiple strictly above, even when the span already ends on one: 800e6 at 100e6
            // gives 900e6. An empty band list leaves +Infinity, and Convert.ToInt64 throws
            // OverflowException.
            minCalFrequency = Double.PositiveInfinity;
            maxCalFrequency = Double.NegativeInfinity;
            double upperBound=FrequencyMax_MHz * 1e6;
            double lowerBound = FrequencyMin_MHz * 1e6;
            int band;
            foreach (int bandNumber in bandsForThisHwc)
            {
                band = bandNumber;
                // Clamping inside the loop gives the same result as clamping once after it. Bands
                // wholly outside the limits collapse onto the bound.
                minCalFrequency = Math.Max(lowerBound,Math.Min(minCalFrequency,bandLowArray[band]));
                maxCalFrequency = Math.Min(upperBound,Math.Max(maxCalFrequency,bandHighArray[band]));
            }
            // Convert.ToInt64 rounds the step to the nearest integer before the division, so a
            // fractional step is treated as a whole number of Hz.
            minResultFrequency = Convert.ToInt64(minCalFrequency)/Convert.ToInt64(freqSpacing)*Convert.ToInt64(freqSpacing);
            maxResultFrequency = (Convert.ToInt64(maxCalFrequency) / Convert.ToInt64(freqSpacing) + 1)*Convert.ToInt64(freqSpacing);
        }

        public void GetCalFrequenciesforAttenBand(Dictionary<int, List<int>> hwcByAttenBand, List<double> freqBandLow, List<double> freqBandHigh,
            Dictionary<int, List<int>> frequencyBandsByHwc, int attenBand, double freqSpacing, 
            out double calMin, out double calMax, out long resultMin, out long resultMax)
        {
            // Builds the union span over every hwc mapped to this atten band, using
            // GetCalFreqsForHwc with the atten step. If an hwc's span cannot be computed, it stays
            // NaN. Math.Min and Math.Max pass NaN on, and the final conversion throws for the
            // whole atten band.
            calMin = Double.PositiveInfinity;
            calMax = Double.NegativeInfinity;
            double upperBound = FrequencyMax_MHz * 1e6;
            double lowerBound = FrequencyMin_MHz * 1e6;
            int hwc;

            foreach (int hwcNumber in hwcByAttenBand[attenBand])
            {
                hwc = hwcNumber;
                if (frequencyBandsByHwc.ContainsKey(hwc))
                {
                    double minCalFreq=double.NaN;
                    double maxCalFreq=double.NaN;
                    try
                    {
                        // The resultMin and resultMax written by this call are overwritten by the
                        // snapping at the end, so only the cal span is used from it.
                        GetCalFreqsForHwc(freqBandLow, freqBandHigh, frequencyBandsByHwc[hwc], freqSpacing, 
                            out minCalFreq, out maxCalFreq, out resultMin, out resultMax);
                    }
                    catch { }
                    double minValue=minCalFreq;
                    double maxValue=maxCalFreq;
                    calMin = Math.Max(lowerBound, Math.Min(calMin, minValue));
                    calMax = Math.Min(upperBound, Math.Max(calMax, maxValue));
                }
            }
            // The union is snapped the same way as per hwc: floored minimum and next multiple
            // above the maximum.
            resultMin = Convert.ToInt64(calMin) / Convert.ToInt64(freqSpacing) * Convert.ToInt64(freqSpacing);
            resultMax = (Convert.ToInt64(calMax) / Convert.ToInt64(freqSpacing) + 1) * Convert.ToInt64(freqSpacing);
        }

        /// <inheritdoc/>
        public override void AttenHoldModeSet(string mode)
        {
            // The option reply decides which command set is used. Any reply containing the letters
            // "AT" selects the full set with DIAG override commands.
            WriteDevice(":DIAG:INF:OPT?");

            bool attStatus = ReadDevice().Contains("AT");

            if (attStatus == true)
                {

                    // The name is trimmed and the match is case-sensitive. AttenHoldOff clears
                    // both overrides and returns bypass and attenuation to auto.
                    // AttenHoldMechanical holds the mechanical attenuator at 0 with bypass off and
                    // logs the electronic latch. AttenHoldElectrical clears the mechanical
                    // override and turns bypass on. AttenHoldOutput holds mechanical at 0 with
                    // bypass on.
                    switch (mode.Trim())
                    {
                        case "AttenHoldOff":
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                            WriteDevice(":POW:ATT:BYPASS:AUTO ON");
                            WriteDevice(":POW:ATT:AUTO ON");
                            break;
                        case "AttenHoldMechanical":
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                            WriteDevice(":POW:ATT:HOLD:MODE MECH");
                            WriteDevice(":POW:ATT:AUTO OFF");
                            this.MechanicalAttenValueSet(0);
                            AttenBypassStateSet(false);
                            this.mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format("{0} = {1}", "ElecAttLatchValue", LatchRead("MID: ATTN_ELECTRONIC")));
                            break;
                        case "AttenHoldElectrical":
                            WriteDevice(":POW:ATT:AUTO ON");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                            AttenBypassStateSet(true);
                            break;
                        case "AttenHoldOutput":
                            WriteDevice(":POW:ATT:HOLD:MODE MECH");
                            WriteDevice(":POW:ATT:AUTO OFF");
                            this.MechanicalAttenValueSet(0);
                            AttenBypassStateSet(true);
                            break;
                        case "AttenHoldAll":
                            // Before holding, sets the amplitude to the "Mid" vernier for the
                            // DUT's current frequency, band and mode, so the held state is the one
                            // chosen at that level. AttenHoldAllAtCurrentLevel below skips this
                            // step and holds whatever level is set.
                            WriteDevice(":POW:LEV:IMM:AMPL " + this.Vernier_dBm("Mid"));
                            WriteDevice(":POW:ATT:AUTO ON");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                            WriteDevice(":POW:ATT:HOLD:MODE ALL");
                            WriteDevice(":POW:ATT:AUTO OFF");
                            this.MechanicalAttenValueSet(0);
                            AttenBypassStateSet(true);
                            break;
                        case "AttenHoldAllAtCurrentLevel":
                            WriteDevice(":POW:ATT:AUTO ON");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,OFF");
                            WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,OFF");
                            WriteDevice(":POW:ATT:HOLD:MODE ALL");
                            WriteDevice(":POW:ATT:AUTO OFF");
                            this.MechanicalAttenValueSet(0);
                            AttenBypassStateSet(true);
                            break;
                        default:
                            throw new Exception(mode + " is not Valid");
                    }
                }

            else
            {
                // Without the AT option there are no DIAG overrides. The first four modes only
                // turn auto attenuation on, and the two hold-all modes hold with ALL.
                switch (mode.Trim())
                {
                    case "AttenHoldOff":
                    case "AttenHoldMechanical":
                    case "AttenHoldElectrical":
                    case "AttenHoldOutput":
                        WriteDevice(":POW:ATT:AUTO ON");
                        break;
                    case "AttenHoldAll":
                        WriteDevice(":POW:LEV:IMM:AMPL " + this.Vernier_dBm("Mid"));
                        WriteDevice(":POW:ATT:AUTO ON");
                        WriteDevice(":POW:ATT:HOLD:MODE ALL");
                        WriteDevice(":POW:ATT:AUTO OFF");
                        break;
                    case "AttenHoldAllAtCurrentLevel":
                        WriteDevice(":POW:ATT:AUTO ON");
                        WriteDevice(":POW:ATT:HOLD:MODE ALL");
                        WriteDevice(":POW:ATT:AUTO OFF");
                        break;
                    default:
                        throw new Exception(mode + " is not Valid");
                }

            }

            // Every valid mode ends with OperationComplete. An unknown name throws before any
            // command is written, in either branch.
            this.OperationComplete();
        }

        /// <inheritdoc/>
        public void MechanicalAttenValueSet(int attValue)
        {
            // The override is enabled before the value is written. AttenHoldModeSet calls this
            // with 0 in its hold modes.
            WriteDevice(":DIAG:POW:ATT:OVER:STAT MECH,ON");
            WriteDevice(":DIAG:POW:ATT:OVER MECH,"+attValue);
            this.OperationComplete();
        }

        /// <inheritdoc/>
        public override void ElectronicAttenValueSet(int attValue)
        {
            // Bypass is turned off before the electronic override is enabled and set.
            AttenBypassStateSet(false);
            WriteDevice(":DIAG:POW:ATT:OVER:STAT ELEC,ON");
            WriteDevice(":DIAG:POW:ATT:OVER ELEC," + attValue);
            this.OperationComplete();
        }

        /// <inheritdoc/>
        public override void PathAttenValueSet(int attValue)
        {
            // Uses the same enable-then-set order with the PATH target.
            WriteDevice(":DIAG:POW:ATT:OVER:STAT PATH,ON");
            WriteDevice(":DIAG:POW:ATT:OVER PATH," + attValue);
            this.OperationComplete();
        }

        /// <inheritdoc/>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int numUserFlatnessPoints
        {
            get
            {
                // The getter queries the DUT and the setter writes the count. No value is kept
                // locally.
                return Convert.ToInt32(QueryDevice(":CORR:FLAT:POIN?"));
            }
            set
            {
                WriteDevice(String.Format(":CORR:FLAT:POIN {0}", value));
            }
        }

        /// <inheritdoc/>
        public double getFlatnessCalFreq(int point)
        {
            // Parsed with the invariant culture, so a '.' decimal reply reads the same on any
            // system locale.
            return Convert.ToDouble(QueryDevice(string.Format(":CORR:FLAT:FREQ? {0}", point)), CultureInfo.InvariantCulture);
        }

        /// <inheritdoc/>
        public void FlatnessCalPair(double freq_hz, double correction_dB)
        {
            // Formatted with the invariant culture, so both values are sent with '.' as the
            // decimal separator.
            WriteDevice(String.Format(System.Globalization.CultureInfo.InvariantCulture, ":CORR:FLAT:PAIR {0},{1}", freq_hz, correction_dB));
        }

        /// <inheritdoc/>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override double AttenTripPoint_dBm
        {
            get
            {
                // The stored trip value is divided by 1000 and then 5 is subtracted. For example,
                // 12000 gives 7 dBm.
                List<double> attenTrip = CalArrayRead("MID: ATTEN_TRIP");
                return attenTrip[0] / 1000 - 5;
            }
        }

        #region "Vernier Dictionary"
        /// <summary>
        /// The raw ATTEN_TRIP value, not divided by 1000. The Vmin/Vmax formulas work in the same
        /// thousandths.
        /// </summary>
        private double mAttenTrip;
        /// <summary>
        /// The raw threshold, chosen by HbdHwid, used only in the step-1 Vmax adjustment of
        /// loadVminArrays.
        /// </summary>
        private double mElecAttenThreshold;
        private Dictionary<int, List<double>> mAttenBandVminDictionary = new Dictionary<int, List<double>>();
        private Dictionary<int, List<double>> mElecAttenZerodBCorrection = new Dictionary<int, List<double>>();
        private List<double> mVMinFreqs = new List<double>();
        /// <summary>
        /// Set inside loadVminArrays before the Vmin/Vmax tables are filled. From then on
        /// getVernierLevelLow and getVernierLevelHi skip loading, even if the rest of that method
        /// throws.
        /// </summary>
        private bool mVminArraysLoaded = false;
        private int mNumElecAttenSteps;
        private int mNumMechAttenSteps;
        private List<double> mElecAttenSteps = new List<double>();
        private List<double> mMechAttenSteps = new List<double>();
        /// <summary>
        /// The four Vmin/Vmax tables are lists indexed by position, one per atten band key in
        /// iteration order. They line up with atten band numbers only when those keys are 0, 1, 2
        /// and so on, added in order.
        /// </summary>
        private List<List<double>> mElecAttenOnlyVmin = new List<List<double>>();
        private List<List<double>> mElecAttenOnlyVmax = new List<List<double>>();
        private List<List<double>> mMechAttenOnlyVmin = new List<List<double>>();
        private List<List<double>> mMechAttenOnlyVmax = new List<List<double>>();
        private List<double> mFreqBandLow = new List<double>();
        private List<double> mFreqBandHigh = new List<double>();
        /// <summary>
        /// Electronic lookup values sliced per step and band. Steps 1 to N-1 come from the lookup
        /// array and step N is all zeros.
        /// </summary>
        private Dictionary<int, List<double>> mElecAttenLookupByStepAndBand = new Dictionary<int, List<double>>();

        /// <summary>
        /// Loads the tables on first use. Without option AT1 the result is 0. With AT1 it
        /// interpolates the mechanical-only or electronic-only Vmin for the atten band at the
        /// frequency in Hz. If the first interpolation throws, the default of 2 is kept and an
        /// alarm is logged.
        /// </summary>
        private double getVernierLevelLow(double frequency, bool elecAttenBypass, int attenBand, bool withElecin0dBStep)
        {
            if (!mVminArraysLoaded)
                loadVminArrays();
            double vernLow = 2;
            double elecAtten_dB = 0;
            bool option = OptionPresent("AT1");

            if (option)
            {

                if (elecAttenBypass == true)
                {
                    try
                    {
                        vernLow = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mMechAttenOnlyVmin[attenBand], mAttenResultFreqs[attenBand].Count); 
                    }
                    catch
                    {
                        // default to original behavior
                        this.mCommonLib.LogInfo(LogVerbosityEnum.Alarm, String.Format("getVernierLow: Error calculating low vernier, using default value of 2"));
                    }
                }
                else
                {
                    try
                    {
                        vernLow = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mElecAttenOnlyVmin[attenBand], mAttenResultFreqs[attenBand].Count);

                        // Adds the electronic 0 dB step correction, in thousandths of a dB, less
                        // 5. Example: Vmin -1.5 with correction 3200 gives -1.5 + (3.2 - 5) =
                        // -3.3. If only this step throws, the uncorrected interpolated value is
                        // returned.
                        if (withElecin0dBStep == true)//Get the actual elec 0dB step and add that to the 
                        {
                            elecAtten_dB = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mElecAttenZerodBCorrection[attenBand], mAttenResultFreqs[attenBand].Count);
                            vernLow = vernLow + ((elecAtten_dB / 1000) - 5);//Convert correction to dB from uDb.  subtract Lpad. 
                            
                        }
                    }
                    catch
                    {
                        // default to original behavior
                        this.mCommonLib.LogInfo(LogVerbosityEnum.Alarm, String.Format("getVernierLow: Error calculating low vernier, using default value of 2"));
                    }
                }
            }
            else
            {
                vernLow = 0;
            }


            return vernLow;
        }

        /// <summary>
        /// Mirrors getVernierLevelLow but reads the Vmax tables, starts from a default of 7, and
        /// has no AT1 check. It returns an interpolated value whether or not the option is present.
        /// </summary>
        private double getVernierLevelHi(double frequency, bool elecAttenBypass, int attenBand, bool withElecin0dBStep)
        {
            if (!mVminArraysLoaded)
                loadVminArrays();
            double vernHi = 7;
            double elecAtten_dB = 0;

            if (elecAttenBypass == true)
            {
                try
                {
                    vernHi = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mMechAttenOnlyVmax[attenBand], mAttenResultFreqs[attenBand].Count);
                }
                catch
                {
                    // default to original behavior
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Alarm, String.Format("getVernierHi: Error calculating low vernier, using default value of 7"));
                }
            }
            else
            {
                try
                {
                    vernHi = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mElecAttenOnlyVmax[attenBand], mAttenResultFreqs[attenBand].Count);
                    // Applies the same 0 dB step correction as the low vernier. A failure here
                    // leaves the uncorrected Vmax rather than 7.
                    if (withElecin0dBStep == true)
                    {
                        elecAtten_dB = Agilent.Apa.ArrayMath.InterpolateArray(frequency, mAttenResultFreqs[attenBand], mElecAttenZerodBCorrection[attenBand], mAttenResultFreqs[attenBand].Count);
                        vernHi = vernHi + ((elecAtten_dB / 1000) - 5);//Convert from uDb to dB and Subtract L pad.
                       
                    }
                }
                catch
                {
                    // default to original behavior
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Alarm, String.Format("getVernierHi: Error calculating low vernier, using default value of 7"));
                }
            }


            return vernHi;
        }
       
        //for loading vmin data depending on freq line on frontpanel. freq-hwc index-attenband-data array index.
        //load all the freqs
        private void loadVminArrays()
        {
            //will load all data need for create freq to data index
            //created once
            mAttenTrip = this.CalArrayRead("MID: ATTEN_TRIP")[0];

            // Builds every vernier table in one pass. It first reads the trip and threshold
            // values, the attenuator step values and the band edges, then the frequency grids.
            // Next, a mechanical pass gives per-frequency Vmin/Vmax for each atten band, and an
            // electronic pass derives its own tables from the mechanical Vmax. Entries never
            // reached are filled from neighbours. HbdHwid chooses between the ELEC_ATTEN and
            // ELEC_ATTEN_2 families.
            mElecAttenThreshold = this.CalArrayRead(this.GetSingleArrayNameMatchingExpression(HbdHwid < 5 ? "ELEC_ATTEN_THRESHOLD" : "ELEC_ATTEN_2_THRESHOLD"))[0];

            mVMinFreqs = Agilent.Apa.ArrayMath.Zeros(mElecAttenOnlyVmin.Count);
            mElecAttenSteps = this.CalArrayRead(this.GetSingleArrayNameMatchingExpression(HbdHwid < 5 ? "ELEC_ATTEN_VALS" : "ELEC_ATTEN_2_VALS"));
            mMechAttenSteps = this.CalArrayRead(this.GetSingleArrayNameMatchingExpression("MECH_ATTEN_VALS"));
            // The counts are taken before a trailing 0 step is appended. Indexing either step list
            // at its count therefore gives 0 dB.
            mNumElecAttenSteps = mElecAttenSteps.Count;
            mNumMechAttenSteps = mMechAttenSteps.Count;
            mElecAttenSteps.Add(0);
            mMechAttenSteps.Add(0);
            mFreqBandLow = this.CalArrayRead("MID: FREQ_BAND_LOW");
            mFreqBandHigh = this.CalArrayRead("MID: FREQ_BAND_HIGH");

            List<double> elecAttenLookupVals = this.CalArrayRead(this.GetSingleArrayNameMatchingExpression(HbdHwid < 5 ? "ELEC_ATTEN_LOOKUP" : "ELEC_ATTEN_2_LOOKUP"));

            // Last step has no lookup values, so it is filled with zeros
            for (int mechAttenStepNo = 1; mechAttenStepNo < mNumElecAttenSteps; mechAttenStepNo++)
            {
                mElecAttenLookupByStepAndBand.Add(mechAttenStepNo, new List<double>());
                mElecAttenLookupByStepAndBand[mechAttenStepNo].AddRange(elecAttenLookupVals.GetRange((mechAttenStepNo-1) * mFreqBandLow.Count, mFreqBandLow.Count));
            }
            mElecAttenLookupByStepAndBand.Add(mNumElecAttenSteps, Agilent.Apa.ArrayMath.Zeros(mFreqBandLow.Count));
            mVminArraysLoaded = true;


            //for vmax calculation
            Dictionary<int, List<int>> ditherByMechAttenSettings = new Dictionary<int, List<int>>();
            Dictionary<int, List<double>> ditherByMechAttenMargins = new Dictionary<int, List<double>>();
            // Built from the same slices as mElecAttenLookupByStepAndBand, again with step N all
            // zeros. The electronic pass reads this copy as L[s].
            for (int mechAttenStep = 1; mechAttenStep < mNumElecAttenSteps; mechAttenStep++)
            {
                ditherByMechAttenMargins.Add(mechAttenStep, new List<double>());
                ditherByMechAttenMargins[mechAttenStep].AddRange(elecAttenLookupVals.GetRange((mechAttenStep - 1) * mFreqBandLow.Count, mFreqBandLow.Count));
            }
            ditherByMechAttenMargins.Add(mNumElecAttenSteps, Agilent.Apa.ArrayMath.Zeros(mFreqBandLow.Count));

            // Fills the same m-prefixed band fields as RetrieveBandInformation. Every loop below
            // iterates over mAttenResultFreqs.
            GetCalFrequenciesByHwc(out mFrequencyModesByHwc, out mFrequencyBandsByHwc, out mHwcByFrequencyModeAndBand, out mCalFreqsByHwc, out mResultFreqsByHwc, out mTotalPathCalFrequencies);
            GetCalFrequenciesByOutputAttenuatorBand(mFrequencyBandsByHwc, out mHwcByAttenBand, out mAttenCalFreqs, out mAttenResultFreqs, out mTotalAttenFreqs);

            string resultsMessage = "";

            Dictionary<int, List<double>> maxOutVerAttenCorrection;
            Dictionary<int, List<double>> nextStepAttenCorrection;
            Dictionary<int, List<double>> elecAttenZerodBCorrection;
            Dictionary<int, List<double>> maxOutArrVerPhaseCorrection;
            // The electronic state 1, mechanical state 0 correction, kept per atten band, is the 0
            // dB step that the E-prefixed verniers add.
            GetOutputAttenCorrection(1, 0, out mElecAttenZerodBCorrection, out maxOutArrVerPhaseCorrection);


            #region Loading Array Values
            double resultsFreqNow;
            double mFreqForIndexLower;
            double mFreqForIndexUpper;
            int lowerIndex;
            double minTempVmin;
            double maxTempDuringVmaxCal;

            double myMargin;
            double tempYfactor;
            double maxTempVmax;

            //setup arrays
            foreach (int hwc in mAttenResultFreqs.Keys)
            {
                mElecAttenOnlyVmax.Add(new List<double>());
                mElecAttenOnlyVmin.Add(new List<double>());
                mMechAttenOnlyVmin.Add(new List<double>());
                mMechAttenOnlyVmax.Add(new List<double>());
              
                for (int freqIndex = 0; freqIndex < mAttenResultFreqs[hwc].Count; freqIndex++)
                {
                    mElecAttenOnlyVmin[hwc].Add(7000);
                    mElecAttenOnlyVmax[hwc].Add(0);
                    mMechAttenOnlyVmin[hwc].Add(7000);
                    mMechAttenOnlyVmax[hwc].Add(0);
                }
            }

            // Runs for mechanical steps 0 to count-2, and only while the step is below the
            // electronic step count. Each result frequency inside a frequency band gets candidates
            // Vmin = (trip - 5000 - corr)/1000 and Vmax = (trip - corr)/1000. Example: trip 12000
            // and corr 2000 give Vmin 5 and Vmax 10. The table keeps the running minimum and
            // maximum over steps and bands.
            for (int mechAttenStepNo = 0; mechAttenStepNo < mNumMechAttenSteps - 1; mechAttenStepNo++)
            {
               
                GetOutputAttenCorrection(0, mechAttenStepNo, out maxOutVerAttenCorrection, out maxOutArrVerPhaseCorrection);
                GetOutputAttenCorrection(0, mechAttenStepNo+1, out nextStepAttenCorrection, out maxOutArrVerPhaseCorrection);
                myMargin = mechAttenStepNo * 5;
                for (int currentBand = 0; currentBand < mFreqBandLow.Count; currentBand++)
                {
                    mFreqForIndexLower = mFreqBandLow[currentBand];
                    mFreqForIndexUpper = mFreqBandHigh[currentBand];
                    lowerIndex = 0;
                    foreach (int key in mAttenResultFreqs.Keys)
                    {
                        for (int resultsFreqIndex = 0; resultsFreqIndex < mAttenResultFreqs[key].Count; resultsFreqIndex++)
                        {
                            
                            resultsFreqNow = mAttenResultFreqs[key][resultsFreqIndex]; 
                            
                            // A result frequency that falls inside several frequency bands is
                            // tested once per band. One inside none keeps its sentinel until the
                            // fill pass.
                            if (resultsFreqNow >= mFreqForIndexLower && resultsFreqNow <= mFreqForIndexUpper)
                            {

                                if (mechAttenStepNo < mNumElecAttenSteps)
                                {
                                    minTempVmin = 0.001 * (mAttenTrip - 5000 - maxOutVerAttenCorrection[key][resultsFreqIndex]);
                                    if (minTempVmin < mMechAttenOnlyVmin[key][resultsFreqIndex])
                                    {
                                        mMechAttenOnlyVmin[key][resultsFreqIndex] = minTempVmin;
                                        resultsMessage = String.Format("Worst case Vmin of {0} dBm, found at {1} (elecAtten={2},mechAtten={3}",minTempVmin,resultsFreqNow,mechAttenStepNo,0);
                                    }

                                    maxTempDuringVmaxCal = 0.001 * (mAttenTrip - maxOutVerAttenCorrection[key][resultsFreqIndex]);

                                    if (maxTempDuringVmaxCal > mMechAttenOnlyVmax[key][resultsFreqIndex])
                                        mMechAttenOnlyVmax[key][resultsFreqIndex] =maxTempDuringVmaxCal;
                                    
                                }
                               
                            }
                            lowerIndex++;
                        }

                    }

                }
            }

           
            // Gap fill: a sentinel copies its left neighbour, and index 0 copies index 1. Index 0
            // is handled before index 1, so it gets a real value only if index 1 already has one.
            // A one-point list with a sentinel throws. A genuine 0 in a max table is treated as
            // missing.
            for (int keyElec = 0; keyElec < mMechAttenOnlyVmin.Count; keyElec++)
            {
                for (int index = 0; index < mMechAttenOnlyVmin[keyElec].Count; index++)
                {
                    {
                        if ((mMechAttenOnlyVmin[keyElec][index] == 7000) && (index > 0))
                        {
                            mMechAttenOnlyVmin[keyElec][index] = mMechAttenOnlyVmin[keyElec][index - 1];
                        }
                        if ((mMechAttenOnlyVmin[keyElec][index] == 7000) && (index == 0))
                        {
                            mMechAttenOnlyVmin[keyElec][index] = mMechAttenOnlyVmin[keyElec][index +1];

                        }
                        if ((mMechAttenOnlyVmax[keyElec][index] == 0) && (index > 0))
                        {
                            mMechAttenOnlyVmax[keyElec][index] = mMechAttenOnlyVmax[keyElec][index - 1];
                        }
                        if ((mMechAttenOnlyVmax[keyElec][index] == 0) && (index == 0))
                        {
                            mMechAttenOnlyVmax[keyElec][index] = mMechAttenOnlyVmax[keyElec][index + 1];

                        }
                    }
                }
            }
            
            // Runs for electronic steps 1 to count-2, each compared with mechanical state 0. The
            // step's own dB value is myMargin. The mechanical pass must already be complete,
            // because Vmax here builds on mMechAttenOnlyVmax.
            for (int elecAttenStepNo = 1; elecAttenStepNo < mNumElecAttenSteps - 1; elecAttenStepNo++)
            {
                
                GetOutputAttenCorrection(1, 0, out elecAttenZerodBCorrection, out maxOutArrVerPhaseCorrection);
                GetOutputAttenCorrection(elecAttenStepNo, 0, out maxOutVerAttenCorrection, out maxOutArrVerPhaseCorrection);
                myMargin = mElecAttenSteps[elecAttenStepNo];
                for (int key = 0; key < maxOutVerAttenCorrection.Count; key++)
                {
                    // Resamples each band's correction from its result grid onto its cal grid.
                    // Both grids have the same count, so it is still indexed by resultsFreqIndex.
                    maxOutVerAttenCorrection[key] = Agilent.Apa.ArrayMath.ResampleArray(mAttenResultFreqs[key], maxOutVerAttenCorrection[key], mAttenCalFreqs[key]);
                }
                for (int currentBand = 0; currentBand < mFreqBandLow.Count; currentBand++)
                {
                    mFreqForIndexLower = mFreqBandLow[currentBand];
                    mFreqForIndexUpper = mFreqBandHigh[currentBand];
                   
                    lowerIndex=0;
                    foreach (int key in mAttenResultFreqs.Keys)
                    {
                        for(int resultsFreqIndex = 0;resultsFreqIndex<mAttenResultFreqs[key].Count;resultsFreqIndex++)
                        {
                        
                            resultsFreqNow = mAttenResultFreqs[key][resultsFreqIndex]; 
                            if (resultsFreqNow >= mFreqForIndexLower && resultsFreqNow <= mFreqForIndexUpper)
                            {

                                if ((elecAttenStepNo < mNumElecAttenSteps) )
                                {
                                    // A band is skipped when the lookup value for this step or the
                                    // next is at or below -100000.
                                    if(ditherByMechAttenMargins[elecAttenStepNo][currentBand]>-100000 &&(ditherByMechAttenMargins[elecAttenStepNo+1][currentBand]>-100000))
                                    {
                                        // Reduces to (trip - margin*1000 - corr + L[s+1]) / 1000.
                                        // Example: trip 12000, a 10 dB step, corr 1500 and L[s+1]
                                        // 200 give (12000 - 10000 - 1500 + 200)/1000 = 0.7 dBm.
                                        // The result is kept as a running minimum.
                                        minTempVmin = (mAttenTrip - (myMargin * 1000 + maxOutVerAttenCorrection[key][resultsFreqIndex] - ditherByMechAttenMargins[elecAttenStepNo][currentBand]) - (ditherByMechAttenMargins[elecAttenStepNo][currentBand] - ditherByMechAttenMargins[elecAttenStepNo+1][currentBand])) / 1000;

                                        if (minTempVmin < mElecAttenOnlyVmin[key][resultsFreqIndex])
                                        {
                                            mElecAttenOnlyVmin[key][resultsFreqIndex] = minTempVmin;
                                            resultsMessage = String.Format("Worst case Vmin of {0} dBm, found at {1} (elecAtten={2},mechAtten={3}", minTempVmin, resultsFreqNow, elecAttenStepNo, 0);
                                        }
                                        // Step 1 adds 0.2 dB plus 0.001 * max(0, threshold - L[1]
                                        // - (margin*1000 + corr - L[1])). Later steps add a flat
                                        // 0.2. Example: threshold 3000, L 300, margin 10 dB and
                                        // corr 1500 give max(0, -8500) = 0, so 0.2.
                                        if (elecAttenStepNo == 1)
                                            tempYfactor = 0.2 + 0.001 * Math.Max(0, mElecAttenThreshold - mElecAttenLookupByStepAndBand[elecAttenStepNo][currentBand] - (myMargin * 1000 + maxOutVerAttenCorrection[key][resultsFreqIndex] - ditherByMechAttenMargins[elecAttenStepNo][currentBand]));
                                        else
                                            tempYfactor = 0.2;

                                        // The electronic Vmax is the mechanical-only Vmax plus
                                        // that offset, kept as a running maximum.
                                        maxTempVmax = mMechAttenOnlyVmax[key][resultsFreqIndex] + tempYfactor;
                                              

                                        if (maxTempVmax > mElecAttenOnlyVmax[key][resultsFreqIndex])
                                            mElecAttenOnlyVmax[key][resultsFreqIndex] = maxTempVmax;
                                    }

                                }
                            }
                            lowerIndex++;
                        }
                        
                    }

                }
            }
            // Logs only the message from the last running-minimum update in loop order, or an
            // empty string if none happened.
            this.mCommonLib.LogInfo(LogVerbosityEnum.Info,resultsMessage);
            // Fills gaps in the electronic tables the same way as the mechanical ones, with the
            // same index 0 and zero-maximum behaviour.
            for (int keyElec = 0; keyElec < mElecAttenOnlyVmin.Count; keyElec++)
            {
                for (int index = 0; index < mElecAttenOnlyVmin[keyElec].Count; index++)
                {
                    {
                        if ((mElecAttenOnlyVmin[keyElec][index] == 7000) && (index > 0))
                        {
                            mElecAttenOnlyVmin[keyElec][index] = mElecAttenOnlyVmin[keyElec][index - 1];
                        }
                        if ((mElecAttenOnlyVmin[keyElec][index] == 7000) && (index == 0))
                        {
                            mElecAttenOnlyVmin[keyElec][index] = mElecAttenOnlyVmin[keyElec][index +1];


                        }
                        if ((mElecAttenOnlyVmax[keyElec][index] == 0) && (index > 0))
                        {
                            mElecAttenOnlyVmax[keyElec][index] = mElecAttenOnlyVmax[keyElec][index - 1];
                        }
                        if ((mElecAttenOnlyVmax[keyElec][index] == 0) && (index == 0))
                        {
                            mElecAttenOnlyVmax[keyElec][index] = mElecAttenOnlyVmax[keyElec][index + 1];


                        }
                    }
                }
            }
            #endregion
        }

        
    
        public void GetOutputAttenCorrection(int electronicAttenuation, int mechanicalAttenuation, out Dictionary<int, List<double>> attenAmplCorrectionByAttenBand,
            out Dictionary<int, List<double>> attenPhaseCorrectionByAttenBand)
        {
            // Gives raw per-band correction sums for a state pair. It differs from
            // GetOutputAttenLoss in several ways: amplitude and phase sums are returned as stored,
            // with no division, nominal dB values or negation. It is not cached, and it uses the
            // _2_ override arrays when HbdHwid is 5 or more. Every call re-reads the arrays and
            // queries HbdHwid twice.
            attenAmplCorrectionByAttenBand = new Dictionary<int, List<double>>();
            attenPhaseCorrectionByAttenBand = new Dictionary<int, List<double>>();

            List<double> amplist = null;
            List<double> phaselist = null;
            List<double> amplistNull = null;
            List<double> phaselistNull = null;
            List<double> mechAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression(HbdHwid < 5 ? "MECH_ATTEN_OVERRIDE" : "MECH_ATTEN_2_OVERRIDE"));
            List<double> elecAttenOverride = CalArrayRead(GetSingleArrayNameMatchingExpression(HbdHwid < 5 ? "ELEC_ATTEN_OVERRIDE" : "ELEC_ATTEN_2_OVERRIDE"));
            int overrideIndex = -1;
            for (int ii = 0; ii < mechAttenOverride.Count; ii++)
            {
                if (mechAttenOverride[ii] == mechanicalAttenuation && elecAttenOverride[ii] == electronicAttenuation)
                {
                    overrideIndex = ii;
                    break;
                }
            }
            // The override and matching rules are the same as in GetOutputAttenLoss: two-digit
            // OVERRIDE_nn names, zero "Null" lists, and the state taken from the first digits in
            // the name.
            if (overrideIndex >= 0)
            {
                List<String> overrideArrayNames = new List<string>();
                GetCalArrayNamesMatchingExpression(String.Format(".*OVERRIDE_{0:00}", overrideIndex), out overrideArrayNames);
                foreach (String arrayName in overrideArrayNames)
                {
                    if (arrayName.Contains("AMPL"))
                        amplist = CalArrayRead(arrayName);
                    else
                        phaselist = CalArrayRead(arrayName);
                }
                amplistNull = Agilent.Apa.ArrayMath.Zeros(amplist.Count);
                phaselistNull = Agilent.Apa.ArrayMath.Zeros(phaselist.Count);
            }
            else
            {
                List<string> matchingArrayNames = new List<string>();
                GetCalArrayNamesMatchingExpression(".*OUTPUT_ATTEN.*(MECH|ELEC)_\\d", out matchingArrayNames);
                foreach (String arrayName in matchingArrayNames)
                {
                    Match match = Regex.Match(arrayName, @"\d+");
                    if (match.Success)
                    {
                        int arrayElecAttenState = Convert.ToInt32(match.Value);
                        if (arrayName.Contains("ELEC"))
                        {
                            if (arrayElecAttenState == electronicAttenuation)
                            {
                                if (arrayName.Contains("AMPL"))
                                    amplist = CalArrayRead(arrayName);
                                else
                                    phaselist = CalArrayRead(arrayName);
                            }
                        }
                        else
                        {
                            if (arrayElecAttenState == mechanicalAttenuation)
                            {
                                if (arrayName.Contains("AMPL"))
                                    amplistNull = CalArrayRead(arrayName);
                                else
                                    phaselistNull = CalArrayRead(arrayName);
                            }
                        }
                    }
                }
            }
            
            // Uses the same band slicing as GetOutputAttenLoss. Empty bands get no key, and the
            // last band ends at the length of the mechanical list.
            List<double> hwcAttenBands = CalArrayRead(GetSingleArrayNameMatchingExpression("OUTPUT_ATTEN_INDICES"));

            for (int ii = 0; ii < hwcAttenBands.Count; ii++)
            {
                int current = Convert.ToInt32(hwcAttenBands[ii]);
                int next = (ii < hwcAttenBands.Count - 1) ? Convert.ToInt32(hwcAttenBands[ii + 1]) : amplistNull.Count;
                if (current == next)
                    continue;

                attenAmplCorrectionByAttenBand.Add(ii, new List<double>());
                attenPhaseCorrectionByAttenBand.Add(ii, new List<double>());

                for (int jj = current; jj < next; jj++)
                {
                    // Sums element by element. The electronic and mechanical arrays must be at
                    // least as long as the last index used.
                    attenAmplCorrectionByAttenBand[ii].Add(amplist[jj] + amplistNull[jj]);
                    attenPhaseCorrectionByAttenBand[ii].Add(phaselist[jj] + phaselistNull[jj]);
                }
            }
        }

        /// <summary>
        /// recalculate the bands (needed if moving between ra and streaming bands
        /// </summary>
        private void RetrieveBandInformation()
        {
            // Rebuilds only the m-prefixed band and grid fields. The vernier tables and the
            // CacheArraysForAttenLoss fields keep the data from when they were built.
            GetCalFrequenciesByHwc(out mFrequencyModesByHwc, out  mFrequencyBandsByHwc, out mHwcByFrequencyModeAndBand, out mCalFreqsByHwc, out mResultFreqsByHwc, out mTotalPathCalFrequencies);
            GetCalFrequenciesByOutputAttenuatorBand(mFrequencyBandsByHwc, out mHwcByAttenBand, out  mAttenCalFreqs, out  mAttenResultFreqs, out  mTotalAttenFreqs);
        }

        #endregion

        #region "Vernier"
        public override double Vernier_dBm(string vernier)
        {
            // Uses the DUT's current frequency and queries its current band and mode.
            return Vernier_dBm(vernier, this.Frequency_MHz, this.FreqBandGet(), this.FreqModeGet());
        }

        public override double Vernier_dBm(string vernier, Dictionary<string,string> instrumentState, double frequency)
        {
            double vermier;
            // Both keys are needed. Without them, the call falls back to the DUT's current state,
            // and the frequency argument is not used.
            if (instrumentState.ContainsKey("FreqMode")&& instrumentState.ContainsKey("FreqBand"))
            {
                int freqMode=-999;
                int freqBand = Convert.ToInt16(instrumentState["FreqBand"]);
                try
                {

                    // A numeric mode string is used as is. Otherwise only Normal (0), FixedLpf2
                    // (5) and FixedLpf3 (6) are accepted, matching FreqModeSet's numbers. Other
                    // names such as CleanUp throw.
                    freqMode = Int32.Parse(instrumentState["FreqMode"]);
                }
                catch
                {
                    switch (instrumentState["FreqMode"])
                    {
                        case "Normal":
                            freqMode =0;
                            break;

                        case "FixedLpf2":
                            freqMode = 5;
                            break;
                        case "FixedLpf3":
                            freqMode = 6;
                            break;
                        default:
                            throw new Exception("Invalid input Freqmode string at Vernier_dBm in TBirdDutDriverIImplement");
                       
                    }
                    
                }
                vermier = Vernier_dBm(vernier, frequency, freqBand, freqMode);


            }
            else
            {
                vermier = Vernier_dBm(vernier);
            }
            return vermier;
           
        }
        public double Vernier_dBm(String vernier, double freq_MHz, int freqband, int freqMode)
        {
            double verReturn;
            // The atten band is worked out before the vernier string is read. Even a numeric
            // request reads cal arrays and fails for a band or mode with no hwc.
            int AttenBand = GetAttenBand(freqband, freqMode);

            bool isNumber = true;
            try
            {
                Convert.ToDouble(vernier, CultureInfo.InvariantCulture);
            }
            catch { isNumber = false; }

            // A case-insensitive "dB" suffix is cut off and the rest parsed with the invariant
            // culture; "-3.5dB" gives -3.5. Explicit numbers and dB values skip the AM limit
            // below.
            if (vernier.ToUpper().Contains("DB"))
            {
                String dbString = vernier.Substring(0, vernier.ToUpper().IndexOf("DB"));
                verReturn = Convert.ToDouble(dbString, CultureInfo.InvariantCulture);
            }

            else if (isNumber)
            {
                verReturn = Convert.ToDouble(vernier, CultureInfo.InvariantCulture);
            }

            else
            {
                verReturn = 0d;

                // Names are case-sensitive. An unknown name leaves 0, which then still goes
                // through the AM limit. In the names, E adds the electronic 0 dB step and B uses
                // the bypass tables.
                switch (vernier)
                {
                    case "Low":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, false);
                        break;
                    case "BLow":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, true, AttenBand, false);
                        break;
                    case "ELow":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, true);
                        break;
                    case "LowMinus5":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, false) - 5;
                        break;
                    case "LowMinus10":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, false) - 10;
                        break;
                    case "ELowMinus5":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, true) - 5;
                        break;
                    case "ELowMinus10":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, true) - 10;
                        break;
                    case "ELowMinus15":
                        verReturn = getVernierLevelLow(freq_MHz * 1e6, false, AttenBand, true) - 15;
                        break;
                    case "Mid":
                        // Averages the Hi and Low levels for the same arguments; Hi 7 and Low 2
                        // give 4.5. Each recursive call applies the AM limit, and the average is
                        // limited again.
                        verReturn = (Vernier_dBm("Hi", freq_MHz, freqband, freqMode) + Vernier_dBm("Low", freq_MHz, freqband, freqMode)) / 2.0;
                        break;
                    case "EMid":
                        verReturn = (Vernier_dBm("EHi", freq_MHz, freqband, freqMode) + Vernier_dBm("ELow", freq_MHz, freqband, freqMode)) / 2.0;
                        break;
                    case "BMid":
                        // Uses the one-argument overloads, so this level follows the DUT's current
                        // frequency, band and mode rather than the arguments passed in.
                        verReturn = (Vernier_dBm("BHi") + Vernier_dBm("BLow")) / 2.0;
                        break;
                    case "Hi":
                        verReturn = getVernierLevelHi(freq_MHz * 1e6, false, AttenBand, false);
                        break;
                    case "EHi":
                        verReturn = getVernierLevelHi(freq_MHz * 1e6, false, AttenBand, true);
                        break;
                    case "BHi":
                        verReturn = getVernierLevelHi(freq_MHz * 1e6, true, AttenBand, false);
                        break;
                    case "Max":
                        verReturn = 23;
                        break;
                    case "EMax":                        
                        // The maximum spec power minus the gap between Low and ELow. Example: spec
                        // 10, Low 2 and ELow -1.3 give 10 - 3.3 = 6.7. The spec is looked up at
                        // the DUT's current frequency with the passed band.
                        verReturn = this.AmplitudeMaxSpecPower_dBm(Frequency_MHz, freqband) - (Vernier_dBm("Low", freq_MHz, freqband, freqMode) - Vernier_dBm("ELow", freq_MHz, freqband, freqMode));
                        this.mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format("{0} = {1}", "EMax", verReturn));
                        break;
                    case "MaxSpec":
                        verReturn = AmplitudeMaxSpecPower_dBm(Frequency_MHz, freqband);
                        break;
                    case "EMaxSpec":
                        verReturn = AmplitudeEMaxSpecPower_dBm(Frequency_MHz, freqband);
                        this.mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format("{0} = {1}", "EMaxSpec", verReturn));
                        break;
                }

                // With AM on, the level is kept inside the envelope. amMax = 20log10(1 + d/100)
                // and amMin = max(-20, 20log10(1 - d/100)). At 50% depth that is +3.52 and -6.02
                // dB. At 100% depth the logarithm is -Infinity, so amMin becomes -20. A level
                // whose peak would exceed the spec is lowered, and one whose trough would fall
                // below AlcMin_dBm is raised.
                if (AMStateGet())
                {
                    double amMin = Math.Max(-20, 20 * Math.Log10(1 - AMDepthGet() / 100));
                    double amMax = 20 * Math.Log10(1 + AMDepthGet() / 100);

                    // Looked up at the DUT's current frequency and band, not the frequency passed
                    // in.
                    double maxInstForMaxF = this.AmplitudeMaxSpecPower_dBm(Frequency_MHz);

                    if (verReturn + amMax > maxInstForMaxF)
                    {
                        verReturn = maxInstForMaxF - amMax;
                    }
                    else if (verReturn + amMin < this.AlcMin_dBm)
                    {
                        verReturn = this.AlcMin_dBm - amMin;
                    }
                }
            }

            return verReturn;
        }

        private int GetAttenBand(int freqband, int freqMode)
        {
            // Maps band to hwc through the mode's FREQ_BAND_TO_HW_MODE array, then hwc to atten
            // band. Example: entry 12 holding 5, with HW_CONFIG_TO_ATTEN[5] = 1, gives atten band
            // 1. A negative hwc entry indexes at -1 and throws.
            List<double> hwcByAttenBandMap = CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
            List<double> hwcBandsDoublesList = CalArrayRead("MID: FREQ_BAND_TO_HW_MODE_" + Convert.ToString(freqMode));
            int hwc = Convert.ToInt16(hwcBandsDoublesList[freqband]);
            int attenBand = Convert.ToInt16(hwcByAttenBandMap[hwc]);
            return attenBand;
        }

        /// <summary>
        /// The field keeps its value between calls. When no range matches, the previous call's
        /// value is returned, or -9999 before any match.
        /// </summary>
        double mEMaxSpecPower_dBm = -9999;

        public double AmplitudeEMaxSpecPower_dBm(double freq_MHz, int freqBand)
        {

            // Each family test is a substring match on the option string. With AT1 and 520/52E,
            // the result is 3, 0 or -2 dBm over the three ranges up to 20 GHz. Frequencies outside
            // 10 MHz to 20 GHz keep the previous value.
            if (this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("520") || this.GetOptionString().Contains("52E")))
            {
                if (freq_MHz >= 10.0 && freq_MHz <= 13000.0)
                {
                    mEMaxSpecPower_dBm = 3.0;
                }
                else if (freq_MHz > 13000.0 && freq_MHz <= 18000.0)
                {
                    mEMaxSpecPower_dBm = 0.0;
                }
                else if (freq_MHz > 18000.0 && freq_MHz <= 20000.0)
                {
                    mEMaxSpecPower_dBm = -2.0;
                }
            }

            // Without AT1, 520/52E gives 10 dBm at every frequency.
            if (!this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("520") || this.GetOptionString().Contains("52E")))
            {
                mEMaxSpecPower_dBm = 10.0;

            }

            // With AT1 and 540/54E, from 18 GHz to 25.6 GHz the band number also decides: band 33
            // or above gives -3 and band 32 or below gives -6. Example: 19000 MHz in band 30 gives
            // -6.
            if (this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("540") || this.GetOptionString().Contains("54E")))
            {
                if (freq_MHz >= 10.0 && freq_MHz <= 13000.0)
                {
                    mEMaxSpecPower_dBm = 1.0;
                }
                else if (freq_MHz > 13000.0 && freq_MHz <= 18000.0)
                {
                    mEMaxSpecPower_dBm = -2.0;
                }
                else if (freq_MHz > 18000.0 && freq_MHz <= 20550.0)
                {
                    mEMaxSpecPower_dBm = (freqBand >= 33) ? -3 : -6;
                }
                else if (freq_MHz > 20550.0 && freq_MHz <= 25600.0)
                {
                    mEMaxSpecPower_dBm = (freqBand <= 32) ? -6 : -3;
                }
                else if (freq_MHz > 25600.0 && freq_MHz <= 40000.0)
                {
                    mEMaxSpecPower_dBm = -20.0;
                }
            }

            if (!this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("540") || this.GetOptionString().Contains("54E")))
            {
                if (freq_MHz >= 10.0 && freq_MHz <= 13000.0)
                {
                    mEMaxSpecPower_dBm = 10.0;
                }
                else if (freq_MHz > 13000.0 && freq_MHz <= 18000.0)
                {
                    mEMaxSpecPower_dBm = 10.0;
                }
                else if (freq_MHz > 18000.0 && freq_MHz <= 20550.0)
                {
                    mEMaxSpecPower_dBm = (freqBand >= 33) ? 10 : 7;
                }
                else if (freq_MHz > 20550.0 && freq_MHz <= 25600.0)
                {
                    mEMaxSpecPower_dBm = (freqBand <= 32) ? 7 : 10;
                }
                else if (freq_MHz > 25600.0 && freq_MHz <= 32000.0)
                {
                    mEMaxSpecPower_dBm = 7.0;
                }
                else if (freq_MHz > 32000.0 && freq_MHz <= 40000.0)
                {
                    mEMaxSpecPower_dBm = 7.0;
                }
            }

            return mEMaxSpecPower_dBm;
        }

        /// <summary>
        /// Like the EMax field, this value persists. A frequency outside every range returns the
        /// last value set.
        /// </summary>
        double mMaxSpecPower_dBm = -9999;

        /// <inheritdoc/>
        public override double AmplitudeMaxSpecPower_dBm(double freq_MHz)
        {
            // Adds the DUT's current band from FreqBandGet, which may not match the frequency
            // passed in.
            mMaxSpecPower_dBm = AmplitudeMaxSpecPower_dBm(freq_MHz, FreqBandGet());
            return mMaxSpecPower_dBm;
        }

        /// <inheritdoc/>
        public double AmplitudeMaxSpecPower_dBm(double freq_MHz, int freqBand)
        {
            // Both 520/52E cases give 10 dBm whatever the frequency.
            if (this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("520") || this.GetOptionString().Contains("52E")))
            {
                mMaxSpecPower_dBm = 10.0;
            }

            if (!this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("520") || this.GetOptionString().Contains("52E")))
            {
                mMaxSpecPower_dBm = 10.0;

            }

            // With AT1 and 540/54E: 8 dBm up to 18 GHz, 10 or 6 dBm up to 25.6 GHz depending on
            // band, 6 dBm up to 32 GHz and 7 dBm up to 40 GHz.
            if (this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("540") || this.GetOptionString().Contains("54E")))
            {
                if (freq_MHz >= 10.0 && freq_MHz <= 13000.0)
                {
                    mMaxSpecPower_dBm = 8.0;
                }
                else if (freq_MHz > 13000.0 && freq_MHz <= 18000.0)
                {
                    mMaxSpecPower_dBm = 8.0;
                }
                else if (freq_MHz > 18000.0 && freq_MHz <= 20550.0)
                {
                    mMaxSpecPower_dBm = (freqBand >= 33) ? 10 : 6;
                }
                else if (freq_MHz > 20550.0 && freq_MHz <= 25600.0)
                {
                    mMaxSpecPower_dBm = (freqBand <= 32) ? 6 : 10;
                }
                else if (freq_MHz > 25600.0 && freq_MHz <= 32000.0)
                {
                    mMaxSpecPower_dBm = 6.0;
                }
                else if (freq_MHz > 32000.0 && freq_MHz <= 40000.0)
                {
                    mMaxSpecPower_dBm = 7.0;
                }
            }

            // Without AT1, 540/54E gives 10 dBm up to 18 GHz, then 10 or 7 dBm by band, then 7 dBm
            // up to 40 GHz.
            if (!this.GetOptionString().Contains("AT1") && (this.GetOptionString().Contains("540") || this.GetOptionString().Contains("54E")))
            {
                if (freq_MHz >= 10.0 && freq_MHz <= 13000.0)
                {
                    mMaxSpecPower_dBm = 10.0;
                }
                else if (freq_MHz > 13000.0 && freq_MHz <= 18000.0)
                {
                    mMaxSpecPower_dBm = 10.0;
                }
                else if (freq_MHz > 18000.0 && freq_MHz <= 20550.0)
                {
                    mMaxSpecPower_dBm = (freqBand >= 33) ? 10 : 7;
                }
                else if (freq_MHz > 20550.0 && freq_MHz <= 25600.0)
                {
                    mMaxSpecPower_dBm = (freqBand <= 32) ? 7 : 10;
                }
                else if (freq_MHz > 25600.0 && freq_MHz <= 32000.0)
                {
                    mMaxSpecPower_dBm = 7.0;
                }
                else if (freq_MHz > 32000.0 && freq_MHz <= 40000.0)
                {
                    mMaxSpecPower_dBm = 7.0;
                }
            }
            return mMaxSpecPower_dBm;
        }
		
		/// <inheritdoc/>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override bool IsDigitalDut
        {
            get
            {
                // This driver always reports a non-digital DUT.
                return false;
            }
        }
        #endregion

        /// <inheritdoc/>
        public override void ApplyDutState(Dictionary<string, string> dutState)
        {
            // The keys are copied first so that each handled key can be removed from the caller's
            // dictionary inside the loop. Removing while enumerating Keys directly would throw.
            // The copy keeps the dictionary's enumeration order, and no sort is applied.
            List<String> sortedDutStates = new List<String>(dutState.Keys);
            foreach (String state in sortedDutStates)
            {
                switch (state)
                {
                    case "InstrumentMode":
                        InstrumentModeSet(dutState["InstrumentMode"]);
                        break;
                    case "BandHoldType":
                        FrequencyBandHoldTypeSet(dutState["BandHoldType"]);
                        break;
                    case "FreqMode":
                        FreqModeSet(dutState["FreqMode"]);
                        break;
                    case "FreqBand":
                        FreqBandSet(Convert.ToInt32(dutState["FreqBand"]));
                        break;
                    case "HardwareConfig":
                        HardWareConfigSet(Convert.ToInt32(dutState["HardwareConfig"]));
                        break;
                    case "AttenHoldMode":
                        AttenHoldModeSet(dutState["AttenHoldMode"]);
                        break;
                    case "MechanicalAttenValue":
                        MechanicalAttenValueSet(Convert.ToInt16(dutState["MechanicalAttenValue"]));
                        break;
                    case "ElectronicAttenValue":
                        ElectronicAttenValueSet(Convert.ToInt16(dutState["ElectronicAttenValue"]));
                        break;
                    case "PathAttenValue":
                        PathAttenValueSet(Convert.ToInt16(dutState["PathAttenValue"]));
                        break;
                    case "SwitchSpeedMode":
                        SwitchSpeedModeSet(dutState["SwitchSpeedMode"]);
                        break;
                    case "PhaseNoiseMode":
                        PhaseNoiseModeSet(dutState["PhaseNoiseMode"]);
                        break;
                    case "EnhanceSpurMode":
                        EnhanceSpurModeSet(dutState["EnhanceSpurMode"]);
                        break;
                    case "CleanUpLoopBandWidth":
                        CleanUpLoopModeSet(dutState["CleanUpLoopBandWidth"]);
                        break;
                    // Both clean-up loop keys pass their value to CleanUpLoopModeSet, which
                    // accepts only the two key names as values.
                    case "CleanUpLoopOffsets":
                        CleanUpLoopModeSet(dutState["CleanUpLoopOffsets"]);
                        break;
                    case "DitherMode":
                        DitherModeSet(dutState["DitherMode"]);
                        break;
                    case "PermuteMode":
                        PermuteModeSet(dutState["PermuteMode"]);
                        break;
                    case "TriggerMode":
                        TriggerModeSet(dutState["TriggerMode"]);
                        break;
                    case "AlcState":
                        AlcStateSet(dutState["AlcState"]);
                        break;
                    case "AnalogModulationMode":
                        AnalogModulationModeSet(dutState["AnalogModulationMode"]);
                        break;
                    case "ReferenceBandWidth":
                        ReferenceModeSet(dutState["ReferenceBandWidth"]);
                        break;
                    case "TemperatureCompState":
                        TemperatureCompStateSet(dutState["TemperatureCompState"]);
                        break;
                    case "InCwBand":
                        InCwBandSet(dutState["InCwBand"]);
                        break;
                    default:
                        // An unknown key throws. That key and any later ones stay in the
                        // dictionary, while earlier ones are already applied and removed.
                        throw new Exception(state + " is not Valid");
                       
                }
                dutState.Remove(state);
            }
        }

        /// <inheritdoc/>
        public override List<double> GetCWBandsHz()
        {
            // Returns the CW switch frequencies at or below FrequencyMax_MHz in Hz. GetHwcBandsHz
            // returns the same list.
            List<double> cwSwitchningBands = CalArrayRead("MID: FREQ_BAND_CW_SWITCH");     
            return cwSwitchningBands.FindAll(f => f <= FrequencyMax_MHz*1e6);
        }

        /// <inheritdoc/>
        public override List<double> GetHwcBandsHz()
        {
            return GetCWBandsHz();
        }

        /// <inheritdoc/>
        public override int HwcGet()
        {
            // Parses the DUT's hwc reply with Convert.ToInt16.
            return Convert.ToInt16(QueryDevice("DIAG:PROD:HWC?"));
        }

       
        /// <inheritdoc/>
        public override void SetCalTempForPhase() 
        {
        }

        /// <inheritdoc/>
        public override void InstrumentModeSet(string instrumentMode)
        {
            // The comparison is against an empty string, so every non-empty mode goes through the
            // switch. An empty mode sends nothing, skips OperationComplete and does not throw.
            // BASIC and NORMAL send the same command.
            string instModeStatus = "";
            if (instModeStatus != instrumentMode)
            {
                switch (instrumentMode)
                {
                    case "BASIC":
                        this.DirectIO.WriteDevice(":INST NORM");
                        break;
                    case "NORMAL":
                        this.DirectIO.WriteDevice(":INST NORM");
                        break;
                    case "FASTCWSWITCHING":
                        this.DirectIO.WriteDevice(":INST FCWS");
                        break;
                    case "FCPORT":
                        this.DirectIO.WriteDevice(":INST FCP");
                        break;
                    case "LIST":
                        this.DirectIO.WriteDevice(":INST LIST");
                        break;
                    case "STREAMING":
                        this.DirectIO.WriteDevice(":INST STR");
                        break;
                    case "PCHIRP":
                        this.DirectIO.WriteDevice(":INST PCH");
                        break;
                    case "PPULSE":
                        this.DirectIO.WriteDevice(":INST PPUL");
                        break;
                    case "MPSOURCES":
                        this.DirectIO.WriteDevice(":INST MPS");
                        break;
                    default:
                        throw new Exception(instrumentMode + " is not Valid");
                        
                }
                this.OperationComplete();
            }
        }

        /// <inheritdoc/>
        public void FrequencyBandHoldTypeSet(string holdType)
        {
            // An unrecognised hold type is only logged. The V604_FW_TRIGGER latch write and
            // OperationComplete still run, following whichever FBAM command was sent.
            switch (holdType)
            {
                case "Normal":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM NORM");
                    break;
                case "High":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM BPH");
                    break;
                case "Low":
                    this.WriteDevice(":DIAGnostic:PRODuction:HWConfig:FBAM BPL");
                    break;
                default:
                    this.mCommonLib.LogInfo(LogVerbosityEnum.Alarm, String.Format ("{0} is not a recognized FrequencyBandHoldType",holdType));
                    break;  
            }
            LatchWrite("DAC: V604_FW_TRIGGER", 1);
            this.OperationComplete();
        }

        /// <inheritdoc/>
        public int FreqModeGet()
        {
            // Reads the current mode number with Convert.ToInt16. The numbering matches
            // FreqModeSet's table.
            return Convert.ToInt16(this.QueryDevice(":DIAG:PROD:HWC:FREQ:MODE?"));
        }

        /// <inheritdoc/>
        public override void FreqModeSet(string freqMode)
        {
            // Names map to mode numbers 0 to 6. Any other string is sent as is, so "4" acts like
            // FixedLpf1. An empty string sends nothing and skips OperationComplete.
            string freqModeStatus = "";
            if (freqModeStatus != freqMode)
            {
                switch (freqMode)
                {
                    case "Normal":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 0");
                        break;
                    case "CleanUp":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 2");
                        break;
                    case "BypassFirstDoubler":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 3");
                        break;
                    case "ExtendedDirect":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 1");
                        break;
                    case "FixedLpf1":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 4");
                        break;
                    case "FixedLpf2":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 5");
                        break;
                    case "FixedLpf3":
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE 6");
                        break;
                    default:
                        this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE " + freqMode);
                        break;

                }
                this.OperationComplete();
            }
        }

        /// <inheritdoc/>
        public void InCwBandSet(string mode)
        {
        }

        /// <inheritdoc/>
        public override void SwitchSpeedModeSet(string mode)
        {
        }

        /// <inheritdoc/>
        public void PhaseNoiseModeSet(string mode)
        {
        }

        /// <inheritdoc/>
        public void EnhanceSpurModeSet(string mode)
        {
        }

        /// <inheritdoc/>
        public void CleanUpLoopModeSet(string mode)
        {
            // Only the two clean-up loop names are accepted, and anything else throws. An empty
            // string returns without any write or OperationComplete.
            string ClSwStatus = "";
            if (ClSwStatus != mode)
            {
                switch (mode)
                {
                    case "CleanUpLoopBandWidth":
                        this.DirectIO.WriteDevice("");
                        break;
                    case "CleanUpLoopOffsets":
                        this.DirectIO.WriteDevice("");
                        break;
                    default:
                        throw new Exception(mode + " is not Valid");
                        
                }
                this.OperationComplete();
            }
        }

        /// <inheritdoc/>
        public override void DitherModeSet(string mode)
        {
            // The comparison is case-insensitive. The DUT is written only when the mode differs
            // from mDitherMode. OperationComplete runs even without a write, but an invalid mode
            // throws before it.
            if (mode.ToUpper() == "WIDE")
            {
                if (mDitherMode.ToUpper() != "WIDE")
                {
                    WriteDevice(":SOUR:FREQ:SPUR:OPT1 ON");
                    mDitherMode = "WIDE";
                }
            }
            else if (mode.ToUpper() == "OFF")
            {
                if (mDitherMode.ToUpper() != "OFF")
                {
                    WriteDevice(":SOUR:FREQ:SPUR:OPT1 OFF");
                    mDitherMode = "OFF";
                }
            }
            else
            {
                throw new Exception("Invalid dither mode: " + mode);
            }

            OperationComplete();
        }

        /// <inheritdoc/>
        public override void PermuteModeSet(string mode)
        {
        }

        /// <inheritdoc/>
        public void AnalogModulationModeSet(string mode)
        {
        }

        /// <inheritdoc/>
        public void ReferenceModeSet(string mode)
        {
            // Appends the mode to the command as is and does not wait for OperationComplete.
            DirectIO.WriteDevice("ROSC:BAND:EXT "+mode);
        }

        /// <summary>
        /// converts the voltage vaule measured by MID_DET to a power value in dBm based on frequency
        /// </summary>
        /// <param name="abusVoltage">uint</param>
        /// <param name="frequency">double</param>
        /// <returns>double</returns>
        public double ConvertMidDetAbusValueToPower(double abusVoltage, double frequency)
        {
            // Turns a detector voltage into dBm piecewise. A voltage of zero or above gives -120.
            // Otherwise, frequency-dependent polynomial thresholds are tried in order, and the
            // first one the voltage is not below sets a base of 7, 9 and so on up to 21 dBm. The
            // ratio of the voltage to that threshold adds 10log10 in the first two segments and
            // 20log10 after that. At the threshold the result equals the base, and half of it in a
            // 20log10 segment gives base - 6.02. Below every threshold, the base is 23.
            double returnPower;
            if (abusVoltage >= 0.0)
                returnPower = -120.0;
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.066351973, -6.0725e-14, -1.23195e-22 }, frequency, 2))
                returnPower = 7.0 + 10.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.066351973, -6.0725e-14, -1.23195e-22 }, frequency, 2));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.089994635, -9.29744e-14, -1.61462e-22 }, frequency, 2))
                returnPower = 9.0 + 10.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.089994635, -9.29744e-14, -1.61462e-22 }, frequency, 2));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.122403935, 1.60774e-13, -2.20323e-22 }, frequency, 2))
                returnPower = 11.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.122403935, 1.60774e-13, -2.20323e-22 }, frequency, 2));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.159899377, -8.5597e-13, -2.25592e-22 }, frequency, 2))
                returnPower = 13.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.159899377, -8.5597e-13, -2.25592e-22 }, frequency, 2));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.217849524, 2.9889e-12, -6.64318e-22, 9.84354e-33 }, frequency, 3))
                returnPower = 15.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.217849524, 2.9889e-12, -6.64318e-22, 9.84354e-33 }, frequency, 3));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.279248792, 4.38565e-12, -9.68803e-22, 1.71055e-32 }, frequency, 3))
                returnPower = 17.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.279248792, 4.38565e-12, -9.68803e-22, 1.71055e-32 }, frequency, 3));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.369244592, 7.95926e-12, -1.73473e-21, 4.06982e-32 }, frequency, 3))
                returnPower = 19.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.369244592, 7.95926e-12, -1.73473e-21, 4.06982e-32 }, frequency, 3));
            else if (abusVoltage >= Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.448668801, 4.16781e-12, -9.04762e-22 }, frequency, 2))
                returnPower = 21.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.448668801, 4.16781e-12, -9.04762e-22 }, frequency, 2));
            else returnPower = 23.0 + 20.0 * Math.Log10(abusVoltage / Agilent.Apa.Math.EvaluatePolynomial(new List<double> { -0.545566571, -1.41403e-13, -8.59668e-22 }, frequency, 2));

            return returnPower;
        }

        /// <inheritdoc/>
        public override void DisplayInstrumentInfo()
        {
            // Logs the IDN reply, on-time hours parsed with the invariant culture, and FPGA
            // revisions. REFM tries two latch names and is silently skipped if both fail. Every
            // other latch read throws out of the method.
            String idn = QueryDevice("*idn?");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "IDN Query: ", idn));
            double onTime = Convert.ToDouble(this.QueryDevice("diag:info:otim?"), System.Globalization.CultureInfo.InvariantCulture);
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DUT on time (hrs): ", onTime));
            int refFpgaRev = (int)LatchRead("REF: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "REF FPGA Rev: ", refFpgaRev));
            try
            {
                refFpgaRev = (int)LatchRead("REFM: REV_NUMBER");
                mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "REFM FPGA Rev: ", refFpgaRev));
            }
            catch
            {
                try
                {
                    refFpgaRev = (int)LatchRead("REFM: FPGA_REV_NUMBER");
                    mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "REFM FPGA Rev: ", refFpgaRev));
                }
                catch { }
            }
            int dfb56FpgaRev = (int)LatchRead("DAC: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DAC S6 FPGA Rev: ", dfb56FpgaRev));
            int dfbV6FpgaRev = (int)LatchRead("DAC: V6_FPGA_VERSION");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DAC V6 FPGA Rev: ", dfbV6FpgaRev));
            int aclFpgaRev = (int)LatchRead("ACL: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "ACL FPGA Rev: ", aclFpgaRev));
            int midFpgaRev = (int)LatchRead("MID: FPGA_REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "MID FPGA Rev: ", midFpgaRev));
            int infFpgaRev = (int)LatchRead("INF: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "INF FPGA Rev: ", infFpgaRev));
            int psiFpgaRev = (int)LatchRead("PSI: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "PSI FPGA Rev: ", psiFpgaRev));
        }


        /// <summary>
        /// Preset and AdjustmentPreset reach base.EnableOption only through this gate, which
        /// IsFwRevGreaterThanOrEqual decides.
        /// </summary>
        public override void EnableOption(string option)
        {
            // Options are only enabled on firmware A.01.20 or newer
            if (IsFwRevGreaterThanOrEqual("A.01.20"))
                base.EnableOption(option);
        }

        #endregion

    }
}
