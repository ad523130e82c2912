/*
 * Defines named string constants, grouped into classes by category, so that callers can pass or
 * compare these exact texts instead of typing literals. Each value is either the constant's own
 * name or a spaced form of it. The code holds no state and no logic.
 */
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.Apa.MfgTools.MfgUtils.CF;
using Agilent.Etms.Drivers.Interfaces;


namespace Agilent.Etms.DutDrivers.SS
{
    /// <summary>
    /// Unlike the other groups, this class is not abstract. Because it derives from
    /// EsgCompatibleDutBase.VernierLevel, an instance can stand wherever that base type is
    /// expected, and it adds these level names.
    /// </summary>
    public class TBirdVernierLevel : EsgCompatibleDutBase.VernierLevel
    {
        public const string BLow = "BLow";
        public const string BHi = "BHi";
        public const string BMid = "BMid";
        public const string ELow = "ELow";
        public const string EHi = "EHi";
        public const string EMid = "EMid";
        public const string ELowMinus5 = "ELowMinus5";
        public const string ELowMinus10 = "ELowMinus10";
        public const string ELowMinus15 = "ELowMinus15";
        public const string EMaxSpec = "EMaxSpec";
        public const string EMax = "EMax";
    }

    public abstract class TBirdBoardPrefix
    {
        /// <summary>
        /// These values are const, so they are copied into calling assemblies at compile time. If
        /// one is changed here, those callers must be rebuilt before they see the new text.
        /// </summary>
        public const string ACL = "ACL";
        public const string AMF = "AMF";
        public const string DAC = "DAC";
        public const string EAT = "EAT";
        public const string HBD = "HBD";
        public const string INF = "INF";
        public const string LBM = "LBM";
        public const string M20X = "M20X";
        public const string M40X = "M40X";
        public const string MID = "MID";
        public const string PSI = "PSI";
        public const string REF = "REF";
        public const string REFM = "REFM";
        public const string RPL = "RPL";
    }
    /// <summary>
    /// Several of the prog groups hold the identical "S6 FPGA" text. A value taken from one group
    /// therefore compares equal to the same-named value of another, and a string comparison cannot
    /// tell which group it came from.
    /// </summary>
    public abstract class TBirdDacProg
    {
        public const string S6_FPGA = "S6 FPGA";
        public const string V6_FPGA = "V6 FPGA";
    }
    public abstract class TBirdAclProg
    {
        public const string S6_FPGA = "S6 FPGA";
        public const string S6_PFLASH = "S6 PFLASH";
    }

    public abstract class TBirdMidProg
    {
        public const string K7_FPGA = "K7 FPGA";
    }

    public abstract class TBirdRefProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    public abstract class TBirdRefMezzProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    public abstract class TBirdInfProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    public abstract class TBirdPsiProg
    {
        public const string S6_FPGA = "S6 FPGA";
    }

    public abstract class TBirdRplProg
    {
        public const string S6_FPGA = "S6 FPGA";
        public const string MV_CPLD = "MV CPLD";
    }
    
}
