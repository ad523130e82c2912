// Stand-in for the vendor CalTest module SDK (Agilent.CalTest.ModuleCommon): the operation attribute,
// the service interfaces a module and its measurements ask for, the condition record, and the
// container/service-provider base of a module. Written from the callers in the parts.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    /// <summary>
    /// Marks a measurement class as an operation of its module: id, name, kind and recover type.
    /// The named form sets SortOrder (the id) and DisplayName (the name).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute() { }

        public CalTestAlgorithmAttribute(int id, string name)
        {
            OperationNumber = id;
            OperationName = name;
        }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum type)
            : this(id, name)
        {
            OperationType = type;
        }

        public CalTestAlgorithmAttribute(int id, string name, OperationTypeEnum type, OperationRecoverTypeEnum recover)
            : this(id, name, type)
        {
            operationRecover = recover;
        }

        public int OperationNumber { get; private set; }
        public string OperationName { get; private set; }
        public OperationTypeEnum OperationType { get; set; }
        public OperationRecoverTypeEnum operationRecover { get; set; }

        public OperationRecoverTypeEnum OperationRecoverType
        {
            get { return operationRecover; }
        }

        public int SortOrder
        {
            get { return OperationNumber; }
            set { OperationNumber = value; }
        }

        public string DisplayName
        {
            get { return OperationName; }
            set { OperationName = value; }
        }

        /// <summary>The measurement class carrying this attribute (set when the module finds it).</summary>
        public Type MeasurementType { get; internal set; }
    }

    /// <summary>The test system's instruments by name ("DUT", ...).</summary>
    public interface IEquipmentService
    {
        /// <summary>The device of that name if it is a <paramref name="type"/>, else null.</summary>
        object GetDevice(string name, Type type);
    }

    /// <summary>The run's flags ("Interactive Debug", "StopOnFail", "Pretest", ...).</summary>
    public interface IConfigurationService
    {
        /// <summary>The flag's value, or null when the flag is not set.</summary>
        string GetFlag(string name);
    }

    public interface IDUTInfoService
    {
        bool DevicePresent(string deviceName);
        bool OptionPresent(string optionString);
        string ModelNumber { get; }
        string FWRevision { get; }
        string SerialNumber { get; }
    }

    /// <summary>Limits and temperature compensation by operation and condition.</summary>
    public interface IDatapointService
    {
        void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit);
        bool GetTempComp(object operation, Dictionary<string, object> conditions, ref double target, ref double tc);
    }

    /// <summary>Receives each condition's result.</summary>
    public interface IStatusService
    {
        void UpdateConditionStatus(object operation, string conditionName, double datum, double upperLimit, double lowerLimit, CalTestStatusEnum status);
    }

    /// <summary>Operator dialogs.</summary>
    public interface ISequenceService
    {
        /// <summary>Shows the message with up to five soft keys; returns the number (1-5) of the key pressed.</summary>
        int PopupDialogBox(string message, string key1, string key2, string key3, string key4, string key5);
    }

    /// <summary>Progress of the running operation.</summary>
    public interface IProgressService
    {
        void UpdateProgress(object operation, int percentComplete, string message);
    }

    /// <summary>Whether the operator asked to abort the running operation.</summary>
    public interface IAbortService
    {
        bool AbortRequested { get; }
    }

    /// <summary>Checks a measurement's current condition and decides whether to repeat or abort.</summary>
    public interface IPauseService
    {
        void Check(object operation);
    }

    /// <summary>One measured condition with its limits and the decision taken on it.</summary>
    public class ConditionResult
    {
        /// <param name="checkLimits">Whether the datum is judged against the limits.</param>
        public ConditionResult(string name, double datum, double lowerLimit, double upperLimit, bool checkLimits)
        {
            Name = name;
            Datum = datum;
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            CheckLimits = checkLimits;
        }

        public string Name { get; private set; }
        public double Datum { get; private set; }
        public double LowerLimit { get; private set; }
        public double UpperLimit { get; private set; }
        public bool CheckLimits { get; private set; }

        /// <summary>Inclusive limits; NaN fails.</summary>
        public bool Passed
        {
            get { return !CheckLimits || (Datum >= LowerLimit && Datum <= UpperLimit); }
        }

        public bool RepeatCondition { get; set; }
        public bool RepeatTest { get; set; }
        public bool AbortFlag { get; set; }
    }

    /// <summary>A service component that belongs to a loaded module.</summary>
    [DesignerCategory("Code")]
    public class CalTestService : Component
    {
        public CalTestService() { }

        public CalTestService(CalTestModule loadedModule)
        {
            LoadedModule = loadedModule;
        }

        protected CalTestModule LoadedModule { get; private set; }
    }

    /// <summary>Base of a datapoint (limits) service. Without data it knows no limits.</summary>
    [DesignerCategory("Code")]
    public class DatapointService : Component, IDatapointService
    {
        public DatapointService() { }

        public virtual void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit)
        {
            lowerLimit = double.NaN;
            upperLimit = double.NaN;
        }

        public virtual bool GetTempComp(object operation, Dictionary<string, object> conditions, ref double target, ref double tc)
        {
            return false;
        }
    }

    /// <summary>The flags of a run, as the caller sets them.</summary>
    [DesignerCategory("Code")]
    public class ConfigurationService : Component, IConfigurationService
    {
        private readonly Dictionary<string, string> mFlags = new Dictionary<string, string>();

        public string GetFlag(string name)
        {
            lock (mFlags)
            {
                string value;
                return mFlags.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>Sets a flag; null clears it.</summary>
        public void SetFlag(string name, string value)
        {
            lock (mFlags)
            {
                if (value == null)
                    mFlags.Remove(name);
                else
                    mFlags[name] = value;
            }
        }
    }

    /// <summary>
    /// The module's pause service: a condition that fails its limits while the "StopOnFail" flag is
    /// true aborts the operation, and so does an abort request; nothing is repeated.
    /// </summary>
    [DesignerCategory("Code")]
    public class PauseService : Component, IPauseService
    {
        private readonly IServiceProvider mServices;

        public PauseService(IServiceProvider services)
        {
            mServices = services;
        }

        public void Check(object operation)
        {
            Common.BaseTypes.TmrMeasurementModule measurement = operation as Common.BaseTypes.TmrMeasurementModule;
            if (measurement == null || measurement.TestCondition == null)
                return;

            ConditionResult condition = measurement.TestCondition;
            IConfigurationService config = mServices.GetService(typeof(IConfigurationService)) as IConfigurationService;
            string stopOnFail = config == null ? null : config.GetFlag("StopOnFail");

            condition.RepeatCondition = false;
            condition.RepeatTest = false;
            condition.AbortFlag = measurement.AbortRequested
                || (!condition.Passed && string.Equals(stopOnFail, "True", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// A loaded module: the container of its services and running measurements. The host hands in
    /// its services as components with <see cref="Add(IComponent)"/>; GetService finds them by type.
    /// </summary>
    [DesignerCategory("Code")]
    public class CalTestModule : IContainer, IServiceProvider
    {
        private readonly List<IComponent> mComponents = new List<IComponent>();

        /// <summary>The components in the container (services and running measurements).</summary>
        protected List<IComponent> ComponentList
        {
            get { return mComponents; }
        }

        public ComponentCollection Components
        {
            get { lock (mComponents) return new ComponentCollection(mComponents.ToArray()); }
        }

        public void Add(IComponent component)
        {
            Add(component, null);
        }

        public void Add(IComponent component, string name)
        {
            lock (mComponents)
            {
                if (mComponents.Contains(component))
                    return;
                mComponents.Add(component);
            }
            component.Site = new ModuleSite(this, component, name);
        }

        public void Remove(IComponent component)
        {
            bool removed;
            lock (mComponents)
                removed = mComponents.Remove(component);
            if (removed)
                component.Site = null;
        }

        /// <summary>
        /// The first component in the container that is a <paramref name="serviceType"/>, else null.
        /// </summary>
        public virtual object GetService(Type serviceType)
        {
            lock (mComponents)
            {
                foreach (IComponent component in mComponents)
                    if (serviceType.IsInstanceOfType(component))
                        return component;
            }
            return null;
        }

        public virtual void Dispose()
        {
            IComponent[] components;
            lock (mComponents)
            {
                components = mComponents.ToArray();
                mComponents.Clear();
            }
            foreach (IComponent component in components)
                component.Dispose();
        }

        private class ModuleSite : ISite
        {
            private readonly CalTestModule mModule;

            public ModuleSite(CalTestModule module, IComponent component, string name)
            {
                mModule = module;
                Component = component;
                Name = name;
            }

            public IComponent Component { get; private set; }
            public IContainer Container { get { return mModule; } }
            public bool DesignMode { get { return false; } }
            public string Name { get; set; }

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(ISite))
                    return this;
                return mModule.GetService(serviceType);
            }
        }
    }
}
