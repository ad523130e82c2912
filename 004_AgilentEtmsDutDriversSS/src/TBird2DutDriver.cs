using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using System.Globalization;

namespace Agilent.Etms.DutDrivers.SS
{
    public class TBird2DutDriver : TBirdDutBase, Agilent.Etms.MeasurementDrivers.Interfaces.ITBird2Adjustment, Agilent.Etms.MeasurementDrivers.Interfaces.ITBirdBaseAdjustment
    {
        #region "Constructor"
        /// <summary>
        /// Zero means the instrument's own minimum frequency bounds the frequency plans.
        /// </summary>
        private double mMinFreqMHz = 0;

        /// <summary>
        /// Frequency mode names by mode number, and the short names the mode cal arrays end with
        /// ("MB: FREQ_BAND_TO_HW_MODE_WB", ...), in the same order.
        /// </summary>
        private static readonly string[] sFreqModes = { TBird2FreqMode.WB, TBird2FreqMode.NB_DIRECT, TBird2FreqMode.NB_UPCONVERT,
            TBird2FreqMode.NB_DIRECT_INTERNAL, TBird2FreqMode.NB_UPCONVERT_INTERNAL };
        private static readonly string[] sFreqModeKeys = { "WB", "ED", "EU", "ID", "IU" };

        public TBird2DutDriver(IDirectIO directIO)
            : base(directIO)
        {

        }
        #endregion

        #region methods

        /// <summary>
        /// Lower frequency bound of the frequency plans, in MHz. Until it is set, the instrument's
        /// minimum frequency is used.
        /// </summary>
        public double MinFreqMHz
        {
            get { return (mMinFreqMHz == 0) ? FrequencyMin_MHz : mMinFreqMHz; }
            set { mMinFreqMHz = value; }
        }

        /// <summary>
        /// The adjustment preset without the service preset and its 20 s wait, as for an internal
        /// alignment. The caller's InternalAlignment setting is kept.
        /// </summary>
        public void IntAdjustmentPreset()
        {
            bool internalAlignment = InternalAlignment;
            InternalAlignment = true;
            try
            {
                AdjustmentPreset();
            }
            finally
            {
                InternalAlignment = internalAlignment;
            }
        }

        /// <summary>
        /// Clears the seven firmware override mux selects, indices 0 through 6.
        /// </summary>
        public void RestoreFwOverrideMuxSel()
        {
            for (int i = 0; i <= 6; ++i)
            {
                LatchWrite("MB: FW_OVERRIDE_MUX_SEL_" + i, 0);
            }
        }

        /// <summary>
        /// The modulator headroom of a HW config, in dB; SetModScale takes the same unit.
        /// </summary>
        public override double ModScaleNominal(int hwc)
        {
            return CalArrayRead("MB: HW_CONFIG_MOD_HEADROOM")[hwc];
        }

