/*
 * Drives a signal generator by sending SCPI text through the base class's WriteDevice, QueryDevice
 * and ReadDevice. Most members turn one property or call into one or a few commands, converting
 * MHz to Hz and booleans to 0/1 or ON/OFF on the way. In the mode, standard, filter and format
 * selectors, string options are matched against the nested constant classes before being sent, and
 * an unmatched value is logged through mCommonLib instead of being thrown. Waveform files and
 * calibration arrays are sent as hand-built definite-length binary blocks. Calibration array
 * names, sizes and read values are cached in two dictionaries, which the write, resize and restore
 * methods update.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Globalization;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;



namespace Agilent.Etms.DutDrivers.SS
{
    /// <summary>
    /// Signal generator driver base for the Standalone platform.
    /// </summary>
    public abstract class   EsgCompatibleDutBase:DutBase
    {
        
        /// <summary>
        /// Upper frequency limit in MHz, read from the instrument on first use. 0 means not yet
        /// read, so a reply of 0 would be queried again on every access.
        /// </summary>
        private double mFrequencyMax_MHz = 0;
        /// <summary>
        /// Lower frequency limit in MHz, cached under the same rule as mFrequencyMax_MHz.
        /// </summary>
        private double mFrequencyMin_MHz = 0;

        #region Cal Array Members
        /// <summary>
        /// Cache of calibration arrays already read, keyed by array name. CalArrayRead fills it.
        /// CalArrayWrite and CalArrayWriteBlock drop the entry for the array they write, and
        /// CalArrayRestore() empties it, so later reads of those arrays go back to the instrument.
        /// </summary>
        protected Dictionary<string, List<double>> mCalArraysRead = new Dictionary<string, List<double>>();
        /// <summary>
        /// Map from cal array name to element count. It stays null until CalArrayGetNames first
        /// lists the arrays on the instrument, and once filled it answers every later name and size
        /// lookup. CalArrayResize changes one size in place.
        /// </summary>
        private Dictionary<string, int> mCalArrayNames = null;

        #endregion


        #region Constructors

        /// <summary>
        /// Hands the I/O channel to DutBase. Nothing else is set up here beyond the field
        /// initialisers.
        /// </summary>
        public EsgCompatibleDutBase(IDirectIO directIO)
            : base(directIO)
        {
        }

        #endregion

        /// <summary>
        /// Presets the instrument and sets up a two-point list sweep between a start and a stop
        /// point, with RF on, modulation off and points stepped by a rising external trigger.
        /// Frequencies given in MHz are written in Hz: 100 and 200 MHz become "LIST:FREQ
        /// 100000000,200000000". Powers are sent in dBm unchanged.
        /// </summary>
        public void SwitchParams(double startFreq_MHz, double stopFreq_MHz, double startPower_dBm, double stopPower_dBm)
        {
            // The list settings below are sent only after the preset, Reset and OperationComplete
            // calls. This keeps the preset from overwriting them.
            WriteDevice("SYSTEM:PRESET");
            Reset();
            OperationComplete();
     
            RFState = true;
            WriteDevice("LIST:TRIG:SOUR EXT");
            WriteDevice("TRIG:SLOPE POS");
            WriteDevice(String.Format("LIST:FREQ {0},{1}", startFreq_MHz * 1000000, stopFreq_MHz * 1000000));
            WriteDevice(String.Format("LIST:POW {0},{1}", startPower_dBm, stopPower_dBm));
            WriteDevice("OUTPut:MOD OFF");
            // Both power and frequency are switched to list mode, so the two-point lists written
            // above drive the output rather than the CW settings.
            WriteDevice("POW:MODE LIST");
            WriteDevice("FREQ:MODE LIST");
            WriteDevice("LIST:TYPE LIST");                        
            // Continuous initiation keeps re-arming the sweep, so it runs without further INIT
            // commands. ListSweepState can turn it off again.
            WriteDevice("INIT:CONT:ALL ON");
        }
        #region public virtual void ListSweepState(bool state)
        /// <summary>
        /// Turns continuous initiation of all sweeps on or off. ListSweepConfigure calls it with
        /// false before loading new lists and does not turn it back on.
        /// </summary>
        public virtual void ListSweepState(bool state)
        {
            WriteDevice(String.Format("INIT:CONT:ALL {0}", state ? "ON" : "OFF"));            

        }
        #endregion

        #region public virtual void ListSweepConfigure(List<double> frequencyList_Hz, List<double> amplitudeList_dBm, List<double> dwellList_S, bool retraceState)

        /// <summary>
        /// Builds comma-separated LIST:FREQ, LIST:POW and LIST:DWELL commands from the given lists,
        /// loads them, then sets retrace. A null amplitude or frequency list puts that axis in CW
        /// instead of list mode. Values are joined with default number formatting. For example,
        /// frequencies {1e9, 2e9} give "LIST:FREQ 1000000000,2000000000".
        /// </summary>
        public virtual void ListSweepConfigure(List<double> frequencyList_Hz, List<double>amplitudeList_dBm, List<double>dwellList_S, bool retraceState)
        {
            WriteDevice("LIST:TYPE LIST");
            // Sweeping is stopped before the lists change. This method leaves it off, so the
            // caller has to re-enable it, for example with ListSweepState(true) or
            // ListSweepRestart.
            ListSweepState(false);
            String strFrequencyList = "LIST:FREQ ";
            String strAmplitudeList = "LIST:POW ";
            String strDwellList = "LIST:DWELL ";

            // When both lists are given they must match in length. If either is null this check is
            // skipped.
            if ((frequencyList_Hz != null) && (amplitudeList_dBm != null) && (frequencyList_Hz.Count != amplitudeList_dBm.Count))
            {
                throw new Exception("EsgCompatibleDutBase.ListSweepConfigure: frequency and amplitude list must be the same size if they are specified.");
            }

            // The loop reads frequencyList_Hz.Count and amplitudeList_dBm[i], so both lists need
            // to be non-null by this point. The last item gets no trailing comma, because i is
            // compared with Count - 1.
            for (int i = 0; i < frequencyList_Hz.Count; i++)
            {
                strFrequencyList = String.Format("{0}{1}{2}", strFrequencyList, (frequencyList_Hz[i]), ((i == (frequencyList_Hz.Count - 1)) ? "" : ","));
                strAmplitudeList = String.Format("{0}{1}{2}", strAmplitudeList, (amplitudeList_dBm[i]), ((i == (frequencyList_Hz.Count - 1)) ? "" : ","));
                
                // Dwell times are added only when the dwell list has exactly one entry per
                // frequency. With any other length no LIST:DWELL command is built or sent, and the
                // dwell setting is left untouched.
                if (dwellList_S!= null && dwellList_S.Count == frequencyList_Hz.Count)
                {
                    strDwellList = String.Format("{0}{1}{2}", strDwellList, (dwellList_S[i]), ((i == (dwellList_S.Count - 1)) ? "" : ","));
                }
            }
            // Each list is written before its mode switches to LIST, so the mode change picks up
            // the new points.
            if (amplitudeList_dBm != null)
            {
                WriteDevice(strAmplitudeList);
                WriteDevice("POW:MODE LIST");
            }
            else
                WriteDevice("POW:MODE CW");

            if (frequencyList_Hz != null)
            {
                WriteDevice(strFrequencyList);
                WriteDevice("FREQ:MODE LIST");
            }
            else
                WriteDevice("FREQ:MODE CW");

            // Repeats the length test from inside the loop, so strDwellList is sent only when the
            // loop filled it.
            if (dwellList_S != null&& dwellList_S.Count == frequencyList_Hz.Count)
                WriteDevice(strDwellList);

            WriteDevice(String.Format(":LIST:RETR {0}",retraceState ? "ON" : "OFF"));

        }
        #endregion public virtual void ListSweepSetup(List<double> frequencyList_Hz, List<double>amplitudeList_dBm, List<double>dwellList_S)

        #region public virtual void ListConfigureTriggerIn(bool positive, string pointType, string listType)

        /// <summary>
        /// Sets the point trigger source (LIST:TRIG:SOUR) and the sweep trigger source (TRIG:SOUR)
        /// separately, then the slope. Both sources are sent as given, for example the
        /// ListTriggerInType tokens IMM, BUS or EXT.
        /// </summary>
        public virtual void ListConfigureTriggerIn(bool positive, string pointType, string listType)
        {
            WriteDevice("LIST:TRIG:SOUR " + pointType);
            WriteDevice("TRIG:SOUR " + listType);
            if (positive)
                WriteDevice("TRIG:SLOPE POS");
            else
                WriteDevice("TRIG:SLOPE NEG");

        }
        #endregion

        #region public virtual void ListConfigureTriggerOut(string trigOut, string sweepOut)

        /// <summary>
        /// Routes the trigger-out and sweep-out signals, for example to ListTriggerOutType tokens.
        /// A null argument leaves that routing unchanged, so either one can be set without the
        /// other.
        /// </summary>
        public virtual void ListConfigureTriggerOut(string trigOut, string sweepOut)
        {
            if (trigOut != null)
                WriteDevice("ROUT:TOUT " + trigOut);
            if (sweepOut != null)
                WriteDevice("ROUT:SOUT " + sweepOut);
        }

        #endregion

        #region public virtual void ListSweepRestart()
        /// <summary>
        /// Saves both mode replies so they can be written back verbatim. Dropping both modes to CW,
        /// restoring the saved modes and then sending INIT is how this method restarts the sweep.
        /// Whatever mode was active, list or CW, is what ends up active again.
        /// </summary>
        public virtual void ListSweepRestart()
        {
            string freq_mode = QueryDevice("FREQ:MODE?");
            string power_mode = QueryDevice("POW:MODE?");
            // set to CW
            WriteDevice("FREQ:MODE CW");
            WriteDevice("POW:MODE CW");
            //restore to List
            WriteDevice("FREQ:MODE " + freq_mode);
            WriteDevice("POW:MODE " + power_mode);
            WriteDevice("INIT");
        }
        #endregion

        #region public virtual void TriggerSetup(bool positive, string type)
        /// <summary>
        /// Like ListConfigureTriggerIn, but sets only the point trigger source and the slope,
        /// leaving TRIG:SOUR as it is.
        /// </summary>
        public virtual void TriggerSetup(bool positive, string type)
        {
            WriteDevice("LIST:TRIG:SOUR " + type);
            if (positive)
                WriteDevice("TRIG:SLOPE POS");
            else
                WriteDevice("TRIG:SLOPE NEG");
        }
        #endregion
        #region public void ArbTriggerSetup(string source, string type, string mode)
        /// <summary>
        /// Sets the ARB trigger source, then the mode for one trigger type as a path segment. For
        /// example, type ArbTriggerType.Single gives "RAD:ARB:TRIG:TYPE:SING" followed by the mode.
        /// </summary>
        public void ArbTriggerSetup(string source, string type, string mode)
        {
            WriteDevice("RAD:ARB:TRIG " + source);
            WriteDevice(String.Format("RAD:ARB:TRIG:TYPE:{0} {1}", type, mode));
        }
        #endregion
        #region public void TriggerBus()
        /// <summary>
        /// Sends the common *TRG bus trigger. It pairs with sources set to BUS, such as
        /// ListTriggerInType.Bus or ArbTriggerSource.Bus.
        /// </summary>
        public void TriggerBus()
        {
            WriteDevice("*TRG");
        }
        #endregion

        #region public virtual double Frequency_MHz

        /// <summary>
        /// The instrument works in Hz. The getter parses the reply with invariant culture and
        /// divides by 1e6, so "1.5E+09" reads as 1500. The setter multiplies by 1e6, so 2.4 is sent
        /// as 2400000000 with a point as the decimal separator on any locale.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual double Frequency_MHz
        {
            get
            {
                string freqString = QueryDevice(String.Format("SOURce:FREQuency?"));
                return ((Convert.ToDouble(freqString, CultureInfo.InvariantCulture)) / 1000000);
            }
            set
            {
                double dFreqValue = (value * 1000000);
                WriteDevice(String.Format(CultureInfo.InvariantCulture, ":SOURce:FREQuency {0}", dFreqValue));
            }
        }
        #endregion

        #region public virtual double FrequencyMax_MHz

        /// <summary>
        /// Queries the MAX center-frequency limit only while mFrequencyMax_MHz is 0, then returns
        /// the cached MHz value without talking to the instrument. For example, a reply of "6E+09"
        /// is stored as 6000.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual double FrequencyMax_MHz
        {
            get
            {
                if (mFrequencyMax_MHz == 0)
                {
                    string freqString = QueryDevice(String.Format(":SOURce:FREQuency:CENTer? MAX"));
                    mFrequencyMax_MHz = ((Convert.ToDouble(freqString, CultureInfo.InvariantCulture)) / 1000000);
                }
                return (mFrequencyMax_MHz);
            }


        }
        #endregion

        #region public virtual double FrequencyMin_MHz

        /// <summary>
        /// Same lazy caching as FrequencyMax_MHz, using the MIN limit and mFrequencyMin_MHz.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual double FrequencyMin_MHz
        {
            get
            {
                if (mFrequencyMin_MHz == 0)
                {
                    string freqString = QueryDevice(String.Format(":SOURce:FREQuency:CENTer? MIN"));
                    mFrequencyMin_MHz = ((Convert.ToDouble(freqString, CultureInfo.InvariantCulture)) / 1000000);
                }
                return (mFrequencyMin_MHz);
            }


        }
        #endregion

        #region public virtual bool FrequencyInternalReferenceState

        /// <summary>
        /// True only when the ROSC:SOUR? reply equals "INT" (ReferenceOscillatorSource.Int), so
        /// AUTO, EXT or any other reply reads as false. The setter chooses only between INT and
        /// EXT.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool FrequencyInternalReferenceState
        {
            get
            {
                bool internalReferenceState;

                // Get the current frequency reference state
                string references = QueryDevice("ROSC:SOUR?");
                // check if its internal
                if (references == ReferenceOscillatorSource.Int)
                    internalReferenceState = true;
                else
                    internalReferenceState = false;

                return internalReferenceState;
            }
            set
            {
                if (value)
                    WriteDevice("ROSC:SOUR INT");
                else
                    WriteDevice("ROSC:SOUR EXT");
            }
        }
        /// <summary>
        /// Accepts only the exact, case-sensitive ExtRefInputBwType values "Min", "Max" and "Def",
        /// and sends them upper-cased, so "Max" becomes "ROSC:BAND:EXT MAX". Anything else,
        /// including "max", is logged as an error and nothing is sent.
        /// </summary>
        public virtual void SetExternalReferenceInputBandwidth(string setting)
        {
            switch (setting)
            {
                case ExtRefInputBwType.Min:
                case ExtRefInputBwType.Max:
                case ExtRefInputBwType.Def:
                    WriteDevice("ROSC:BAND:EXT "+setting.ToUpper());
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("ExtRefInputBwType: "+setting+" not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "SetExternalReferenceInputBandwidth"));
                    break;
            }
        }
        #endregion

        #region public virtual double Amplitude_dBm

        /// <summary>
        /// Power in dBm with no unit conversion. Both directions use invariant culture, so -10.5 is
        /// sent as "source:pow -10.5 dbm" on any locale and read back the same way.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual double Amplitude_dBm
        {
            get
            {
                string amplitudeString = QueryDevice("source:pow?");
                return (Convert.ToDouble(amplitudeString, CultureInfo.InvariantCulture));
            }
            set
            {
                WriteDevice(String.Format(CultureInfo.InvariantCulture, "source:pow {0} dbm", value));
            }
        }
        #endregion

        #region public virtual bool RFBlankingState
        /// <summary>
        /// Write-only: the blanking state cannot be read back through this class.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool RFBlankingState
        {
            set
            {
                WriteDevice(String.Format(":OUTP:BLAN {0}", value ? 1 : 0));
            }
        }
        #endregion

        #region public double AlcLevel_dBm

        /// <summary>
        /// The setter first sets AttenHoldState, which turns attenuator auto mode off, so the
        /// attenuator is held before the ALC level changes. The getter relies on the base
        /// QueryDevice overload that parses the reply into a double.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public double AlcLevel_dBm
        {
            get
            {
                double alcLevel;

                QueryDevice(":POW:ALC:LEV?", out alcLevel);

                return alcLevel;
            }
            set
            {
                AttenHoldState = true;
                WriteDevice(String.Format(":POW:ALC:LEV {0} dBm", value));
            }
        }

        #endregion

        #region public virtual int AttenLevel_dB
        /// <summary>
        /// Whole dB only. The getter uses the int-parsing QueryDevice overload, and the setter
        /// writes 10 as ":POW:ATT 10 DB".
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual int AttenLevel_dB
        {
            get
            {
                int attenLevel_dB;
                QueryDevice(":POW:ATT?", out attenLevel_dB);
                return attenLevel_dB;
            }
            set
            {
                int attenLevel_dB = value;
                WriteDevice(String.Format(":POW:ATT {0} DB", attenLevel_dB));
            }
        }
        #endregion

        #region public virtual bool AlcOpenState
        /// <summary>
        /// Inverse of AlcState on the same query: "open" means the ALC is off. True therefore reads
        /// back from reply "0", and the setter sends 0 for true. A reply other than "0" or "1"
        /// makes both AlcOpenState and AlcState false.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool AlcOpenState
        {
            get
            {
                string dummyStr = QueryDevice("pow:alc:stat?");
                return dummyStr == "0";
            }
            set
            {
                WriteDevice(String.Format("POW:ALC:STATe {0}", (value ? 0 : 1)));
            }
        }
        #endregion

        #region public virtual bool AlcState
        /// <summary>
        /// True only for a reply of exactly "1". The setter sends 1 or 0 directly, the opposite
        /// mapping to AlcOpenState.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool AlcState
        {
            get
            {
                string dummyStr = QueryDevice("pow:alc:stat?");
                return dummyStr == "1";
            }
            set
            {
                WriteDevice(String.Format("POW:ALC:STATe {0}", (value ? 1 : 0)));
            }
        }
        #endregion

        #region public virtual bool AlcBandwidthAutoState
        /// <summary>
        /// Auto ALC bandwidth selection. The getter is true only for reply "1", and the setter
        /// writes 1 or 0.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AlcBandwidthAutoState
        {
            get
            {
                return (QueryDevice("POW:ALC:BAND:AUTO?") == "1");
            }
            set
            {

                WriteDevice(String.Format("POW:ALC:BAND:AUTO {0}", (value ? 1 : 0)));
            }
        }
        #endregion

        #region public virtual int AlcBandwidth_Hz
        /// <summary>
        /// The getter parses the reply as Int32 with invariant culture, so a reply in fractional or
        /// exponent form raises a FormatException. The setter appends the HZ unit, for example
        /// "POW:ALC:BAND 100 HZ".
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual int AlcBandwidth_Hz
        {
            get
            {
                return (Convert.ToInt32(QueryDevice("POW:ALC:BAND?"), CultureInfo.InvariantCulture));
            }
            set
            {
                WriteDevice(String.Format("POW:ALC:BAND {0} HZ", value));
            }
        }
        #endregion

        #region public virtual void AlcBandwidthSetMinimum()
        /// <summary>
        /// Goes through the virtual AlcBandwidth_Hz setter rather than writing the command itself,
        /// so an override of that setter also applies here.
        /// </summary>
        public virtual void AlcBandwidthSetMinimum()
        {
            AlcBandwidth_Hz = 100;
        }
        #endregion

        #region public virtual bool AttenHoldState
        /// <summary>
        /// Hold is the inverse of attenuator auto mode. True writes auto 0, and the getter reports
        /// hold when the reply is "0".
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool AttenHoldState
        {
            get
            {
                return (QueryDevice("pow:att:auto?") == "0");
            }
            set
            {
                WriteDevice(String.Format("pow:att:auto {0}", (value ? 0 : 1)));
            }
        }
        #endregion

        #region public virtual bool IsUnleveled
        /// <summary>
        /// Reads the questionable power condition register and tests bit 1 (mask 2). A value of 3
        /// gives 3 &amp; 2 = 2, so the method logs at Debug and returns true. Values of 1 or 4 give
        /// 0 and return false. The condition register shows only the present state.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool IsUnleveled
        {
            get
            {
                int unlvlRegister;
                

                this.QueryDevice(":STAT:QUES:POW:COND?", out unlvlRegister);

                if ((unlvlRegister & (1 << 1)) == (1 << 1))
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Debug, string.Format("Unleveled with status byte {0}", unlvlRegister));
                    return true;
                }
                else
                    return false;        

            }
        }
        #endregion

        #region public virtual bool HasBeenUnleveled
        /// <summary>
        /// Same bit-1 test as IsUnleveled, but on the event register, which latches a change. Under
        /// SCPI, reading an event register clears it, so a second call returns false unless the
        /// condition has occurred again in between.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool HasBeenUnleveled
        {
            get
            {
                int unlvlRegister;

                QueryDevice(":STAT:QUES:POW:EVEN?", out unlvlRegister);

                if ((unlvlRegister &  (1 << 1)) == (1<<1))
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Debug, string.Format("Went Unleveled with status byte {0} since last read", unlvlRegister));
                    return true;
                }
                else
                    return false;
            }

        }
        #endregion

        #region public virtual bool IsUnlocked
        /// <summary>
        /// Unlike the power checks, any non-zero bit in the frequency condition register counts as
        /// unlocked. For example, 2 and 32 both return true, and both are logged at Error level.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool IsUnlocked
        {
            get
            {
                int basicRegister;
                this.QueryDevice(":STAT:QUES:FREQ:COND?", out basicRegister);

                if (basicRegister == 0)
                    return false;

                mCommonLib.LogInfo(LogVerbosityEnum.Error, string.Format("Unlocked with status byte {0}", basicRegister));
                return true;

            }

        }
        #endregion

        #region public void AlcPowerSearchMode(bool state)
        /// <summary>
        /// Turns ALC power search on or off, then calls OperationComplete so the change is finished
        /// before the caller continues.
        /// </summary>
        public void AlcPowerSearchMode(bool state)
        {
            if (state)
                WriteDevice(":DIAGnostic:POWer:ALC:SEARch ON");
            else
                WriteDevice(":DIAGnostic:POWer:ALC:SEARch OFF");

            OperationComplete();

        }
        #endregion

        #region public virtual double AmplitudeMaxSettablePower_dBm()
            
        /// <summary>
        /// Returns a fixed 25 dBm without querying the instrument. Being virtual, a derived driver
        /// can override it with a different limit.
        /// </summary>
        public virtual double AmplitudeMaxSettablePower_dBm()
        {
            return 25;
        }


        #endregion

        #region public virtual void AlcDoPowerSearch()
        /// <summary>
        /// Runs a single power search and then waits on OperationComplete before returning.
        /// </summary>
        public virtual void AlcDoPowerSearch()
        {
            WriteDevice("pow:alc:sear once");
            OperationComplete();
        }
        #endregion



        #region public virtual double AttenTripPoint_dBm

        /// <summary>
        /// Throws in this class, so reading it needs a derived driver that overrides it.
        /// </summary>
        public virtual double AttenTripPoint_dBm
        {
            get
            {
                throw new NotImplementedException("Needs an implementation in derived class");
            }
        }
        #endregion

        #region public virtual double Vernier_dBm(string vernier)
        /// <summary>
        /// Throws in this class. VernierSet calls this overload, so VernierSet throws too unless a
        /// derived class overrides it.
        /// </summary>
        public virtual double Vernier_dBm(string vernier)
        {
            throw new NotImplementedException("Needs an implementation in derived class");

        }
        #endregion

        #region public virtual double Vernier_dBm(string vernier, Dictionary<string, string> instrumentState, double frequency)
        public virtual double Vernier_dBm(string vernier, Dictionary<string,string> instrumentState, double frequency)
        {
            throw new NotImplementedException("Needs an implementation in derived class");

        }
        #endregion

        #region public virtual double AmplitudeMaxSpecPower_dBm(double freq_MHz)

        public virtual double AmplitudeMaxSpecPower_dBm(double freq_MHz)
        {
            throw new NotImplementedException("Needs an implementation in derived class");

        }
        #endregion

        #region public virtual void VernierSet(string vernier)

        /// <summary>
        /// Turns a named level, such as a VernierLevel constant, into dBm through the virtual
        /// Vernier_dBm and applies it as the output power via Amplitude_dBm.
        /// </summary>
        public virtual void VernierSet(string vernier)
        {
            Amplitude_dBm = this.Vernier_dBm(vernier);
        }
        #endregion

        #region Multitone ARB

        #region Properties

        #region public bool MultitoneState

        /// <summary>
        /// Multitone ARB on or off. The getter is true only for reply "1".
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool MultitoneState
        {
            get
            {
                return QueryDevice("RAD:MTON:ARB:STATE?") == "1";
            }
            set
            {
                WriteDevice(String.Format("RAD:MTON:ARB:STATE {0}", value ? 1 : 0));
            }
        }
        #endregion

        #endregion

        #region public void MultitoneInitializeTable(int numTones, double freqSpacing_MHz, bool randomPhase)
        /// <summary>
        /// Sends phase initialisation, tone count and spacing in that order. Spacing is converted
        /// to Hz, so 0.5 MHz is sent as "RAD:MTON:ARB:SET:TABL:FSP 500000". randomPhase picks
        /// RANDOM, otherwise FIXED.
        /// </summary>
        public void MultitoneInitializeTable(int numTones, double freqSpacing_MHz, bool randomPhase)
        {

            WriteDevice(String.Format("RAD:MTON:ARB:SET:TABL:PHAS:INIT {0}", randomPhase ? "RANDOM" : "FIXED"));
            WriteDevice(String.Format("RAD:MTON:ARB:SET:TABL:NTON {0}", numTones));
            WriteDevice(String.Format("RAD:MTON:ARB:SET:TABL:FSP {0}", freqSpacing_MHz * 1000000));
        }
        #endregion

        #region public void MultitoneCreateTable(double freqSpacing_MHz, List<double> powers_dB, List<double> phases, List<bool> states)

        /// <summary>
        /// Checks that all three lists have the same length before sending anything, logging and
        /// throwing if they differ. It then sets up a table with that many tones and writes one row
        /// per tone.
        /// </summary>
        public void MultitoneCreateTable(double freqSpacing_MHz, List<double> powers_dB, List<double> phases, List<bool> states)
        {
            if ((powers_dB.Count != phases.Count) || (powers_dB.Count != states.Count))
            {
                string logMessage = String.Format("The number of entries in each table parameter list must be the same." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "MultitoneCreateTable");
                mCommonLib.LogInfo(LogVerbosityEnum.Error, logMessage);
                throw new Exception(logMessage);
            }

            // The initial phase is FIXED here, because every row written next carries its own
            // phase.
            MultitoneInitializeTable(powers_dB.Count, freqSpacing_MHz, false);

            // Tone numbers are 1-based, so list index 0 becomes row 1. Three entries produce rows
            // 1, 2 and 3.
            for (int index = 1; index <= powers_dB.Count; index++)
            {
                MultitoneEditTable(index, powers_dB[index - 1], phases[index - 1], states[index - 1]);
            }

        }
        #endregion

        #region public void MultitoneEditTable(int toneNumber, double power_dB, double phase, bool state)

        /// <summary>
        /// Writes one table row as tone number, power, phase and a 1/0 state, using default number
        /// formatting.
        /// </summary>
        public void MultitoneEditTable(int toneNumber, double power_dB, double phase, bool state)
        {

            WriteDevice(String.Format("RAD:MTON:ARB:SET:TABL:ROW {0},{1},{2},{3}", toneNumber, power_dB, phase, (state ? 1 : 0)));

        }
        #endregion

        #region public void MultitoneFrequencyOffset(double frequencyOffset_MHz)
        /// <summary>
        /// The offset is converted to Hz, so -2 MHz is sent as -2000000.
        /// </summary>
        public void MultitoneFrequencyOffset(double frequencyOffset_MHz)
        {

            WriteDevice(String.Format("RAD:MTON:ARB:BAS:FREQ:OFFS {0}", frequencyOffset_MHz * 1000000));
        }
        #endregion

        #region public List<double> GetMultitoneFrequencyOffsetList_MHz

        public List<double> GetMultitoneFrequencyOffsetList_MHz
        {
            get
            {
                List<double> returnFreqOffsetList_MHz = new List<double>();
                string[] freqListStrArray = QueryDevice(":RADio:MTONe:ARB:SETup:TABLe?").Split(new char[] { ',' });
                for (int valIndex = 0; valIndex < freqListStrArray.Length; valIndex++)
                {
                    if (valIndex % 4 == 0)
                    {
                        returnFreqOffsetList_MHz.Add(Convert.ToDouble(freqListStrArray[valIndex]) / 1000000);
                    }
                }
                return returnFreqOffsetList_MHz;
            }

        }
        #endregion

        #endregion

        #region Dual ARB Sytem driver

        /// <summary>
        /// Dispatches on the trimmed mode. CustomArb and CustomRt accept the eleven standards
        /// listed and send them to the ARB setup command or the custom standard select command.
        /// AppsRt and AppsArb hand off to the personality helpers. Only the comparison uses the
        /// trimmed value; the untrimmed standardType is what gets written. An unknown mode or
        /// standard is logged at Error and nothing is sent.
        /// </summary>
        public virtual void DMSetModeStandard(string modeType, string standardType)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomArb:
                    switch (standardType.Trim())
                    {
                        case DMStandardType.Ac4fm:
                        case DMStandardType.Acqpsk:
                        case DMStandardType.Cdpd:
                        case DMStandardType.Dect:
                        case DMStandardType.Edge:
                        case DMStandardType.Gsm:
                        case DMStandardType.Nadc:
                        case DMStandardType.Pdc:
                        case DMStandardType.Phs:
                        case DMStandardType.Pwt:
                        case DMStandardType.Tetra:
                            WriteDevice(":RADio:DMODulation:ARB:SETup " + standardType);
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetModeStandard"));
                            break;
                    }

                    break;
                case DMModeType.AppsRt:
                    SetupAppsRtPersonality(standardType);
                    break;
                case DMModeType.AppsArb:
                    SetupAppsArbPersonality(standardType);
                    break;
                case DMModeType.CustomRt:
                    switch (standardType.Trim())
                    {

                        case DMStandardType.Ac4fm:
                        case DMStandardType.Acqpsk:
                        case DMStandardType.Cdpd:
                        case DMStandardType.Dect:
                        case DMStandardType.Edge:
                        case DMStandardType.Gsm:
                        case DMStandardType.Nadc:
                        case DMStandardType.Pdc:
                        case DMStandardType.Phs:
                        case DMStandardType.Pwt:
                        case DMStandardType.Tetra:
                            WriteDevice(":RADio:CUSTom:STANdard:SELect " + standardType);
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetModeStandard"));
                            break;

                    }
                    break;
                
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetModeStandard"));
                    break;
            }

        }

        /// <summary>
        /// Burst-aware overload. Only AppsRt uses burstState. The custom modes fall back to the
        /// two-argument overload, and AppsArb ignores the flag.
        /// </summary>
        public virtual void DMSetModeStandard(string modeType, string standardType, bool burstState)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomArb:
                    DMSetModeStandard(modeType, standardType);
                    break;
                case DMModeType.AppsRt:
                    SetupAppsRtPersonality(standardType, burstState);
                    break;
                case DMModeType.AppsArb:
                    SetupAppsArbPersonality(standardType);
                    break;
                case DMModeType.CustomRt:
                    DMSetModeStandard(modeType, standardType);
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetModeStandard"));
                    break;
            }

        }

        #region protected virtual void SetupAppsRtPersonality(string standardType)

        /// <summary>
        /// Turns on one real-time personality, building the command from the standard name, so Gsm
        /// gives ":RADio:Gsm:STATe ON". Only seven standards are accepted; others such as Ac4fm or
        /// Wcdma are logged and nothing is sent.
        /// </summary>
        protected virtual void SetupAppsRtPersonality(string standardType)
        {
            switch (standardType.Trim())
            {
                case DMStandardType.Dect:
                case DMStandardType.Edge:
                case DMStandardType.Gsm:
                case DMStandardType.Nadc:
                case DMStandardType.Pdc:
                case DMStandardType.Phs:
                case DMStandardType.Tetra:
                    WriteDevice(":RADio:" + standardType + ":STATe ON");
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "SetupAppsRtPersonality"));
                    break;
            }
        }
        #endregion

        #region protected virtual void SetupAppsRtPersonality(string standardType, bool burstState)

        /// <summary>
        /// For Edge with burstState true, this sends ":RADio:Edge:STATe OFF", then
        /// ":RADio:Edge:BURSt ON", then ":RADio:Edge:STATe ON". Unlisted standards are logged and
        /// nothing is sent.
        /// </summary>
        protected virtual void SetupAppsRtPersonality(string standardType, bool burstState)
        {
            // burst state requires the personality to be turned off,
            // then the burst state set, then the personality turned on again

            string burstStateStr = "OFF";
            if (burstState)
            {
                burstStateStr = "ON";
            }

            switch (standardType.Trim())
            {
                case DMStandardType.Dect:
                case DMStandardType.Edge:
                case DMStandardType.Gsm:
                case DMStandardType.Nadc:
                case DMStandardType.Pdc:
                case DMStandardType.Phs:
                case DMStandardType.Tetra:
                    WriteDevice(":RADio:" + standardType + ":STATe OFF");
                    WriteDevice(":RADio:" + standardType + ":BURSt " + burstStateStr);
                    WriteDevice(":RADio:" + standardType + ":STATe ON");
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "SetupAppsRtPersonality"));
                    break;
            }
        }
        #endregion

        #region protected virtual void SetupAppsArbPersonality(string standardType)
        /// <summary>
        /// The seven named standards use the generic ARB setup command. The two Cdma2000 variants
        /// set a link direction while the personality is off, then turn it on. Both CdmaOne
        /// variants turn the CDMA ARB on without choosing anything else, and Wcdma turns on its own
        /// ARB personality.
        /// </summary>
        protected virtual void SetupAppsArbPersonality(string standardType)
        {
            switch (standardType.Trim())
            {
                case DMStandardType.Dect:
                case DMStandardType.Edge:
                case DMStandardType.Gsm:
                case DMStandardType.Nadc:
                case DMStandardType.Pdc:
                case DMStandardType.Phs:
                case DMStandardType.Tetra:
                    WriteDevice(":RADio:DMODulation:ARB:SETup " + standardType);
                    break;
                // Cdma2000.Base selects the FORWARD link and Cdma2000.Mobile, below, selects
                // REVERSE. The state goes off before the link change and back on after it.
                case DMStandardType.Cdma2000.Base:
                    WriteDevice(":RADio:CDMA2000:ARB:STATe OFF");
                    WriteDevice(":RADio:CDMA2000:ARB:LINk FORWARD");
                    WriteDevice(":RADio:CDMA2000:ARB:STATe ON");
                    break;

                case DMStandardType.Cdma2000.Mobile:
                    WriteDevice(":RADio:CDMA2000:ARB:STATe OFF");
                    WriteDevice(":RADio:CDMA2000:ARB:LINk REVERSE");
                    WriteDevice(":RADio:CDMA2000:ARB:STATe ON");
                    break;
                case DMStandardType.CdmaOne.Base:
                case DMStandardType.CdmaOne.Mobile:
                    WriteDevice(":RADio:CDMA:ARB:STATe ON");
                    break;

                case DMStandardType.Wcdma:
                    WriteDevice(":RADio:WCDMA:TGPP:ARB:STATe ON");
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "SetupAppsRtPersonality"));
                    break;
            }
        }
        #endregion

        #region public virtual bool DMSelectDualArbFile(string filename)
        /// <summary>
        /// First tries to select the file already in WFM1. Only if that fails does it copy the file
        /// from NVWFM with DMLoadDualArbFile and try the selection again. If neither attempt works,
        /// it logs the filename as not found and returns false.
        /// </summary>
        public virtual bool DMSelectDualArbFile(string filename)
        {
            bool Success = false;
            if (SelectDualArbFile(filename))
            {
                Success = true;
            }
            else
            {
                if (DMLoadDualArbFile(filename))
                {
                    Success = SelectDualArbFile(filename);
                }
            }
            if (!Success)
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("ARB Filename: " + filename + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSelectDualArbFile"));
            return Success;
        } // end of Select Arb File

        #endregion

        #region public virtual bool DMGenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude)
        /// <summary>
        /// Logs at Error when generation fails and passes the result of GenerateDualArbSineWaves
        /// straight through.
        /// </summary>
        public virtual bool DMGenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude)
        {
            bool Success = false;
            Success = GenerateDualArbSineWaves(arbFileName, arbPort, overSampleRate, arbAmplitude);
            if (!Success)
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("ARB Filename: " + arbFileName + " could not be generated" + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMGenerateDualArbSineWaves"));

            return (Success);
        }
        #endregion

        #region public virtual void DMSetDualArbSampleClockRate(double sampleClockRate_MHz)
        /// <summary>
        /// Accepts rates above 0.001 MHz and up to 200 MHz inclusive, so exactly 0.001 is rejected.
        /// A valid rate is sent in Hz, so 100 MHz goes out as 100000000. An out-of-range value is
        /// only logged and nothing is sent.
        /// </summary>
        public virtual void DMSetDualArbSampleClockRate(double sampleClockRate_MHz)
        {
            if (sampleClockRate_MHz > 0.001 && sampleClockRate_MHz <= 200)
            {
                WriteDevice("RADio:ARB:SCLock:RATE "+ (sampleClockRate_MHz* 1000000));
            }
            else
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format(
                "Invalid Dual Arb Sample Clock Rate (valid range: .001 - 200): "+sampleClockRate_MHz.ToString()+
                Environment.NewLine+"In class: {0} method: {1}", 
                GetType().Name, "DMSetAlphaBT"));
            }

        }
        #endregion


        #region private bool GenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude)
        private bool GenerateDualArbSineWaves(string arbFileName, string arbPort, double overSampleRate, double arbAmplitude)
        {
            bool Success = false;

            string cmdString = "";
            string function = "";
            if (arbFileName.Contains("SINE"))
            {
                if (arbPort.Contains("I"))
                {
                    function = "SINE \"I_" + arbFileName + "\"," + overSampleRate + "," + arbAmplitude + ",I";
                }
                else
                {
                    function = "SINE \"Q_" + arbFileName + "\"," + overSampleRate + "," + arbAmplitude + ",Q";
                }
            }
            // The error queue is cleared first, so the GetErrorNumber check below sees only errors
            // raised by this generation command.
            ClearErrorQueue();
            cmdString = String.Format(":SOURCE:RADIO1:ARB:GEN:{0}", function.ToUpper());
            WriteDevice(cmdString);
            OperationComplete();
            Success = true; // assume valid
            if (GetErrorNumber() != 0)
            {
                Success = false;
                ClearErrorQueue();
            }
            return (Success);

        }
        #endregion

        #region private bool SelectDualArbFile(string filename)
        /// <summary>
        /// Selects an upper-cased file in WFM1, then reads back the current waveform and compares
        /// it with "WFM1:" plus the upper-cased name. An entry in the error queue turns even a
        /// matching reply into failure. The queue is cleared before the command, and again after a
        /// failure, so stale errors neither cause nor outlive a result.
        /// </summary>
        private bool SelectDualArbFile(string filename)
        {
            bool success = false;
            string cmdString = "";
            ClearErrorQueue();
            cmdString = String.Format(":RADio:ARB:WAVeform 'WFM1:{0}'", filename.ToUpper());
            WriteDevice(cmdString);
            OperationComplete();
            if (QueryDevice("RADio:ARB:WAVeform?") == "WFM1:" + filename.ToUpper())
            {
                success = true;
            }

            if (GetErrorNumber() != 0)
            {
                success = false;
                ClearErrorQueue();
            }
            return (success);
        }
        #endregion


        #region public virtual bool DMLoadDualArbFile(string filename)

        /// <summary>
        /// Copies NVWFM:&lt;name&gt; to WFM1:&lt;name&gt;, both upper-cased, and counts an empty
        /// error queue after completion as success. Clearing the queue first keeps older errors
        /// from counting against this copy.
        /// </summary>
        public virtual bool DMLoadDualArbFile(string filename)
        {
            bool success = false;
            string cmdString = "";
            ClearErrorQueue();
            cmdString = String.Format(":MMEM:COPY 'NVWFM:{0}' , 'WFM1:{1}'", filename.ToUpper(), filename.ToUpper());
            WriteDevice(cmdString);
            OperationComplete();
            if (GetErrorNumber() == 0)
            {
                success = true;
            }
            return (success);
        }
        #endregion

        #region public virtual bool DownloadFile(string sourcePathFilename, string destFilename)
        /// <summary>
        /// Reads the whole local file into memory and passes it to WriteMemDataBytes. File errors,
        /// and exceptions that WriteMemDataBytes rethrows, are caught and logged here, so the
        /// method returns false rather than throwing.
        /// </summary>
        public virtual bool DownloadFile(string sourcePathFilename, string destFilename)
        {
            bool success = false;
            byte[] rawdata = null;
            try
            {
                using (FileStream binaryFile =
                        new FileStream(sourcePathFilename, FileMode.Open, FileAccess.Read))
                {
                    rawdata = new byte[binaryFile.Length];
                    binaryFile.Read(rawdata, 0, (int)binaryFile.Length);
                }
                List<byte> fileData = new List<byte>(rawdata);
                success = WriteMemDataBytes(destFilename, fileData);
            }
            catch (Exception ex)
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("File access exception occured. " + Environment.NewLine + "In class: {0} method: {1}" + Environment.NewLine + "{2}",
                    GetType().Name, "DownloadFile", ex.Message));
            }
            return (success);
        }
        #endregion

        #region private byte[] ReadAllBytes(string fileName)
        /// <summary>
        /// Reads a whole file into a byte array. Unlike DownloadFile, it logs an error and then
        /// rethrows it.
        /// </summary>
        private byte[] ReadAllBytes(string fileName)
        {
            byte[] rawdata = null;
            try
            {
                using (FileStream binaryFile =
                        new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    rawdata = new byte[binaryFile.Length];
                    binaryFile.Read(rawdata, 0, (int)binaryFile.Length);
                }
            }
            catch (Exception ex)
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("File access exception occured. " + Environment.NewLine + "In class: {0} method: {1}"+ Environment.NewLine + "{2}",
                    GetType().Name, "ReadAllBytes", ex.Message));
                throw ex;
            }
            return rawdata;
        }
        #endregion

        #region private bool WriteMemDataBytes(string filename, List<byte> data)
        /// <summary>
        /// Sends one MEM:DATA command carrying a definite-length binary block: '#', the number of
        /// digits in the length, the length itself, the raw bytes, and then a line feed. For 1500
        /// bytes the length "1500" has 4 digits, so the header reads "MEM:DATA 'name',#41500".
        /// Success means the error queue is empty after OperationComplete.
        /// </summary>
        private bool WriteMemDataBytes(string filename, List<byte> data)
        {
            bool Success = false;
            int totalSize = data.Count;
            // The number of decimal digits in the byte count becomes the single digit right after
            // '#', for example 3 for 250 bytes.
            int count = totalSize.ToString().Length;
            int currentLoc = 0;
            int prevTimeOut = 0;
            int NEW_TIMEOUT_VALUE = 120000;

            StringBuilder cmdBuilder = new StringBuilder(100 + filename.Length + count);

            cmdBuilder.AppendFormat("MEM:DATA '{0}',#{1}{2}", filename, count, totalSize);

            char[] cmdString = cmdBuilder.ToString().ToCharArray();
            byte[] writeBuffer = new byte[cmdString.GetLength(0) + data.Count + 1];
            for (int i = 0; i < cmdString.GetLength(0); i++)
            {
                // Each header char is narrowed to one byte, which keeps ASCII text such as the
                // command and file name unchanged.
                writeBuffer[i] = (byte)cmdString[i];
            }
            currentLoc = cmdString.GetLength(0);
            Array.Copy(data.ToArray(), 0, writeBuffer, currentLoc, data.Count);
            currentLoc += data.Count;
            // The line feed after the block ends the message. The buffer was sized with one extra
            // byte to hold it.
            writeBuffer[currentLoc] = 0x0A;
            // The I/O timeout is raised to 120 000 ms for the transfer. The saved value is put
            // back on both the success path and the exception path.
            prevTimeOut = TimeOut_ms;
            TimeOut_ms = NEW_TIMEOUT_VALUE;

            // Cleared before the write, so GetErrorNumber afterwards reports only on this
            // transfer.
            ClearErrorQueue();
            try
            {
                WriteDeviceBytes(writeBuffer);
                TimeOut_ms = prevTimeOut;

            }
            catch (Exception ex)
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("File access exception occured. " + Environment.NewLine + "In class: {0} method: {1}"+ Environment.NewLine + "{2}",
                    GetType().Name, "WriteMemDataBytes", ex.Message));
                TimeOut_ms = prevTimeOut;
                throw ex;                
            }
            OperationComplete();
            if (GetErrorNumber() == 0)
            {
                Success = true;
            }
            return (Success);
        }
        #endregion

        #region public virtual void DMSetModeState(string modeType, boolean state)
        /// <summary>
        /// Turns one modulation mode on or off. DualArb, CustomArb and CustomRt each have their own
        /// STATE command. AppsRt and AppsArb are logged as not implemented and send nothing, as
        /// does an unknown mode.
        /// </summary>
        public virtual void DMSetModeState(string modeType, bool state)
        {
            string stateStr = "OFF";
            if (state)
            {
                stateStr = "ON";
            }

            switch (modeType.Trim())
            {
                case DMModeType.DualArb:
                    WriteDevice(":RAD:ARB:STATE " + stateStr);
                    break;
                case DMModeType.CustomArb:
                    WriteDevice(":RAD:DMOD:ARB:STATE " + stateStr);
                    break;
                case DMModeType.AppsRt:
                case DMModeType.AppsArb:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not implemented." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetModeState"));
                    break;
                case DMModeType.CustomRt:
                    WriteDevice(":RAD:CUST:STATE " + stateStr);
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetModeState"));
                    break;
            }
        }
        #endregion

        #region public virtual void DMSetAlphaBT(string modeType, double alphaBT)
        /// <summary>
        /// Accepts alpha/BT strictly above 0 and up to 1 inclusive: 0.35 is sent, while 0 and 1.2
        /// are only logged. Only the two custom modes have a command; any other mode is logged.
        /// </summary>
        public virtual void DMSetAlphaBT(string modeType, double alphaBT)
        {
            if (alphaBT > 0 && alphaBT <= 1)
            {
                switch (modeType.Trim())
                {
                    case DMModeType.CustomArb:
                        WriteDevice(":RADio:DMODulation:ARB:FILTer:ALPHa " + alphaBT);
                        break;
                    case DMModeType.CustomRt:
                        WriteDevice(":RADio:CUSTom:ALPHa " + alphaBT);
                        break;
                    default:
                        mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                            GetType().Name, "DMSetAlphaBT"));
                        break;
                } // end of modetype

            }
            else
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("Invalid Modulation Filter AlphaBT (valid range: 0 - 1): "+alphaBT.ToString()+
                    Environment.NewLine+"In class: {0} method: {1}", 
                    GetType().Name, "DMSetAlphaBT"));
            }
        }
        #endregion

        #region public virtual void DMSetFilter(string modeType, string filterType)
        /// <summary>
        /// For both custom modes, seven filter names are written exactly as given. The three IS-95
        /// variants are translated to IS95_EQ, IS95_MOD and IS95_MOD_EQ, because their constant
        /// values, such as "Is95Eq", differ from those tokens. The Edge filter is not accepted
        /// here. Commands go through DirectIO.WriteDevice rather than this class's WriteDevice.
        /// </summary>
        public virtual void DMSetFilter(string modeType, string filterType)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomArb:
                    switch ( filterType.Trim() )
                    {
                        case DMFilterType.Ac4fm:
                        case DMFilterType.Gaussian:
                        case DMFilterType.Is95:
                        case DMFilterType.Nyquist:
                        case DMFilterType.Rectangle:
                        case DMFilterType.Rnyquist:
                        case DMFilterType.Wcdma:
                            DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer " + filterType);
                            break;
                        case DMFilterType.Is95Eq:
                            DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_EQ");
                            break;
                        case DMFilterType.Is95Mod:
                            DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD");
                            break;
                        case DMFilterType.Is95ModEq:
                            DirectIO.WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD_EQ");
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFilter"));
                            break;
                    }
                    break;
                case DMModeType.CustomRt:
                    switch (filterType.Trim())
                    {
                        case DMFilterType.Ac4fm:
                        case DMFilterType.Gaussian:
                        case DMFilterType.Is95:
                        case DMFilterType.Nyquist:
                        case DMFilterType.Rectangle:
                        case DMFilterType.Rnyquist:
                        case DMFilterType.Wcdma:
                            DirectIO.WriteDevice(":RADio:CUSTom:FILTer " + filterType);
                            break;
                        case DMFilterType.Is95Eq:
                            DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_EQ");
                            break;
                        case DMFilterType.Is95Mod:
                            DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_MOD");
                            break;
                        case DMFilterType.Is95ModEq:
                            DirectIO.WriteDevice(":RADio:CUSTom:FILTer IS95_MOD_EQ");
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFilter"));
                            break;
                    }
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetFilter"));
                    break;
            }
        }

        #endregion

        #region public virtual void DMSetFilter(string modeType, string filterType, string standardType)

        /// <summary>
        /// The custom modes ignore standardType and defer to the two-argument overload. AppsRt
        /// picks the command path from the standard, and AppsArb sends each standard family to its
        /// own ARB filter command. Any unmatched mode, standard or filter is logged at Error and
        /// nothing is sent.
        /// </summary>
        public virtual void DMSetFilter(string modeType, string filterType, string standardType)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomRt:
                case DMModeType.CustomArb:
                    DMSetFilter(modeType, filterType);
                    break;
                case DMModeType.AppsRt:
                    switch (standardType.Trim())
                    {
                        case DMStandardType.Dect:
                        case DMStandardType.Gsm:
                        case DMStandardType.Nadc:
                        case DMStandardType.Pdc:
                        case DMStandardType.Phs:
                        case DMStandardType.Tetra:
                            switch ( filterType.Trim() )
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    // Standard and filter names are pasted into the path, so "Gsm"
                                    // with "Gaussian" sends ":RADio:Gsm:FILTer Gaussian".
                                    WriteDevice( String.Format(":RADio:{0}:FILTer {1}", standardType, filterType ) );
                                    break;
                                case DMFilterType.Is95Eq:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_EQ", standardType));
                                    break;
                                case DMFilterType.Is95Mod:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_MOD", standardType));
                                    break;
                                case DMFilterType.Is95ModEq:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_MOD_EQ", standardType));
                                    break;
                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;
                            } // end of filter types
                            break;
                        // Edge differs from the six standards above only in accepting the Edge
                        // filter in place of Wcdma.
                        case DMStandardType.Edge:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Edge:
                                case DMFilterType.Is95:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer {1}", standardType, filterType));
                                    break;
                                case DMFilterType.Is95Eq:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_EQ", standardType));
                                    break;
                                case DMFilterType.Is95Mod:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_MOD", standardType));
                                    break;
                                case DMFilterType.Is95ModEq:
                                    WriteDevice(String.Format(":RADio:{0}:FILTer IS95_MOD_EQ", standardType));
                                    break;
                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;
                            } // end of filter types
                            break;

                        // The Wcdma standard accepts only the seven plain filter names and writes
                        // them to the downlink filter. The IS-95 variants fall through to the log.
                        case DMStandardType.Wcdma:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    WriteDevice(String.Format(":RADio:WCDMa:TGPP:DLINk:FILTer {0}", filterType));
                                    break;

                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;

                            } // end of standardType filter types
                            break;

                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFilter"));
                            break;

                    } // end of standardTyoe
                    break;
                case DMModeType.AppsArb:
                    switch (standardType.Trim())
                    {
                        case DMStandardType.Wcdma:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    WriteDevice( String.Format(
                                        ":RADio:WCDMa:TGPP:ARB:FILTer {0}", filterType ) );
                                    break;

                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;

                            } // end of standardType filter types
                            break;

                        // Both CdmaOne variants share the CDMA ARB filter command, with the same
                        // IS-95 translation as the custom modes.
                        case DMStandardType.CdmaOne.Base:
                        case DMStandardType.CdmaOne.Mobile:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    WriteDevice(":RADio:CDMA:ARB:FILTer " + filterType);
                                    break;
                                case DMFilterType.Is95Eq:
                                    WriteDevice(":RADio:CDMA:ARB:FILTer IS95_EQ");
                                    break;
                                case DMFilterType.Is95Mod:
                                    WriteDevice(":RADio:CDMA:ARB:FILTer IS95_MOD");
                                    break;
                                case DMFilterType.Is95ModEq:
                                    WriteDevice(":RADio:CDMA:ARB:FILTer IS95_MOD_EQ");
                                    break;
                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;
                            } // end of standardType filter types
                            break;
                        
                        case DMStandardType.Cdma2000.Base:
                        case DMStandardType.Cdma2000.Mobile:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    WriteDevice(":RADio:CDMA2000:ARB:FILTer " + filterType);
                                    break;
                                case DMFilterType.Is95Eq:
                                    WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_EQ");
                                    break;
                                case DMFilterType.Is95Mod:
                                    WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_MOD");
                                    break;
                                case DMFilterType.Is95ModEq:
                                    WriteDevice(":RADio:CDMA2000:ARB:FILTer IS95_MOD_EQ");
                                    break;
                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;
                            } // end of standardType filter types
                            break;

                        // These eleven standards all share the generic DM ARB filter command.
                        case DMStandardType.Ac4fm:
                        case DMStandardType.Acqpsk:
                        case DMStandardType.Cdpd:
                        case DMStandardType.Dect:
                        case DMStandardType.Edge:
                        case DMStandardType.Gsm:
                        case DMStandardType.Nadc:
                        case DMStandardType.Pdc:
                        case DMStandardType.Phs:
                        case DMStandardType.Pwt:
                        case DMStandardType.Tetra:
                            switch (filterType.Trim())
                            {
                                case DMFilterType.Ac4fm:
                                case DMFilterType.Gaussian:
                                case DMFilterType.Nyquist:
                                case DMFilterType.Rectangle:
                                case DMFilterType.Rnyquist:
                                case DMFilterType.Wcdma:
                                case DMFilterType.Is95:
                                    WriteDevice(":RADio:DMODulation:ARB:FILTer " + filterType);
                                    break;
                                case DMFilterType.Is95Eq:
                                    WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_EQ");
                                    break;
                                case DMFilterType.Is95Mod:
                                    WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD");
                                    break;
                                case DMFilterType.Is95ModEq:
                                    WriteDevice(":RADio:DMODulation:ARB:FILTer IS95_MOD_EQ");
                                    break;
                                default:
                                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("filterType: " + filterType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                        GetType().Name, "DMSetFilter"));
                                    break;
                            } // end of standardType filter types
                            break;

                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("standardType: " + standardType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFilter"));
                            break;

                    } // end of standardTyoe
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetFilter"));
                    break;
            }
        }
        #endregion

        #region public virtual void DMSetFormat(string modeType, string formatType)
        /// <summary>
        /// Both custom modes accept the same 22 modulation names and write them as given. Qam4 is
        /// defined in DMFormatType but not listed here, so it is logged as not found.
        /// </summary>
        public virtual void DMSetFormat(string modeType, string formatType)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomArb:
                    switch (formatType.Trim())
                    {
                        case DMFormatType.Bpsk:
                        case DMFormatType.C4fm:
                        case DMFormatType.D8psk:
                        case DMFormatType.Edge:
                        case DMFormatType.Fsk2:
                        case DMFormatType.Fsk4:
                        case DMFormatType.Fsk8:
                        case DMFormatType.Fsk16:
                        case DMFormatType.GrayQpsk:
                        case DMFormatType.Is95Oqpsk:
                        case DMFormatType.Is95Qpsk:
                        case DMFormatType.Msk:
                        case DMFormatType.Oqpsk:
                        case DMFormatType.P4Dqpsk:
                        case DMFormatType.Psk8:
                        case DMFormatType.Psk16:
                        case DMFormatType.Qam16:
                        case DMFormatType.Qam32:
                        case DMFormatType.Qam64:
                        case DMFormatType.Qam128:
                        case DMFormatType.Qam256:
                        case DMFormatType.Qpsk:
                            DirectIO.WriteDevice(":RADio:DMODulation:ARB:MODulation:TYPE " + formatType);
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("formatType: " + formatType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFormat"));
                            break;
                    }
                    break;
                case DMModeType.CustomRt:
                    switch (formatType.Trim())
                    {
                        case DMFormatType.Bpsk:
                        case DMFormatType.C4fm:
                        case DMFormatType.D8psk:
                        case DMFormatType.Edge:
                        case DMFormatType.Fsk2:
                        case DMFormatType.Fsk4:
                        case DMFormatType.Fsk8:
                        case DMFormatType.Fsk16:
                        case DMFormatType.GrayQpsk:
                        case DMFormatType.Is95Oqpsk:
                        case DMFormatType.Is95Qpsk:
                        
                        case DMFormatType.Msk:
                        case DMFormatType.Oqpsk:
                        case DMFormatType.P4Dqpsk:
                        case DMFormatType.Psk8:
                        case DMFormatType.Psk16:
                        case DMFormatType.Qam16:
                        case DMFormatType.Qam32:
                        case DMFormatType.Qam64:
                        case DMFormatType.Qam128:
                        case DMFormatType.Qam256:
                        case DMFormatType.Qpsk:
                            DirectIO.WriteDevice(":RADio:CUSTom:MODulation:TYPE " + formatType);
                            break;
                        default:
                            mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("formatType: " + formatType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                                GetType().Name, "DMSetFormat"));
                            break;
                    }
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetFormat"));
                    break;
            }
        }
        #endregion

        #region public virtual void DMSetSymbolRate(string modeType, double symbolRate_MHz)
        /// <summary>
        /// Converts MHz to Hz, so 0.25 MHz is sent as 250000. Unlike the other DM methods, modeType
        /// is matched without Trim, so " CustomArb" with a leading space is logged as not found.
        /// </summary>
        public virtual void DMSetSymbolRate(string modeType, double symbolRate_MHz)
        {
            switch (modeType)
            {
                case DMModeType.CustomArb:
                    DirectIO.WriteDevice(":RADio:DMODulation:ARB:SRATe " + symbolRate_MHz*1000000);
                    break;
                case DMModeType.CustomRt:
                    DirectIO.WriteDevice(":RADio:CUSTom:SRATe " + symbolRate_MHz*1000000);
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetSymbolRate"));
                    break;
            }
        }
        #endregion

        #region public virtual void DMSetFskDeviation(string modeType, double deviation_MHz)
        /// <summary>
        /// Converts the deviation from MHz to Hz. The two custom modes use different command paths:
        /// DEViation under the ARB tree, and FSK under the custom tree.
        /// </summary>
        public virtual void DMSetFskDeviation(string modeType, double deviation_MHz)
        {
            switch (modeType.Trim())
            {
                case DMModeType.CustomArb:
                    DirectIO.WriteDevice(":RADio:DMODulation:ARB:MODulation:FSK:DEViation " + (deviation_MHz*1000000));
                    break;
                case DMModeType.CustomRt:
                    DirectIO.WriteDevice(":RADio:CUSTom:MODulation:FSK " + (deviation_MHz*1000000));
                    break;
                default:
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("modeType: " + modeType + " not found." + Environment.NewLine + "In class: {0} method: {1}",
                        GetType().Name, "DMSetFskDeviation"));
                    break;
            }
        }
        #endregion

        #region public virtual bool DMState

        /// <summary>
        /// The getter consults IsDigitalDut first and returns false without a query on a
        /// non-digital unit. IsDigitalDut throws in this class, so this getter needs a derived
        /// override of it. The setter writes without any check.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool DMState
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":SOUR:DM:STAT?") == "1");
                else
                    return false;
            }
            set
            {
                WriteDevice(String.Format(":SOUR:DM:STAT {0}", (value == true ? 1 : 0)));
            }
        }
        #endregion

        #region public virtual string DMSource

        /// <summary>
        /// The getter returns "" on a non-digital unit. The setter sends the value unchanged, for
        /// example a DMSourceType constant, without checking IsDigitalDut.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual string DMSource
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":DM:SOURce?"));
                else
                    return "";
            }
            set
            {
                WriteDevice(":DM:SOURce " + value);
            }
        }
        #endregion

        #region public virtual string ExtDMSource

        /// <summary>
        /// Same pattern as DMSource, for the external DM source.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual string ExtDMSource
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":DM:EXT:SOURce?"));
                else
                    return "";
            }
            set
            {
                WriteDevice(":DM:EXT:SOURce " + value);
            }
        }
        #endregion

        #region public virtual string IQAutoAttenConfiguration

        /// <summary>
        /// The getter writes the query and then reads the reply as two steps, mapping "1" to "Auto"
        /// and anything else to "Default", so "Manual" is never returned. The setter turns auto on
        /// only for exactly IQAutoAttenConfigType.Auto; Default and Manual both turn it off.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual string IQAutoAttenConfiguration
        {
            get
            {
                WriteDevice("dm:mod:att:auto?");
                return ((ReadDevice() == "1") ? "Auto" : "Default");
            }
            set
            {
                if (value == IQAutoAttenConfigType.Auto)
                    WriteDevice("dm:mod:att:auto on");
                else
                    WriteDevice("dm:mod:att:auto off");
            }
        }

        #region public virtual double ArbBasebandFreqOffset_Hz
        /// <summary>
        /// Frequency offset in Hz, read through the double-parsing QueryDevice overload. The setter
        /// appends the value with default formatting.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual double ArbBasebandFreqOffset_Hz
        {
            get
            {
                double freqOffset_Hz;
                QueryDevice("SERVice:PRODuction:CALibrate:SOURce:FREQuency:OFFSet?", out freqOffset_Hz);
                return freqOffset_Hz;
            }
            set
            {
                WriteDevice("SERVice:PRODuction:CALibrate:SOURce:FREQuency:OFFSet " + value);
            }
        }
        #endregion

        #region public virtual double ArbRunTimeScalingPercent
        /// <summary>
        /// The percentage is read with invariant culture and written with value.ToString().
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual double ArbRunTimeScalingPercent
        {
            get
            {
                string scalingString = "";
                double scalingPercent = 0;
                scalingString = QueryDevice(":RAD:ARB:RSCALING?");
                scalingPercent = Convert.ToDouble(scalingString, CultureInfo.InvariantCulture);
                return scalingPercent;
            }
            set
            {
                WriteDevice(":RAD:ARB:RSCALING " + value.ToString());
            }
        }
        #endregion

        #region public virtual double ArbClockRate_MHz
        /// <summary>
        /// The reply is in Hz and divided by 1e6. The setter appends a MHz suffix instead of
        /// converting, so 50 is sent as ":RAD:DMOD:ARB:SCLOCK:RATE 50MHz". Both directions log at
        /// Verbose.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual double ArbClockRate_MHz
        {
            get
            {
                string clockRateString = "";
                double clockRate_MHz = 0;
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Query source for for current Arb clock rate in MHz.");
                clockRateString = QueryDevice(":RAD:DMOD:ARB:SCLOCK:RATE?");
                clockRate_MHz = Convert.ToDouble(clockRateString, CultureInfo.InvariantCulture) / 1000000;
                return clockRate_MHz;
            }
            set
            {
                string units = "MHz";
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Set Arb clock rate in MHz.");
                WriteDevice(":RAD:DMOD:ARB:SCLOCK:RATE " + value.ToString() + units);
            }
        }
        #endregion

        #region public virtual bool ArbState
        /// <summary>
        /// Like DMState: the getter depends on IsDigitalDut, and the setter writes without checking
        /// it.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool ArbState
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":RADio:ARB:STATe?") == "1");
                else
                    return false;
            }
            set
            {
                WriteDevice(String.Format(":RADio:ARB:STATe {0}", (value ? 1 : 0)));
            }
        }
        #endregion

        #region public virtual bool RealTimeCustomState
        /// <summary>
        /// Here the setter also checks IsDigitalDut and does nothing on a non-digital unit, without
        /// logging.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool RealTimeCustomState
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":RADio:CUSTom:STATe?") == "1");
                else
                    return false;
            }
            set
            {
                if (this.IsDigitalDut)
                    WriteDevice(String.Format(":RADio:CUSTom:STATe {0}", (value ? 1 : 0)));
            }
        }
        #endregion

        #region public virtual bool ArbCustomState
        /// <summary>
        /// Same rule as RealTimeCustomState: both the getter and the setter are gated by
        /// IsDigitalDut.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool ArbCustomState
        {
            get
            {
                if (this.IsDigitalDut)
                    return (QueryDevice(":RADio:DMODulation:ARB:STATe?") == "1");
                else
                    return false;
            }
            set
            {
                if (this.IsDigitalDut)
                    WriteDevice(String.Format(":RADio:DMODulation:ARB:STATe {0}", (value ? 1 : 0)));
            }
        }
        #endregion

        /// <summary>
        /// These abstract classes only hold const strings, so their values can serve as case
        /// labels. The switch statements compare against these values case-sensitively. Default and
        /// Manual both lead IQAutoAttenConfiguration's setter to turn auto off.
        /// </summary>
        public abstract class IQAutoAttenConfigType
        {
            public const string Default = "Default";
            public const string Auto = "Auto";
            public const string Manual = "Manual";
        }
        #region public static class DMModeType

        /// <summary>
        /// Mode names that the DM methods switch on to choose a command tree. The values themselves
        /// are never sent.
        /// </summary>
        public abstract class DMModeType
        {
            public const string DualArb = "DualArb";
            public const string CustomArb = "CustomArb";
            public const string AppsRt = "AppsRt";
            public const string CustomRt = "CustomRt";
            public const string AppsArb = "AppsArb";

        }// end of static class
        #endregion  
        #region public static class DMTypeSource

        public abstract class DMSourceType
        {
            public const string Int = "Int";
            public const string Ext = "Ext";
            public const string Bbg1 = "Bbg1";
            public const string Bbg2 = "Bbg2";
            public const string Bbg3 = "Bbg3";
            public const string Bbg4 = "Bbg4";

        }// end of static class
        #endregion
        #region public static class DMFilterType
        /// <summary>
        /// Seven of these names go to the instrument exactly as written. Is95Eq, Is95Mod and
        /// Is95ModEq are translated by DMSetFilter, and Edge is accepted only for the AppsRt Edge
        /// standard.
        /// </summary>
        public abstract class DMFilterType
        {
            public const string Rnyquist = "Rnyquist";
            public const string Nyquist = "Nyquist";
            public const string Gaussian = "Gaussian";
            public const string Rectangle = "Rectangle";
            public const string Is95 = "Is95";
            public const string Is95Eq = "Is95Eq";
            public const string Is95Mod = "Is95Mod";
            public const string Is95ModEq = "Is95ModEq";
            public const string Wcdma = "Wcdma";
            public const string Ac4fm = "Ac4fm";
            public const string Edge = "Edge";            
        }// end of static class
        #endregion

        #region public static class DMFormatType
        public abstract class DMFormatType
        {
            public const string Bpsk = "Bpsk";
            public const string Qpsk = "Qpsk";
            public const string Is95Qpsk = "Is95Qpsk";
            public const string GrayQpsk = "GrayQpsk";
            public const string Oqpsk = "Oqpsk";
            public const string Is95Oqpsk = "Is95Oqpsk";
            public const string P4Dqpsk = "P4Dqpsk";
            public const string Psk8 = "Psk8";
            public const string Psk16 = "Psk16";
            public const string D8psk = "D8psk";
            public const string Edge = "Edge";
            public const string Msk = "Msk";
            public const string Fsk2 = "Fsk2";
            public const string Fsk4 = "Fsk4";
            public const string Fsk8 = "Fsk8";
            public const string Fsk16 = "Fsk16";
            public const string C4fm = "C4fm";
            public const string Qam4 = "Qam4";
            public const string Qam16 = "Qam16";
            public const string Qam32 = "Qam32";
            public const string Qam64 = "Qam64";
            public const string Qam128 = "Qam128";
            public const string Qam256 = "Qam256";
        }// end of static class
        #endregion

        #region public static class  DMStandardType
        /// <summary>
        /// Most values are also pasted into command paths, for example ":RADio:Tetra:STATe ON". The
        /// nested CdmaOne and Cdma2000 classes hold the base and mobile variants, which are only
        /// matched and never sent.
        /// </summary>
        public abstract class DMStandardType
        {
            public const string Gsm = "Gsm";
            public const string Nadc = "Nadc";
            public const string Pdc = "Pdc";
            public const string Phs = "Phs";
            public const string Dect = "Dect";
            public const string Ac4fm = "Ac4fm";
            public const string Acqpsk = "Acqpsk";
            public const string Cdpd = "Cdpd";
            public const string Pwt = "Pwt";
            public const string Edge = "Edge";
            public const string Tetra = "Tetra";
            public const string Wcdma = "Wcdma";
            public abstract class CdmaOne
            {
                public const string Base = "CdmaBase";
                public const string Mobile = "CdmaMobile";

            }
            public abstract class Cdma2000
            {
                public const string Base = "Cdma2000Base";
                public const string Mobile = "Cdma2000Mobile";
            }
        }// end of static class
        #endregion
        #endregion
        #region static class ExtRefInputBwType

        /// <summary>
        /// Matched exactly by SetExternalReferenceInputBandwidth and upper-cased when sent.
        /// </summary>
        public abstract class ExtRefInputBwType
        {
            public const string Min = "Min";
            public const string Max = "Max";
            public const string Def = "Def";
        }
        #endregion
        #region static class AMPath

        /// <summary>
        /// Used as the first segment of the AM commands, for example "AM1:STAT 1" from AMState.
        /// </summary>
        public abstract class AMPathType
        {
            public const string AM = "AM";
            public const string AM1 = "AM1";
            public const string AM2 = "AM2";
        }
        #endregion

        #region static class AMMode
        public abstract class AMModeType
        {
            public const string Deep = "Deep";
            public const string Normal = "Normal";
        }
        #endregion

        #region static class AnalogModulationSourceType
        public abstract class AnalogModulationSourceType
        {
            public const string Int = "Int";
            public const string Ext1 = "Ext1";
            public const string Ext2 = "Ext2";
        }
        #endregion

        #region static class CouplingType
        public abstract class CouplingType
        {
            public const string AC = "AC";
            public const string DC = "DC";
        }
        #endregion

        #region FM/PM
        #region static class FMPath
        /// <summary>
        /// FM and PM path names lead their commands the same way AM paths do, for example "FM2:DEV
        /// 50000 HZ".
        /// </summary>
        public abstract class FMPathType
        {
            public const string FM = "FM";
            public const string FM1 = "FM1";
            public const string FM2 = "FM2";
        }
        #endregion
        #region static class PMPath
        public abstract class PMPathType
        {
            public const string PM = "PM";
            public const string PM1 = "PM1";
            public const string PM2 = "PM2";
        }
        #endregion
        #region static class PMBandwidthType
        public abstract class PMBandwidthType
        {
            public const string Normal = "Normal";
            public const string High = "High";
        }
        #endregion
        #endregion

        #region static class VernierLevel

        /// <summary>
        /// Names passed to Vernier_dBm and VernierSet. The power each name stands for comes from a
        /// derived override, since Vernier_dBm throws in this class.
        /// </summary>
        public abstract class VernierLevel
        {
            public const string Low = "Low";
            public const string Mid = "Mid";
            public const string Hi = "Hi";
            public const string MaxSpec = "MaxSpec";
            public const string LowMinus5 = "LowMinus5";
            public const string LowMinus10 = "LowMinus10";
            public const string XCalRef = "XCalRef";
            public const string Max = "Max";
            public const string MaxSpecMinus3 = "MaxSpecMinus3";
        }
        #endregion

        /// <summary>
        /// Upper-case because FrequencyInternalReferenceState compares the raw ROSC:SOUR? reply
        /// against Int.
        /// </summary>
        public abstract class ReferenceOscillatorSource
        {
            public const string Auto = "AUTO";
            public const string Int = "INT";
            public const string Ext = "EXT";
            public const string Bbg = "BBG";
            public const string Sync = "SYNC";
        }
        public abstract class ModulationSourceType
        {
            public const string Int = "Int";
            public const string Mod1 = "Mod1";
            public const string Mod2 = "Mod2";
        }

        #region static class ModulationType
        public abstract class ModulationType
        {
            public const string AM = "AM";
            public const string FM = "FM";
            public const string PM = "PM";
        }
        #endregion

        #region List Sweep
        #region Trigger In Type
        /// <summary>
        /// The values are instrument tokens, so ListConfigureTriggerIn and TriggerSetup send them
        /// unchanged.
        /// </summary>
        public abstract class ListTriggerInType
        {
            public const string FreeRun = "IMM";
            public const string Bus = "BUS";
            public const string External = "EXT";
            
        }
        #endregion
        #region Trigger Out type
        /// <summary>
        /// Instrument tokens for the two routing arguments of ListConfigureTriggerOut.
        /// </summary>
        public abstract class ListTriggerOutType
        {
            public const string SweepTrigger = "SWE";
            public const string SourceSettled = "SETT";
            public const string PulseSync = "PSYN";
            public const string PulseVid = "PVID";
            
        }

        #endregion
        #endregion
        #region Arb trigger
        #region trigger Type
        /// <summary>
        /// Used as the TYPE path segment in ArbTriggerSetup, so Continuous gives
        /// "RAD:ARB:TRIG:TYPE:CONT". ArbTriggerSource supplies the first argument.
        /// </summary>
        public abstract class ArbTriggerType
        {
            public const string Continuous = "CONT";
            public const string Single = "SING";
            public const string Gate = "GATE";
        }  
        #endregion 
        #region trigger Source
        public abstract class ArbTriggerSource
        {
            public const string External = "EXT";
            public const string Bus = "BUS";
        }
        #endregion
        #endregion
        #region Calibration

        #region public virtual bool IqCalFull()
        /// <summary>
        /// Clears status, starts a full IQ calibration and waits up to 420 000 ms. A timeout or any
        /// exception makes the result false and is logged. The finally block then reads one
        /// error-queue entry: one containing "517" also makes the result false, and any other
        /// entry, including a no-error reply, is logged at Error level.
        /// </summary>
        public virtual bool IQCalFull()
        {
            int timeOut = 420000; //7 minutes
            bool status = true;
            string checkErr = "";
            try
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "*Executing Full IQ Calibration ...", timeOut);
                WriteDevice("*CLS"); //Clear queue
                //Start the DUT Calibration
                WriteDevice("CAL:IQ:TYPE FULL");
                WriteDevice("CAL:IQ:FULL");
                // A false return means the wait timed out. It is turned into an exception so the
                // catch block handles it like any other failure.
                if (OperationComplete(timeOut) == false)
                    throw new Exception("Full IQ Calibration timed out after 5 minutes!");
            }
            catch (Exception ex)
            {
                status = false;
                mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
            }
            finally
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "Full IQ Calibration Complete");
                checkErr = GetError();

                if (checkErr.Contains("517")) //If Hardware Error due to IQ Cal:
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("The Full IQ Calibration failed." + Environment.NewLine +
                    "In class: {0} method: {1}", GetType().Name, "IqCalFull"));
                    status = false;
                }
                else
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, checkErr);
            }
            return (status);
        }
        #endregion
        #region public virtual bool IqCalDc()
        /// <summary>
        /// Same flow as IQCalFull, running a DC calibration with a 60 000 ms wait.
        /// </summary>
        public virtual bool IQCalDc()
        {
            int timeOut = 60000;   //1 minute
            bool status = true;
            string checkErr = "";
            try
            {
                WriteDevice("*CLS");
                mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "Executing DC IQ Calibration ...", timeOut);
                WriteDevice("CAL:IQ:TYPE DC");
                WriteDevice("CAL:IQ:DC");
                if (OperationComplete(timeOut) == false)
                    throw new Exception("DC IQ Calibration timed out after 1 minute!");
            }
            catch (Exception ex)
            {
                status = false;
                mCommonLib.LogInfo(LogVerbosityEnum.Error, ex.Message);
            }
            finally
            {
                mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "DC IQ Calibration Complete");
                checkErr = GetError();

                if (checkErr.Contains("517")) //If Hardware Error due to IQ Cal:
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, String.Format("The DC IQ Calibration failed." + Environment.NewLine + 
                    "In class: {0} method: {1}",
                        GetType().Name, "IqCalDc"));
                    status = false;
                }
                else
                    mCommonLib.LogInfo(LogVerbosityEnum.Error, checkErr);
            }
            return (status);
        }

        #endregion
        #region public virtual bool IqCalUser(double startFrequency, double stopFreqeuncy)
        
        public virtual bool IQCalUser(double startFrequency, double stopFreqeuncy)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region public virtual bool IqCalFactory()
        public virtual bool IQCalFactory()
        {
            throw new NotImplementedException();
        }
        #endregion
        #endregion

        #region IQAtten
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual double IQAtten
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        #endregion
     
        #region public virtual bool IsDigitalDut

        /// <summary>
        /// Throws in this class. DMState, DMSource, ExtDMSource, ArbState, RealTimeCustomState and
        /// ArbCustomState all read it, so those members throw until a derived class overrides it.
        /// </summary>
        public virtual bool IsDigitalDut
        {
            get
            {
                throw new NotImplementedException("Needs an implementation in derived class");
            }
        }
        #endregion


        #region public virtual void IQModulatorBiasOn()
        public virtual void IQModulatorBiasOn()
        {
            throw new NotImplementedException("Needs an implementation in derived class");
        }
        #endregion
        public virtual void EnableOption(string option)
        {
        }

        #region public virtual void PowerOnPreset()

        /// <summary>
        /// Sets preset as the power-on state and the normal preset type, then sends
        /// SERV:PRODUCTION:PUP. It sleeps 45 s and polls *OPC? with a 1 s timeout, swallowing
        /// failures, until a reply arrives. The 600 000 ms limit counts from before the sleep, so
        /// polling gets about 9 minutes 15 s before the method throws. After a reply it waits 3 s
        /// more.
        /// </summary>
        public virtual void PowerOnPreset()
        {
            // Saves the current TimeOut_ms so it can be restored once the connection is back.
            int prevDisplay = TimeOut_ms;

            mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "Presetting DUT ...", 30);
            WriteDevice("SYST:PON:TYPE PRESET");
            WriteDevice("SYST:PRES:TYPE NORMAL");
            WriteDevice("SERV:PRODUCTION:PUP");

            //Lower timeout to 1s until reconnect
            TimeOut_ms = 1000;
            bool status = false;
            DateTime start = DateTime.Now;
            status = false;

            // *OPC? or any other command is expected to fail while the DUT restarts,
            // so recovery is attempted after the wait.
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(45000);
            // Each failed query takes about the 1 s timeout, which paces this loop, since there is
            // no explicit sleep between tries.
            while(status == false)
            {
                
                try
                {
                    //Test connection
                    QueryDevice("*OPC?");
                    status = true;
                }
                catch
                {
                }
                //Wait till timeout
                if ((DateTime.Now - start).TotalMilliseconds > 600000) //10 mins
                {
                    string errorMessage = "Error during DUT Power On Preset.  Failed to reestablish connection to DUT.";
                    mCommonLib.LogInfo(LogVerbosityEnum.Verbose, errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            //Take a breath
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(3000);

            // The saved timeout is restored only on this success path. The exception path above
            // leaves TimeOut_ms at 1000.
            TimeOut_ms = prevDisplay;
            mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "DUT Preset");
        }
        #endregion

        #region public virtual void Preset()
        /// <summary>
        /// Unlike PowerOnPreset, this resets with *RST and neither waits for completion nor
        /// reconnects.
        /// </summary>
        public virtual void Preset()
        {
            WriteDevice("SYST:PON:TYPE PRESET");
            WriteDevice("SYST:PRES:TYPE NORMAL");
            WriteDevice("*RST");
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "DUT Preset");
        }
        #endregion

        #region public virtual bool ModulationState
        /// <summary>
        /// True only for reply "1". The setter writes 1 or 0.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool ModulationState
        {
            get
            {
                return (QueryDevice("OUTput:MODulation:STATe?") == "1");
            }


            set
            {
                WriteDevice(String.Format("OUTput:MODulation:STATe {0}", value ? 1 : 0));
            }
        }
        #endregion

        #region public virtual bool RFState
        /// <summary>
        /// True only for reply "1". SwitchParams turns the output on through this setter.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual bool RFState
        {
            get
            {
                return (QueryDevice("output:stat?") == "1");
            }


            set
            {
                WriteDevice(String.Format("OUTput:STATe {0}", value ? 1 : 0));
            }
        }
        #endregion

        #region public virtual void ApplyDutState(Dictionary<string, string> state)
        public virtual void ApplyDutState(Dictionary<string, string> state)
        {
            throw new NotImplementedException("Needs an implementation in derived class");
        }
        #endregion

        #region public virtual void DisplayInstrumentInfo()

        /// <summary>
        /// Logs the *IDN? reply at Verbose, with its label left-aligned in a 20-character field.
        /// </summary>
        public virtual void DisplayInstrumentInfo()
        {

            string idnStr = QueryDevice("*idn?");
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                String.Format("{0,-20}{1}", "IDN Query: ", idnStr));

        }
        #endregion

        #region public virtual bool IsFwRevGreaterThanOrEqual(string minFw)

        /// <summary>
        /// Compares the first three dot-separated fields of FwRev() with minFw as integers, most
        /// significant first. A field that is missing or not a number counts as 0. An instrument
        /// string "A.1.5.1" yields "A", "1", "5", giving 0,1,5. Against minFw "A.1.4" (0,1,4) the
        /// result is true, and against "A.2.0" (0,2,0) it is false. A fourth field is never
        /// compared.
        /// </summary>
        public virtual bool IsFwRevGreaterThanOrEqual(string minFw)
        {
            string instrFwRev = FwRev();
            int[] instrRev = new int[3];
            int[] minRev = new int[3];
            for(int i=0;i<3;i++)
            {
                try
                {//A.1.5.1
                    instrRev[i] = Convert.ToInt32(instrFwRev.Split(new char[] { '.' })[i]);
                }
                catch
                {
                    instrRev[i] = 0;
                }
                try
                {
                    minRev[i] = Convert.ToInt32(minFw.Split(new char[] { '.' })[i]);
                }
                catch
                {
                    minRev[i] = 0;
                }
            }
            if (instrRev[0] > minRev[0])
                return true;
            else if (instrRev[0] == minRev[0] && instrRev[1] > minRev[1])
                return true;
            else if (instrRev[0] == minRev[0] && instrRev[1] == minRev[1] && instrRev[2] >= minRev[2])
                return true;
            return false;
        }
        #endregion

        #region public virtual string FwRev()

        /// <summary>
        /// Returns the fourth comma-separated field of *IDN?, trimmed. A reply with fewer than four
        /// fields gives "A.0.0.0", which IsFwRevGreaterThanOrEqual reads as 0,0,0.
        /// </summary>
        public virtual string FwRev()
        {
            // get the 4th comma seperated item and strip any extra unwanted characters
            string[] idnResp = QueryDevice("*idn?").Split(new char[] { ',' });
            string fwVersion = "A.0.0.0";
            try
            {
                fwVersion = idnResp[3].Trim();
            }
            catch
            {
                fwVersion = "A.0.0.0";
            }

            return fwVersion;
        }
        #endregion

        #region Latch Access
        /// <summary>
        /// Write a value to a latch 
        /// </summary>
        /// <param name="latchName">Name of the latch to write to ex Ctuning16</param>
        /// <param name="value">Value to write must be within limits of latch</param>
        public virtual void LatchWrite(string latchName, string value)
        {
            // Parses the text with invariant culture, so "1.5" works under any locale, then passes
            // it to the double overload.
            LatchWrite(latchName, Convert.ToDouble(value, CultureInfo.InvariantCulture));       
        }
        /// <summary>
        /// Write a value to a latch 
        /// </summary>
        /// <param name="latchName">Name of the latch to write to ex Ctuning16</param>
        /// <param name="value">Value to write must be within limits of latch</param>
        public virtual void LatchWrite(string latchName, double value)
        {
            // Selects the latch first, skipping the select when it is already current, then writes
            // the value with invariant culture.
            LatchSelect(latchName);
            WriteDevice(String.Format(CultureInfo.InvariantCulture, "diag:latch:val {0}", value));
        }
        /// <summary>
        /// Skips the select command and its 100 ms wait when the requested latch already is the
        /// selected one. The comparison is an exact, case-sensitive match against the raw reply.
        /// </summary>
        private void LatchSelect(string latchName)
        {
            string latchNameStr;

            latchNameStr = QueryDevice("diag:latch:sel?");

            // Check against the requested latchName
            if (latchName != latchNameStr)
            {
                // Need to change the selected latch
                WriteDevice(String.Format("diag:latch:sel \"{0}\"", latchName));
                System.Threading.Thread.Sleep(100);  // need to wait 100 ms after select to allow new latch to report
            }
        }

        /// <summary>
        /// Read a latch from the DUT 
        /// </summary>
        /// <param name="latchName">Name of the latch to read from ex Ctuning16</param>
        /// <returns>A double equal to the latch value read</returns>
        public virtual double LatchRead(string latchName)
        {
            // Uses the same selection rule as LatchWrite, then parses the value reply with
            // invariant culture.
            LatchSelect(latchName);
            double value;
            // Method will return a double
            value = Convert.ToDouble(QueryDevice("diag:latch:val?"), CultureInfo.InvariantCulture);
            return value;
        }
        #endregion

        #region ABUS
        #region public virtual double AbusRead(string abusName, int numSamples = 1024, double period_Usec = 20, double delay_ms = 0)
        /// <summary>
        /// Selects the ABUS node, waits delay_ms (truncated to whole milliseconds), then requests
        /// an average over numSamples at period_Usec and reads one reply. With the defaults it asks
        /// for 1024 samples at 20 µs each. The query is written and read as two separate steps.
        /// </summary>
        public virtual double AbusRead(string abusName, int numSamples = 1024, double period_Usec = 20, double delay_ms = 0)
        {
            WriteDevice(string.Format(CultureInfo.InvariantCulture,"diag:bloc:abus \"{0}\"",abusName));
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep((int)delay_ms); //wait for displayed abus node to update;
            WriteDevice(string.Format(CultureInfo.InvariantCulture,"diag:bloc:abus:aver? {0},{1}",numSamples ,period_Usec));
            return Convert.ToDouble(ReadDevice(), CultureInfo.InvariantCulture);
        }
        #endregion

        #region public void AbusCalNode(string abusNode, int numAverage, int period)

        /// <summary>
        /// Selects the node, waits a fixed 100 ms, then starts a calibration with the given average
        /// count and period, allowing 20 000 ms for completion.
        /// </summary>
        public virtual void AbusCalNode(string abusNode, int numAverage, int period)
        {
            WriteDevice(string.Format("diag:bloc:abus \"{0}\";", abusNode));
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(100);//wait for displayed abus node to update;
            WriteDevice(string.Format("diag:bloc:abus:cal {0},{1}", numAverage, period));
            OperationComplete(20000); //wait for the DUT to finish comman
        }
        #endregion

        public virtual void AbusZeroNode()
        {
            throw new NotImplementedException("Needs an implementation in derived class");
        }
        
        #endregion

        #region FileSystem interface

        /// <summary>
        /// Queries the module's card data, strips surrounding double quotes and returns comma field
        /// 1. Any failure, including a reply with fewer than two fields, is rethrown as a generic
        /// exception naming the module.
        /// </summary>
        public string ModulePartNumber(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                string returnVal = (result.Split(new char[] { ',' })[1]);
                return returnVal == null ? "Unknown" : returnVal;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Same query and parsing as ModulePartNumber, returning field 2. A reply with fewer than
        /// three fields ends in the generic exception.
        /// </summary>
        public string ModuleSerialNumber(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                string returnVal = (result.Split(new char[] { ',' })[2]);
                return returnVal == null ? "Unknown" : returnVal;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Returns field 3 when the reply contains a comma. A reply without commas is returned
        /// whole, with the quotes stripped.
        /// </summary>
        public string ModuleVuf(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                if (result.Contains(","))
                {
                    string returnVal = (result.Split(new char[] { ',' })[3]);
                    return returnVal == null ? "Unknown" : returnVal;
                }
                else
                    return result;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Returns field 0 under the same comma rule as ModuleVuf, so a single-value reply comes
        /// back as is.
        /// </summary>
        public string ModuleHWID(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                if (result.Contains(","))
                {
                    string returnVal = (result.Split(new char[] { ',' })[0]);
                    return returnVal == null ? "Unknown" : returnVal;
                }
                else
                    return result;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Returns field 4 under the same comma rule. A reply with commas but fewer than five
        /// fields ends in the generic exception.
        /// </summary>
        public string ModuleOFRev(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                if (result.Contains(","))
                {
                    string returnVal = (result.Split(new char[] { ',' })[4]);
                    return returnVal == null ? "Unknown" : returnVal;
                }
                else
                    return result;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        /// <summary>
        /// Returns field 5 under the same comma rule, so it needs at least six fields when any
        /// comma is present.
        /// </summary>
        public string ModuleDisplayedName(string moduleName)
        {
            try
            {
                string result = QueryDevice(@"serv:prod:card:data? """ + moduleName + @"""");

                result = result.Trim(new char[] { '\"' });

                if (result.Contains(","))
                {
                    string returnVal = (result.Split(new char[] { ',' })[5]);
                    return returnVal == null ? "Unknown" : returnVal;
                }
                else
                    return result;
            }
            catch
            {
                throw new Exception("problem during read of \"" + moduleName + "\" header info.");
            }
        }
        
        #endregion

        #region AM Modulation

        #region public virtual void AMState(string amPath, bool state)
        /// <summary>
        /// Sends the AM state only when OptionPresent finds either "UNT" or "UT1". Without them the
        /// call does nothing and raises no error. A path of "AM1" with true sends "AM1:STAT 1".
        /// </summary>
        public virtual void AMState(string amPath, bool state)
        {
            if (OptionPresent("UNT") || OptionPresent("UT1"))
            {
                WriteDevice(String.Format("{0}:STAT {1}", amPath, (state? 1:0) ));
            }

        }
        #endregion
        #region protected virtual bool AMStateGet()
        /// <summary>
        /// True when AM1 or AM2 is on. The || stops after a "1" from AM1, so AM2 is queried only
        /// when AM1 is off. Units without either option return false without any query.
        /// </summary>
        protected virtual bool AMStateGet()
        {
            if (OptionPresent("UNT") || OptionPresent("UT1"))
            {
                return (
                            QueryDevice(String.Format("AM1:STATE?")) == "1" ||
                            QueryDevice(String.Format("AM2:STATE?")) == "1"
                        );
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region protected virtual double AMDepthGet()
        /// <summary>
        /// Returns AM1's depth when AM1 is on, otherwise AM2's when AM2 is on, otherwise 0. Unlike
        /// AMStateGet, it does not check the options first.
        /// </summary>
        protected virtual double AMDepthGet()
        {
            double depth = 0;
            if (QueryDevice(String.Format("AM1:STATE?")) == "1")
                QueryDevice(String.Format("AM1:DEPTH?"), out depth);
            else if (QueryDevice(String.Format("AM2:STATE?")) == "1")
                QueryDevice(String.Format("AM2:DEPTH?"), out depth);
            return (depth);
        }

        #endregion

        #region public virtual void AMSource(string amPath, string analogModulationSource)

        public virtual void AMSource(string amPath, string analogModulationSource)
        {
            WriteDevice(string.Format("{0}:SOUR {1}", amPath, analogModulationSource));
        }

        #endregion

        #region public virtual void AMRate(string amPath, string analogModulationSource, double rate_Hz)

        /// <summary>
        /// The source segment sits between path and FREQ, so AMRate("AM1", "Int", 1000) sends
        /// "AM1:Int:FREQ 1000 HZ".
        /// </summary>
        public virtual void AMRate(string amPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(string.Format("{0}:{1}:FREQ {2} HZ", amPath, analogModulationSource, rate_Hz));
        }

        #endregion

        #region public virtual void AMDepth(string amPath, double amDepth)
        /// <summary>
        /// The depth type is set to linear before the depth is written. AMExponentialDepth does the
        /// same with EXP and a dB value.
        /// </summary>
        public virtual void AMDepth(string amPath, double amDepth)
        {
            WriteDevice(string.Format("{0}:TYPE LIN", amPath));
            WriteDevice(string.Format("{0}:DEPTH {1}", amPath, amDepth));
        }
        #endregion

        #region public virtual void AMExponentialDepth(string amPath, double amDepth_dB)
        public virtual void AMExponentialDepth(string amPath, double amDepth_dB)
        {
            WriteDevice(string.Format("{0}:TYPE EXP", amPath));
            WriteDevice(string.Format("{0}:EXP {1}", amPath, amDepth_dB));
        }
        #endregion

        #region public virtual void AMCoupling(string amPath, string analogModulationSource, string coupling)

        public virtual void AMCoupling(string amPath, string analogModulationSource, string coupling)
        {
            WriteDevice(string.Format("{0}:{1}:COUP {2}", amPath, analogModulationSource, coupling));
        }

        #endregion

        #region public virtual void AMMode(string amPath, string amMode)
        public virtual void AMMode(string amPath, string amMode)
        {
            WriteDevice(string.Format("{0}:MODE {1}", amPath, amMode));
        }
        #endregion
        #endregion

        #region FM

        #region public virtual void FMState(string fmPath, bool state)

        public virtual void FMState(string fmPath, bool state)
        {
            WriteDevice(string.Format("{0}:STAT {1}", fmPath, state ? 1 : 0));
        }

        #endregion

        #region public virtual void FMSource(string fmPath, string analogModulationSource)
        public virtual void FMSource(string fmPath, string analogModulationSource)
        {
            WriteDevice(string.Format("{0}:SOUR {1}", fmPath, analogModulationSource));
        }
        #endregion

        #region public virtual void FMDeviation(string fmPath, double fmDeviation_Hz)

        /// <summary>
        /// Deviation is sent in Hz with an explicit unit, so FMDeviation("FM1", 50000) sends
        /// "FM1:DEV 50000 HZ".
        /// </summary>
        public virtual void FMDeviation(string fmPath, double fmDeviation_Hz)
        {
            WriteDevice(String.Format("{0}:DEV {1} HZ", fmPath, fmDeviation_Hz));
        }

        #endregion

        #region public virtual void FMCoupling(string fmPath, string analogModulationSource, string coupling)
        public virtual void FMCoupling(string fmPath, string analogModulationSource, string coupling)
        {
            WriteDevice(String.Format("{0}:{1}:COUP {2}", fmPath, analogModulationSource, coupling));
        }
        #endregion

        #region public virtual void FMRate(string fmPath, string analogModulationSource, double rate_Hz)

        public virtual void FMRate(string fmPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(String.Format("{0}:{1}:FREQ {2} HZ", fmPath, analogModulationSource, rate_Hz));
        }
        #endregion
        #endregion
        #region PM
        #region public virtual void PMState(string pmPath, bool state)
        public virtual void PMState(string pmPath, bool state)
        {
            WriteDevice(String.Format("{0}:STAT {1}", pmPath, state ? 1 : 0));
        }
        #endregion
        #region public virtual void PMSource(string pmPath, string analogModulationSource)

        public virtual void PMSource(string pmPath, string analogModulationSource)
        {
            WriteDevice(String.Format("{0}:SOUR {1}", pmPath, analogModulationSource));
        }
        #endregion

        #region public virtual void PMDeviation(string pmPath, double pmDeviation_rad)

        /// <summary>
        /// Sent without a unit suffix, so the number goes to the instrument exactly as passed.
        /// </summary>
        public virtual void PMDeviation(string pmPath, double pmDeviation_rad)
        {
            WriteDevice(String.Format("{0}:DEV {1}", pmPath, pmDeviation_rad));
        }

        #endregion

        #region public virtual void PMCoupling(string pmPath, string analogModulationSource, string coupling)

        public virtual void PMCoupling(string pmPath, string analogModulationSource, string coupling)
        {
            WriteDevice(String.Format("{0}:{1}:COUP {2}", pmPath, analogModulationSource, coupling));
        }

        #endregion

        #region public virtual void PMBandwidth(string pmPath, string pmBandwidth)

        /// <summary>
        /// Unlike the other PM commands, this one has a SOUR: prefix, so "PM1" with "High" sends
        /// "SOUR:PM1:BAND High".
        /// </summary>
        public virtual void PMBandwidth(string pmPath, string pmBandwidth)
        {
            WriteDevice(String.Format("SOUR:{0}:BAND {1}", pmPath, pmBandwidth));
        }
        #endregion

        #region public virtual void PMRate(string pmPath, string analogModulationSource, double rate_Hz)

        public virtual void PMRate(string pmPath, string analogModulationSource, double rate_Hz)
        {
            WriteDevice(String.Format("{0}:{1}:FREQ {2} HZ", pmPath, analogModulationSource, rate_Hz));
        }
        #endregion
        #endregion
        #endregion

        #region CalArrays
        #region write
        #region public virtual void CalStoreToEeprom()

        public virtual void CalStoreToEeprom()
        {
            WriteDevice("SERVice:CALibrate:SOURce:CAL:EEPRom:STORe");
        }
        #endregion
        #region public virtual void CalStore(string calArrayName)

        public virtual void CalStore(string calArrayName)
        {
            WriteDevice(string.Format("SERV:PRODUCTION:CAL:STORE \"{0}\"", calArrayName));
        }

        #endregion
        #region public virtual void CalArrayResize(string calArrayName, int size)
        /// <summary>
        /// Resizes only when the name is in the cached list, and then updates the cached size so
        /// CalArrayElementExist checks against the new size. An unknown name is ignored without
        /// logging.
        /// </summary>
        public virtual void CalArrayResize(string calArrayName, int size)
        {
            if (CalArrayExist(calArrayName))
            {
                string cmdStr = string.Format("SERV:PROD:CAL:SIZE \"{0}\", {1}", calArrayName, size);
                WriteDevice(cmdStr);
                mCalArrayNames[calArrayName] = size;
            }
        }
                #endregion
        #region public virtual void CalRefresh()
        public virtual void CalRefresh()
        {

            WriteDevice("SERVice:CALibrate:REFResh");

        }

        #endregion
        #region public virtual double CalArrayReadElement(string calArrayName, int index)

        /// <summary>
        /// Reads one element straight from the instrument, bypassing both the range check and the
        /// read cache used by the other cal methods.
        /// </summary>
        public virtual double CalArrayReadElement(string calArrayName, int index)
        {
            double calArrayReadElement;

            QueryDevice(string.Format("SERV:PRODUCTION:CAL? \"{0}\",{1}", calArrayName, index), out calArrayReadElement);

            return calArrayReadElement;
        }
        #endregion
        #region public bool CalArrayExist(string calArrayName)
        /// <summary>
        /// Checked against the cached name list, which the first call builds from the instrument.
        /// </summary>
        public bool CalArrayExist(string calArrayName)
        {
            return (CalArrayGetNames().ContainsKey(calArrayName));
        }
        #endregion
        #region public List<string> CalArrayNames()

        /// <summary>
        /// Returns a new list of the cached names, so a caller changing it leaves the cache
        /// untouched.
        /// </summary>
        public List<string> CalArrayNames()
        {
            List<string> names = new List<string>(CalArrayGetNames().Keys);
            return (names);
        }
        #endregion
        #region private Dictionary<string, int> CalArrayGetNames()
        /// <summary>
        /// The first call asks for the array count, starts the listing, then reads one name and its
        /// size per entry into mCalArrayNames. Later calls return that dictionary without talking
        /// to the instrument. A name reported twice would make Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, int> CalArrayGetNames()
        {
            int count;
            string name;
            int size;

            if (mCalArrayNames == null)
            {
                mCalArrayNames = new Dictionary<string, int>();

                WriteDevice("SERV:PROD:CAL:COUNT?");
                count = Convert.ToInt32(ReadDevice());
                // LIST is sent once before the loop, and the loop then reads one name per LIST?
                // query. This order of writes is what the count-driven loop relies on.
                WriteDevice("SERV:PROD:CAL:LIST");

                for (int i = 0; i < count; i++)
                {
                    WriteDevice("SERV:PROD:CAL:LIST?");
                    name = ReadDevice();
                    WriteDevice("SERV:PROD:CAL:SIZE? '" + name + "'");
                    size = Convert.ToInt32(ReadDevice());
                    mCalArrayNames.Add(name, size);
                }
            }
            return (mCalArrayNames);
        }
        #endregion
        #region private bool CalArrayElementExist(string calArrayName, int element)
        /// <summary>
        /// Returns true if the specified index number is within range for the supplied cal array
        /// </summary>
        private bool CalArrayElementExist(string calArrayName, int element)
        {
            // An index is valid when index + 1 <= size: for a size of 10, index 9 gives 10 <= 10
            // and passes, while index 10 gives 11 and fails.
            if (element < 0)
                return (false);

            if (CalArrayGetNames().ContainsKey(calArrayName))
                return (element + 1 <= CalArrayGetNames()[calArrayName]);

            return (false);
        }
        #endregion
        #region public virtual void CalArrayWriteElement(string calArrayName, int index, double value)

        /// <summary>
        /// Checks the name and index against the cached list before writing, and throws for an
        /// unknown array or an out-of-range index. The value uses default number formatting.
        /// </summary>
        public virtual void CalArrayWriteElement(string calArrayName, int index, double value)
        {
            string logMessage;

            if (!CalArrayExist(calArrayName))
            {
                logMessage = string.Format("ERROR!!!  Attempting to write to non-existent cal array {0}.", calArrayName);
                throw new Exception(logMessage);
            }

            if (!CalArrayElementExist(calArrayName, index))
            {
                logMessage = string.Format("ERROR!!!  Attempting to write to non-existent index {0} within cal array {1}.", index, calArrayName);
                throw new Exception(logMessage);
            }
                        
            WriteDevice(string.Format(":SERV:PRODUCTION:CAL '{0}',{1},{2}",calArrayName,index,value));
            
        }
        #endregion
        #region public virtual void CalArrayWrite(string calArrayName, List<double> calArray)

        /// <summary>
        /// Drops any cached read of this array first, so a later CalArrayRead fetches the new
        /// values. It then writes element by element from index 0 and waits up to 90 000 ms for
        /// completion. A list longer than the array throws at its first extra index, leaving the
        /// earlier elements already written.
        /// </summary>
        public virtual void CalArrayWrite(string calArrayName, List<double> calArray)
        {
            if (mCalArraysRead.ContainsKey(calArrayName))
                mCalArraysRead.Remove(calArrayName);

            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity
                (LogVerbosityEnum.Verbose, string.Format("Storing {0} cal array ...", calArrayName), 10);
            int i = 0;
            foreach (double calEntry in calArray)
            {
                CalArrayWriteElement(calArrayName, i, calEntry);
                i++;
            }
            if (OperationComplete(90000) == false) //1.5 minutes
                throw new Exception("Instrument took too long to WriteCalArray");

            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity
                (LogVerbosityEnum.Verbose, "Cal Array Stored");
        }

        

        #endregion
        #region protected void CalArrayWriteBlock(string calArrayName, List<double> calArray)
        /// <summary>
        /// Drops any cached read, then packs the doubles at 8 bytes each in the machine's byte
        /// order and sends them as one binary block. For example, 10 values make an 80-byte block.
        /// No completion wait or error check follows.
        /// </summary>
        protected void CalArrayWriteBlock(string calArrayName, List<double> calArray)
        {
            if (mCalArraysRead.ContainsKey(calArrayName))
                mCalArraysRead.Remove(calArrayName);

            mCommonLib.LogInfo(LogVerbosityEnum.Verbose, string.Format("Storing {0} cal array ...", calArrayName), 10);
            byte[] blockData = new byte[calArray.Count * 8];
            Buffer.BlockCopy(calArray.ToArray(), 0, blockData, 0, blockData.Length);
            SendBlockData(calArrayName, blockData);

            mCommonLib.LogInfo(LogVerbosityEnum.Verbose, "Cal Array Stored");
        }

        #endregion
        #endregion
        #region read

        #region public virtual List<double> CalArrayRead(string calArrayName)

        /// <summary>
        /// Returns the cached list when there is one. Otherwise it asks the instrument for the
        /// size, reads each element by index, and caches the full list. The cached list object
        /// itself is returned, so changes made by a caller show up in later reads. On failure
        /// nothing is cached, and the exception is logged and rethrown.
        /// </summary>
        public virtual List<double> CalArrayRead(string calArrayName)
        {
            List<double> list;
            if (!this.mCalArraysRead.TryGetValue(calArrayName, out list))
            {
                list = new List<double>();
                try
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Verbose, string.Format("Reading {0} ...", calArrayName));
                    double calValue;
                    int size = CalArrayGetSize(calArrayName);
                    for (int index = 0; index < size; index++)
                    {
                        QueryDevice(string.Format("SERV:PRODUCTION:CAL? \"{0}\",{1}", calArrayName, index), out calValue);
                        list.Add(calValue);
                    }

                    this.mCalArraysRead.Add(calArrayName, list);
                    mCommonLib.LogInfo(LogVerbosityEnum.Verbose, string.Format("Array read", new object[0]));
                }
                catch (Exception ex)
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Verbose, string.Format("Error reading {0}", calArrayName));
                    throw ex;
                }
            }
            return list;
        }
        #endregion
        #region protected List<double> CalArrayReadBlock(string calArrayName)
        /// <summary>
        /// Sends the block query as raw ASCII with its own newline, reads the binary block back and
        /// unpacks 8 bytes per double. The result is not added to mCalArraysRead, although an entry
        /// already cached there is returned without querying. A null block gives an empty list.
        /// </summary>
        protected List<double> CalArrayReadBlock(string calArrayName)
        {
            List<double> list;
            if (!this.mCalArraysRead.TryGetValue(calArrayName, out list))
            {
                list = new List<double>();
                try
                {
                    byte[] cmdbytes = Encoding.ASCII.GetBytes(string.Format("SERV:CAL:BLOCK? \"{0}\"\n", calArrayName));
                    DirectIO.WriteBytes(cmdbytes, 0, cmdbytes.Length);
                    byte[] currData = ReadBlockData();
                    if (currData != null)
                    {
                        // The target holds Length / 8 doubles, so a block whose length is not a
                        // multiple of 8 makes Buffer.BlockCopy throw.
                        double[] calValue = new double[currData.Length / 8];
                        Buffer.BlockCopy(currData, 0, calValue, 0, currData.Length);
                        list.AddRange(calValue);
                    }
                }
                catch (Exception ex)
                {
                    mCommonLib.LogInfo(LogVerbosityEnum.Verbose, string.Format("Error reading {0}", calArrayName));
                    throw ex;
                }
            }
            return list;
        }
        #endregion

        #region private void SendBlockData(string calArrayName, byte[] blockData)
        /// <summary>
        /// Builds SERV:CAL:BLOCK "name", then '#', the digit count of the byte length, the length,
        /// the bytes and a line feed. For 80 bytes the header ends in "#280", since "80" has two
        /// digits. The digit count fits its one-character field for any block under 1e9 bytes.
        /// </summary>
        private void SendBlockData(string calArrayName, byte[] blockData)
        {

            String message = String.Format("SERV:CAL:BLOCK \"{0}\",", calArrayName);
            string strBlockData = blockData.Length.ToString();
            String count = strBlockData.Length.ToString();
            message += "#" + count + strBlockData;


            Byte[] messageBytes = Encoding.ASCII.GetBytes(message);
            Byte[] toSend = new Byte[messageBytes.Length + blockData.Length + 1];
            System.Buffer.BlockCopy(messageBytes, 0, toSend, 0, messageBytes.Length);
            System.Buffer.BlockCopy(blockData, 0, toSend, messageBytes.Length, blockData.Length);
            //10 is 0x0A (the new line character for streaming)
            toSend[toSend.Length - 1] = 10;

            DirectIO.WriteBytes(toSend, 0, toSend.Length);

        }


        #endregion

        #region public virtual byte[] ReadBlockData()
        /// <summary>
        /// Reads a definite-length block: two bytes "#n", then n ASCII digits giving the length,
        /// then that many data bytes, then one more byte read and dropped as the terminator. For
        /// example, "#3800" is followed by 800 bytes, which is 100 doubles for a cal array. A short
        /// header, an n of 0 or a socket exception gives null; other exceptions propagate.
        /// </summary>
        public virtual byte[] ReadBlockData()
        {

            byte[] BinaryBlockData = null;

            try
            {
                byte[] buffer = DirectIO.ReadBytes(2);


                if (buffer.Length == 2)
                {
                    int stringLength = 0;
                    // Only the single character after '#' is parsed, and int.Parse throws if it is
                    // not a digit.
                    stringLength = int.Parse(Encoding.ASCII.GetString(buffer, 1, 1));
                    if (stringLength != 0)
                    {
                        buffer = DirectIO.ReadBytes(stringLength);
                        if (buffer.Length == stringLength)
                        {
                            int bufferSize = 0;
                            bufferSize = int.Parse(Encoding.ASCII.GetString(buffer, 0, stringLength));
                            BinaryBlockData = DirectIO.ReadBytes(bufferSize);
                            // Reads past the terminator that follows the data, so the next read
                            // starts at a fresh reply.
                            byte[] tempBuff = DirectIO.ReadBytes(1);
                        }
                    }
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
            }
            return BinaryBlockData;
        }
        #endregion
        #endregion
        #region  public int CalArrayGetSize(string calArrayName)
        /// <summary>
        /// Asks the instrument for the size directly instead of using the cached name list. The
        /// reply is parsed with int.Parse under the current culture.
        /// </summary>
        public int CalArrayGetSize(string calArrayName)
        {

            string cmdStr = string.Format("SERV:PROD:CAL:SIZE? \"{0}\"", calArrayName);
            string resultStr = QueryDevice(cmdStr);
            int size = int.Parse(resultStr);
            return (size);

        }
        #endregion
        #region public void CalArrayRestore(string calArrayName)
        public void CalArrayRestore(string calArrayName)
        {
            WriteDevice("SERVice:CALibrate:RESTore '" + calArrayName + "'");
        }
        #endregion
        #region public void CalArrayBackup(string calArrayName)
        public void CalArrayBackup(string calArrayName)
        {
            WriteDevice("SERVice:CALibrate:BACKup '" + calArrayName + "'");
        }
        #endregion

        #region public void FileSystemUnlock()
        /// <summary>
        /// Both lock methods use the UNLock command: MSUS_TRUE unlocks and MSUS_FALSE locks.
        /// </summary>
        public void FileSystemUnlock()
        {
            WriteDevice("DIAGnostic:FILEsystem:UNLock MSUS_TRUE");

        }

        #endregion
        #region public void FileSystemLock()
        public void FileSystemLock()
        {

            WriteDevice("DIAGnostic:FILEsystem:UNLock MSUS_FALSE");

        }
        #endregion
        #region public void FileSystemBackup()
        public void FileSystemBackup()
        {

            WriteDevice("DIAGnostic:FILEsystem:BACK");

        }
        #endregion

        #region public void FileCopy(string sourceFilePath, string destFilePath)
        public void FileCopy(string sourceFilePath, string destFilePath)
        {

            WriteDevice("mem:copy '" + sourceFilePath + "', '" + destFilePath + "'");

        }
        #endregion

        #region public void CalArrayBackup()
        public void CalArrayBackup()
        {

            WriteDevice("SERVice:CALibrate:BACKup");

        }
        #endregion
        #region public void CalArrayRestore()
        /// <summary>
        /// Clears every cached array read before the restore, so later CalArrayRead calls fetch the
        /// restored values from the instrument.
        /// </summary>
        public void CalArrayRestore()
        {
            mCalArraysRead.Clear();
            WriteDevice("SERVice:CALibrate:RESTore");

        }
        #endregion
        #endregion
    }
}
