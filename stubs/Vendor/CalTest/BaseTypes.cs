// Stand-in for the vendor CalTest module SDK's base types (Agilent.CalTest.Common.BaseTypes): the
// module base, which finds its measurement classes by [CalTestAlgorithm], filters, lists and performs
// them, and the measurement base with its life cycle, progress, abort and services.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Common.BaseTypes
{
    /// <summary>
    /// Base of a CalTest module. The operations are the non-abstract measurement classes of the
    /// derived module's assembly (public or internal) carrying a [CalTestAlgorithm], less those
    /// FilterOperations drops. The host adds its services (components) with Add before listing.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class TmrCalTestModule : CalTestModule
    {
        private Dictionary<int, CalTestAlgorithmAttribute> mAlgorithms;
        private SortedDictionary<int, CalTestAlgorithmAttribute> mOperations;
        private SubModuleService mSubModuleService;
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;

        protected TmrCalTestModule() { }

        #region Services

        protected virtual SubModuleService SubModuleService
        {
            get
            {
                if (mSubModuleService == null)
                {
                    mSubModuleService = new SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));
                    mSubModuleService.ConfigurationService = ConfigurationService;
                }
                return mSubModuleService;
            }
        }

        /// <summary>The submodule service the measurements use (the module's, overrides included).</summary>
        internal SubModuleService MeasurementSubModuleService
        {
            get { return SubModuleService; }
        }

        public IConfigurationService ConfigurationService
        {
            get { return (IConfigurationService)GetService(typeof(IConfigurationService)); }
        }

        /// <summary>The flags the module reads, with the values each may take.</summary>
        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                if (mExpectedFlagsAndValues == null)
                    mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
                return mExpectedFlagsAndValues;
            }
        }

        /// <summary>
        /// A service from the container; a service it lacks is created by GetDefaultService, if that
        /// knows one, and added.
        /// </summary>
        public override object GetService(Type serviceType)
        {
            object service = base.GetService(serviceType);
            if (service == null)
            {
                IComponent defaultService = GetDefaultService(serviceType, null);
                if (defaultService != null)
                {
                    Add(defaultService);
                    service = defaultService;
                }
            }
            return service;
        }

        /// <summary>
        /// The framework's own services: a flag store for IConfigurationService and the pause service.
        /// </summary>
        protected virtual IComponent GetDefaultService(Type serviceType, IComponent service)
        {
            if (serviceType == typeof(IConfigurationService) || serviceType == typeof(ConfigurationService))
                return new ConfigurationService();
            if (serviceType == typeof(IPauseService) || serviceType == typeof(PauseService))
                return new PauseService(this);
            return service;
        }

        /// <summary>Adds the default services the host did not give.</summary>
        protected virtual void AddTmrServicesToContainer()
        {
            GetService(typeof(IConfigurationService));
            GetService(typeof(IPauseService));
        }

        #endregion

        #region Operations

        /// <summary>Every operation of the module's assembly by id, before filtering.</summary>
        protected virtual Dictionary<int, CalTestAlgorithmAttribute> GetAllPossibleAlgorithms()
        {
            if (mAlgorithms == null)
            {
                Dictionary<int, CalTestAlgorithmAttribute> algorithms = new Dictionary<int, CalTestAlgorithmAttribute>();
                foreach (Type type in GetType().Assembly.GetTypes())
                {
                    if (type.IsAbstract || !typeof(TmrMeasurementModule).IsAssignableFrom(type))
                        continue;
                    object[] attributes = type.GetCustomAttributes(typeof(CalTestAlgorithmAttribute), false);
                    if (attributes.Length == 0)
                        continue;
                    CalTestAlgorithmAttribute attribute = (CalTestAlgorithmAttribute)attributes[0];
                    attribute.MeasurementType = type;
                    if (!algorithms.ContainsKey(attribute.OperationNumber))
                        algorithms.Add(attribute.OperationNumber, attribute);
                }
                mAlgorithms = algorithms;
            }
            return new Dictionary<int, CalTestAlgorithmAttribute>(mAlgorithms);
        }

        /// <summary>True drops the operation from the module's list.</summary>
        protected virtual bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            return false;
        }

        /// <summary>
        /// The ids, ascending, of the operations of the kind (filtered anew on each call). None lists
        /// every operation; an operation of kind None is listed for every kind.
        /// </summary>
        public int[] GetOperationIds(OperationTypeEnum operationType)
        {
            SortedDictionary<int, CalTestAlgorithmAttribute> operations = new SortedDictionary<int, CalTestAlgorithmAttribute>();
            foreach (CalTestAlgorithmAttribute info in GetAllPossibleAlgorithms().Values)
            {
                if (!FilterOperations(info, info.MeasurementType))
                    operations.Add(info.OperationNumber, info);
            }
            mOperations = operations;
            return operations.Values
                .Where(info => operationType == OperationTypeEnum.None || info.OperationType == OperationTypeEnum.None
                               || (info.OperationType & operationType) != 0)
                .Select(info => info.OperationNumber).ToArray();
        }

        public string GetOperationName(int operationID)
        {
            return GetOperation(operationID).OperationName;
        }

        public OperationTypeEnum GetOperationType(int operationID)
        {
            return GetOperation(operationID).OperationType;
        }

        public OperationRecoverTypeEnum GetOperationRecoverType(int operationID)
        {
            return GetOperation(operationID).operationRecover;
        }

        public virtual string GetOperationGroupName(int operationID)
        {
            return string.Empty;
        }

        private CalTestAlgorithmAttribute GetOperation(int operationID)
        {
            CalTestAlgorithmAttribute info;
            if (!GetAllPossibleAlgorithms().TryGetValue(operationID, out info))
                throw new ArgumentException(string.Format("{0} has no operation {1}", GetType().Name, operationID));
            return info;
        }

        /// <summary>
        /// Performs a listed operation: creates its measurement in this container and runs
        /// UserAssemble, UserSetup, UserRun and UserCleanup between the log file header and footer.
        /// An exception makes the status Error.
        /// </summary>
        public virtual CalTestStatusEnum Perform(int operationID, params object[] vars)
        {
            if (mOperations == null)
                GetOperationIds(OperationTypeEnum.None);
            CalTestAlgorithmAttribute info;
            if (!mOperations.TryGetValue(operationID, out info))
                throw new ArgumentException(string.Format("{0} does not list operation {1}", GetType().Name, operationID));

            TmrMeasurementModule measurement = CreateMeasurement(info);
            CalTestStatusEnum status;
            try
            {
                WriteLogfileHeader(measurement);
                measurement.Status = measurement.Run(vars);
                status = ToCalTestStatus(measurement.Status);
            }
            catch (Exception e)
            {
                LoggingUtils.logErrorMessage(GetType().Name + ".Perform", string.Format("operation {0} ({1}): {2}", operationID, info.OperationName, e));
                status = CalTestStatusEnum.Error;
            }
            try
            {
                WriteLogfileFooter(measurement, status);
            }
            finally
            {
                Remove(measurement);
                measurement.Dispose();
            }
            return status;
        }

        private TmrMeasurementModule CreateMeasurement(CalTestAlgorithmAttribute info)
        {
            Type type = info.MeasurementType;
            ConstructorInfo withContainer = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                                                null, new Type[] { typeof(IContainer) }, null);
            TmrMeasurementModule measurement = withContainer != null
                ? (TmrMeasurementModule)withContainer.Invoke(new object[] { this })
                : (TmrMeasurementModule)Activator.CreateInstance(type, true);
            Add(measurement);
            measurement.Algorithm = info;
            return measurement;
        }

        private static CalTestStatusEnum ToCalTestStatus(PrimaryOutcome outcome)
        {
            switch (outcome)
            {
                case PrimaryOutcome.Pass:
                case PrimaryOutcome.Informational:
                case PrimaryOutcome.Marginal:
                    return CalTestStatusEnum.Pass;
                case PrimaryOutcome.Abort:
                case PrimaryOutcome.Skipped:
                    return CalTestStatusEnum.Aborted;
                case PrimaryOutcome.Error:
                    return CalTestStatusEnum.Error;
                default:
                    return CalTestStatusEnum.Fail;
            }
        }

        public virtual void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, string.Format("Start: {0} {1} ({2})", measurement.OperationNumber, measurement.OperationName, DateTime.Now));
        }

        public virtual void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, string.Format("Stop: {0} {1}: {2} ({3})", measurement.OperationNumber, measurement.OperationName, outcome, DateTime.Now));
        }

        #endregion
    }

    /// <summary>
    /// Base of a measurement (one operation). Created in its module's container, it reaches the
    /// module's services through its site.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class TmrMeasurementModule : Component
    {
        private CalTestAlgorithmAttribute mAlgorithm;
        private SubModuleService mSubModuleService;
        private int mTotalSteps;
        private int mStep;

        protected TmrMeasurementModule() { }

        protected TmrMeasurementModule(IContainer container)
        {
            container.Add(this);
        }

        /// <summary>The operation this measurement is (its own attribute unless the module set one).</summary>
        internal CalTestAlgorithmAttribute Algorithm
        {
            get
            {
                if (mAlgorithm == null)
                {
                    object[] attributes = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
                    if (attributes.Length > 0)
                        mAlgorithm = (CalTestAlgorithmAttribute)attributes[0];
                }
                return mAlgorithm;
            }
            set { mAlgorithm = value; }
        }

        public int OperationNumber
        {
            get { return Algorithm == null ? 0 : Algorithm.OperationNumber; }
        }

        public string OperationName
        {
            get { return Algorithm == null ? GetType().Name : Algorithm.OperationName; }
        }

        public PrimaryOutcome Status { get; set; }

        /// <summary>The condition being judged, for the pause service.</summary>
        public ConditionResult TestCondition { get; set; }

        #region Life cycle

        protected virtual void UserAssemble() { }

        protected virtual void UserSetup() { }

        public abstract PrimaryOutcome UserRun(object[] passParameters);

        protected virtual void UserCleanup() { }

        /// <summary>Assembles, then sets up and runs; cleans up after an assembled run even when it throws.</summary>
        internal PrimaryOutcome Run(object[] passParameters)
        {
            UserAssemble();
            try
            {
                UserSetup();
                return UserRun(passParameters);
            }
            finally
            {
                UserCleanup();
            }
        }

        #endregion

        #region Services

        public SubModuleService SubmoduleService
        {
            get
            {
                TmrCalTestModule module = Container as TmrCalTestModule;
                if (module != null)
                    return module.MeasurementSubModuleService;
                if (mSubModuleService == null)
                    mSubModuleService = new SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));
                return mSubModuleService;
            }
        }

        public IPauseService PauseService
        {
            get { return (IPauseService)GetService(typeof(IPauseService)); }
        }

        protected IConfigurationService ConfigurationService
        {
            get { return (IConfigurationService)GetService(typeof(IConfigurationService)); }
        }

        /// <summary>Whether the operator asked to abort (through the host's abort service).</summary>
        public bool AbortRequested
        {
            get
            {
                IAbortService abort = GetService(typeof(IAbortService)) as IAbortService;
                return abort != null && abort.AbortRequested;
            }
        }

        /// <summary>Sleeps in short slices, stopping early on an abort request.</summary>
        protected void Sleep(int milliseconds, out bool aborted)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            aborted = AbortRequested;
            while (!aborted && DateTime.Now < end)
            {
                Thread.Sleep((int)Math.Max(0, Math.Min(50, (end - DateTime.Now).TotalMilliseconds)));
                aborted = AbortRequested;
            }
        }

        #endregion

        #region Progress

        public void SetProgressBarTotalSteps(int totalSteps)
        {
            mTotalSteps = totalSteps;
            mStep = 0;
            ReportProgress(null);
        }

        public void IncrementProgress()
        {
            IncrementProgress(null);
        }

        public void IncrementProgress(string message)
        {
            mStep++;
            ReportProgress(message);
        }

        private void ReportProgress(string message)
        {
            IProgressService progress = GetService(typeof(IProgressService)) as IProgressService;
            if (progress != null)
                progress.UpdateProgress(this, mTotalSteps > 0 ? Math.Min(100, mStep * 100 / mTotalSteps) : 0, message);
        }

        #endregion

        #region Cal arrays (a measurement that reaches a DUT overrides these)

        protected virtual void WriteCalArray(string calArrayName, List<double> array)
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        protected virtual List<double> GetCalArray(string calArrayName)
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        protected virtual void SetCalArraySize(string calArrayName, int size)
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        protected virtual int GetCalArraySize(string calArrayName)
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        protected virtual void PersistCalArrays()
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        protected virtual void ApplyCalArrays()
        {
            throw new NotSupportedException(GetType().Name + " has no cal array access");
        }

        #endregion
    }
}
