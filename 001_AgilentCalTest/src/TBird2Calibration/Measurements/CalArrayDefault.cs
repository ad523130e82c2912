/*
 * Supplies the device-specific parts of cal array defaulting: the resource bytes and master list
 * text, a bit-flag group filter, and handlers that turn resource text into a dictionary from array
 * name to a list of doubles. Each handler takes the resource name, a line the caller already read,
 * that line's number and the reader positioned after it, and returns its arrays through the out
 * parameter. UserAssemble binds mDut and Dut before base assembly. The two calculating handlers
 * query that DUT and read current arrays by name through GetUpdatedArray, including the
 * switchpoint, LO and step arrays that CalculateLocAndBands writes. DeterminePassStatus reports
 * the arrays listed in mArraysThatWontBeDefaulted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using System.IO;
using Agilent.CalTest.Common.CalTestEventArgs;
using Agilent.CalTest.Common.MeasurementInputOutput;
using Agilent.CalTest.Common.SystemCalibratorInstruments;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Text.RegularExpressions;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.RemoteAccess.RPC;

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    /// <summary>
    /// The attribute pair registers the class under the label "Cal Array Default" with the number
    /// 100. The class overrides the base hooks for resources, the master list, the group filter,
    /// assembly and pass status.
    /// </summary>
    [CalTestAlgorithmAttribute(100, "Cal Array Default")]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalArrayDefault : Agilent.CalTest.TBirdCalibration.Measurements.CalArrayDefaultBase
    {
        #region Enums
        /// <summary>
        /// Each named group is a single bit, so groups can be combined with |, and IsGroupToDefault
        /// tests for every bit of a group. All sets every one of the 64 bits, so it covers every
        /// named group and any unnamed bit as well.
        /// </summary>
        [FlagsAttribute]
        public enum TBird2CalArrayGroup : ulong
        {
            /// <summary>
            /// Bit values run from 1 for Debug up to 32768 (1 &lt;&lt; 15) for Control; the (ulong)
            /// cast keeps the shifts in 64-bit arithmetic.
            /// </summary>
            Debug = (ulong)1 << 0,
            Alum1 = (ulong)1 << 1,
            Alum2 = (ulong)1 << 2,
            ModFilter = (ulong)1 << 3,
            Dac = (ulong)1 << 4,
            ElecAtten = (ulong)1 << 5,
            HbDetector = (ulong)1 << 6,
            LbModule = (ulong)1 << 7,
            LoGenerator = (ulong)1 << 8,
            MB = (ulong)1 << 9,
            Psi = (ulong)1 << 10,
            RearPanel = (ulong)1 << 11,
            UpConverter = (ulong)1 << 12,
            Abus = (ulong)1 << 13,
            Hwc = (ulong)1 << 14,
            Control = (ulong)1 << 15,
            All = ulong.MaxValue
        }
        #endregion
        #region Member Variables and Properties


        /// <summary>
        /// Bound in UserAssemble by asking SubmoduleService for the "DUT" submodule as
        /// ITBird2Adjustment. The same object is also stored in the base-typed Dut property, so the
        /// code here calls it through either reference.
        /// </summary>
        [ResourceAttribute(ResourceKind.Dut, "DUT")]
        protected ITBird2Adjustment mDut;

        /// <summary>
        /// A fresh empty list is built on every read, so this class reports no locked arrays, and
        /// anything a caller adds to the returned list is not kept.
        /// </summary>
        public override List<string> LockedArrays { get {return new List<string>();} }

        /// <summary>
        /// Starts as All from Initialize, whichever constructor runs, so by default every group is
        /// selected.
        /// </summary>
        TBird2CalArrayGroup mGroupToDefault;
        public TBird2CalArrayGroup GroupToDefault
        {
            get { return mGroupToDefault; }
            set { mGroupToDefault = value; }
        }

        /// <summary>
        /// Converts the group name with Enum.Parse, which is case-sensitive and throws
        /// ArgumentException for a name not in TBird2CalArrayGroup. It returns true only when every
        /// bit of that group is also set in GroupToDefault. Example: with GroupToDefault = Alum1 |
        /// Dac (2 | 16 = 18), "Dac" gives 18 &amp; 16 = 16, which is true, while "All" gives 18
        /// &amp; ulong.MaxValue = 18, which is not equal, so false.
        /// </summary>
        protected override bool IsGroupToDefault(string s)
        {
            TBird2CalArrayGroup _s = (TBird2CalArrayGroup)Enum.Parse(typeof(TBird2CalArrayGroup), s);
            return ((Convert.ToUInt64(GroupToDefault) & Convert.ToUInt64(_s)) == Convert.ToUInt64(_s));
        }

        #endregion

        /// <summary>
        /// Looks the object up by name with the invariant culture and casts it to a byte array. An
        /// object of another type makes the cast throw InvalidCastException, and a name with no
        /// resource comes back as null.
        /// </summary>
        protected override byte[] GetResourceBuffer(string resourceName)
        {
            byte[] b = (byte[])Agilent.CalTest.TBird2Calibration.Properties.Resources.ResourceManager.GetObject(resourceName, System.Globalization.CultureInfo.InvariantCulture);
            return b;
        }

        protected override StringReader GetMasterListReader()
        {
            // The master list is a string resource, wrapped in a new StringReader on each call, so
            // every call returns a reader that starts at the top of the text.
            StringReader masterListReader = new StringReader(Agilent.CalTest.TBird2Calibration.Properties.Resources.CalArrayMasterList);
            return masterListReader;
        }

        #region Constructors and Initialization
        /// <summary>
        /// Passes the container through to the base constructor. Both constructors end in
        /// Initialize, so GroupToDefault is All no matter how the object was created.
        /// </summary>
        public CalArrayDefault(System.ComponentModel.IContainer container)
            : base(container)
        {
            Initialize();
        }
        public CalArrayDefault()
        {
            Initialize();
        }

        protected void Initialize()
        {
            GroupToDefault = CalArrayDefault.TBird2CalArrayGroup.All;
        }

        /// <summary>
        /// Binds both DUT references and adjusts MinFreqMHz first, and only then calls
        /// base.UserAssemble, so the base step runs with Dut already set.
        /// </summary>
        protected override void UserAssemble()
        {
            mDut = (ITBird2Adjustment)SubmoduleService.GetSubmodule(this, "DUT", typeof(ITBird2Adjustment), true);
            Dut = (ITBirdBaseAdjustment)mDut;
            // Compares the DUT firmware revision string against "A.01.25" through
            // MiscUtils.FwRevAfter. Only when that returns true is MinFreqMHz set to 10; otherwise
            // the DUT value is left as it is.
            Boolean TFWCalJSONAvailable = MiscUtils.FwRevAfter(((ITBirdBaseAdjustment)mDut).FWRev,"A.01.25"); 
            if (TFWCalJSONAvailable)
                mDut.MinFreqMHz = 10;
        
            base.UserAssemble();
        }

        #endregion
        

        #region Array Calculation Functions

            #region HW_MODE
            

            /// <summary>
            /// Special resource handler to loads the physical "HW_MODE" defaults from a resource file.
            /// </summary>
            /// <param name="resourceName"></param>
            /// <param name="line"></param>
            /// <param name="lineNumber"></param>
            /// <param name="fileContents"></param>
            /// <param name="arrays"></param>
            public void CalculateHwc(string resourceName, string line, int lineNumber, StreamReader fileContents, out Dictionary<string, List<double>> arrays)
            {
                // Used only in the error message, to show the expected column layout: thirteen
                // fixed columns ending in LORFDelta, then the arrays to default.
                string expectedHeader = "HWC,LO1,LO2,LO3 start,LO3 stop,LO4 start,LO4 stop,CW Start,CW Stop,Output Filter Lower Corner,Output Filter Upper Corner,Output Filter,LORFDelta, <Comma seperated arrays to default>";
                bool firstLine = true;
                arrays = new Dictionary<string, List<double>>();
                // Index of the first header column that names an array. Every column from here to
                // the end becomes an output array, and the columns before it are split but
                // ignored.
                int defaultColLoc = 0;
                List<string> parser = null;

                try
                {
                    // The caller's line is processed first, then lines are read one at a time
                    // until EndOfStream, so the first non-comment line met, wherever it is, is
                    // taken as the header.
                    while (true)
                    {
                        //This is the comma seperated portion
                        line = line.Trim();

                        //make sure commented lines are ignored
                        if (!line.StartsWith("'") && line != "")
                        {
                            try
                            {
                                // Fields are split on commas and not trimmed, so header keys keep
                                // any spaces around them, and a data row must have a value in
                                // every array column position.
                                string[] linePieces = line.Split(',');

                                if (firstLine)
                                {
                                    parser = new List<string>(linePieces);
                                    // The first field containing a colon marks the start of the
                                    // arrays. Example: with the thirteen fixed columns of
                                    // expectedHeader followed by "MB: A,MB: B", the index is 13
                                    // and the dictionary gets the keys "MB: A" and "MB: B". If no
                                    // field has a colon, FindIndex returns -1, parser[-1] throws,
                                    // and the line is reported as unparseable.
                                    defaultColLoc = parser.FindIndex(s => s.Contains(":"));

                                    for (int i = defaultColLoc; i < parser.Count; i++)
                                    {
                                        // A header name that repeats makes Dictionary.Add throw,
                                        // which is reported as a failure to parse the header line.
                                        arrays.Add(parser[i], new List<double>());
                                    }
                                    firstLine = false;
                                }
                                else
                                {
                                    // Each data row adds exactly one value to every array, so all
                                    // arrays end with as many entries as there are data rows.
                                    // Values are parsed with the invariant culture, so "1.5"
                                    // always reads as one and a half. A row shorter than the
                                    // header throws IndexOutOfRangeException.
                                    for (int i = defaultColLoc; i < parser.Count; i++)
                                    {
                                        arrays[parser[i]].Add(Convert.ToDouble(linePieces[i], CultureInfo.InvariantCulture));
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // The inner exception is dropped here; the outer catch then wraps
                                // this message with the resource name and the line number.
                                throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " + expectedHeader);
                            }
                        }

                        //Keeps trying to read till the end of the file
                        if (fileContents.EndOfStream)
                        {
                            break;
                        }
                        else
                        {
                            // lineNumber counts lines read so far, for error messages only. It is
                            // a by-value parameter, so the caller's count does not change.
                            lineNumber++;
                            line = ReadLine(fileContents);
                        }
                    }
                }
                catch (Exception caught)
                {
                    throw new Exception(String.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), caught);
                }
            }

            /// <summary>
            /// Maps a mode array name to a one-character sort key by the first of "WB", "ED", "EU",
            /// "ID" found in it, checked in that order, so a name holding two of them takes the
            /// earlier one's key; a name holding none throws. Because the keys are single digits,
            /// string.Compare orders them 0, 1, 2, 3.
            /// </summary>
            private string FreqModeArraySorter(string modeArray)
            {
                if (modeArray.Contains("WB")) return "0";
                if (modeArray.Contains("ED")) return "1";
                if (modeArray.Contains("EU")) return "2";
                if (modeArray.Contains("ID")) return "3";
                throw new System.Exception("CalArrayDefault: Does not recogonize freq mode array" + modeArray);
            }

            /// <summary>
            /// Special resource handler to loads the physical "HWC LOC TABLE" defaults from a resource file.
            /// </summary>
            /// <param name="resourceName"></param>
            /// <param name="line"></param>
            /// <param name="lineNumber"></param>
            /// <param name="fileContents"></param>
            /// <param name="arrays"></param>
            public void CalculateHwcLocTable(string resourceName, string line, int lineNumber, StreamReader fileContents, out Dictionary<string, List<double>> arrays)
            {
                arrays = new Dictionary<string, List<double>>();
                try
                {
                    // The first loop looks for the header. It skips lines that start with an
                    // apostrophe or are empty, without trimming them first, and treats the first
                    // other line as the column names.
                    bool foundHeader = false;
                    string[] header = new string[] { };
                    // foundHeader is set only when the header yields a non-empty field, so a line
                    // made only of commas does not count as the header. Once the header is found,
                    // the next line is read before the loop exits, so the data loop starts on the
                    // line after the header.
                    do
                    {
                        if (!line.StartsWith("'") && line != "")
                        {
                            header = line.Split(',');
                            List<string> stripEmptyStrings = new List<string>();
                            for (int i = 0; i < header.Length; i++)
                            {
                                // Empty fields are dropped from the header and from every data
                                // row, and the remaining fields are paired by position. A blank
                                // cell therefore does not hold a place, and the values after it
                                // shift one column to the left.
                                if (header[i] != "") stripEmptyStrings.Add(header[i]);
                            }
                            header = stripEmptyStrings.ToArray();
                            foreach (string itr in header)
                            {
                                // A repeated column name makes Dictionary.Add throw, which the
                                // outer catch reports with the resource name and line number.
                                arrays.Add(itr, new List<double>());
                                foundHeader = true;
                            }
                        }
                        if (!fileContents.EndOfStream)
                        {
                            lineNumber++;
                            line = ReadLine(fileContents);
                        }
                    } while (!foundHeader);

                    //Default loop searches through the cal array file
                    while (true)
                    {
                        //Format of GS cal arrays for type "default":
                        //array_name,array_length,default_start_index,default_code1,default_code2...,EOL
                        line = line.Trim();

                        //make sure commented lines are ignored
                        if (!line.StartsWith("'") && line != "")
                        {
                            try
                            {
                                string[] linePieces = line.Split(',');
                                List<string> stripEmptyStrings = new List<string>();
                                for (int i = 0; i < linePieces.Length; i++)
                                {
                                    if (linePieces[i] != "") stripEmptyStrings.Add(linePieces[i]);
                                }
                                linePieces = stripEmptyStrings.ToArray();
                                // A row with more fields than the header throws
                                // IndexOutOfRangeException, which is reported as an unparseable
                                // line.
                                for (int i = 0; i < linePieces.Length; i++)
                                {
                                    if (header[i].Contains("FREQ_BAND_CW"))
                                    {
                                        arrays[header[i]].Add(Convert.ToDouble(linePieces[i]));
                                    }
                                    else
                                    {
                                        arrays[header[i]].Add((double)Convert.ToInt16(linePieces[i]));
                                    }
                                }

                            }
                            catch
                            {
                                // The original exception is dropped; the outer catch adds the
                                // resource name and the line number.
                                throw new Exception("Could not parse line in file to expected cal array value.");
                            }
                        }

                        //Keeps trying to read till the end of the file
                        if (fileContents.EndOfStream)
                        {
                            break;
                        }
                        else
                        {
                            lineNumber++;
                            line = ReadLine(fileContents);
                        }
                    }

                }
                catch (Exception caught)
                {
                    throw new Exception(String.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), caught);
                }
            }

            #endregion
            
            #region LO & BANDS
            
            /// <summary>
            /// Special resource handler to loads the multiple physical "HW_MODE_X" & "LO_MODE_X" defaults from a resource file.
            /// </summary>
            /// <param name="resourceName"></param>
            /// <param name="line"></param>
            /// <param name="lineNumber"></param>
            /// <param name="fileContents"></param>
            /// <param name="arrays"></param>
            public void CalculateLocAndBands(string resourceName, string line, int lineNumber, StreamReader fileContents, out Dictionary<string, List<double>> arrays)
            {
                // LO grid unit. A base steps its LO by twice this value, 187.5e6, unless its
                // UPC_CONTROL entry equals 4096, in which case it steps by 93.75e6.
                double maxRefInput = 93.75e6;
                // Written as the ABS_FREQ_STEP entry of every LO state built from a base whose IF
                // center is not zero.
                double ddsObw = 16.777216e6; //maxBandWidth reduced by 16.777216 for bands on the desktop to account for the DDS2 OBW

                // Maps each base index found in the table to the rows where any mode column
                // selects it. A row is added once per column that names the base, so entries may
                // repeat.
                Dictionary<int, List<int>> baseBand = new Dictionary<int, List<int>>();

                string expectedHeader = "CW Switchpiont,WB ,NB Direct,NB Upconvert,NB Direct Internal,NB Direct Internalupconvert";
                string CWArrayHeader, absFreqStep, loFreqRef;

                List<string> hwModeNames, loModeNames, oldNames;
                // The first query lists every HW_MODE name and the second only the names ending in
                // _ and digits. When the counts differ, the numbered names are removed; when they
                // match (all names numbered, or none), the list is kept whole. LO_MODE names are
                // treated the same way.
                Dut.GetCalArrayNamesMatchingExpression(@".*HW_MODE.*", out hwModeNames); //get a list of all the new HW_MODE_ and HW_MODE_ARG type things
                Dut.GetCalArrayNamesMatchingExpression(@".*HW_MODE_\d+", out oldNames); //List of all the old type HW_MODES "_1,_2, etc..."
                if (hwModeNames.Count != oldNames.Count) hwModeNames.RemoveAll(p => oldNames.Contains(p)); //if this desktop INCLUDES the old type HW_MODES then update hwModeNames to not include the old names
                Dut.GetCalArrayNamesMatchingExpression(@".*LO_MODE.*", out loModeNames); //get a list of all the new LO_MODE_ and LO_MODE_ARG type things
                Dut.GetCalArrayNamesMatchingExpression(@".*LO_MODE_\d+", out oldNames); //List of all the old type LO_MODES "_1,_2, etc..."
                if (loModeNames.Count != oldNames.Count) loModeNames.RemoveAll(p => oldNames.Contains(p)); //if this desktop INCLUDES the old type LO_MODES then update loModeNames to not include the old names
                // Both lists are ordered WB, ED, EU, ID through FreqModeArraySorter, so
                // hwModeNames[k], loModeNames[k] and the k-th mode column of the table all refer
                // to one mode. The two lists must have the same length, and the table needs at
                // least that many mode columns. List.Sort is unstable, so names with the same key
                // may come in any order.
                hwModeNames.Sort((a, b) => (string.Compare(FreqModeArraySorter(a), FreqModeArraySorter(b))));
                loModeNames.Sort((a, b) => (string.Compare(FreqModeArraySorter(a), FreqModeArraySorter(b))));

                // These three arrays are rebuilt from scratch. LO_FREQ_TABLE and ABS_FREQ_STEP
                // grow in lockstep, one entry per LO state, so a state's number is its position in
                // both.
                CWArrayHeader = "MB: FREQ_BAND_CW_SWITCH";
                loFreqRef = "MB: LO_FREQ_TABLE";
                absFreqStep = "MB: ABS_FREQ_STEP";
                arrays = new Dictionary<string, List<double>>();
                arrays.Add(CWArrayHeader, new List<double>());
                arrays.Add(absFreqStep, new List<double>());
                arrays.Add(loFreqRef, new List<double>());
                // Current values of arrays indexed by base number, except PATH_FREQ_STEP, which is
                // indexed through the base's RF_CAL_SET_MAPPING entry. The length of
                // IF_CENTER_TABLE sets how many bases are examined.
                List<double> pathFreqStep = GetUpdatedArray("MB: PATH_FREQ_STEP", true);
                List<double> inputFilter = GetUpdatedArray("MB: RF_CAL_SET_MAPPING", true);
                List<double> loOffset = GetUpdatedArray("MB: LO_OFFSET_FREQ", true);
                List<double> IFCenter = GetUpdatedArray("MB: IF_CENTER_TABLE", true);
                List<double> IFPolarity = GetUpdatedArray("MB: IF_POLARITY", true);
                List<double> UPCState = GetUpdatedArray("MB: UPC_CONTROL", true);
                List<double> bandBreaks = new List<double>();

                List<List<int>> inits = new List<List<int>>();

                //READ LINE 1 from cal array file
                try
                {
                    // rowIndex counts data rows only, so it is the shared index into bandBreaks
                    // and into each inits column for the same row.
                    int rowIndex = 0;
                    while (true)
                    {
                        //This is the comma seperated portion
                        //array_name,array_start_location,default1...,EOL
                        line = line.Trim();

                        //make sure commented lines are ignored
                        if (!line.StartsWith("'") && line != "")
                        {
                            try
                            {
                                string[] linePieces = line.Split(',');
                                List<string> stripEmptyStrings = new List<string>();
                                for (int i = 0; i < linePieces.Length; i++)
                                {
                                    if (linePieces[i] != "") stripEmptyStrings.Add(linePieces[i]);
                                }
                                linePieces = stripEmptyStrings.ToArray();
                                // Field 0 of a data row is a band break frequency in hertz, parsed
                                // with the invariant culture. The fields after it are mode columns
                                // holding a base index. Negative values are not recorded as base
                                // usage, and -1 later yields -1 in both mode arrays.
                                bandBreaks.Add(Convert.ToDouble(linePieces[0], CultureInfo.InvariantCulture));
                                for (int i = 1; i < linePieces.Length; i++)
                                {
                                    int piece = Convert.ToInt32(linePieces[i]);
                                    // The first data row fixes the number of mode columns by
                                    // creating one inits list per column. A later row with more
                                    // columns throws ArgumentOutOfRangeException on inits[i - 1].
                                    if (rowIndex == 0)
                                    {
                                        inits.Add(new List<int>());
                                    }

                                    // Each value is also narrowed with Convert.ToInt16, so base
                                    // indices must fit in -32768..32767.
                                    inits[i - 1].Add(Convert.ToInt16(piece, CultureInfo.InvariantCulture));
                                    if (piece >= 0)
                                    {
                                        if (!baseBand.ContainsKey(piece))
                                            baseBand.Add(piece, new List<int>());
                                        baseBand[piece].Add(rowIndex);
                                    }
                                }


                                rowIndex++;
                            }
                            catch
                            {
                                throw new Exception("Could not parse line in file to expected cal array value. Format is expected to be " + expectedHeader);
                            }
                        }

                        //Keeps trying to read till the end of the file
                        if (fileContents.EndOfStream)
                        {
                            break;
                        }
                        else
                        {
                            lineNumber++;
                            line = ReadLine(fileContents);
                        }
                    }
                }
                catch (Exception caught)
                {
                    throw new Exception(String.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), caught);
                }

                // stateCounter numbers LO states across all bases, in order of base index and then
                // step, so the same number addresses LO_FREQ_TABLE and ABS_FREQ_STEP.
                int stateCounter = 0;
                // Collects the base indices whose IF_CENTER_TABLE value is 0 (the lambda's i is
                // the value and c the index). Such bases get a single state with no LO.
                List<int> noBaseband = IFCenter.Select((i, c) => new { index = c, zero = i == 0 }).Where(x => x.zero).Select(x => x.index).ToList();
                Dictionary<int, List<int>> switchpointBaseRF = new Dictionary<int, List<int>>();
                Dictionary<int, List<double>> switchpointRF = new Dictionary<int, List<double>>();
                // A base is skipped when no table row selects it, or when its lowest band break is
                // at or above the DUT maximum frequency. It then keeps empty lists in both
                // switchpoint maps.
                for (int i = 0; i < IFCenter.Count; i++)
                {
                    switchpointBaseRF.Add(i, new List<int>());
                    switchpointRF.Add(i, new List<double>());
                    if (baseBand.ContainsKey(i))
                    {
                        baseBand[i].Sort();
                        double baseMin = bandBreaks[baseBand[i][0]];
                        // The base's range runs from the break of its first row to the break of
                        // the row after its last, so the following row supplies the upper edge. A
                        // base selected in the final table row makes this index run past
                        // bandBreaks and throw.
                        double baseMax = bandBreaks[baseBand[i][baseBand[i].Count - 1] + 1];
                        if (baseMin < (((ITBirdBaseAdjustment)mDut).FrequencyMax_MHz) * 1e6) //If the baseMin is above our max frequency, don't add this base's switchpoints
                        {
                            if (!noBaseband.Contains(i))
                            {
                                double lastSwitchpoint = 0;
                                double multiple;
                                if (UPCState[i] != 4096) multiple = 2 * maxRefInput;
                                else multiple = maxRefInput;

                                // Shifts the base's lower edge by LO_OFFSET_FREQ and by the IF
                                // center, which is subtracted when IF_POLARITY is 0 and added
                                // otherwise.
                                double offsetFreq = baseMin + loOffset[i] + (IFPolarity[i] == 0 ? -1 * IFCenter[i] : IFCenter[i]);
                                // Rounds offsetFreq to the nearest multiple of the grid, with an
                                // exact half rounding down. Example: baseMin 3e9, offset 0, IF
                                // center 322.5e6, polarity 1, grid 187.5e6: offsetFreq 3.3225e9 is
                                // 17.72 grid units, so alignedLO is 18 × 187.5e6 = 3.375e9.
                                double alignedLO = (Math.Abs(offsetFreq / multiple - Math.Floor(offsetFreq / multiple)) <= 0.5) ? Math.Floor(offsetFreq / multiple) * multiple : (Math.Floor(offsetFreq / multiple) + 1) * multiple;
                                // One LO state per grid step needed to span the base, rounded up:
                                // a base 400e6 wide on a 187.5e6 grid gets ceil(2.13) = 3 states.
                                for (int j = 0; j < Math.Ceiling((baseMax - baseMin) / multiple); j++)
                                {
                                    var LoLocFreq = alignedLO + j * multiple;
                                    var bandBase = baseMin + j * multiple;
                                    // Each switchpoint sits half a grid step below the band base,
                                    // moved by the rounding error offsetFreq - alignedLO, and
                                    // never below baseMin. Continuing the example, the error is
                                    // -52.5e6. j = 0 gives 2.95875e9, which is raised to 3e9. j =
                                    // 1 gives 3.1875e9 - 93.75e6 + 52.5e6 = 3.14625e9, with LO
                                    // 3.5625e9.
                                    double switchPoint = Math.Max(baseMin, (bandBase) - (multiple / 2) - (offsetFreq - alignedLO));
                                    // Convert.ToInt64 rounds to the nearest whole hertz (halves to
                                    // even), and the integer division then drops the value to a
                                    // multiple of 16 at or below it: 1000000007 becomes
                                    // 1000000000.
                                    switchPoint = Convert.ToInt64(switchPoint) / 16 * 16;
                                    //The first LO run is always less than or equal to the CWSwitchpoint since the first switchpoint is the base
                                    if (bandBase > baseMin)
                                    {
                                        // From the second step on, this base's band breaks lying
                                        // strictly between the previous switchpoint and this one
                                        // are also added as CW switchpoints, so a table row that
                                        // starts inside an LO step still gets its own switchpoint.
                                        // lastSwitchpoint starts at 0 for each base.
                                        List<int> cwbaseFound = baseBand[i].FindAll(ind => (bandBreaks[ind] < switchPoint) && (bandBreaks[ind] > lastSwitchpoint));

                                        foreach (int lastSwitch in cwbaseFound)
                                        {
                                            arrays[CWArrayHeader].Add(bandBreaks[lastSwitch]);
                                        }
                                    }

                                    // run through all Loc/bases and add them to the LO run
                                    arrays[loFreqRef].Add(LoLocFreq);
                                    arrays[absFreqStep].Add(ddsObw);
                                    // The state number and its switchpoint are appended together,
                                    // so switchpointBaseRF[i][k] and switchpointRF[i][k] describe
                                    // the same state, and switchpointRF[i] never decreases.
                                    switchpointBaseRF[i].Add(stateCounter);
                                    switchpointRF[i].Add(switchPoint);
                                    arrays[CWArrayHeader].Add(switchPoint);
                                    stateCounter++;
                                    lastSwitchpoint = switchPoint;
                                }
                            }
                            else
                            {
                                // A base with a zero IF center gets one state: no LO (0), the
                                // PATH_FREQ_STEP of its RF cal set as step size, and baseMin as
                                // its only switchpoint.
                                if (i >= 0)
                                {
                                    arrays[absFreqStep].Add(pathFreqStep[(int)Convert.ToInt16(inputFilter[i])]);
                                    arrays[loFreqRef].Add(0);
                                    switchpointBaseRF[i].Add(stateCounter);
                                    switchpointRF[i].Add(baseMin);
                                    arrays[CWArrayHeader].Add(baseMin);
                                    stateCounter++;
                                }
                            }
                        }
                    }
                }
                // Sorting and then removing equal neighbours leaves each switchpoint once,
                // compared exactly. Values added by several bases, or both as a band break and as
                // an LO switchpoint, collapse to one entry.
                arrays[CWArrayHeader].Sort();
                for (int i = 0; i < arrays[CWArrayHeader].Count - 1; )
                {
                    if (arrays[CWArrayHeader][i] == arrays[CWArrayHeader][i + 1])
                        arrays[CWArrayHeader].RemoveAt(i);
                    else
                        i++;
                }

                // Each HW_MODE and LO_MODE array gets one entry per CW switchpoint. For a
                // switchpoint, the table row in effect is the last one whose break is at or below
                // it, and its k-th mode column gives the base written to HW_MODE. LO_MODE gets the
                // state of that base whose switchpoint is the last at or below the CW value, or -1
                // when the base is -1.
                for (int whichInit = 0; whichInit < hwModeNames.Count; whichInit++)
                {
                    arrays.Add(hwModeNames[whichInit], new List<double>());
                    arrays.Add(loModeNames[whichInit], new List<double>());
                    for (int switchpoint = 0; switchpoint < arrays[CWArrayHeader].Count; switchpoint++)
                    {
                        double cwSwitchPoint = arrays[CWArrayHeader][switchpoint];
                        // A CW switchpoint below the first band break gives -1 here, and the inits
                        // lookup then throws.
                        int bandIndex = bandBreaks.FindLastIndex(f => f <= cwSwitchPoint);
                        int baseRF = inits[whichInit][bandIndex];
                        arrays[hwModeNames[whichInit]].Add(baseRF);
                        if (baseRF == -1)
                        {
                            arrays[loModeNames[whichInit]].Add(-1);
                        }
                        else
                        {
                            // Example: if base 2 has states 5 and 6 with switchpoints 3e9 and
                            // 3.14625e9, a CW switchpoint of 3.1e9 maps to state 5 and 3.2e9 maps
                            // to state 6. A selected base that produced no state, for example one
                            // above the maximum frequency, has empty lists and makes these lookups
                            // throw.
                            if (switchpointBaseRF[baseRF].Count > 1)
                            {
                                int actualLo = switchpointBaseRF[baseRF][switchpointRF[baseRF].FindLastIndex(f => f <= cwSwitchPoint)];
                                arrays[loModeNames[whichInit]].Add(actualLo);
                            }
                            else
                            {
                                arrays[loModeNames[whichInit]].Add(switchpointBaseRF[baseRF][0]);
                            }

                        }
                    }

                }
            }

            #endregion


            #region CALDATAALL


            /// <summary>
            /// Special resource handler to loads the multiple calculations "CALDATAALL" defaults from a resource file.
            /// </summary>
            /// <param name="resourceName"></param>
            /// <param name="line"></param>
            /// <param name="lineNumber"></param>
            /// <param name="fileContents"></param>
            /// <param name="arrays"></param>
            public void CalculateCalDataDefaults(string resourceName, string line, int lineNumber, StreamReader fileContents, out Dictionary<string, List<double>> arrays)
            {
                // The names below are the output arrays, which all start empty and are filled in
                // the numbered steps. Lookup and calibration arrays found by pattern are added to
                // the dictionary later.
                string pathFreqStartArrayName = "MB: PATH_FREQ_START", pathIndices = "MB: PATH_INDICES";
                string oaIndices = "HBD: OA_INDICES";
                string pathFreqArrayName = "MB: PATH_FREQ";
                string oaFreqArrayName = "HBD: OA_FREQ";
                string oaFreqStartArrayName = "HBD: OA_FREQ_START";

                string ifStartArrayName = "MB: IF_FREQ_START", ifIndices = "MB: IF_INDICES";
                string ifFreqArrayName = "MB: IF_FREQ";

                string absStartArrayName = "MB: ABS_FREQ_START", absIndices = "MB: ABS_INDICES";
                string absFreqArrayName = "MB: ABS_FREQ";

                string outOfBand_arName = "MB: IF_OFFSET";
                string resAmpl_arName = "MB: IF_ATTEN_AMPL_DELTA";
                string resPhase_arName = "MB: IF_ATTEN_PHASE_DELTA";

                string detCorr_arName = "HBD: DET_FLATNESS_GAIN";

                string ifAttenLookup_arName = "MB: IF_ATTEN_LOOKUP";
                string pathAttenLookup_arName = "MB: PATH_ATTEN_LOOKUP_FINE";
                string deAttenLookup_arName = "HBD: ELEC_ATTEN_LOOKUP";

                arrays = new Dictionary<string, List<double>>();

                arrays.Add(pathFreqStartArrayName, new List<double>());
                arrays.Add(pathIndices, new List<double>());
                arrays.Add(oaIndices, new List<double>());
                arrays.Add(pathFreqArrayName, new List<double>());
                arrays.Add(oaFreqArrayName, new List<double>());
                arrays.Add(oaFreqStartArrayName, new List<double>());

                arrays.Add(ifStartArrayName, new List<double>());
                arrays.Add(ifIndices, new List<double>());
                arrays.Add(ifFreqArrayName, new List<double>());

                arrays.Add(outOfBand_arName, new List<double>());
                arrays.Add(absFreqArrayName, new List<double>());
                arrays.Add(absStartArrayName, new List<double>());
                arrays.Add(absIndices, new List<double>());

                arrays.Add(resAmpl_arName, new List<double>());
                arrays.Add(resPhase_arName, new List<double>());
                arrays.Add(detCorr_arName, new List<double>());

                arrays.Add(ifAttenLookup_arName, new List<double>());
                arrays.Add(pathAttenLookup_arName, new List<double>());
                arrays.Add(deAttenLookup_arName, new List<double>());


                //Tone and Mixer Group:
                List<double> pathFreqStep = GetUpdatedArray("MB: PATH_FREQ_STEP", true);
                // These inputs are the arrays' current values. The step arrays' lengths fix how
                // many cal sets each INDICES and START array covers, and FREQ_BAND_CW_SWITCH,
                // LO_FREQ_TABLE and ABS_FREQ_STEP are the same names that CalculateLocAndBands
                // writes.
                List<double> ifFreqStep = GetUpdatedArray("MB: IF_FREQ_STEP", true);
                List<double> oaFreqStep = GetUpdatedArray("HBD: OA_FREQ_STEP", true);
                List<double> ifCenterTable = GetUpdatedArray("MB: IF_CENTER_TABLE", true);
                List<double> switchpoints = GetUpdatedArray("MB: FREQ_BAND_CW_SWITCH", true);
                List<double> loOffsetBase = GetUpdatedArray("MB: LO_OFFSET_FREQ", true);
                List<double> IFPolarity = GetUpdatedArray("MB: IF_POLARITY", true);
                List<double> loLocFreq = GetUpdatedArray("MB: LO_FREQ_TABLE", true);
                List<double> absFreqStep = GetUpdatedArray("MB: ABS_FREQ_STEP", true);

                List<double> ifAttenLatchVals = GetUpdatedArray("MB: IF_ATTEN_LATCH_VALS", true);
                List<double> pathAttenLatchVals = GetUpdatedArray("MB: FINE_PATH_ATTEN_CONTROL", true);
                List<double> pathCoarseLatchVals = GetUpdatedArray("MB: PATH_ATTEN_CONTROL", true);
                List<double> deAttenLatchVals = GetUpdatedArray("HBD: ELEC_ATTEN_LATCH_VALS", true);

                List<double> ifCalSetMapping = GetUpdatedArray("MB: IF_CAL_SET_MAPPING", true);
                List<double> rfCalSetMapping = GetUpdatedArray("MB: RF_CAL_SET_MAPPING", true);
                List<double> oaCalSetMapping = GetUpdatedArray("MB: OA_CAL_SET_MAPPING", true);

                //1
                List<string> hwcArrayNames;
                // Every array whose name matches HW_MODE or LO_MODE is loaded here, numbered ones
                // included, with none of the filtering that CalculateLocAndBands applies.
                Dictionary<string, List<double>> modeArrays = new Dictionary<string, List<double>>();
                Dictionary<string, List<double>> locArrays = new Dictionary<string, List<double>>();
                ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(".*HW_MODE.*", out hwcArrayNames);
                foreach (string arrName in hwcArrayNames)
                {
                    modeArrays.Add(arrName, GetUpdatedArray(arrName, true));
                }

                ((ITBirdBaseAdjustment)mDut).GetCalArrayNamesMatchingExpression(".*LO_MODE.*", out hwcArrayNames);
                foreach (string arrName in hwcArrayNames)
                {
                    locArrays.Add(arrName, GetUpdatedArray(arrName, true));
                }

                //2
                Dictionary<int, List<string>> bandModeMaps = null;
                Dictionary<int, List<int>> freqBandMaps = null;
                Dictionary<int, List<int>> hwvBandMaps = null;
                Dictionary<int, List<int>> locBandMaps = null;
                Dictionary<int, int> elementMap = null;
                Dictionary<string, Dictionary<int, int>> whichElementMap = null;
                // The DUT derives band and mode maps from the switchpoints and mode arrays. Of its
                // outputs, this method uses freqBandMaps in the later calls, elementMap in step 9
                // and whichElementMap in step 10.1, and it reads all of them without null checks.
                mDut.GetFrequencyModesAndBandByHwc(switchpoints, modeArrays, locArrays, ref bandModeMaps, ref freqBandMaps, ref hwvBandMaps, ref locBandMaps, ref elementMap, ref whichElementMap);

                //3
                Dictionary<int, Dictionary<int, List<double>>> rfHwcLocMaps = null, absInInQMaps = null, ifHwcLocMaps = null, absLocMaps = null;
                int absPointCount = 0;
                // The DUT builds per-element frequency maps by hardware mode and LO state.
                // absInInQMaps, absLocMaps and absPointCount feed steps 9 and 14.1, and the RF and
                // IF maps feed the next calls.
                mDut.GetCalFrequenciesByHwcAndLoc(switchpoints, loLocFreq, absFreqStep, loOffsetBase, IFPolarity, modeArrays, locArrays, ref rfHwcLocMaps, ref absInInQMaps, ref ifHwcLocMaps, ref absLocMaps, ref absPointCount);

                //4
                Dictionary<int, List<double>> rfFreqMaps = null, rfCalFreqMaps = null, ifFreqMaps = null, ifCalFreqMaps = null, oaFreqMaps = null, oaCalFreqMaps = null;
                Dictionary<int, Dictionary<int, List<double>>> locFreqMaps = null, rfLocMaps = null, ifOaLocMaps = null;
                int rfPointCount = 0, ifPointCount = 0, oaPointCount = 0;
                // The same DUT call serves RF, IF and OA: RF uses the RF maps with PATH_FREQ_STEP,
                // IF uses the IF maps with IF_FREQ_STEP, and OA reuses the RF maps with
                // OA_FREQ_STEP. The point counts it returns size the default arrays built below.
                mDut.GetCalFrequenciesByCalset(switchpoints, freqBandMaps, rfHwcLocMaps, rfCalSetMapping, pathFreqStep, "RF", IFPolarity, loOffsetBase, loLocFreq, ref rfFreqMaps, ref rfCalFreqMaps, ref locFreqMaps, ref rfLocMaps, ref rfPointCount);

                //5
                mDut.GetCalFrequenciesByCalset(switchpoints, freqBandMaps, ifHwcLocMaps, ifCalSetMapping, ifFreqStep, "IF", IFPolarity, loOffsetBase, loLocFreq, ref ifFreqMaps, ref ifCalFreqMaps, ref locFreqMaps, ref ifOaLocMaps, ref ifPointCount);

                //6
                mDut.GetCalFrequenciesByCalset(switchpoints, freqBandMaps, rfHwcLocMaps, oaCalSetMapping, oaFreqStep, "OA", IFPolarity, loOffsetBase, loLocFreq, ref oaFreqMaps, ref oaCalFreqMaps, ref locFreqMaps, ref ifOaLocMaps, ref oaPointCount);

                //6.5
                int runningBase = 0;
                // For each cal set, INDICES holds the number of points before it, START holds its
                // first frequency or -1 when it has none, and FREQ holds all points concatenated.
                // Example: sets with 3, 0 and 2 points give INDICES 0, 3, 3, START f0, -1, g0, and
                // a FREQ array of 5 entries. Steps 7 and 8 repeat this for RF paths and for IF.
                for (int iter = 0; iter < oaFreqStep.Count; iter++)
                {
                    arrays[oaIndices].Add(runningBase);
                    if (!oaCalFreqMaps.ContainsKey(iter) || oaCalFreqMaps[iter].Count <= 0)
                    {
                        arrays[oaFreqStartArrayName].Add(-1);
                    }
                    else
                    {
                        arrays[oaFreqStartArrayName].Add(oaCalFreqMaps[iter][0]);
                        foreach (double freqPt in oaCalFreqMaps[iter])
                        {
                            arrays[oaFreqArrayName].Add(freqPt);
                            runningBase++;
                        }
                    }
                }

                //7
                runningBase = 0;
                for (int iter = 0; iter < pathFreqStep.Count; iter++)
                {
                    arrays[pathIndices].Add(runningBase);
                    if (!rfCalFreqMaps.ContainsKey(iter) || rfCalFreqMaps[iter].Count <= 0)
                    {
                        arrays[pathFreqStartArrayName].Add(-1);
                    }
                    else
                    {
                        arrays[pathFreqStartArrayName].Add(rfCalFreqMaps[iter][0]);
                        foreach (double freqPt in rfCalFreqMaps[iter])
                        {
                            arrays[pathFreqArrayName].Add(freqPt);
                            runningBase++;
                        }
                    }
                }

                //8
                runningBase = 0;
                for (int iter = 0; iter < ifFreqStep.Count; iter++)
                {
                    arrays[ifIndices].Add(runningBase);
                    if (!ifCalFreqMaps.ContainsKey(iter) || ifCalFreqMaps[iter].Count <= 0)
                    {
                        arrays[ifStartArrayName].Add(-1);
                    }
                    else
                    {
                        arrays[ifStartArrayName].Add(ifCalFreqMaps[iter][0]);
                        foreach (double freqPt in ifCalFreqMaps[iter])
                        {
                            arrays[ifFreqArrayName].Add(freqPt);
                            runningBase++;
                        }
                    }
                }

                //9
                runningBase = 0;
                List<double> defaultArr = arrays[absStartArrayName];
                // The loop below assigns into ABS_FREQ_START and IF_OFFSET by index up to
                // absFreqStep.Count - 1, so both lists must already hold that many entries when it
                // starts. Entries the loop does not reach keep whatever DefaultArray placed there.
                Apa.ArrayMath.DefaultArray<double>(ref defaultArr, -1, 0, absFreqStep.Count - 1);
                defaultArr = arrays[outOfBand_arName];
                Apa.ArrayMath.DefaultArray<double>(ref defaultArr, -1, 0, absFreqStep.Count - 1);
                // ABS_INDICES gets the running point count for every abs index. Only indices that
                // elementMap links to an element, and that the element's maps contain, get a
                // start, an offset and points.
                for (int iter = 0; iter < absFreqStep.Count; iter++)
                {
                    arrays[absIndices].Add(runningBase);
                    if (elementMap.ContainsKey(iter))
                    {
                        int element = elementMap[iter];
                        if (absInInQMaps.ContainsKey(element) && absInInQMaps[element].ContainsKey(iter))
                        {
                            // The point loop runs over the count of the absLocMaps list but reads
                            // absInInQMaps, so the absInInQMaps list for the same element and
                            // index must hold at least that many points.
                            if (absLocMaps[element].Count > 0)
                            {
                                if (IFPolarity[element] == 0)
                                {
                                    // IF_OFFSET is the first LO-map value minus the first point,
                                    // with the LO value negated first when IF_POLARITY is not 0.
                                    // Example: 3.375e9 and 3.0525e9 give 322.5e6 for polarity 0
                                    // and -6.4275e9 otherwise.
                                    arrays[outOfBand_arName][iter] = absLocMaps[element][iter][0] - absInInQMaps[element][iter][0];
                                }
                                else
                                {
                                    arrays[outOfBand_arName][iter] = -1 * absLocMaps[element][iter][0] - absInInQMaps[element][iter][0];
                                }
                                arrays[absStartArrayName][iter] = absLocMaps[element][iter][0];
                                for (int j = 0; j < absLocMaps[element][iter].Count; j++)
                                {
                                    var repl = absInInQMaps[element][iter][j];
                                    arrays[absFreqArrayName].Add(repl);
                                    runningBase++;
                                }
                            }
                        }
                    }
                }


                //10.1

                int numberOfBands = switchpoints.Count;
                // Integer division gives the number of coarse attenuation steps, reading
                // PATH_ATTEN_CONTROL as one block of PATH_FREQ_STEP.Count values per step; an
                // empty PATH_FREQ_STEP throws DivideByZeroException. Example: 64 latch values over
                // 8 paths give 8 steps.
                int numberOfSteps = pathCoarseLatchVals.Count / pathFreqStep.Count;
                Dictionary<string, List<double>> pathGainCal = new Dictionary<string, List<double>>();
                AddArraysMatchingExpression(@"(PATH|OUTPUT)_(GAIN|ATTEN)_(AMPL|PHASE)", false, pathGainCal);

                Dictionary<string, List<double>> pathLookup = new Dictionary<string, List<double>>();
                AddArraysMatchingExpression(@"PATH_GAIN_LOOKUP", false, pathLookup);
                // Each PATH_GAIN_LOOKUP array gets numberOfSteps × numberOfBands entries from
                // ArrayMath.Ones, laid out as one block of numberOfBands per attenuation step.
                // Step s of band b is therefore at b + s × numberOfBands: with 4 bands, step 2 of
                // band 1 is entry 9. The array's earlier contents are not copied in.
                foreach (string lookupName in pathLookup.Keys)
                {
                    List<double> lookupVals = new List<double>();
                    lookupVals.AddRange(Apa.ArrayMath.Ones(numberOfSteps * numberOfBands));
                    arrays.Add(lookupName, lookupVals);
                }

                foreach (string calName in pathGainCal.Keys)
                {

                    // The first run of digits in the name is read as its attenuation number. A
                    // name with no digits, or a PHASE name, is defaulted with 0 over rfPointCount
                    // points.
                    Match match = Regex.Match(calName, @"\d+");
                    List<double> calNameArr = pathGainCal[calName];
                    calNameArr.Clear();

                    if (calName.Contains("PHASE") || !match.Success)
                    {
                        Apa.ArrayMath.DefaultArray<double>(ref calNameArr, 0, 0, rfPointCount - 1);
                    }
                    else
                    {
                        List<int> stepPathAlreadyDone = new List<int>();
                        int atten = Convert.ToInt32(match.Value);
                        // FINE names take 250 per attenuation step over the RF points, and OUTPUT
                        // names take 5000 per step over the OA points: attenuation 3 gives 750 or
                        // 15000.
                        if (calName.Contains("FINE"))
                        {
                            Apa.ArrayMath.DefaultArray<double>(ref calNameArr, atten * 250d, 0, rfPointCount - 1);
                        }
                        else if (calName.Contains("OUTPUT"))
                        {
                            Apa.ArrayMath.DefaultArray<double>(ref calNameArr, atten * 5000, 0, oaPointCount - 1);
                        }
                        else
                        {
                            int whichAtten = atten;

                            // The coarse table is indexed from the other end: with 8 steps,
                            // attenuation 0 reads step 7 and attenuation 3 reads step 4.
                            int stepApplicable = (numberOfSteps - whichAtten) - 1;
                            foreach (string pathGainname in whichElementMap.Keys)
                            {
                                // The lookup array for each element name is "MB:
                                // PATH_GAIN_LOOKUP_" plus that name. It must be one of the lookup
                                // arrays created above, or the lookup throws KeyNotFoundException.
                                string tempKey = string.Format("MB: PATH_GAIN_LOOKUP_{0}", pathGainname);
                                foreach (int pathIndex in whichElementMap[pathGainname].Keys)
                                {
                                    int rfIndex = whichElementMap[pathGainname][pathIndex];
                                    int path = Convert.ToInt16(rfCalSetMapping[rfIndex]);
                                    // PATH_ATTEN_CONTROL is read step-major, one value per path
                                    // per step, at path + PATH_FREQ_STEP.Count × step.
                                    double pathCoarseVal = pathCoarseLatchVals[path + pathFreqStep.Count * stepApplicable];
                                    double arrayVal = 0;
                                    // Bands whose switchpoint is above 20e9 get 1, and attenuation
                                    // 0 gets 0. Otherwise the value builds on the same band's
                                    // entry for the next lower attenuation.
                                    if (switchpoints[pathIndex] > 20e9) arrayVal = 1;
                                    else
                                    {
                                        if (whichAtten != 0)
                                        {
                                            // The attenuator changes every half step. If the path coarse attenuator is the same going one step up, do not increase pathGainLookup
                                            if (pathCoarseVal == pathCoarseLatchVals[path + pathFreqStep.Count * (stepApplicable + 1)])
                                            {
                                                // Each entry is the one for attenuation - 1, plus
                                                // 2000 when the coarse latch changes between this
                                                // step and the one above it. Example: if the step 6
                                                // and step 7 latches differ, attenuation 1 gives 0 +
                                                // 2000 = 2000; if steps 5 and 6 match, attenuation 2
                                                // stays at 2000. The running sum therefore depends
                                                // on lower attenuation names being handled first.
                                                arrayVal = arrays[tempKey][pathIndex + ((whichAtten - 1) * numberOfBands)];
                                            }
                                            else
                                            {
                                                arrayVal = arrays[tempKey][pathIndex + ((whichAtten - 1) * numberOfBands)] + 2000;
                                            }
                                        }
                                    }
                                    arrays[tempKey][pathIndex + whichAtten * numberOfBands] = arrayVal;


                                    // Each RF path is written once per cal array, using the value
                                    // of the first band reached on that path and as many points as
                                    // that path has RF cal frequencies. The blocks follow the
                                    // order in which paths are met, not path number.
                                    if (!stepPathAlreadyDone.Contains(path))
                                    {
                                        List<double> pathGainArr = new List<double>();
                                        Apa.ArrayMath.DefaultArray<double>(ref pathGainArr, arrayVal, 0, rfCalFreqMaps[path].Count - 1);
                                        //Add the pathGain step per band to the previously determined array
                                        calNameArr.AddRange(pathGainArr);
                                        stepPathAlreadyDone.Add(path);
                                    }
                                }
                            }
                        }
                    }
                    // The list taken from pathGainCal is cleared, refilled and then stored under
                    // its own name; a name already present in arrays makes Add throw.
                    arrays.Add(calName, calNameArr);
                }

                //13.1
                List<double> detCorr = arrays[detCorr_arName];
                // DET_FLATNESS_GAIN gets the value 1 over the RF points.
                Apa.ArrayMath.DefaultArray<double>(ref detCorr, 1, 0, rfPointCount - 1);

                //13.2
                numberOfBands = rfCalSetMapping.Count;
                // numberOfBands now means the number of RF cal-set entries. Each fine path
                // attenuator step k adds a block of that many values scaled by 250 × k, so step 3
                // holds 750; ELEC_ATTEN_LOOKUP does the same with 5000 × k.
                for (int lookupIndex = 0; lookupIndex < pathAttenLatchVals.Count; lookupIndex++)
                {
                    arrays[pathAttenLookup_arName].AddRange(Apa.ArrayMath.Scale(Apa.ArrayMath.Ones(numberOfBands), 250 * lookupIndex));
                }

                for (int lookupIndex = 0; lookupIndex < deAttenLatchVals.Count; lookupIndex++)
                {
                    arrays[deAttenLookup_arName].AddRange(Apa.ArrayMath.Scale(Apa.ArrayMath.Ones(numberOfBands), 5000 * lookupIndex));
                }

                //13.3
                for (int lookupIndex = 0; lookupIndex < ifAttenLatchVals.Count / ifFreqStep.Count; lookupIndex++)
                {
                    // The number of IF attenuator steps is the latch count divided by the IF
                    // cal-set count. Step k fills one value per IF cal set with max(0, 30 - k), so
                    // step 0 holds 30, and step 30 and beyond hold 0.
                    arrays[ifAttenLookup_arName].AddRange(Apa.ArrayMath.Scale(Apa.ArrayMath.Ones(ifFreqStep.Count), Math.Max(0, 30 - lookupIndex)));
                }

                //14.1
                pathGainCal.Clear();
                // PHASE arrays are filled with 0 and all others with -40000, one value per abs
                // point from step 3.
                AddArraysMatchingExpression(@"(AMPL|PHASE)_ABS*", false, pathGainCal);
                foreach (string calName in pathGainCal.Keys)
                {
                    List<double> calNameArr = pathGainCal[calName];
                    calNameArr.Clear();
                    if (calName.Contains("PHASE"))
                    {
                        Apa.ArrayMath.DefaultArray<double>(ref calNameArr, 0, 0, absPointCount - 1);
                    }
                    else
                    {
                        Apa.ArrayMath.DefaultArray<double>(ref calNameArr, -40000, 0, absPointCount - 1);
                    }
                    arrays.Add(calName, calNameArr);
                }

                //14.2
                pathGainCal.Clear();
                AddArraysMatchingExpression(@"IF_ATTEN_(AMPL|PHASE)_DELTA*", false, pathGainCal);
                foreach (string calName in pathGainCal.Keys)
                {
                    Match match = Regex.Match(calName, @"\d+");
                    List<double> calNameArr = pathGainCal[calName];
                    calNameArr.Clear();
                    if (calName.Contains("PHASE"))
                    {
                        Apa.ArrayMath.DefaultArray<double>(ref calNameArr, 0, 0, ifPointCount - 1);
                    }
                    else
                    {
                        int atten = Convert.ToInt32(match.Value);
                        // IF attenuation amplitude deltas are (29 - attenuation) × 1000 per IF
                        // point: attenuation 5 gives 24000 and attenuation 29 gives 0. An AMPL
                        // name without digits makes Convert.ToInt32 of the empty match throw
                        // FormatException.
                        calNameArr.AddRange(Apa.ArrayMath.Scale(Apa.ArrayMath.Ones(ifPointCount), (29 - atten) * 1000));
                    }
                    arrays.Add(calName, calNameArr);
                }

                //14.3
                Dictionary<string, List<double>> powSens = new Dictionary<string, List<double>>();
                AddArraysMatchingExpression(@"MAX_ALC_POWER", false, powSens);
                foreach (string powSensName in powSens.Keys)
                {
                    List<double> powSensArr = new List<double>();
                    // Each MAX_ALC_POWER array gets the value 23835 once per CW switchpoint.
                    Apa.ArrayMath.DefaultArray<double>(ref powSensArr, 23835, 0, switchpoints.Count - 1);
                    arrays.Add(powSensName, powSensArr);
                }
            }
            #endregion
            #region CALDATA VALUES


            /// <summary>
            /// Special resource handler to load defaults from a legacy resource file, with a first line of values to restore multiple arrays at once. Each subsequent line is parsed and set to different locations
            /// within their arrays.
            /// </summary>
            /// <param name="resourceName"></param>
            /// <param name="lineNumber"></param>
            /// <param name="fileContents"></param>
            /// <param name="arrays"></param>
            public void CalculateMultipleArrays(string resourceName, string line, int lineNumber, StreamReader fileContents, out Dictionary<string, List<double>> arrays)
            {
                arrays = new Dictionary<string, List<double>>();
                try
                {
                    // The header search matches CalculateHwcLocTable, except that empty fields are
                    // kept as keys, so two empty header fields make Dictionary.Add throw. Only the
                    // caller's line is tested without trimming.
                    bool foundHeader = false;
                    string[] header = new string[] { };
                    do
                    {
                        if (!line.StartsWith("'") && line != "")
                        {
                            header = line.Split(',');
                            foreach (string itr in header)
                            {
                                arrays.Add(itr, new List<double>());
                                foundHeader = true;
                            }
                        }
                        // The next line is read only while no header has been found, so after this
                        // loop the reader sits just past the header and the data loop begins by
                        // reading.
                        if (!fileContents.EndOfStream && !foundHeader)
                        {
                            lineNumber++;
                            line = ReadLine(fileContents).Trim();
                        }
                    } while (!foundHeader);

                    //Default loop searches through the cal array file
                    while (!fileContents.EndOfStream)
                    {
                        //Format of GS cal arrays for type "default":
                        //array_name,array_length,default_start_index,default_code1,default_code2...,EOL
                        lineNumber++;
                        // Each line is read before it is processed, so the caller's line is never
                        // parsed as data, and the loop ends when the reader is exhausted.
                        line = ReadLine(fileContents).Trim();

                        //make sure commented lines are ignored
                        if (!line.StartsWith("'") && line != "")
                        {
                            try
                            {
                                string[] linePieces = line.Split(',');
                                for (int i = 0; i < linePieces.Length; i++)
                                {
                                    // Fields are paired with header columns by position, and blank
                                    // fields are skipped without shifting later ones, so arrays
                                    // may end with different lengths. Example: header "A,B,C" and
                                    // row "1,,3" add 1 to A and 3 to C, and nothing to B. Values
                                    // use the current culture, and extra fields throw.
                                    if (linePieces[i].Trim() != "")
                                        arrays[header[i]].Add(Convert.ToDouble(linePieces[i]));
                                }
                            }
                            catch
                            {
                                // The inner message carries the line number; the outer catch wraps
                                // it again with the resource name.
                                throw new Exception(string.Format("Could not parse line {0} in file to expected cal array value.", lineNumber));
                            }
                        }
                    }
                }
                catch (Exception caught)
                {
                    throw new Exception(String.Format("Problem reading {0} cal array file line number {1}.", resourceName, lineNumber), caught);
                }
            }
            #endregion
        
        #endregion

        /// <summary>
        /// Used to determine the status of the irmt using last known information.
        /// </summary>
        protected override void DeterminePassStatus()
        {
            // IsGroupToDefault("All") is true only when GroupToDefault has all 64 bits set. A full
            // default that left arrays without defaults lists them, and a run of any kind that
            // left none logs the banner. A partial default with leftovers logs nothing.
            if (IsGroupToDefault(TBird2CalArrayGroup.All.ToString()) && (mArraysThatWontBeDefaulted.Count > 0))
            {
                // (LogVerbosityEnum)~0 is the value with every bit set.
                LoggingUtils.WriteTextBasedOnVerbosity((LogVerbosityEnum)~0, "Full default was run but no defaults were found for the following arrays:");
                foreach (string arrayThatWontBeDefaulted in mArraysThatWontBeDefaulted)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity((LogVerbosityEnum)~0, string.Format("{0}", arrayThatWontBeDefaulted));
                }
            }
            else if (mArraysThatWontBeDefaulted.Count == 0)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "----------------ALL ARRAYS WERE DEFAULTED---------------");
            }
            // The status is updated with true on every path, whether or not any arrays were left
            // without defaults.
            UpdateStatus(true);
        }
    }
}
