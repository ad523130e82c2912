using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// Defaults the DUT's cal arrays from the resources of the module.
    /// The master list names one entry a line: "resource name,group,handler" ("'" starts a comment).
    /// An entry whose group is to be defaulted is loaded from its resource: with no handler the base
    /// reads lines "array name,array length,start index,value,value,..." (the values fill the array
    /// from the start index, the last one repeating to its end; the elements before it are 0 unless
    /// an earlier line of the resource set them); a handler is the public method of that name with
    /// the signature (resource name, first line, line number, reader, out arrays) that reads the rest
    /// of the resource and works the arrays out. The arrays are written to the DUT as each entry is
    /// loaded, so later entries see them; locked arrays and arrays the DUT does not hold are left
    /// alone, and the DUT's arrays that no entry defaulted are listed.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class CalArrayDefaultBase : TBirdAdjustmentBase
    {
        /// <summary>The DUT's arrays that no entry has defaulted (yet).</summary>
        protected ICollection<string> mArraysThatWontBeDefaulted = new List<string>();
        /// <summary>Master-list entries that could not be loaded.</summary>
        protected List<string> mEntriesNotLoaded = new List<string>();

        public CalArrayDefaultBase(IContainer container)
            : base(container)
        {
        }
        public CalArrayDefaultBase()
        {
        }

        /// <summary>Arrays that are never defaulted.</summary>
        public virtual List<string> LockedArrays { get { return new List<string>(); } }

        protected virtual bool IsGroupToDefault(string group)
        {
            return true;
        }

        protected abstract byte[] GetResourceBuffer(string resourceName);

        protected abstract StringReader GetMasterListReader();

        protected virtual void DeterminePassStatus()
        {
            UpdateStatus(mEntriesNotLoaded.Count == 0);
        }

        /// <summary>The next line of a resource, "" at its end.</summary>
        protected string ReadLine(StreamReader reader)
        {
            string line = reader.ReadLine();
            return line ?? "";
        }

        /// <summary>
        /// Adds to arrays every DUT array whose name matches the expression, with its present values
        /// when readValues is set, else empty.
        /// </summary>
        protected void AddArraysMatchingExpression(string expression, bool readValues, Dictionary<string, List<double>> arrays)
        {
            List<string> names;
            Dut.GetCalArrayNamesMatchingExpression(expression, out names);
            foreach (string name in names)
            {
                if (!arrays.ContainsKey(name))
                    arrays.Add(name, readValues ? GetUpdatedArray(name, true) : new List<double>());
            }
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            List<string> dutArrays;
            Dut.GetCalArrayNamesMatchingExpression(".*", out dutArrays);
            List<string> locked = LockedArrays;
            mArraysThatWontBeDefaulted = new List<string>(dutArrays.FindAll(name => !locked.Contains(name)));
            mEntriesNotLoaded.Clear();

            List<string> masterList = new List<string>();
            StringReader masterListReader = GetMasterListReader();
            for (string line = masterListReader.ReadLine(); line != null; line = masterListReader.ReadLine())
                masterList.Add(line.Trim());
            SetProgressBarTotalSteps(masterList.FindAll(line => line != "" && !line.StartsWith("'")).Count);

            for (int entryLine = 1; entryLine <= masterList.Count && !AbortRequested; entryLine++)
            {
                string entry = masterList[entryLine - 1];
                if (entry == "" || entry.StartsWith("'"))
                    continue;
                string[] fields = entry.Split(',');
                string resourceName = fields[0].Trim();
                string group = fields.Length > 1 ? fields[1].Trim() : "";
                string handler = fields.Length > 2 ? fields[2].Trim() : "";
                if (!IsGroupToDefault(group))
                    continue;

                try
                {
                    byte[] buffer = GetResourceBuffer(resourceName);
                    if (buffer == null)
                        throw new Exception("no such resource");
                    Dictionary<string, List<double>> arrays;
                    using (StreamReader reader = new StreamReader(new MemoryStream(buffer)))
                    {
                        arrays = handler == "" ? ReadDefaultArrays(resourceName, reader) : RunHandler(handler, resourceName, reader);
                    }
                    foreach (KeyValuePair<string, List<double>> array in arrays)
                    {
                        if (locked.Contains(array.Key))
                            continue;
                        if (!dutArrays.Contains(array.Key))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("{0}: the DUT has no array {1}", resourceName, array.Key));
                            continue;
                        }
                        WriteArrayToDut(array.Key, array.Value);
                        mArraysThatWontBeDefaulted.Remove(array.Key);
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("Defaulted {0} ({1}): {2} arrays", resourceName, group, arrays.Count));
                }
                catch (Exception e)
                {
                    mEntriesNotLoaded.Add(resourceName);
                    LoggingUtils.logErrorMessage("Cal Array Default", string.Format("master list line {0} ({1}): {2}", entryLine, resourceName, e.Message + (e.InnerException != null ? " " + e.InnerException.Message : "")));
                }
                IncrementProgress(resourceName);
            }
            Dut.CalRefresh();

            DeterminePassStatus();
            return Status;
        }

        private Dictionary<string, List<double>> RunHandler(string handler, string resourceName, StreamReader reader)
        {
            MethodInfo method = GetType().GetMethod(handler, BindingFlags.Public | BindingFlags.Instance, null,
                new Type[] { typeof(string), typeof(string), typeof(int), typeof(StreamReader), typeof(Dictionary<string, List<double>>).MakeByRefType() }, null);
            if (method == null)
                throw new Exception("no handler " + handler);
            object[] args = new object[] { resourceName, ReadLine(reader), 1, reader, null };
            try
            {
                method.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            return (Dictionary<string, List<double>>)args[4];
        }

        private Dictionary<string, List<double>> ReadDefaultArrays(string resourceName, StreamReader reader)
        {
            Dictionary<string, List<double>> arrays = new Dictionary<string, List<double>>();
            int lineNumber = 0;
            while (!reader.EndOfStream)
            {
                string line = ReadLine(reader).Trim();
                lineNumber++;
                if (line == "" || line.StartsWith("'"))
                    continue;
                string[] pieces = line.TrimEnd(',').Split(',');
                try
                {
                    string name = pieces[0].Trim();
                    int length = Convert.ToInt32(pieces[1], CultureInfo.InvariantCulture);
                    int start = Convert.ToInt32(pieces[2], CultureInfo.InvariantCulture);
                    List<double> values;
                    if (!arrays.TryGetValue(name, out values))
                    {
                        values = new List<double>();
                        arrays.Add(name, values);
                    }
                    while (values.Count < length)
                        values.Add(0);
                    if (values.Count > length)
                        values.RemoveRange(length, values.Count - length);
                    double value = 0;
                    for (int i = start; i < length; i++)
                    {
                        if (3 + i - start < pieces.Length)
                            value = Convert.ToDouble(pieces[3 + i - start], CultureInfo.InvariantCulture);
                        values[i] = value;
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Problem reading {0} line {1}: {2}", resourceName, lineNumber, e.Message));
                }
            }
            return arrays;
        }
    }
}
