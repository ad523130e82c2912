// Stand-in for the vendor instrument-driver base classes (Agilent.Etms.Drivers.InstrumentBase,
// Agilent.Etms.DutDrivers.DutBase): SCPI write/read/query, *OPC?, *CLS, SYST:ERR?, *IDN? and *OPT?
// over an IDirectIO.
using System;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.Drivers
{
    public abstract class InstrumentBase
    {
        protected InstrumentBase(IDirectIO directIO) { DirectIO = directIO; }

        public IDirectIO DirectIO { get; }
        public CommonLib mCommonLib = new CommonLib();

        public int TimeOut_ms { get => DirectIO.TimeOut_ms; set => DirectIO.TimeOut_ms = value; }

        public void WriteDevice(string command) => DirectIO.WriteDevice(command);
        public string ReadDevice() => DirectIO.ReadDevice();
        public void WriteDeviceBytes(byte[] buffer) => DirectIO.WriteBytes(buffer, 0, buffer.Length);

        public string QueryDevice(string query)
        {
            DirectIO.WriteDevice(query);
            return DirectIO.ReadDevice();
        }
        public void QueryDevice(string query, out double value) => value = double.Parse(QueryDevice(query), NumberStyles.Float, CultureInfo.InvariantCulture);
        public void QueryDevice(string query, out int value) => value = (int)double.Parse(QueryDevice(query), NumberStyles.Float, CultureInfo.InvariantCulture);

        public void OperationComplete() => OperationComplete(TimeOut_ms);
        /// <summary>Waits up to timeout_ms for *OPC? to answer; false when it does not.</summary>
        public bool OperationComplete(int timeout_ms)
        {
            int previous = TimeOut_ms;
            TimeOut_ms = timeout_ms;
            try { return QueryDevice("*OPC?").Trim() == "1"; }
            catch (Exception ex) { mCommonLib.LogInfo(LogVerbosityEnum.Debug, "*OPC? failed: " + ex.Message); return false; }
            finally { TimeOut_ms = previous; }
        }

        /// <summary>Device clear: empties the error queue and drops pending status.</summary>
        public void ClearDevice() => ClearErrorQueue();
        public void ClearErrorQueue() => WriteDevice("*CLS");

        /// <summary>The next entry of the error queue ("+0,No error" when empty).</summary>
        public string GetError() => QueryDevice("SYST:ERR?").Trim();
        public int GetErrorNumber() => int.Parse(GetError().Split(',')[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);

        public virtual void Reset() => WriteDevice("*RST");
    }
}
