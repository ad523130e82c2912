using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Agilent.Etms.DutDrivers.SS
{
    public abstract class TBirdDutBase : EsgCompatibleDutBase, ITBirdBaseAdjustment
    {

        #region Private Members

        private bool mInternalAlignment = false;
        /// <summary>
        /// This header is public and mutable. The firmware trigger commands below are built by
        /// appending to it.
        /// </summary>
        public string firmwareTrigHeader = @"DIAG:PROD:CONT:ENG:TRIG:";
        private Dictionary<int, List<double>> mAttenBandVminDictionary = new Dictionary<int, List<double>>();
        private Dictionary<int, List<double>> mElecAttenZerodBCorrection = new Dictionary<int, List<double>>();
        private List<List<double>> mElecAttenOnlyVmin = new List<List<double>>();
        private List<List<double>> mElecAttenOnlyVmax = new List<List<double>>();
        private List<List<double>> mMechAttenOnlyVmin = new List<List<double>>();
        private List<List<double>> mMechAttenOnlyVmax = new List<List<double>>();
        private List<double> mVMinFreqs = new List<double>();
        private List<double> mElecAttenSteps = new List<double>();
        private List<double> mMechAttenSteps = new List<double>();
        private List<double> mFreqBandLow = new List<double>();
        private List<double> mFreqBandHigh = new List<double>();
        private Dictionary<int, List<double>> mElecAttenLookupByStepAndBand = new Dictionary<int, List<double>>();

        #endregion

        #region Constructors

        public TBirdDutBase(IDirectIO directIO) : base(directIO) 
        {
        }

        #endregion

        #region Public Interface
        // ------------ These are the iRead IInstrument interface properties and methods --------------
        public bool ReOpenComInterface(int timeout_sec)
        {
            return true;
        }

        public bool CloseComInterface()
        {
            return true;
        }

        public virtual double FastFrequency_MHz
        {
            set
            {
                Frequency_MHz = value;
            }
        }

        public virtual double FastAmplitude_dBm
        {
            set
            {
                Amplitude_dBm = value;
            }
        }

        public bool InternalAlignment
        {
            get
            {
                return mInternalAlignment;
            }
            set
            {
                mInternalAlignment = value;
            }
        }

        /// <summary>
        /// The order is base preset, then service preset, then wait for completion, then switch the
        /// error queue to primary. The 2 s pause comes before the identity is read back.
        /// </summary>
        public override void Preset()
        {
            base.Preset();
            WriteDevice(@":SERV:PRES");
            OperationComplete();
            WriteDevice(@"SYST:ERROR:QUEUE PRIMARY");
            MiscUtils.sleep(2000);
            DisplayInstrumentInfo();
        }
        
        /// <summary>
        /// Returns configured packing information. This is a string of information about the other trigger boxes.
        /// Needs to be reimplemented for a TBird
        /// </summary>
        /// <returns></returns>
        public virtual string MultiBoxSyncInfoGet()
        {
           return QueryDevice("MBS:DIAG:INFO?");
        }

        /// <summary>
        /// With internal alignment the service preset and its 20 s wait are skipped, leaving only
        /// the base preset.
        /// </summary>
        public virtual void AdjustmentPreset()
        {
            base.Preset();
                        
            if (!mInternalAlignment)
            {
                WriteDevice(@":SERV:PRES");
                MiscUtils.sleep(20000);
            }
            OperationComplete();
            DisplayInstrumentInfo();
        }

        public override void Reset()
        {
            Preset();
        }

        public override double LatchRead(string latchName)
        {
            WriteDevice(string.Format(@":diag:latch:sel ""{0}""; :diag:latch:val?", latchName));
            return Convert.ToDouble(ReadDevice());
        }

        public override void LatchWrite(string latchName, double value)
        {
            WriteDevice(string.Format(@":diag:latch:sel ""{0}""; :diag:latch:val {1}", latchName, value));
        }

        public override void LatchWrite(string latchName, string value)
        {
            base.LatchWrite(latchName, value);
        }

        /// <summary>
        /// Returns bool indicating if the installed revision for the specified module is equal to or greater than the specified revision
        /// </summary>
        /// <param name="module"> ESA Module name. </param>
        /// <param name="hwid"> Threshold hardware id</param>
        /// <param name="ofRev"> Threshold OF revision, compared when the hardware ids are equal</param>
        /// <returns>Bool indicating if the installed revision for the specified module is equal to or greater than the specified revision</returns>
        public bool ModuleRevIsGreaterThanOrEqual(string module, int hwid, char ofRev)
        {
            bool retVal = false;
            // Convert.ToInt16 throws on ids above 32767 or on non-numeric text. An empty OF
            // revision string throws on the index below.
            int hwidN = Convert.ToInt16(ModuleHWID(module));
            char ofRevN = ModuleOFRev(module).ToCharArray()[0];

            if (hwidN == hwid)
            {
                retVal = ofRevN >= ofRev;
            }
            else
            {
                retVal = hwidN >= hwid;
            }
            return retVal;
        }
        public override void PowerOnPreset()
        {
            PowerOnPreset("Hard");
        }

        /// <summary>
        /// Any pupType other than "Soft" performs the hard power-up. The power-on and preset types
        /// are set first, so the unit comes back in the preset state.
        /// </summary>
        public void PowerOnPreset(string pupType)
        {
            int previousTimeout = TimeOut_ms;

            mCommonLib.LogInfo(LogVerbosityEnum.Always, "Presetting DUT ...", 30 * 1000);

            WriteDevice("SYST:PON:TYPE PRESET");
            WriteDevice("SYST:PRES:TYPE NORMAL");
            if (pupType == "Soft")
                WriteDevice("SERV:PRODUCTION:PUP");
            else
                WriteDevice("SERV:PRODUCTION:HPUP");

            // Set timeout to 1s until the DUT reappears.
            TimeOut_ms = 1000;

            bool devicePresentState;
            DateTime start;

            // This sleep is here to prevent being able to talk to the DUT before it shuts down

            MiscUtils.sleep(45000);

            // Delay until the DUT comes back
            start = DateTime.Now;
            devicePresentState = false;

            // Each failed *OPC? is bounded by the 1 s timeout set above. Together with the 600000
            // ms limit, this gives up about 10 minutes after the shutdown wait ended.
            while (!devicePresentState)
            {
                // Want to verify the DUT connection is actually back.  A *OPC? with the 1s timeout setting should 
                // just cycle for 1s (assuming talker is available).

                try
                {
                    // Asking for *OPC? is just a way to verify connection.  This returns a 1 for True, but is not 
                    // assigned to a variable because we don't care what it returns.  We want to verify the instrument
                    // is present on the bus.
                    QueryDevice("*OPC?");
                    devicePresentState = true;
                }
                catch
                {
                }

                if ((DateTime.Now - start).TotalMilliseconds > 600000)
                {

                    // This exception could be caught in Test.MeasureDutState.Reset(), and properly aborts
                    // on an error that is certainly not recoverable.
                    string message = @"Error during DUT Power On Preset.  Failed to reestablish connection to DUT.";
                    mCommonLib.LogInfo(LogVerbosityEnum.Always, message);
                    throw new Exception(message);
                }
            }

            // The bus is cleared and the unit is given 3 s to settle before the caller's timeout
            // is put back.
            ClearDevice();

            MiscUtils.sleep(3000);

            // Restore previous timeout setting.
            TimeOut_ms = previousTimeout;

            mCommonLib.LogInfo(LogVerbosityEnum.Always, @"DUT Preset");
        }

        /// <summary>
        /// Uses the passed in Regex expression to find and return all matching Cal Array names that exist on the instrument.
        /// </summary>
        /// <param name="arrayExpression">String of Regex-valid characters to search for</param>
        /// <param name="arrayNames">List of strings that match the Regex expression search</param>
        public void GetCalArrayNamesMatchingExpression(string arrayExpression, out List<string> arrayNames)
        {
            arrayNames = new List<string>();
            // IsMatch finds the pattern anywhere in a name unless the expression is anchored, so
            // "AB" also matches "XAB1".
            Regex regEx = new Regex(arrayExpression);

            foreach (string name in CalArrayNames())
            {
                if (regEx.IsMatch(name))
                {
                    arrayNames.Add(name);
                }
            }
        }

        public override List<double> CalArrayRead(string calArrayName)
        {
            return CalArrayReadBlock(calArrayName);
        }

        public override void CalArrayWrite(string calArrayName, List<double> calArray)
        {
            CalArrayWriteBlock(calArrayName, calArray);
        }

        /// <summary>
        /// Uses the passed in Regex expression to find all matching Cal Arrays on the instrument and reads their contents.
        /// </summary>
        /// <param name="arrayExpression">String of Regex-valid characters to search for</param>
        /// <param name="arrays">Matching array names with their contents</param>
        public void GetCalArraysMatchingExpression(string arrayExpression,
                                                   out Dictionary<string, List<double>> arrays)
        {
            arrays = new Dictionary<string, List<double>>();

            List<string> arrayNames;
            this.GetCalArrayNamesMatchingExpression(arrayExpression, out arrayNames);

            foreach (var name in arrayNames)
            {
                // Dictionary.Add throws if the instrument reports the same name twice.
                arrays.Add(name, CalArrayRead(name));
            }
        }

        /// <summary>
        /// Uses the passed in Regex expression to find and return a single Cal Array Name that exists on the instrument.
        /// Throws an exception if the string matches more than one array, which would confuse the test.
        /// </summary>
        /// <param name="expression">String of Regex-valid characters to match against</param>
        /// <returns>The single ArrayName matching the expression</returns>
        public string GetSingleArrayNameMatchingExpression(string expression)
        {
            List<string> arrayNames;
            this.GetCalArrayNamesMatchingExpression(expression, out arrayNames);

            // Both zero matches and more than one match throw, so the caller always gets exactly
            // one name.
            if (arrayNames.Count != 1)
                throw new Exception(string.Format("GetSingleArrayNameMatchingExpression: There were {0} arrays matching {1}",
                                                   arrayNames.Count, expression));

            var calName = arrayNames[0];
            return calName;
        }

        // ------------ These are the additional public methods, unique to the TBird --------------
        public override void AMSource(string amPath, string analogModulationSource)
        {
            // The case-insensitive "INT" is mapped to the internal function generator FUNC1. Other
            // sources are passed through unchanged.
            if (analogModulationSource.ToUpper() == "INT")
                WriteDevice(string.Format("{0}:SOUR {1}", amPath, "FUNC1"));
            else
                 WriteDevice(string.Format("{0}:SOUR {1}", amPath, analogModulationSource));
        }

        [Obsolete("Use 'ModuleHWID' method for TBird.  VUF does not exist with updated header description.")]
        public string ModuleVuf(string moduleName)
        {
            return ModuleHWID(moduleName);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double AlcMin_dBm
        {
            get
            {
                return -20;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public int HwConfigNumber
        {
            get
            {
                WriteDevice(@":DIAGnostic:PRODuction:HWCOnfig?");
                return Convert.ToInt16(ReadDevice());
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public int CurrentAttenBand
        {
            // This issues two queries. The hardware configuration number indexes the
            // attenuator-band array, so a number past the array's end throws.
            get
            {
                List<double> stringVal = CalArrayRead("MID: HW_CONFIG_TO_ATTEN");
                return Convert.ToInt16(stringVal[HwConfigNumber]);
            }
        }
        public override void CalStoreToEeprom()
        {
            this.WriteDevice("SERVice:CALibrate:FLUS\n");
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public override bool AttenHoldState
        {
            get
            {
                return (QueryDevice("pow:att:auto?") == "0");
            }
            // RF is turned on around the hold-mode change before auto attenuation is switched.
            // true writes auto 0 (hold), and false writes auto 1. The getter reads hold as auto
            // equal to "0".
            set
            {
                RFState = true;
                AttenHoldModeSet("AttenHoldOutput");
                RFState = true;
                WriteDevice(string.Format("pow:att:auto {0}", value ? 0 : 1));
            }
        }

        public override void IQModulatorBiasOn()
        {
            // IQ Modulator Bias Setting may only be done on instruments that have an IQ modulator
        }

        /// <summary>
        /// Queries band. This frequency band range is determined by HWC and often times, a
        /// different range is used in alignments.
        /// </summary>
        /// <returns>Current frequency band</returns>
        public int FreqBandGet()
        {
            return Convert.ToInt16(QueryDevice(@":DIAGnostic:PRODuction:HWConfig:FREQ:BAND?"));
        }

        /// <summary>
        /// Sets frequency band used on the unit.
        /// </summary>
        /// <param name="band"></param>
        public void FreqBandSet(int band)
        {
            // The band-mode override is written before the band, so the explicit band takes effect
            // instead of the one the hardware configuration chooses.
            WriteDevice(@":DIAGnostic:PRODuction:HWConfig:FBAM OVER");
            WriteDevice(@":DIAGnostic:PRODuction:HWConfig:FREQ:BAND " + band);
            OperationComplete();
        }

        public virtual void TemperatureCompStateSet(string mode)
        {
            switch (mode.ToUpper())
            {
                // bool.Parse accepts "True" and "False" in any case, which makes the original mode
                // string safe to parse here. The phase modes are accepted without sending
                // anything.
                case "TRUE":
                case "FALSE":
                    WriteDevice(@":POW:TEMP:COMP " + ((bool.Parse(mode) == true) ? "ON" : "OFF"));
                    break;
                case "PHASE ON":
                case "PHASE OFF":
                    // This mode is already present. Software Leveling has no comensation.
                    break;
                case "AMPL ON":
                    WriteDevice(@":POW:TEMP:COMP ON");
                    break;
                case "UPDATE OFF":
                    WriteDevice(@":POW:TEMP:COMP OFF");
                    break;
                default:
                    throw new Exception(string.Format("TemperatureCompStateSet: '{0}' is an invalid state", mode));
            }
        }

        /// <summary>
        /// Configuration 0 is never written. Otherwise the configuration lock is released, the
        /// number is set, and the lock is restored, in that order.
        /// </summary>
        public virtual void HardWareConfigSet(int HwConfigNumber)
        {
            const int HWC_UNSTABLE = 0;

            if (HwConfigNumber != HWC_UNSTABLE)
            {
                WriteDevice(@":DIAG:PROD:HWC:LOCK 0");
                WriteDevice(@":DIAG:PROD:HWC " + HwConfigNumber);
                WriteDevice(@":DIAG:PROD:HWC:LOCK 1");
            }
        }

        public virtual void AttenHoldModeSet(string mode)
        {
            throw new NotImplementedException(@"TbirdDutBase.AttenHoldModeSet(string) not implemented.  Provide implementations in child classes");
        }

        /// <summary>
        /// Controls the bypassing of the Electronic attenuator if required by HWC.
        /// </summary>
        /// <param name="bypass">true to bypass.</param>
        public void AttenBypassStateSet(bool bypass)
        {
            WriteDevice(@":POW:ATT:BYP:AUTO OFF");
            WriteDevice(@":POW:ATT:ELEC:BYP " + (bypass ? @"ON" : @"OFF"));
            OperationComplete();
        }

        public virtual void ElectronicAttenValueSet(int attValue)
        {
            throw new NotImplementedException(@"TbirdDutBase.ElectronicAttenValueSet(int) not implemented.  Provide implementations in child classes");
        }

        public virtual void PathAttenValueSet(int attValue)
        {
            throw new NotImplementedException(@"TbirdDutBase.PathAttenValueSet(int) not implemented.  Provide implementations in child classes");
        }

        public void TriggerModeSet(string mode)
        {
        }

        /// <summary>
        /// For "TRUE", ALC is forced off and then on, so the unit always sees a transition even if
        /// ALC was already on. Any value other than true or false (ignoring case) makes bool.Parse
        /// throw.
        /// </summary>
        public virtual void AlcStateSet(string mode)
        {
            // Turn it off
            if (mode.Trim().ToUpper() == "TRUE")
            {
                base.AlcState = false;
                base.AlcState = bool.Parse(mode);
            }
            else
            {
                base.AlcState = bool.Parse(mode);
            }
            OperationComplete();
        }

        public override void AbusZeroNode()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Existing list playback is stopped before the lists are rewritten. Either list may be
        /// null, which leaves that axis in CW. When both are given, their lengths must match, and
        /// the point count follows the frequency list first. For example, [1e9, 2e9] produces
        /// "LIST:FREQ 1000000000,2000000000".
        /// </summary>
        public override void ListSweepConfigure(List<double> frequencyList_Hz, List<double> amplitudeList_dBm,
                                                List<double> dwellList_S, bool retraceState)
        {
            ListSweepState(false);

            string freqListCommand = @"LIST:FREQ ";
            string amplListCommand = @"LIST:POW ";
            string dwellListCommand = @"LIST:DWELL ";

            if ((frequencyList_Hz != null) && (amplitudeList_dBm != null) &&
                (frequencyList_Hz.Count != amplitudeList_dBm.Count))
            {
                throw new Exception(@"TBirdDutDriver.ListSweepConfigure: frequency and amplitude list must be the same size if they are specified.");
            }

            int pointCount = (frequencyList_Hz != null) ? frequencyList_Hz.Count
                             : ((amplitudeList_dBm != null) ? amplitudeList_dBm.Count : 0);

            for (int i = 0; i < pointCount; i++)
            {
                if (frequencyList_Hz != null)
                    freqListCommand = string.Format("{0}{1}{2}", freqListCommand, frequencyList_Hz[i],
                                                    (i == pointCount - 1) ? "" : ",");
                if (amplitudeList_dBm != null)
                    amplListCommand = string.Format("{0}{1}{2}", amplListCommand, amplitudeList_dBm[i],
                                                    (i == pointCount - 1) ? "" : ",");
                // A dwell list is used only when its length equals the point count. Otherwise no
                // dwell command is sent and the unit keeps its previous dwell list.
                if ((dwellList_S != null) && (dwellList_S.Count == pointCount))
                {
                    dwellListCommand = string.Format("{0}{1}{2}", dwellListCommand, dwellList_S[i],
                                                     (i == dwellList_S.Count - 1) ? "" : ",");
                }
            }

            // Each list is loaded before its mode is switched to LIST, so the mode change sees the
            // new points.
            if (amplitudeList_dBm != null)
            {
                WriteDevice(amplListCommand);
                WriteDevice(@"POW:MODE LIST");
            }
            else
            {
                WriteDevice(@"POW:MODE CW");
            }

            if (frequencyList_Hz != null)
            {
                WriteDevice(freqListCommand);
                WriteDevice(@"FREQ:MODE LIST");
            }
            else
            {
                WriteDevice(@"FREQ:MODE CW");
            }

            if ((dwellList_S != null) && (dwellList_S.Count == pointCount))
                WriteDevice(dwellListCommand);
            
            WriteDevice(string.Format(@":LIST:RETR {0}", retraceState ? @"ON" : @"OFF"));
            OperationComplete();
        }

        public override void ListSweepState(bool state)
        {
            // false sends nothing and only waits for pending operations to complete.
            if (state) WriteDevice(@":INST LIST");

            OperationComplete();
        }

        public override void ListConfigureTriggerIn(bool positive, string pointType, string listType)
        {
            // Point advance is routed to the TRIGger1 input, and the slope set below applies to
            // that input. The list then plays continuously.
            WriteDevice(@":LIST:POINt:TRIGger:ADVance:SOURce " + pointType);
            WriteDevice(@":LIST:" + listType + @":TRIGger:ADVance:" + pointType + @":SOURce TRIGger1");
            WriteDevice(@":LIST:POINt:TRIGger:ADVance:TYPE TRIG");

            if (positive)
                WriteDevice(@":ROUTe:TRIGger1:INPut:SLOPe POSitive");
            else
                WriteDevice(@":ROUTe:TRIGger1:INPut:SLOPe NEGative");

            WriteDevice(@":LIST:SWEep:TRIGger:PLAY:TYPE CONT");

            OperationComplete();
        }

        public override void ListConfigureTriggerOut(string trigOut, string sweepOut)
        {
            // A null trigger or sweep output leaves that routing unchanged, while the settled mode
            // is always set to normal.
            if (trigOut != null)
                WriteDevice(@":ROUTe:TRIGger2:OUTput " + trigOut);

            WriteDevice(@":OUTPut:SETTled:MODE NORM");

            if (sweepOut != null)
                WriteDevice(@"ROUT:SOUT " + sweepOut);

            OperationComplete();
        }

        public override void ListSweepRestart()
        {
            // Each axis is switched back to CW only when it is not already CW, and both changes
            // complete before INIT starts a new sweep.
            string newFreqMode = QueryDevice("FREQ:MODE?");
            string newPowMode = QueryDevice("POW:MODE?");

            if (newFreqMode.Trim() != "CW")
            {
                WriteDevice("FREQ:MODE CW");
            }

            if (newPowMode.Trim() != "CW")
            {
                WriteDevice("POW:MODE CW");
            }

            OperationComplete();
            WriteDevice("INIT");
            OperationComplete();
        }

        public override void TriggerSetup(bool positive, string type)
        {
            WriteDevice("LIST:TRIG:SOUR " + type);
            if (positive)
                WriteDevice("TRIG:SLOPE POS");
            else
                WriteDevice("TRIG:SLOPE NEG");

            OperationComplete();
        }

        public bool CheckInstErrors()
        {
            bool errorFound = false;
            int errorLimit = 30;
            int errorCounter = 0;
            bool usingSTBDetect = false;

            if (Regex.Match(ModelNumber, @"N519[13]").Success)
                usingSTBDetect = true;

            string[] fwrevs;
            try
            {
                fwrevs = FWRev.Split('.');
            }
            catch
            {
                fwrevs = new string[] { "A", "0", "0" };
            }
            char rev = fwrevs[0][0];
            // Both fields are parsed with the invariant culture. A non-numeric or missing field
            // throws here, outside the try block.
            int name1 = Convert.ToInt32(fwrevs[1], CultureInfo.InvariantCulture);
            int name2 = Convert.ToInt32(fwrevs[2], CultureInfo.InvariantCulture);

            mCommonLib.LogInfo(LogVerbosityEnum.Medium, @"Checking Instrument Errors.");

            // Units whose model matches N5191 or N5193, with firmware whose second field is at
            // most 1 and third field at most 10, are checked through the status byte. For example,
            // "A.01.10" uses *STB? and "A.01.11" uses SYST:ERR:COUN?. A firmware string that
            // cannot be split falls back to "A.0.0".
            if ((usingSTBDetect) && (name1 <= 1) && (name2 <= 10))
            {
                WriteDevice("*STB?");
                string resp = ReadDevice();
                // Bit value 4 of the status byte is the error/event queue summary bit. A nonzero
                // result means at least one error is queued.
                errorFound = ((Convert.ToInt32(resp, CultureInfo.InvariantCulture) & 4) != 0 ? true : false);
            }
            else
            {
                WriteDevice(@"SYST:ERR:COUN?");
                string resp = ReadDevice();
                if (Convert.ToInt32(resp, CultureInfo.InvariantCulture) > 0)
                    errorFound = true;
            }

            string tempResponse = GetInstError();
            // The queue is drained one entry per query. It stops at the empty-queue reply "+0,No
            // error" or after 30 logged entries, so a queue that keeps refilling cannot loop
            // forever. When errorFound is false, one error is still read and discarded.
            while ((errorFound) && (tempResponse != "+0,No error") && (errorCounter < errorLimit))
            {
                errorCounter++;
                string sErrMsg = "Error " + String.Format("{0,2:d}", errorCounter) + ": " + tempResponse;
                mCommonLib.LogInfo(LogVerbosityEnum.Always, sErrMsg);
                tempResponse = GetInstError();
            }

            if (!errorFound)
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Medium, @"No Instrument Errors Found.");
            }

            return errorFound;
        }

        public string GetInstError()
        {
            WriteDevice(@"SYST:ERR?");
            return ReadDevice();
        }

        public void ExternalFirmwareTrigger(bool positive, string type)
        {
            WriteDevice(firmwareTrigHeader + @"AUTO OFF");
            WriteDevice(firmwareTrigHeader + @"SOUR EXT");
            WriteDevice(firmwareTrigHeader + @"EXT:SOUR " + type);
            OperationComplete();
        }

        public void OpenFirmwareTrigger()
        {
            WriteDevice(firmwareTrigHeader + @"AUTO ON");
            OperationComplete();
        }


        #endregion

        /// <summary>
        /// Firmware at or above A.01.41 must be put into programming mode first. After the load the
        /// unit is hard power-cycled. ConfigureProgrammablePart below does the same with a soft
        /// power-up.
        /// </summary>
        public void UploadProgrammablePart(string boardPrefix, string part, byte[] bits)
        {
            if (IsFwRevGreaterThanOrEqual("A.01.41"))
            {
                EnableFwProgram();
            }

            string s = String.Format("DIAG:FPGA:PROG:BIN \"{0}\", \"{1}\",", boardPrefix, part);
            WriteBlockData(s, bits);
            // The 5 s pause keeps the completion query from reaching the unit before it stops
            // responding.
            MiscUtils.sleep(5 * 1000);

            // This may take a while... Typically 180s to load an ESG and PSG
            OperationComplete(180 * 1000);

            // Preset the unit. Technically, this is a HPUP without HPUP effects.
            PowerOnPreset("Hard");
        }

        public void ConfigureProgrammablePart(string boardPrefix, string part, byte[] bits)
        {
            if (IsFwRevGreaterThanOrEqual("A.01.41"))
            {
                EnableFwProgram();
            }

            string s = String.Format("DIAG:FPGA:CONF:BIN \"{0}\", \"{1}\",", boardPrefix, part);
            WriteBlockData(s, bits);

          	// This sleep is here to prevent being able to talk to the DUT before it shuts down
	    	MiscUtils.sleep(5*1000);

	    	// This may take a while... Typically 180s to load an ESG and PSG
	    	OperationComplete(180*1000);

	    	// Preset the unit. Technically, this is a HPUP without HPUP effects.
	    	PowerOnPreset("Soft");        
        }

        private void EnableFwProgram()
        {
            // The query is sent only for its side effect of enabling firmware programming, and the
            // reply is discarded.
            QueryDevice(":DIAG:FMWR:INST:MOD? \"None\",\"None\",\"None\"");
        }

		/// <summary>
		/// Resets the DUT using the HPUP command
		/// </summary>
        public void TBirdHardPreset()
        {
            // Grab time out.
            int lTimeOutDelay = 10000;

            WriteDevice("SERV:PRODUCTION:HPUP");

            // Update this to close socket and reopen socket and close all errors 
            this.CloseComInterface();

            System.Threading.Thread.Sleep(10000);

            //Re-establish com
            if (!this.ReOpenComInterface(lTimeOutDelay))
                throw new Exception("Unable to re-connect to instrument.");   
        }

        /// <summary>
        /// Instruments with a FW revision greater than or equal to A.1.41 support Binary
        /// Block Data porgramming on the special commands :DIAG:FPGA:PROG:BIN and
        /// :DIAG:FPGA:CONF:BIN. This method allows you to specify the part of your choice
        /// to program. Consult your local instrument FE for further details.
        /// </summary>
        public void WriteBlockData(string commandString, byte[] blockData)
        {
            String byteCount = blockData.Length.ToString();
            String byteCountLength = byteCount.Length.ToString();

            commandString += (("#" + byteCountLength) + byteCount);
            byte[] commandBlock = System.Text.Encoding.ASCII.GetBytes(commandString);

            // Create new bytes array to hold both concatenated
            byte[] newBlockData = new byte[commandBlock.Length + blockData.Length + 1];
            Buffer.BlockCopy(commandBlock, 0, newBlockData, 0, commandBlock.Length);
            Buffer.BlockCopy(blockData, 0, newBlockData, commandBlock.Length, blockData.Length);

            // Line break at end of command as all commands must have a <ln> at end.
            newBlockData[newBlockData.Length - 1] = 0x0A;

            // The bytes go straight to the I/O layer instead of through WriteDevice, so the binary
            // payload is sent as is.
            DirectIO.WriteBytes(newBlockData, 0, newBlockData.Length);
        }

        #region Virtual TBird specific adjustment functions

        /// <summary>
        /// Returns attenuator value of the "0 dB" electronic attenuator setting, at the specified frequency, with the specified mech atten.
        /// </summary>
        /// <param name="frequency">in Hz</param>
        /// <returns></returns>
        public virtual double GetAttenOf0dBElectronicAttenuator(double frequency, int mechAttenState)
        {
            throw new NotImplementedException(@"TBirdDutBase.GetAttenOf0dBElectronicAttenuator(double, int) needs an implementation in derived class");
        }

        public virtual void SetAgileAttenStateForPower(double power)
        {
            throw new NotImplementedException(@"TBirdDutBase.SetAgileAttenStateForPower(double) needs an implementation in derived class");
        }

        public virtual void AlcDoInternalPowerAlignment(double ampl)
        {
            double origAmplitude = Amplitude_dBm;
            bool origRFState = RFState;

            // The caller's amplitude and RF state are restored even if the bias alignment throws
            // or times out after 10 s.
            try
            {
                Amplitude_dBm = ampl;
                RFState = true;
                WriteDevice(@":CALibration:POWer:MODulator:BIAS");
                OperationComplete(10000);
            }
            finally
            {
                Amplitude_dBm = origAmplitude;
                RFState = origRFState;
            }
        }

        /// <summary>
        /// Returns the current position of the mechanical attenuator state
        /// This method needs to be reimplemented for each unique hardware config that requires an atten state.
        /// </summary>
        /// <returns></returns>
        public virtual int GetCurrentMechAttenState()
        {
            throw new NotImplementedException(@"TBirdDutBase.GetCurrentMechAttenState() needs an implementation in derived class");
        }
        /// <summary>
        /// Returns a string containing the various temperature sensor readings on the instrument.
        /// </summary>
        /// <remarks>
        /// The format of the string is [sensor name]:[temperature]
        /// where 'sensor name' is the name of the temperature sensor
        /// on the module, and 'temperature' is the temperature in Celcius.
        /// </remarks>
        public virtual Dictionary<string, double> GetTempReadings()
        {
            throw new NotImplementedException(@"TBirdDutBase.GetTempReadings() needs an implementation in derived class");
        }

        /// <summary>
        /// This method resturns the calibration temperature that is closest/most approproate to phase. This is a pre defined temperature
        /// and is used in phase correction equations.
        /// </summary>
        public virtual double GetCurrentTempForPhaseCal()
        {
            throw new NotImplementedException(@"TBirdDutBase.GetCurrentTempForPhaseCal() needs an implementation in derived class");
        }

        public virtual void InitilizeFrequencyControl()
        {
            throw new NotImplementedException(@"TBirdDutBase.InitilizeFrequencyControl() needs an implementation in derived class");
        }

        public virtual double ModScaleNominal(int hwc)
        {
            throw new NotImplementedException(@"TBirdDutBase.ModScaleNominal(int) needs an implementation in derived class");
        }

        public virtual void InstrumentModeSet(string instrumentMode)
        {
            throw new NotImplementedException(@"TBirdDutBase.InstrumentModeSet(string) needs an implementation in derived class");
        }

        public virtual void FreqModeSet(string freqMode)
        {
            throw new NotImplementedException(@"TBirdDutBase.FreqModeSet(string) needs an implementation in derived class");
        }

        public virtual void SwitchSpeedModeSet(string mode)
        {
            throw new NotImplementedException(@"TBirdDutBase.SwitchSpeedModeSet(string) needs an implementation in derived class");
        }

        public virtual List<double> GetCWBandsHz()
        {
            throw new NotImplementedException(@"TBirdDutBase.GetCWBandsHz() needs an implementation in derived class");
        }

        public virtual List<double> GetHwcBandsHz()
        {
            throw new NotImplementedException(@"TBirdDutBase.GetHwcBandsHz() needs an implementation in derived class");
        }

        public virtual double ModScaleGet()
        {
            throw new NotImplementedException(@"TBirdDutBase.ModScaleGet() needs an implementation in derived class");
        }

        public virtual void DitherModeSet(string mode)
        {
            throw new NotImplementedException(@"TBirdDutBase.DitherModeSet(string) needs an implementation in derived class");
        }

        public virtual int HwcGet()
        {
            throw new NotImplementedException(@"TBirdDutBase.HwcGet() needs an implementation in derived class");
        }

        public virtual void PermuteModeSet(string mode)
        {
            throw new NotImplementedException(@"TBirdDutBase.PermuteModeSet(string) needs an implementation in derived class");
        }

        public virtual void SetCalTempForPhase()
        {
            throw new NotImplementedException(@"TBirdDutBase.SetCalTempForPhase() needs an implementation in derived class");
        }

        #endregion


        #region ITBirdBaseAdjustment Members

        string ITBirdBaseAdjustment.GetOptionString()
        {
            return base.GetOptionString();
        }

        #endregion
    }
}
