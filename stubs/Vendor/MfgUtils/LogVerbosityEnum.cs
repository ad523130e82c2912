// Stand-in for the vendor manufacturing utilities' log verbosity (Agilent.Apa.MfgTools.MfgUtils):
// every spelling the parts use; synonyms share a level. A message is written when its level is at or
// below LoggingUtils.Verbosity (negative levels: always).
namespace Agilent.Apa.MfgTools.MfgUtils
{
    public enum LogVerbosityEnum
    {
        None = 0, Always = 0, Alarm = 0, Error = 0, Errors = 0, errors = 0, Warnings = 0, DisplayAndWriteLogFile = 0,
        Min = 1, Minimum = 1, Quiet = 1, quiet = 1, QUIET_BUT_HUMAN = 1, Concise = 1, SUMMARY = 1, HighLevel = 1,
        HighLevelSummary = 1, Low = 1, LOW = 1, NONFILE_LOW = 1, Production = 1,
        Normal = 2, NORMAL = 2, normal = 2, LogNormal = 2, VERBOSITY_NORMAL = 2, General = 2, Info = 2, Inform = 2,
        Informational = 2, AllInfo = 2, Standard = 2, Medium = 2, MEDIUM = 2, MedLevel = 2, Moderate = 2,
        ProductionInformational = 2, WriteLogFile = 2, narrative = 2, text = 2, Procedural = 2, INTERMEDIATE_MSGS = 2, Data = 2,
        Verbose = 3, VERBOSE = 3, verbose = 3, LogVerbose = 3, LogVerbosityVerbose = 3, High = 3, HIGH = 3, NONFILE_HIGH = 3,
        Detail = 3, Detailed = 3, DETAILED = 3, ProductionDetailed = 3, TimeSyncDetailed = 3, Loud = 3, Lab = 3,
        Engineering = 3, VERBOSE_BUT_ENGINEERING = 3, Diagnostic = 3,
        Debug = 4, DEBUG = 4, debug = 4, DEBUG_MSGS = 4, VERBOSITY_DEBUG = 4, DetailedDebugLogging = 4, AllDebug = 4,
        ExtraVerbose = 4, LogLotsa = 4, Full = 4, FULL = 4, full = 4, FullLogging = 4, All = 4, Deep = 4, Extreme = 4,
        EnormousDebug = 4,
    }
}
