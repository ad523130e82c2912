/*
 * Gives a second set of string constants in the same style, grouped per category, with no behavior
 * and no shared state.
 */
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.Apa.MfgTools.MfgUtils.CF;

namespace Agilent.Etms.DutDrivers.SS
{
    public class TBird2VernierLevel : EsgCompatibleDutBase.VernierLevel
    {
        public const string Low = "Low";
        public const string Hi = "Hi";
        public const string Mid = "Mid";
    }

    public abstract class TBird2BoardPrefix
    {
        public const string DAC = "DAC";
        public const string MB = "MB";
        public const string ARB = "ARB";
        public const string ALUM1 = "ALUM1";
        public const string ALUM2 = "ALUM2";
        public const string VAMF = "VAMF";
        public const string UPC = "UPC";
        public const string HBD = "HBD";
        public const string E_ATN = "E_ATN";
        public const string MMA = "MMA";
        /// <summary>
        /// The value has a space where the constant name has an underscore, so the name and the
        /// text differ. Callers that match on text must use the spaced form.
        /// </summary>
        public const string LO_GEN = "LO GEN";
    }

    public abstract class TBird2DacProg
    {
        public const string K7_BBG_FPGA = "K7 BBG FPGA";
        public const string K7_CTL_FPGA = "K7 CTL FPGA";
        public const string V7_ARB_FPGA = "V7 ARB FPGA";
    }

    public abstract class TBird2FreqMode
    {
        public const string WB = "WB";
        /// <summary>
        /// Constant names use underscores where the values use spaces and mixed case; for example,
        /// NB_UPCONVERT is "NB Upconvert". Default string equality is case-sensitive, so
        /// comparisons must match this casing exactly.
        /// </summary>
        public const string NB_UPCONVERT = "NB Upconvert";
        public const string NB_DIRECT = "NB Direct";
        public const string NB_UPCONVERT_INTERNAL = "NB Upconvert Internal";
        public const string NB_DIRECT_INTERNAL = "NB Direct Internal";
    }

    public abstract class PowerOnPresetType
    {
        public const string Soft = "Soft";
        public const string Hard = "Hard";
    }
    
}
