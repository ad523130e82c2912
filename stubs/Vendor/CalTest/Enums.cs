// Stand-in for the vendor CalTest module SDK's enums (Agilent.CalTest.ModuleCommon). The parts spell
// the members many ways; each spelling they use is here, synonyms sharing the value of their meaning.
using System;

namespace Agilent.CalTest.ModuleCommon
{
    /// <summary>
    /// Kind of an operation. Flags: an operation of kind Both is an adjustment and a verification.
    /// None (0) marks an operation of no particular kind; the module lists it for every kind.
    /// </summary>
    [Flags]
    public enum OperationTypeEnum
    {
        None = 0,
        NA = None,
        Unknown = None,
        Default = None,
        Generic = None,
        Static = None,
        Standalone = None,
        StandaloneStandard = None,
        SYSTEM = None,
        RF = None,
        NonControlling = None,
        Automatic = None,
        UNATTENDED = None,
        Execution = None,
        Process = None,
        Production = None,
        Online_QualMfg = None,
        CALTEST_OPERATION = None,

        /// <summary>Adjusts the instrument (calibration, alignment).</summary>
        Adjustment = 1,
        ADJ = Adjustment,
        Alignment = Adjustment,
        Calibration = Adjustment,
        CAL = Adjustment,
        CableCalAndCalibration = Adjustment,
        Aux = Adjustment,

        /// <summary>Checks the instrument against its specifications.</summary>
        Verification = 2,
        VER = Verification,
        Performance = Verification,
        PerformanceVerification = Verification,
        BasebandGeneratorVerification = Verification,
        ConfidencePass = Verification,
        CapabilityCheck = Verification,

        Both = Adjustment | Verification,
        ADJPerf = Both,
        CalibrationOrVerification = Both,

        /// <summary>Measures only (self tests, diagnostics).</summary>
        Measurement = 4,
        MEASUREMENT = Measurement,
        Measure = Measurement,
        MeasurementOnly = Measurement,
        SelfTest = Measurement,
        SELF_TEST = Measurement,
        Diagnostic = Measurement,
        Read = Measurement,

        /// <summary>Every kind.</summary>
        Complete = Adjustment | Verification | Measurement,
        ContinuousCompletion = Complete,
        FullListRun = Complete,
        A = Complete,
    }

    /// <summary>
    /// What the caller does to recover when an operation was interrupted.
    /// </summary>
    public enum OperationRecoverTypeEnum
    {
        /// <summary>Not stated.</summary>
        None = 0,
        NONE = None,
        NA = None,
        N_A = None,
        NotSpecified = None,
        Unspecified = None,
        Undefined = None,
        Unknown = None,
        Static = None,
        DefaultBothSupport = None,
        Opt0 = None,

        /// <summary>Cannot be recovered: the operation is not repeated.</summary>
        NotRecoverable = 1,
        notRecoverable = NotRecoverable,
        Never = NotRecoverable,
        NoRecoveryOperation = NotRecoverable,
        Abort = NotRecoverable,
        Skip = NotRecoverable,
        ReturnPass = NotRecoverable,

        /// <summary>Run the whole operation again from its beginning.</summary>
        Begin = 2,
        RecoverAtStart = Begin,
        RestartMeasurement = Begin,
        ReExecution = Begin,
        PerformWhole = Begin,
        RecoverWhole = Begin,
        Retest = Begin,
        Retry = Begin,
        RETRY = Begin,
        Full = Begin,
        ALL = Begin,
        TopLevel = Begin,
        CAL = Begin,
        MeasurementOnly = Begin,

        /// <summary>Continue where the operation stopped, in the same environment.</summary>
        Continue = 3,
        OrganicContinue = Continue,
        NORMAL_OPERATION = Continue,
        Standard = Continue,
        SameEnv = Continue,
        MinimumTime = Continue,

        /// <summary>Reset the instruments (drivers included), then run again.</summary>
        ResetInstruments = 4,
        HardwareOnlyReset = ResetInstruments,
        INCLUDE_DRIVER_INIT = ResetInstruments,

        /// <summary>An operator must attend the recovery.</summary>
        OperatorAttend = 5,
        SelfGuided = OperatorAttend,
    }

    /// <summary>Overall result of a performed operation.</summary>
    public enum CalTestStatusEnum
    {
        Pass = 0,
        Fail = 1,
        Aborted = 2,
        Error = 3,
    }

    /// <summary>Interactive debug level (the "Interactive Debug" flag's values).</summary>
    public enum DiagnosticFlagsEnum
    {
        None = 0,
        Off = None,
        Low = 1,
        Medium = 2,
        High = 3,
    }
}
