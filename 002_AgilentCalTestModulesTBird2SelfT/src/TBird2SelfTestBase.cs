/*
 * Base class for the self-test measurements: it wires a measurement to the DUT driver and to the
 * framework services, and holds the shared limit, reporting and pause logic. The expected order is
 * UserAssemble, then UserSetup, then the subclass's UserRun, then UserCleanup, because Dut stays
 * null until UserAssemble fetches it. Limits and temperature data come from the datapoint service,
 * keyed by a one-entry dictionary that maps the condition name to its limit index. A typical
 * condition runs CompareDatumToLimits for pass/fail, then CheckFlagsAndPause to let the operator
 * repeat or abort, then AddTestResult to publish the final datum.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Common base for the self test measurements: DUT access, limits, status reporting and pause handling.
    /// </summary>
    public abstract class TBird2SelfTestBase : TmrMeasurementModule
    {
        /// <summary>
        /// Set only by the container constructor, so it stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private CalTestAlgorithmAttribute mCalTestAttribute;
        /// <summary>
        /// Read from configuration in UserSetup; it is None when the "Interactive Debug" flag is
        /// absent.
        /// </summary>
        protected DiagnosticFlagsEnum mInteractiveFlag;
        /// <summary>
        /// Read from configuration in UserSetup; it is false when the "StopOnFail" flag is absent.
        /// </summary>
        protected bool mStopOnFailFlag;
        /// <summary>
        /// Assigned in UserAssemble and exposed through Dut, which returns null before then.
        /// </summary>
        private TBird2DutDriver mDut;
        private IConfigurationService mConfigurationService;
        private IStatusService mStatusService;
        private IDatapointService mTBird2DatapointService;

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="container"></param>
        public TBird2SelfTestBase(IContainer container) : base(container)
        {
            // Passing true also searches base classes, so an attribute declared on a derived test
            // class is found; only the first match is kept.
            object[] attributes = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attributes.Length > 0)
            {
                CalTestAlgorithmAttribute attribute = (CalTestAlgorithmAttribute)attributes[0];
                mCalTestAttribute = attribute;
            }
        }

        /// <summary>
        /// Basic constructor
        /// </summary>
        public TBird2SelfTestBase() { }

        /// <summary>
        /// Gets the driver of the instrument under test.
        /// </summary>
        protected internal TBird2DutDriver Dut { get { return mDut; } }

        /// <summary>
        /// Fetched on first use and cached; if GetService returns null, the lookup runs again on
        /// each later access.
        /// </summary>
        protected IConfigurationService ConfigurationService
        {
            get
            {
                if (mConfigurationService == null)
                    mConfigurationService = (IConfigurationService)this.GetService(typeof(IConfigurationService));
                return mConfigurationService;
            }
        }

        protected IStatusService StatusService
        {
            get
            {
                if (mStatusService == null)
                    mStatusService = (IStatusService)this.GetService(typeof(IStatusService));
                return mStatusService;
            }
        }

        protected IDatapointService TBird2DatapointService
        {
            get
            {
                if (mTBird2DatapointService == null)
                    mTBird2DatapointService = (IDatapointService)this.GetService(typeof(IDatapointService));
                return mTBird2DatapointService;
            }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The cast throws if the "DUT" submodule is of another type.
            mDut = (TBird2DutDriver)base.SubmoduleService.GetSubmodule(this, "DUT", typeof(TBird2DutDriver), true);
            // Must follow the driver lookup, since it copies Dut into the shared SelfTestUtils.
            InitSelfTestUtils();
        }

        /// <summary>
        /// Setup test resources in this method
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // The error queue is switched here and switched back to PRIMARY at the end of
            // UserCleanup, so the two must stay paired.
            Dut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");
            Dut.LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 255.0);

            // Enum.Parse ignores case but throws on a name that is not a DiagnosticFlagsEnum
            // member.
            string flag = ConfigurationService.GetFlag("Interactive Debug");
            if (flag == null)
                mInteractiveFlag = DiagnosticFlagsEnum.None;
            else
                mInteractiveFlag = (DiagnosticFlagsEnum)Enum.Parse(typeof(DiagnosticFlagsEnum), flag, true);

            // Convert.ToBoolean accepts "true" or "false" in any case and throws FormatException
            // for any other text.
            flag = ConfigurationService.GetFlag("StopOnFail");
            if (flag == null)
                mStopOnFailFlag = false;
            else
                mStopOnFailFlag = Convert.ToBoolean(flag);
        }

        /// <summary>
        /// Cleanup test resources in this method
        /// </summary>
        protected override void UserCleanup()
        {
            // The overrides are cleared and errors checked while the ALTERNATE queue is still
            // selected; the PRIMARY queue comes back only as the last step.
            mDut.RestoreFwOverrideMuxSel();
            mDut.WriteDevice(":DIAG:PROD:HWC:OVER:STAT 0");
            mDut.WriteDevice(":DIAG:PROD:LOC:OVER:STAT 0");
            mDut.WriteDevice(":DIAG:PROD:DAC:SINIT");
            mDut.CheckInstErrors();
            mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
        }

        /// <summary>
        /// These cal-array overrides all forward straight to the DUT driver's cal-array operations.
        /// </summary>
        protected override void WriteCalArray(string calArrayName, List<double> array)
        {
            Dut.CalArrayWrite(calArrayName, array);
        }

        protected override List<double> GetCalArray(string calArrayName)
        {
            return Dut.CalArrayRead(calArrayName);
        }

        protected override void SetCalArraySize(string calArrayName, int size)
        {
            Dut.CalArrayResize(calArrayName, size);
        }

        protected override int GetCalArraySize(string calArrayName)
        {
            return Dut.CalArrayGetSize(calArrayName);
        }

        protected override void PersistCalArrays()
        {
            Dut.CalStoreToEeprom();
        }

        protected override void ApplyCalArrays()
        {
            Dut.CalRefresh();
        }

        /// <summary>
        /// Hands the DUT driver to the self test utilities.
        /// </summary>
        protected void InitSelfTestUtils()
        {
            // SelfTestUtils.Dut is reached through the type name, so it is shared by every
            // measurement and the most recent assignment wins; derived tests call this again at
            // the start of UserRun.
            SelfTestUtils.Dut = Dut;
        }

        /// <summary>
        /// Checks a datum against explicit limits.
        /// </summary>
        protected bool CompareDatumToLimits(double datum, double lower, double upper, string conditionName)
        {
            bool pass = true;
            // The negated comparisons make a NaN datum or NaN limit fail. Example: datum 0.5 with
            // limits 0 and 1 passes, while 1.2 fails.
            if (!(datum >= lower) || !(datum <= upper))
                pass = false;
            return pass;
        }

        /// <summary>
        /// Checks a datum against the limits of a test condition.
        /// </summary>
        protected bool CompareDatumToLimits(int limIndex, double datum, string conditionName)
        {
            double lower, upper;
            double refTemp = 0, tempCoeff = 0;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            // The datapoint service finds the condition's limits by this name-to-index pair.
            conditions.Add(conditionName, limIndex);

            TBird2DatapointService.GetTempComp(this, conditions, ref refTemp, ref tempCoeff);
            TBird2DatapointService.GetLimits(this, conditions, out lower, out upper);
            return CompareDatumToLimits(datum, lower, upper, conditionName);
        }

        /// <summary>
        /// Applies the temperature correction to the datum, then checks it against the limits of a test condition.
        /// </summary>
        protected bool CompareDatumToLimits(int limIndex, ref double datum, double boardTemp, string conditionName)
        {
            double lower, upper, correction;
            double refTemp = 0, tempCoeff = 0;
            string message;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            // The correction is applied only when the service reports temperature data for this
            // condition; otherwise the raw datum is checked.
            if (TBird2DatapointService.GetTempComp(this, conditions, ref refTemp, ref tempCoeff))
            {
                // Example: boardTemp 45, refTemp 25 and tempCoeff 0.1 give (45 - 25) * (0.1 / 50)
                // = 0.04, added to the datum.
                correction = (boardTemp - refTemp) * (tempCoeff / 50.0);
                message = String.Format("  ** Temperature Correction: {0}", correction);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);
                // Because datum is passed by ref, the caller keeps the corrected value and can
                // pass it on to AddTestResult.
                datum = datum + correction;
                message = String.Format("  ** Datum (raw + temp corr): {0}", datum);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);
            }

            TBird2DatapointService.GetLimits(this, conditions, out lower, out upper);
            return CompareDatumToLimits(datum, lower, upper, conditionName);
        }

        /// <summary>
        /// Checks a datum against nominal +/- scaled delta limits of a test condition.
        /// </summary>
        protected bool CompareDatumToDeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
        {
            bool pass = true;
            double nominal, delta, lower, upper;
            double refTemp = 0, tempCoeff = 0;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            TBird2DatapointService.GetTempComp(this, conditions, ref refTemp, ref tempCoeff);
            // Here the two values returned by GetLimits are read as a nominal and a half-width,
            // not as lower and upper bounds.
            TBird2DatapointService.GetLimits(this, conditions, out nominal, out delta);
            // Example: nominal 1.0, delta 0.2 and scaleFactor 1.5 give limits 0.7 to 1.3.
            lower = nominal - delta * scaleFactor;
            upper = nominal + delta * scaleFactor;
            pass = CompareDatumToLimits(datum, lower, upper, conditionName);
            return pass;
        }

        /// <summary>
        /// Reports the result of a test condition to the status service.
        /// </summary>
        protected void AddTestResult(int limIndex, double datum, string conditionName)
        {
            double lower, upper;
            CalTestStatusEnum status;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            // The limits are fetched again and the status is recomputed from the datum as given;
            // no temperature correction is applied here.
            TBird2DatapointService.GetLimits(this, conditions, out lower, out upper);
            status = ((datum >= lower) && (datum <= upper)) ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail;
            // The upper limit is passed before the lower one in this call.
            StatusService.UpdateConditionStatus(this, conditionName, datum, upper, lower, status);
        }

        /// <summary>
        /// Reports the result of a test condition with nominal +/- scaled delta limits to the status service.
        /// </summary>
        protected void AddTestResult_DeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
        {
            double nominal, delta, lower, upper;
            CalTestStatusEnum status;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            TBird2DatapointService.GetLimits(this, conditions, out nominal, out delta);
            lower = nominal - delta * scaleFactor;
            upper = nominal + delta * scaleFactor;
            // Uses the same nominal plus or minus scaled delta band as CompareDatumToDeltaLimits,
            // so reporting agrees with that pass/fail check.
            status = ((datum >= lower) && (datum <= upper)) ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail;
            StatusService.UpdateConditionStatus(this, conditionName, datum, upper, lower, status);
        }

        /// <summary>
        /// Publishes the condition result and lets the pause service decide how to go on.
        /// </summary>
        protected void CheckFlagsAndPause(double datum, double lower, double upper, string conditionName, out bool condRepeat, out bool testRepeat, out bool abortFlag)
        {
            // The pause service inspects and can update TestCondition, so the repeat and abort
            // flags are read back only after Check returns.
            base.TestCondition = new ConditionResult(conditionName, datum, lower, upper, true);
            try
            {
                this.PauseService.Check(this);
                condRepeat = base.TestCondition.RepeatCondition;
                testRepeat = base.TestCondition.RepeatTest;
                abortFlag = base.TestCondition.AbortFlag;
            }
            catch
            {
                // Any exception from the pause service is treated as an abort with no repeats, so
                // a caller's repeat loops end.
                condRepeat = false;
                testRepeat = false;
                abortFlag = true;
            }
        }

        /// <summary>
        /// Looks up the condition's plain limits and delegates to the overload above.
        /// </summary>
        protected void CheckFlagsAndPause(int limIndex, double datum, string conditionName, out bool condRepeat, out bool testRepeat, out bool abortFlag)
        {
            double lower, upper;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            TBird2DatapointService.GetLimits(this, conditions, out lower, out upper);
            CheckFlagsAndPause(datum, lower, upper, conditionName, out condRepeat, out testRepeat, out abortFlag);
        }

        /// <summary>
        /// Like the overload above, but builds nominal plus or minus scaled delta limits before
        /// delegating.
        /// </summary>
        protected void CheckFlagsAndPauseDelta(int limIndex, double datum, string conditionName, double scaleFactor, out bool condRepeat, out bool testRepeat, out bool abortFlag)
        {
            double nominal, delta, lower, upper;
            Dictionary<string, object> conditions = new Dictionary<string, object>();
            conditions.Add(conditionName, limIndex);

            TBird2DatapointService.GetLimits(this, conditions, out nominal, out delta);
            lower = nominal - delta * scaleFactor;
            upper = nominal + delta * scaleFactor;
            CheckFlagsAndPause(datum, lower, upper, conditionName, out condRepeat, out testRepeat, out abortFlag);
        }

        /// <summary>
        /// Shows a message to the operator.
        /// </summary>
        protected void DisplayMessage(string message)
        {
            // The service is looked up on each call; when it is unavailable the message is
            // silently skipped, and the dialog offers only a "Cont" button.
            ISequenceService sequenceService = (ISequenceService)this.GetService(typeof(ISequenceService));
            if (sequenceService != null)
                sequenceService.PopupDialogBox(message, "Cont", "", "", "", "");
        }
    }
}
