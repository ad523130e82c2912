using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Graphics;
using Agilent.CalTest.Common.Results;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.TBirdCalibration.Measurements
{
    /// <summary>
    /// The base of the TBird family's adjustments: the DUT, a cache of the cal arrays it reads and
    /// the arrays it modifies, which a calibration commits to the DUT when it passes (and puts back
    /// when it does not), the calibration bracket, and the graph and result helpers.
    /// </summary>
    [DesignerCategory("Code")]
    public abstract class TBirdAdjustmentBase : TmrMeasurementModule
    {
        public TBirdAdjustmentBase(IContainer container)
            : base(container)
        {
        }
        public TBirdAdjustmentBase()
        {
        }

        /// <summary>The DUT as the adjustments of every TBird family use it.</summary>
        protected ITBirdBaseAdjustment Dut { get; set; }

        /// <summary>Cal arrays as read from the DUT, by name.</summary>
        protected Dictionary<string, List<double>> mArraysForReadOnly = new Dictionary<string, List<double>>();
        /// <summary>Arrays a measurement holds to write back to the DUT itself.</summary>
        protected Dictionary<string, List<double>> mArraysForReadWrite = new Dictionary<string, List<double>>();

        // Arrays handed out by GetCalArrayForReadWrite, with their values as read, waiting for the
        // outcome of the calibration.
        private Dictionary<string, List<double>> mModifiedArrays = new Dictionary<string, List<double>>();
        private Dictionary<string, List<double>> mOriginalArrays = new Dictionary<string, List<double>>();
        private bool mCalibrationOpen;

        #region Cal arrays
        private List<double> ReadCached(string arrayName, bool fromCache)
        {
            List<double> values;
            if (!fromCache || !mArraysForReadOnly.TryGetValue(arrayName, out values))
            {
                values = new List<double>(Dut.CalArrayRead(arrayName));
                mArraysForReadOnly[arrayName] = values;
            }
            return values;
        }

        /// <summary>A copy of the array as it is on the DUT (read once, then from the cache).</summary>
        protected List<double> GetCalArrayForRead(string arrayName)
        {
            return new List<double>(ReadCached(arrayName, true));
        }

        /// <summary>
        /// The array this measurement modifies: the same list on every call, committed to the DUT
        /// when the calibration passes (CommitModifiedArrayToDut or CalibrationEnd).
        /// </summary>
        protected List<double> GetCalArrayForReadWrite(string arrayName)
        {
            List<double> values;
            if (!mModifiedArrays.TryGetValue(arrayName, out values))
            {
                values = new List<double>(ReadCached(arrayName, true));
                mModifiedArrays.Add(arrayName, values);
                mOriginalArrays[arrayName] = new List<double>(values);
            }
            return values;
        }

        /// <summary>
        /// A copy of the array's latest values: this run's modifications when it holds any, else the
        /// DUT's (from the cache when fromCache, else read again).
        /// </summary>
        protected List<double> GetUpdatedArray(string arrayName, bool fromCache)
        {
            List<double> values;
            if (!mModifiedArrays.TryGetValue(arrayName, out values) && !mArraysForReadWrite.TryGetValue(arrayName, out values))
                values = ReadCached(arrayName, fromCache);
            return new List<double>(values);
        }

        /// <summary>Writes an array to the DUT and keeps the cache in step.</summary>
        protected void WriteArrayToDut(string arrayName, List<double> values)
        {
            Dut.CalArrayWrite(arrayName, values);
            mArraysForReadOnly[arrayName] = new List<double>(values);
        }

        /// <summary>
        /// Ends the modification of one array: on a pass its new values go to the DUT, otherwise its
        /// values as read are put back (the measurement may have written trial values).
        /// </summary>
        protected void CommitModifiedArrayToDut(bool pass, string arrayName)
        {
            List<double> values;
            if (!mModifiedArrays.TryGetValue(arrayName, out values))
                return;
            WriteArrayToDut(arrayName, pass ? values : mOriginalArrays[arrayName]);
            Dut.CalRefresh();
            mModifiedArrays.Remove(arrayName);
            mOriginalArrays.Remove(arrayName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("{0} {1}", pass ? "Committed" : "Restored", arrayName));
        }

        /// <summary>The vendor hook: a copy of the array as the DUT holds it now.</summary>
        protected override List<double> GetCalArray(string calArrayName)
        {
            return new List<double>(Dut.CalArrayRead(calArrayName));
        }
        #endregion

        #region Calibration bracket
        /// <summary>Starts a calibration: the arrays modified from here on wait for its outcome.</summary>
        protected void CalibrationBegin()
        {
            mModifiedArrays.Clear();
            mOriginalArrays.Clear();
            mCalibrationOpen = true;
        }

        /// <summary>
        /// Ends the calibration: on a pass the modified arrays are committed to the DUT, otherwise
        /// their values as read are put back.
        /// </summary>
        protected void CalibrationEnd()
        {
            bool pass = Status == PrimaryOutcome.Pass;
            foreach (string arrayName in new List<string>(mModifiedArrays.Keys))
                CommitModifiedArrayToDut(pass, arrayName);
            mCalibrationOpen = false;
        }
        #endregion

        /// <summary>The power the DUT's ALC detector reads, in dB; each family reads its own detector.</summary>
        public virtual double ReadPowerAtAlcDetector()
        {
            throw new NotSupportedException(GetType().Name + ": this DUT family has no ALC detector read-back");
        }

        protected void UpdateStatus(bool pass)
        {
            Status = pass ? PrimaryOutcome.Pass : PrimaryOutcome.Fail;
        }

        protected override void UserCleanup()
        {
            // A calibration left open is ended with the measurement.
            if (mCalibrationOpen)
                CalibrationEnd();
            base.UserCleanup();
        }

        #region Graphs and results
        protected Dictionary<string, IXYGraphProperties> mGraphs = new Dictionary<string, IXYGraphProperties>();
        private GraphingService mGraphingService = new GraphingService();
        private ModuleResults mResultsService = new ModuleResults();

        protected GraphingService GraphingService { get { return mGraphingService; } }
        protected ModuleResults ResultsService { get { return mResultsService; } }

        protected void CreateGraph(string title, string xLabel, string yLabel, double xMin, double xMax, ref IXYGraphProperties graph)
        {
            graph = new XYGraphProperties(title, xLabel, yLabel, xMin, xMax);
        }

        protected IXYCurveProperties CreateCurve(IXYGraphProperties graph, string name)
        {
            return new XYCurveProperties(name);
        }
        #endregion
    }
}
