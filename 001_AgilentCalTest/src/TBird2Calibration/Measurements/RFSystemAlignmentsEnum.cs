using System;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Standalone;

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    /// <summary>
    /// The enumeration of IQMb2 cal algorithm enters
    /// </summary>
    public enum RFSystemAlignmentsEnum
    {
        /// <summary>
        /// IQMB2 Array Default Cal Algorithm
        /// </summary>
        ArrayDefault = 100,
        /// <summary>
        /// IQMB2 ABus Cal Algorithm
        /// </summary>
        Abus = 101,
        /// <summary>
        /// IQMB2 IFGainAdjust Cal Algorithm
        /// </summary>
        IFGainAdjust = 112,
        /// <summary>
        /// IQMB2 IFAttenDefault Cal Algorithm
        /// </summary>
        IFAttenDefault = 111,
        /// <summary>
        /// IQMB2 ModLin Cal Algorithm
        /// </summary>
        ModLin = 199,
        /// <summary>
        /// IQMB2 PathAttenuatorAmplitude 50 Mhz Cal Algorithm
        /// </summary>
        PathAttenuatorAmplitude = 200,
        /// <summary>
        /// IQMB2 FinePathAttenuatorAmplitude Cal Algorithm
        /// </summary>
        FinePathAttenuatorAmplitude = 201,
        /// <summary>
        /// IQMB2 OutputAttenuatorAmplitude Cal Algorithm
        /// </summary>
        OutputAttenuatorAmplitude = 202,
        /// <summary>
        /// IQMB2 OutputAttenuatorAmplitudeWithSA Algorithm
        /// </summary>
        OutputAttenuatorAmplitudeWithSA = 203,
        /// <summary>
        /// IQMB2 AbsolutePowerInternalOnly Cal Algorithm
        /// </summary>
        AbsolutePowerInternalOnly = 204,
        /// <summary>
        /// IQMB2 AbsolutePower Cal Algorithm
        /// </summary>
        AbsolutePower = 205,
        /// <summary>
        /// IQMB2 AbsolutePowerwNA Cal Algorithm
        /// </summary>
        AbsolutePowerwNA = 206,
        /// <summary>
        /// IQMB2 Detector Linearity Measurement With Attenuator Setup
        /// </summary>
        DetectorLinearity = 207,
        /// <summary>
        /// IQMB2 Detector Flatness Measurement With Attenuator Setup
        /// </summary>
        DetectorFlatness = 208,
        /// <summary>
        /// IQMB2 Absolute Power Plus Path Atten Int LO Cal Algorithm
        /// </summary>
        AbsolutePowerPlusPathAttenIntLO = 209,
        /// <summary>
        /// IQMB2 Absolute Power Plus Path Atten Ext LO Cal Algorithm
        /// </summary>
        AbsolutePowerPlusPathAtten = 210,
        /// <summary>
        /// IQMB2 IFAttenuatorPhase Cal Algorithm
        /// </summary>
        IFAttenuatorPhase = 700,
        /// <summary>
        /// IQMB2 PathAttenuatorPhase Cal Algorithm
        /// </summary>
        PathAttenuatorPhase = 701,
        /// <summary>
        /// IQMB2 FinePathAttenuatorPhase Cal Algorithm
        /// </summary>
        FinePathAttenuatorPhase = 702,
        /// <summary>
        /// IQMB2 OutputAttenuatorPhase Cal Algorithm
        /// </summary>
        OutputAttenuatorPhase = 703,

        /* CalBlockDelay */
        RfDelay = 710,

        /// <summary>
        /// IQMB2 InvertPhaseCals Cal Algorithm
        /// </summary>
        InvertPhaseCals = 799,

        /// <summary>
        /// IQMB2 PrecisionMarkerFineDelay Cal Algorithms
        /// </summary>
        PrecisionMarkerFineDelay = 800,
        /// <summary>
        /// IQMB2 Hardware Settings Check Cal Algorithm
        /// </summary>
        HardwareSettingsCheck = 901,
        /// <summary>
        /// IQMB2 Cal Backup Algorithm
        /// </summary>
        CalBackup = 9999,

        /// <summary>
        /// Diag RF System Verification for internal diags
        /// </summary>
        DiagQuickPowerVerify = 667,
        /// <summary>
        /// Diag RF System Detector Evaluation
        /// </summary>
        DetectorEval = 668
    }


}
