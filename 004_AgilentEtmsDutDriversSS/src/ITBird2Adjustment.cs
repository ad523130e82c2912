/*
 * Declares the driver contract that the TBird2 calibration and self-test modules call. It adds
 * preset, modulator-scale, attenuator-override and LO-config controls to the base adjustment
 * interface, plus three frequency-plan builders. GetFrequencyModesAndBandByHwc maps bands to HW
 * and LO configs. GetCalFrequenciesByHwcAndLoc builds on that mapping and steps each LO config's
 * range. GetCalFrequenciesByCalset regroups those per-LO-config frequencies by calset.
 */
using System.Collections.Generic;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>
    /// The second TBird family's DUT driver as its calibration and self-test modules use it:
    /// string frequency modes, LO configurations and the frequency plans built from the
    /// HW_MODE / LO_MODE cal arrays.
    /// </summary>
    public interface ITBird2Adjustment : ITBirdBaseAdjustment
    {
        void DisplayInstrumentInfo();
        /// <summary>
        /// In TBird2DutDriver this runs AdjustmentPreset with InternalAlignment forced true, then
        /// restores the caller's setting even if the preset throws.
        /// </summary>
        void IntAdjustmentPreset();
        /// <summary>
        /// While this holds zero, the getter returns FrequencyMin_MHz instead.
        /// </summary>
        double MinFreqMHz { get; set; }

        string FreqModeGet();
        void TemperatureCompStateSet(string mode);
        void SetModScale(double scale_dB);
        void UnSetModScale();
        /// <summary>
        /// As with the other attenuator setters, a negative value turns the override off.
        /// </summary>
        void FinePathAttenValueSet(int attValue);
        void PathAttenValueSet(int attValue);
        void LOConfigSet(int loc);

        /// <summary>
        /// Throws if one LO config is mapped to two different HW configs.
        /// </summary>
        void GetFrequencyModesAndBandByHwc(List<double> cwSwitch, Dictionary<string, List<double>> hwcModeArrays,
            Dictionary<string, List<double>> locModeArrays, ref Dictionary<int, List<string>> frequencyModesByHwc,
            ref Dictionary<int, List<int>> frequencyBandsByHwc, ref Dictionary<int, List<int>> frequencyBandsByLoc,
            ref Dictionary<int, List<int>> locsByHwc, ref Dictionary<int, int> hwcByLoc,
            ref Dictionary<string, Dictionary<int, int>> hwcByFrequencyModeAndBand);

        void GetCalFrequenciesByHwcAndLoc(List<double> cwSwitch, List<double> loFreqTable, List<double> absFreqStep,
            List<double> loOffset, List<double> ifPolarity, Dictionary<string, List<double>> hwcModeArrays,
            Dictionary<string, List<double>> locModeArrays, ref Dictionary<int, Dictionary<int, List<double>>> calFreqs,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqs, ref Dictionary<int, Dictionary<int, List<double>>> calFreqsAtIF,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqsAtIF, ref int totalFreqs);

        /// <summary>
        /// Throws unless calsetType is "RF", "IF" or "OA".
        /// </summary>
        void GetCalFrequenciesByCalset(List<double> cwSwitch, Dictionary<int, List<int>> frequencyBandsByHwc,
            Dictionary<int, Dictionary<int, List<double>>> calFreqsByHwcAndLoc, List<double> calsetMapping,
            List<double> calsetFreqStep, string calsetType, List<double> ifPolarity, List<double> loOffset,
            List<double> loFreqTable, ref Dictionary<int, List<double>> calFreqs, ref Dictionary<int, List<double>> resultFreqs,
            ref Dictionary<int, Dictionary<int, List<double>>> calFreqsByHwc,
            ref Dictionary<int, Dictionary<int, List<double>>> resultFreqsByHwc, ref int totalFreqs);
    }
}
