// Stand-in for the vendor component model's measurement outcome (Agilent.TMFramework.ComponentModel):
// the value every measurement's UserRun returns. The parts spell the outcomes many ways; each spelling
// they use is here, synonyms sharing the value of their meaning.
namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome
    {
        /// <summary>No verdict was given.</summary>
        NotSet = 0,
        unknown = NotSet,

        Pass = 1,
        PASS = Pass,
        Passed = Pass,
        pass = Pass,
        PassedId = Pass,

        Fail = 2,
        FAIL = Fail,
        Failed = Fail,
        fail = Fail,
        FailedLimits = Fail,
        LimitsFail = Fail,
        ResultsNotWithinLimits = Fail,
        SpecFail = Fail,

        /// <summary>Stopped on request (operator abort or cancel).</summary>
        Abort = 3,
        ABORT = Abort,
        Aborted = Abort,
        ABORTED = Abort,
        AbortedByOperator = Abort,
        UserAbort = Abort,
        Measurement_Aborted = Abort,
        RunAborted = Abort,
        UserTerminated = Abort,
        AbortFail = Abort,
        Cancel = Abort,
        Canceled = Abort,
        Cancelled = Abort,
        UserCancel = Abort,

        /// <summary>The measurement could not be made (system or instrument error).</summary>
        Error = 4,
        ERROR = Error,
        Errored = Error,
        TestSystemError = Error,
        ERROR_ABORT = Error,

        /// <summary>Data only, no limits applied.</summary>
        Informational = 5,

        /// <summary>Inside the limits but close to them.</summary>
        Marginal = 6,
        WARNING = Marginal,

        /// <summary>The data allowed no verdict.</summary>
        Inconclusive = 7,

        Skipped = 8,

        Retry = 9,
    }
}
