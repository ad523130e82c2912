/*
 * Holds latch names and analog bus node names as compile-time string constants in nested classes,
 * each a board prefix and a colon before a signal name, so that callers share one spelling of
 * every name.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.MeasurementDrivers
{
    /// <summary>
    /// Latch and analog bus names used by the 20x multiplier doubler tests.
    /// </summary>
    static class MagicStrings
    {
        /// <summary>
        /// Latch names: the M20X entries are the two doubler bypasses and the attenuators around
        /// the doublers, and the DAC entries are two V6 controls.
        /// </summary>
        public static class LatchSymbols
        {
            public const string M20xDoublerBypass1 = "M20X: DOUBLER_1_BYPASS";
            public const string M20xDoublerBypass2 = "M20X: DOUBLER_2_BYPASS";
            public const string M20xDoublerMiddleAttenuator1 = "M20X: ATTN_DOUBLER1_OUT";
            public const string M20xDoublerMiddleAttenuator2 = "M20X: ATTN_DOUBLER2_OUT";
            public const string M20xMiddleAttenuatorBypass = "M20X: ATTN_INPUT";
            public const string V6_CLEANUP_BYPASS = "DAC: V6_CLEANUP_BYPASS";
            public const string V6_FW_MOD_RF_OFF_H = "DAC: V6_FW_MOD_RF_OFF_H";
        }

        /// <summary>
        /// Analog bus nodes on the M20X: the two doubler detectors and the temperature sensor.
        /// </summary>
        public static class AbusSymbols
        {
            public const string M20xDetector1Str = "M20X: VDET_1";
            public const string M20xDetector2Str = "M20X: VDET_2";
            public const string M20xTempSensorStr = "M20X: TEMP_SENSE";
        }

        public static class DacAbusReadSymbols
        {
            public const string RfOutDetectorStr = "DAC: RF_OUT_DET";
        }
    }
}
