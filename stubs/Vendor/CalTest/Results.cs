// Stand-in for the CalTest results service (Agilent.CalTest.Common.Results) and the component-model
// result attributes (Agilent.TMFramework.ComponentModel) as the TBird2 calibration module (001) uses
// them: a record is opened, values are added with their kind and units, and Publish writes it to the log.
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMFramework.ComponentModel
{
    public enum PropertyKinds { Input, Output }

    [System.AttributeUsage(System.AttributeTargets.All)]
    public class PropertyKindAttribute : System.Attribute
    {
        public PropertyKindAttribute(PropertyKinds kind) { Kind = kind; }
        public PropertyKinds Kind { get; }
    }

    [System.AttributeUsage(System.AttributeTargets.All)]
    public class UnitsAttribute : System.Attribute
    {
        public UnitsAttribute(string units) { Units = units; }
        public string Units { get; }
    }

    /// <summary>What a measurement's field is bound to by the component model.</summary>
    public enum ResourceKind { Submodule, Dut }

    [System.AttributeUsage(System.AttributeTargets.Field | System.AttributeTargets.Property)]
    public class ResourceAttribute : System.Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name) { Kind = kind; Name = name; }
        public ResourceKind Kind { get; }
        public string Name { get; }
    }
}

namespace Agilent.CalTest.Common.Results
{
    /// <summary>The results of a module's operation: one open record at a time.</summary>
    public class ModuleResults
    {
        readonly List<string> mRecord = new List<string>();
        string mRecordName;

        public void Open(object operation, string recordName, string recordType)
        {
            if (mRecordName != null && mRecordName != recordName) mRecord.Add("|");
            mRecordName = recordName;
            mRecord.Add(recordName + "(" + recordType + "):");
        }

        public void AddValue(object operation, string name, double value, PropertyKindAttribute kind, UnitsAttribute units)
            => mRecord.Add(string.Format(CultureInfo.InvariantCulture, "{0}[{1}]={2} {3}", name, kind.Kind, value, units.Units));

        public void AddValue(object operation, string name, double value, string units)
            => mRecord.Add(string.Format(CultureInfo.InvariantCulture, "{0}={1} {2}", name, value, units));

        /// <summary>Writes the open record to the log and starts a new one; nothing when it is empty.</summary>
        public void Publish(object operation)
        {
            if (mRecord.Count > 0)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Join(" ", mRecord));
            mRecord.Clear();
            mRecordName = null;
        }
    }

    /// <summary>Named in an alias only.</summary>
    public class PerformanceResults { }
}

namespace Agilent.TMFramework.DUTApplications.Services
{
    /// <summary>Named in an alias only.</summary>
    public static class TMDEConstants { }
}