        /// <summary>
        /// The modulator scale in dB (0 or below).
        /// </summary>
        public override double ModScaleGet()
        {
            return Convert.ToDouble(QueryDevice(":DIAG:PROD:MOD:SCAL?"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Forces the modulator scale to scale_dB below full scale; a negative value hands the
        /// scale back to the firmware.
        /// </summary>
        public void SetModScale(double scale_dB)
        {
            if (scale_dB < 0)
            {
                WriteDevice(":DIAG:PROD:MOD:SCAL:AUTO ON");
            }
            else
            {
                WriteDevice(":DIAG:PROD:MOD:SCAL:AUTO OFF");
                WriteDevice(String.Format(CultureInfo.InvariantCulture, ":DIAG:PROD:MOD:SCAL {0}", -scale_dB));
            }
            this.OperationComplete();
        }

        public void UnSetModScale()
        {
            SetModScale(-1);
        }

        /// <summary>
        /// -1 releases the HW config lock, so the firmware chooses the config again.
        /// </summary>
        public override void HardWareConfigSet(int HwConfigNumber)
        {
            if (HwConfigNumber < 0)
                WriteDevice(@":DIAG:PROD:HWC:LOCK 0");
            else
                base.HardWareConfigSet(HwConfigNumber);
        }

        /// <summary>
        /// Holds the LO configuration (an index into MB: LO_FREQ_TABLE); -1 releases it.
        /// </summary>
        public void LOConfigSet(int loc)
        {
            WriteDevice(@":DIAG:PROD:HWC:LOC:LOCK 0");
            if (loc >= 0)
            {
                WriteDevice(@":DIAG:PROD:HWC:LOC " + loc);
                WriteDevice(@":DIAG:PROD:HWC:LOC:LOCK 1");
            }
            this.OperationComplete();
        }

        /// <summary>
        /// Bypass is turned off first, so the electronic attenuator is in the path when its
        /// override is set; -1 releases the override.
        /// </summary>
        public override void ElectronicAttenValueSet(int attValue)
        {
            if (attValue >= 0)
                AttenBypassStateSet(false);
            AttenOverrideSet("ELEC", attValue);
        }

        /// <inheritdoc/>
        public override void PathAttenValueSet(int attValue)
        {
            AttenOverrideSet("PATH", attValue);
        }

        public void FinePathAttenValueSet(int attValue)
        {
            AttenOverrideSet("FINE", attValue);
        }

        /// <summary>
        /// The override must be enabled before its value takes effect; a negative value turns it
        /// off and the firmware sets the attenuator again.
        /// </summary>
        private void AttenOverrideSet(string attenuator, int attValue)
        {
            if (attValue < 0)
            {
                WriteDevice("DIAG:POW:ATT:" + attenuator + ":OVER:STAT OFF");
            }
            else
            {
                WriteDevice("DIAG:POW:ATT:" + attenuator + ":OVER:STAT ON");
                WriteDevice("DIAG:POW:ATT:" + attenuator + ":OVER " + attValue);
            }
            this.OperationComplete();
        }

        /// <summary>
        /// Returns one of the TBird2FreqMode names.
        /// </summary>
        public string FreqModeGet()
        {
            return sFreqModes[Convert.ToInt16(this.QueryDevice(":DIAG:PROD:HWC:FREQ:MODE?"))];
        }

        /// <summary>
        /// Takes a TBird2FreqMode name or its short name (WB, ED, EU, ID, IU).
        /// </summary>
        public override void FreqModeSet(string freqMode)
        {
            int mode = Array.IndexOf(sFreqModeKeys, freqMode);
            if (mode < 0)
                mode = Array.IndexOf(sFreqModes, freqMode);
            // An unnamed mode is passed straight through as the mode number.
            this.DirectIO.WriteDevice(":DIAG:PROD:HWC:FREQ:MODE " + ((mode < 0) ? freqMode : mode.ToString(CultureInfo.InvariantCulture)));
            this.OperationComplete();
        }

        /// <summary>
        /// The mode a HW_MODE or LO_MODE cal array is for: the text after its last '_'.
        /// </summary>
        private static string FreqModeOfArray(string modeArrayName)
        {
            return modeArrayName.Substring(modeArrayName.LastIndexOf('_') + 1);
        }

        private static void AddOnce<T>(Dictionary<int, List<T>> listsByKey, int key, T value)
        {
            if (!listsByKey.ContainsKey(key))
                listsByKey.Add(key, new List<T>());
            if (!listsByKey[key].Contains(value))
                listsByKey[key].Add(value);
        }

        /// <summary>
        /// Maps the frequency bands (the entries of MB: FREQ_BAND_CW_SWITCH) to HW configs and LO
        /// configs by frequency mode. The HW_MODE and LO_MODE array of a mode hold, per band, the
        /// HW config and the LO config used there; a negative entry means the band is not used in
        /// that mode. Bands starting at or above the instrument maximum are left out.
        /// </summary>
        /// <param name="hwcByFrequencyModeAndBand">The key is the mode (as the arrays name it:
        /// WB, ED, ...); the value maps each band to its HW config.</param>
        public void GetFrequencyModesAndBandByHwc(List<double> cwSwitch, Dictionary<string, List<double>> hwcModeArrays,
            Dictionary<string, List<double>> locModeArrays, ref Dictionary<int, List<string>> frequencyModesByHwc,
            ref Dictionary<int, List<int>> frequencyBandsByHwc, ref Dictionary<int, List<int>> frequencyBandsByLoc,
            ref Dictionary<int, List<int>> locsByHwc, ref Dictionary<int, int> hwcByLoc,
            ref Dictionary<string, Dictionary<int, int>> hwcByFrequencyModeAndBand)
        {
            frequencyModesByHwc = new Dictionary<int, List<string>>();
            frequencyBandsByHwc = new Dictionary<int, List<int>>();
            frequencyBandsByLoc = new Dictionary<int, List<int>>();
            locsByHwc = new Dictionary<int, List<int>>();
            hwcByLoc = new Dictionary<int, int>();
            hwcByFrequencyModeAndBand = new Dictionary<string, Dictionary<int, int>>();

            double upperBound = FrequencyMax_MHz * 1e6;
            int numBands = cwSwitch.FindAll(f => f < upperBound).Count;

            foreach (string hwcModeArray in hwcModeArrays.Keys)
            {
                string freqMode = FreqModeOfArray(hwcModeArray);
                string locModeArray = locModeArrays.Keys.FirstOrDefault(name => FreqModeOfArray(name) == freqMode);
                hwcByFrequencyModeAndBand.Add(freqMode, new Dictionary<int, int>());
                for (int band = 0; band < numBands; band++)
                {
                    int hwc = Convert.ToInt32(hwcModeArrays[hwcModeArray][band]);
                    if (hwc < 0)
                        continue;
                    hwcByFrequencyModeAndBand[freqMode].Add(band, hwc);
                    AddOnce(frequencyModesByHwc, hwc, freqMode);
                    AddOnce(frequencyBandsByHwc, hwc, band);

                    int loc = (locModeArray == null) ? -1 : Convert.ToInt32(locModeArrays[locModeArray][band]);
                    if (loc < 0)
                        continue;
                    // An LO config belongs to one HW config; the ABS tables are laid out that way.
                    if (hwcByLoc.ContainsKey(loc) && hwcByLoc[loc] != hwc)
                        throw new Exception(String.Format("LO config {0} is used by HW configs {1} and {2}", loc, hwcByLoc[loc], hwc));
                    hwcByLoc[loc] = hwc;
                    AddOnce(frequencyBandsByLoc, loc, band);
                    AddOnce(locsByHwc, hwc, loc);
                }
            }
            foreach (List<int> bands in frequencyBandsByHwc.Values.Concat(frequencyBandsByLoc.Values).Concat(locsByHwc.Values))
                bands.Sort();
        }

        /// <summary>
        /// Cal and result frequencies of each LO config, keyed by HW config and then LO config, at
        /// RF and at the IF. An LO config covers its bands, each from its CW switch point up to 1 Hz
        /// below the next one (the last band up to the instrument maximum), clamped to MinFreqMHz
        /// and the maximum, and is stepped by its ABS_FREQ_STEP entry. The IF of an RF frequency is
        /// RF - LO + offset with IF polarity 0, and LO - RF - offset otherwise.
        /// </summary>
        public void GetCalFrequenciesByHwcAndLoc(List<double> cwSwitch, List<double> loFreqTable, List<double> absFreqStep,
            List<double> loOffset, List<double> ifPolarity, Dictionary<string, List<double>> hwcModeArrays,
            Dictionary<string, List<double>> locModeArrays, ref Dictionary<int, Dictionary<int, List<double>>> calFreqs,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqs, ref Dictionary<int, Dictionary<int, List<double>>> calFreqsAtIF,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqsAtIF, ref int totalFreqs)
        {
            calFreqs = new Dictionary<int, Dictionary<int, List<double>>>();
            resultFreqs = new Dictionary<int, Dictionary<int, List<double>>>();
            calFreqsAtIF = new Dictionary<int, Dictionary<int, List<double>>>();
            resultFreqsAtIF = new Dictionary<int, Dictionary<int, List<double>>>();
            totalFreqs = 0;

            Dictionary<int, List<string>> frequencyModesByHwc = null;
            Dictionary<int, List<int>> frequencyBandsByHwc = null, frequencyBandsByLoc = null, locsByHwc = null;
            Dictionary<int, int> hwcByLoc = null;
            Dictionary<string, Dictionary<int, int>> hwcByFrequencyModeAndBand = null;
            GetFrequencyModesAndBandByHwc(cwSwitch, hwcModeArrays, locModeArrays, ref frequencyModesByHwc, ref frequencyBandsByHwc,
                ref frequencyBandsByLoc, ref locsByHwc, ref hwcByLoc, ref hwcByFrequencyModeAndBand);

            double upperBound = FrequencyMax_MHz * 1e6;
            double lowerBound = MinFreqMHz * 1e6;
            // LO configs in ascending order, so walking the result by HW config and then LO config
            // follows the order of the ABS tables.
            foreach (int loc in hwcByLoc.Keys.OrderBy(l => l))
            {
                int hwc = hwcByLoc[loc];
                double minCalFrequency = Double.PositiveInfinity;
                double maxCalFrequency = Double.NegativeInfinity;
                foreach (int band in frequencyBandsByLoc[loc])
                {
                    minCalFrequency = Math.Max(lowerBound, Math.Min(minCalFrequency, cwSwitch[band]));
                    maxCalFrequency = Math.Min(upperBound, Math.Max(maxCalFrequency, (band < cwSwitch.Count - 1) ? cwSwitch[band + 1] - 1 : upperBound));
                }
                // Bands wholly below the minimum frequency leave nothing to calibrate.
                if (minCalFrequency > maxCalFrequency)
                    continue;

                if (!calFreqs.ContainsKey(hwc))
                {
                    calFreqs.Add(hwc, new Dictionary<int, List<double>>());
                    resultFreqs.Add(hwc, new Dictionary<int, List<double>>());
                    calFreqsAtIF.Add(hwc, new Dictionary<int, List<double>>());
                    resultFreqsAtIF.Add(hwc, new Dictionary<int, List<double>>());
                }
                List<double> cal, result;
                GetCalFreqsForRange(minCalFrequency, maxCalFrequency, absFreqStep[loc], out cal, out result);
                calFreqs[hwc].Add(loc, cal);
                resultFreqs[hwc].Add(loc, result);
                calFreqsAtIF[hwc].Add(loc, cal.ConvertAll(f => ConvertToIf(f, loFreqTable[loc], loOffset[hwc], ifPolarity[hwc])));
                resultFreqsAtIF[hwc].Add(loc, result.ConvertAll(f => ConvertToIf(f, loFreqTable[loc], loOffset[hwc], ifPolarity[hwc])));
                totalFreqs += cal.Count;
            }
        }

        private static double ConvertToIf(double rf, double lo, double offset, double ifPolarity)
        {
            return (ifPolarity == 0) ? rf - lo + offset : lo - rf - offset;
        }

        /// <summary>
        /// Cal and result frequencies by calset ("RF", "IF" or "OA"), and by calset and HW config.
        /// Each HW config with bands spans the frequencies its LO configs are calibrated at, and
        /// goes to the calset the mapping gives it (a negative entry: none). A calset spans its HW
        /// configs and is stepped by its own spacing. IF calsets take only LO configs that convert
        /// (a zero LO frequency is a direct path with no IF).
        /// </summary>
        public void GetCalFrequenciesByCalset(List<double> cwSwitch, Dictionary<int, List<int>> frequencyBandsByHwc,
            Dictionary<int, Dictionary<int, List<double>>> calFreqsByHwcAndLoc, List<double> calsetMapping,
            List<double> calsetFreqStep, string calsetType, List<double> ifPolarity, List<double> loOffset,
            List<double> loFreqTable, ref Dictionary<int, List<double>> calFreqs, ref Dictionary<int, List<double>> resultFreqs,
            ref Dictionary<int, Dictionary<int, List<double>>> calFreqsByHwc,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqsByHwc, ref int totalFreqs)
        {
            if (calsetType != "RF" && calsetType != "IF" && calsetType != "OA")
                throw new Exception(calsetType + " is not a valid calset type");

            calFreqs = new Dictionary<int, List<double>>();
            resultFreqs = new Dictionary<int, List<double>>();
            calFreqsByHwc = new Dictionary<int, Dictionary<int, List<double>>>();
            resultFreqsByHwc = new Dictionary<int, Dictionary<int, List<double>>>();
            totalFreqs = 0;

            Dictionary<int, double> calsetMin = new Dictionary<int, double>();
            Dictionary<int, double> calsetMax = new Dictionary<int, double>();
            foreach (int hwc in frequencyBandsByHwc.Keys.OrderBy(h => h))
            {
                int calset = Convert.ToInt32(calsetMapping[hwc]);
                if (calset < 0 || !calFreqsByHwcAndLoc.ContainsKey(hwc))
                    continue;
                List<double> hwcFreqs = new List<double>();
                foreach (int loc in calFreqsByHwcAndLoc[hwc].Keys)
                {
                    if (calsetType != "IF" || loFreqTable[loc] != 0)
                        hwcFreqs.AddRange(calFreqsByHwcAndLoc[hwc][loc]);
                }
                if (hwcFreqs.Count == 0)
                    continue;

                if (!calFreqsByHwc.ContainsKey(calset))
                {
                    calFreqsByHwc.Add(calset, new Dictionary<int, List<double>>());
                    resultFreqsByHwc.Add(calset, new Dictionary<int, List<double>>());
                    calsetMin.Add(calset, Double.PositiveInfinity);
                    calsetMax.Add(calset, Double.NegativeInfinity);
                }
                List<double> cal, result;
                GetCalFreqsForRange(hwcFreqs.Min(), hwcFreqs.Max(), calsetFreqStep[calset], out cal, out result);
                calFreqsByHwc[calset].Add(hwc, cal);
                resultFreqsByHwc[calset].Add(hwc, result);
                calsetMin[calset] = Math.Min(calsetMin[calset], hwcFreqs.Min());
                calsetMax[calset] = Math.Max(calsetMax[calset], hwcFreqs.Max());
            }

            foreach (int calset in calsetMin.Keys.OrderBy(c => c))
            {
                List<double> cal, result;
                GetCalFreqsForRange(calsetMin[calset], calsetMax[calset], calsetFreqStep[calset], out cal, out result);
                calFreqs.Add(calset, cal);
                resultFreqs.Add(calset, result);
                totalFreqs += cal.Count;
            }
        }

        /// <summary>
        /// The cal points keep the true edges of the range, with the multiples of the step between
        /// them; the result points are the same, with the edges moved out onto the step grid. For
        /// 10.3e6..20.5e6 and a step of 1e6 that is 10.3e6, 11e6 .. 20e6, 20.5e6 and 10e6 .. 21e6.
        /// </summary>
        private static void GetCalFreqsForRange(double minCalFrequency, double maxCalFrequency, double freqSpacing,
            out List<double> calFreqs, out List<double> resultFreqs)
        {
            calFreqs = new List<double>();
            resultFreqs = new List<double>();
            double minResultFrequency = Math.Floor(minCalFrequency / freqSpacing) * freqSpacing;
            double maxResultFrequency = Math.Ceiling(maxCalFrequency / freqSpacing) * freqSpacing;
            int numPts = Convert.ToInt32((maxResultFrequency - minResultFrequency) / freqSpacing) + 1;

            calFreqs.Add(minCalFrequency);
            resultFreqs.Add(minResultFrequency);
            for (int ii = 1; ii < numPts - 1; ii++)
            {
                calFreqs.Add(minResultFrequency + ii * freqSpacing);
                resultFreqs.Add(minResultFrequency + ii * freqSpacing);
            }
            if (numPts > 1)
            {
                calFreqs.Add(maxCalFrequency);
                resultFreqs.Add(maxResultFrequency);
            }
        }

        /// <inheritdoc/>
        public override void DisplayInstrumentInfo()
        {
            String idn = QueryDevice("*idn?");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "IDN Query: ", idn));
            double onTime = Convert.ToDouble(this.QueryDevice("diag:info:otim?"), System.Globalization.CultureInfo.InvariantCulture);
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DUT on time (hrs): ", onTime));
            int mbFpgaRev = (int)LatchRead("MB: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "MB FPGA Rev: ", mbFpgaRev));
            int dacK7FpgaRev = (int)LatchRead("DAC: REV_NUMBER");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DAC K7 FPGA Rev: ", dacK7FpgaRev));
            int dacV7FpgaRev = (int)LatchRead("DAC: V7_FPGA_VERSION");
            mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", "DAC V7 FPGA Rev: ", dacV7FpgaRev));
            // Boards that are not fitted answer with empty card data and are left out.
            foreach (string board in new string[] { TBird2BoardPrefix.MB, TBird2BoardPrefix.DAC, TBird2BoardPrefix.ALUM1, TBird2BoardPrefix.ALUM2,
                TBird2BoardPrefix.VAMF, TBird2BoardPrefix.UPC, TBird2BoardPrefix.HBD, TBird2BoardPrefix.E_ATN, TBird2BoardPrefix.LO_GEN })
            {
                string cardData = QueryDevice(@"serv:prod:card:data? """ + board + @"""").Trim(new char[] { '\"' });
                if (cardData != "")
                    mCommonLib.LogInfo(LogVerbosityEnum.Info, String.Format(CultureInfo.InvariantCulture, "{0,-20}{1}", board + " Card: ", cardData));
            }
        }

        #endregion

    }
}
