// Stand-in for the instrument (the signal generator's firmware side): the CalTestSupport service it
// serves to the SS host, answering each call of CalTestSupportRpcClient from the simulated instrument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Agilent.SS.Host.Compact.Rpc;

namespace Instrument
{
    public class CalTestSupportRpcServer : RpcServer
    {
      private InstrumentState m_state;
      private ScpiSession m_scpi;
      private Dictionary<int, string> m_cals = new Dictionary<int, string>();
      private Dictionary<int, ScpiSession> m_remotes = new Dictionary<int, ScpiSession>();
      private Dictionary<int, int> m_remoteTimeouts = new Dictionary<int, int>();
      private int m_nextHandle = 1;

      public CalTestSupportRpcServer(InstrumentState state, IRpcTransport transport)
                            : base("CalTestSupport",
                                    20130116,	// the client's revision
                                    transport)
      {
          m_state = state;
          m_scpi = new ScpiSession(state);
      }

      protected override bool dispatch(int funcCode)
      {
        lock (m_state)
        {
          return dispatchLocked(funcCode);
        }
      }

      private bool dispatchLocked(int funcCode)
      {
        bool ret = false;
        switch(funcCode)
        {
        case 1:		 // WriteLatch
        {
            string name;
            int[] inValue = new int[1];
            ret = getString(out name) && get(inValue, 1);
            if (ret)
            {
                m_state.WriteLatch(name, inValue[0]);
            }
            beginResponse(0, 0);
            endResponse();
            break;
        }

        case 2:		 // ReadLatch
        {
            string name;
            int[] outValue = new int[1];
            ret = getString(out name);
            long value = 0;
            if (ret && !m_state.ReadLatch(name, out value))
            {
                Console.WriteLine("ReadLatch: no latch \"{0}\", 0 returned", name);
            }
            outValue[0] = (int)value;
            beginResponse(0, 0);
            ret = ret && put(outValue, 1);
            endResponse();
            break;
        }

        case 3:		 // ReadAbus
        {
            string name;
            int[] inSamples = new int[1]; int[] inPeriod = new int[1]; int[] inDelay = new int[1];
            ret = getString(out name) && get(inSamples, 1) && get(inPeriod, 1) && get(inDelay, 1);
            double[] outValue = new double[1];
            if (ret)
            {
                outValue[0] = m_state.ReadAbus(name);
            }
            beginResponse(0, 0);
            ret = ret && put(outValue, 1);
            endResponse();
            break;
        }

        case 4:		 // SetFrequency
        case 5:		 // SetPower
        {
            double[] inValue = new double[1];
            ret = get(inValue, 1);
            if (ret)
            {
                m_state.Settings[funcCode == 4 ? "FREQ" : "POW"] = inValue[0].ToString("R", CultureInfo.InvariantCulture);
            }
            beginResponse(0, 0);
            endResponse();
            break;
        }

        case 6:		 // GetFrequency
        case 7:		 // GetPower
        {
            ret = true;
            string value;
            double[] outValue = new double[1];
            if (m_state.Settings.TryGetValue(funcCode == 6 ? "FREQ" : "POW", out value))
            {
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out outValue[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outValue, 1);
            endResponse();
            break;
        }

        case 8:		 // SetRFState
        {
            bool[] inEnable = new bool[1];
            ret = get(inEnable, 1);
            if (ret)
            {
                m_state.Settings["OUTP:STAT"] = inEnable[0] ? "1" : "0";
            }
            beginResponse(0, 0);
            endResponse();
            break;
        }

        case 9:		 // GetRFState
        {
            ret = true;
            string value;
            bool[] outEnable = new bool[1];
            outEnable[0] = m_state.Settings.TryGetValue("OUTP:STAT", out value) && value != "0";
            beginResponse(0, 0);
            ret = ret && put(outEnable, 1);
            endResponse();
            break;
        }

        case 10:		 // WriteSCPI
        {
            byte[] cmd;
            ret = getBytes(out cmd);
            if (ret)
            {
                m_scpi.Write(cmd, cmd.Length);
            }
            beginResponse(0, 0);
            ret = ret && put(new bool[] { ret }, 1);
            endResponse();
            break;
        }

        case 11:		 // ReadSCPI
        {
            int[] inSize = new int[1];
            ret = get(inSize, 1);
            byte[] reply = ret ? m_scpi.Read(inSize[0]) : new byte[0];
            beginResponse(0, 0);
            ret = ret && putBuffer(reply, inSize[0]);
            ret = ret && put(new int[] { reply.Length }, 1);
            endResponse();
            break;
        }

        case 12:		 // IsDevicePresent
        {
            string name;
            ret = getString(out name);
            bool[] outPresent = { ret && m_state.Boards.ContainsKey(name) };
            beginResponse(0, 0);
            ret = ret && put(outPresent, 1);
            endResponse();
            break;
        }

        case 13:		 // IsVersionOfDevicePresent (the version is the board's hwid)
        {
            string name, version = null;
            ret = getString(out name) && getString(out version);
            string[] card;
            bool[] outPresent = { ret && m_state.Boards.TryGetValue(name, out card) && card[0] == version };
            beginResponse(0, 0);
            ret = ret && put(outPresent, 1);
            endResponse();
            break;
        }

        case 14:		 // IsOptionPresent
        {
            string name;
            ret = getString(out name);
            bool[] outPresent = { ret && m_state.Options.Exists(o => o.Equals(name, StringComparison.OrdinalIgnoreCase)) };
            beginResponse(0, 0);
            ret = ret && put(outPresent, 1);
            endResponse();
            break;
        }

        case 15:		 // GetFwRevision
        case 16:		 // GetModelNumber
        {
            int[] inSize = new int[1];
            ret = get(inSize, 1);
            byte[] text = Encoding.UTF8.GetBytes(funcCode == 15 ? m_state.FwRevision : m_state.Model);
            beginResponse(0, 0);
            ret = ret && putBuffer(text, inSize[0]);
            ret = ret && put(new int[] { Math.Min(text.Length, inSize[0]) }, 1);
            endResponse();
            break;
        }

        case 17:		 // ReadLimits
        {
            int[] inTest = new int[1]; int[] inCond = new int[1];
            ret = get(inTest, 1) && get(inCond, 1);
            double[] limits;
            if (!m_state.Limits.TryGetValue(inTest[0] + " " + inCond[0], out limits))
            {
                Console.WriteLine("ReadLimits: no limits for test {0} condition {1}, 0,0 returned", inTest[0], inCond[0]);
                limits = new double[2];
            }
            beginResponse(0, 0);
            ret = ret && put(new double[] { limits[0] }, 1) && put(new double[] { limits[1] }, 1);
            endResponse();
            break;
        }

        case 18:		 // OpenCal (an unknown name gives handle -1)
        {
            string name;
            ret = getString(out name);
            int[] outHandle = { -1 };
            if (ret && m_state.Cals.ContainsKey(name))
            {
                outHandle[0] = m_nextHandle++;
                m_cals[outHandle[0]] = name;
            }
            beginResponse(0, 0);
            ret = ret && put(outHandle, 1);
            endResponse();
            break;
        }

        case 19:		 // ReadCal
        {
            int[] inHandle = new int[1]; int[] inIndex = new int[1];
            ret = get(inHandle, 1) && get(inIndex, 1);
            List<double> cal = openCal(inHandle[0]);
            double[] outValue = new double[1];
            if (cal != null && inIndex[0] >= 0 && inIndex[0] < cal.Count)
            {
                outValue[0] = cal[inIndex[0]];
            }
            beginResponse(0, 0);
            ret = ret && put(outValue, 1);
            endResponse();
            break;
        }

        case 20:		 // WriteCal
        {
            int[] inHandle = new int[1]; int[] inIndex = new int[1]; double[] inValue = new double[1];
            ret = get(inHandle, 1) && get(inIndex, 1) && get(inValue, 1);
            List<double> cal = openCal(inHandle[0]);
            bool[] outSuccess = { ret && cal != null && inIndex[0] >= 0 && inIndex[0] < cal.Count };
            if (outSuccess[0])
            {
                cal[inIndex[0]] = inValue[0];
            }
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 21:		 // ResizeCal
        {
            int[] inHandle = new int[1]; int[] inSize = new int[1];
            ret = get(inHandle, 1) && get(inSize, 1);
            List<double> cal = openCal(inHandle[0]);
            bool[] outSuccess = { ret && cal != null && inSize[0] >= 0 };
            if (outSuccess[0])
            {
                ScpiSession.Resize(cal, inSize[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 22:		 // CloseCal
        {
            int[] inHandle = new int[1];
            ret = get(inHandle, 1);
            bool[] outSuccess = { ret && m_cals.Remove(inHandle[0]) };
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 23:		 // OpenRemote: a SCPI session on the same simulated instrument
        {
            string name;
            ret = getString(out name);
            int[] outHandle = { m_nextHandle++ };
            m_remotes[outHandle[0]] = new ScpiSession(m_state);
            Console.WriteLine("OpenRemote \"{0}\": handle {1}", name, outHandle[0]);
            beginResponse(0, 0);
            ret = ret && put(outHandle, 1) && put(new bool[] { ret }, 1);
            endResponse();
            break;
        }

        case 24:		 // WriteRemote
        {
            int[] inHandle = new int[1];
            byte[] data = null;
            ret = get(inHandle, 1) && getBytes(out data);
            ScpiSession remote;
            bool[] outSuccess = { ret && m_remotes.TryGetValue(inHandle[0], out remote) };
            if (outSuccess[0])
            {
                m_remotes[inHandle[0]].Write(data, data.Length);
            }
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 25:		 // ReadRemote
        {
            int[] inHandle = new int[1]; int[] inSize = new int[1];
            ret = get(inHandle, 1) && get(inSize, 1);
            ScpiSession remote;
            bool[] outSuccess = { ret && m_remotes.TryGetValue(inHandle[0], out remote) };
            byte[] reply = outSuccess[0] ? m_remotes[inHandle[0]].Read(inSize[0]) : new byte[0];
            beginResponse(0, 0);
            ret = ret && putBuffer(reply, inSize[0]);
            ret = ret && put(new int[] { reply.Length }, 1) && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 26:		 // CloseRemote
        {
            int[] inHandle = new int[1];
            ret = get(inHandle, 1);
            bool[] outSuccess = { ret && m_remotes.Remove(inHandle[0]) };
            m_remoteTimeouts.Remove(inHandle[0]);
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 27:		 // SetRemoteTimeout
        {
            int[] inHandle = new int[1]; int[] inTimeout = new int[1];
            ret = get(inHandle, 1) && get(inTimeout, 1);
            bool[] outSuccess = { ret && m_remotes.ContainsKey(inHandle[0]) };
            if (outSuccess[0])
            {
                m_remoteTimeouts[inHandle[0]] = inTimeout[0];
            }
            beginResponse(0, 0);
            ret = ret && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 28:		 // GetRemoteTimeout
        {
            int[] inHandle = new int[1];
            ret = get(inHandle, 1);
            int[] outTimeout = new int[1];
            bool[] outSuccess = { ret && m_remotes.ContainsKey(inHandle[0]) };
            m_remoteTimeouts.TryGetValue(inHandle[0], out outTimeout[0]);
            beginResponse(0, 0);
            ret = ret && put(outTimeout, 1) && put(outSuccess, 1);
            endResponse();
            break;
        }

        case 29:		 // OpenLog
        {
            string name;
            bool[] inAppend = new bool[1];
            ret = getString(out name) && get(inAppend, 1);
            Console.WriteLine("OpenLog \"{0}\" append={1}", name, inAppend[0]);
            ret = respondSuccess(ret);
            break;
        }

        case 30:		 // WriteLog
        {
            string msg;
            ret = getString(out msg);
            Console.WriteLine("Log: {0}", msg);
            ret = respondSuccess(ret);
            break;
        }

        case 31:		 // CloseLog
        {
            Console.WriteLine("CloseLog");
            ret = respondSuccess(true);
            break;
        }

        case 32:		 // OpenRecord
        {
            int[] inOperation = new int[1];
            ret = get(inOperation, 1);
            Console.WriteLine("OpenRecord {0}", inOperation[0]);
            ret = respondSuccess(ret);
            break;
        }

        case 33:		 // WriteRecord
        {
            int[] inOperation = new int[1];
            string record = null;
            ret = get(inOperation, 1) && getString(out record);
            Console.WriteLine("Record {0}: {1}", inOperation[0], record);
            ret = respondSuccess(ret);
            break;
        }

        case 34:		 // WriteRecordWithLimits
        {
            int[] inOperation = new int[1];
            string cond = null;
            double[] inValue = new double[1]; double[] inLower = new double[1]; double[] inUpper = new double[1];
            ret = get(inOperation, 1) && getString(out cond) && get(inValue, 1) && get(inLower, 1) && get(inUpper, 1);
            Console.WriteLine("Record {0}: {1} = {2} [{3}, {4}]", inOperation[0], cond, inValue[0], inLower[0], inUpper[0]);
            ret = respondSuccess(ret);
            break;
        }

        case 35:		 // CloseRecord
        {
            int[] inOperation = new int[1]; int[] inStatus = new int[1];
            ret = get(inOperation, 1) && get(inStatus, 1);
            Console.WriteLine("CloseRecord {0} status {1}", inOperation[0], inStatus[0]);
            ret = respondSuccess(ret);
            break;
        }

        case 36:		 // ReportStatus
        case 38:		 // SetPercentComplete
        {
            int[] inValue = new int[1];
            ret = get(inValue, 1);
            Console.WriteLine(funcCode == 36 ? "Status {0}" : "Progress {0}%", inValue[0]);
            beginResponse(0, 0);
            endResponse();
            break;
        }

        case 37:		 // ShowDialog: prints the message and answers the first soft key (1)
        {
            string[] texts = new string[6];
            ret = true;
            for (int i = 0; i < texts.Length; i++)
            {
                ret = ret && getString(out texts[i]);
            }
            Console.WriteLine("Dialog: {0} [{1}|{2}|{3}|{4}|{5}] -> {1}", texts[0], texts[1], texts[2], texts[3], texts[4], texts[5]);
            beginResponse(0, 0);
            ret = ret && put(new int[] { 1 }, 1);
            endResponse();
            break;
        }

        case 39:		 // CheckAbortCondition
        {
            Console.WriteLine("CheckAbortCondition: no abort");
            beginResponse(0, 0);
            ret = put(new bool[] { false }, 1);
            endResponse();
            break;
        }

        case 40:		 // GetDeviceInfo: card data part number, serial, vuf, ofrev and hwid of a board
                   // (part number "NOT PRESENT" for a board not fitted)
        {
            string name;
            int[] inSizes = new int[5];
            ret = getString(out name);
            int[] inSize = new int[1];
            for (int i = 0; i < inSizes.Length; i++)
            {
                ret = ret && get(inSize, 1);
                inSizes[i] = inSize[0];
            }
            string[] card = null;
            bool fitted = ret && m_state.Boards.TryGetValue(name, out card);
            string[] fields = fitted ? new[] { card[1], card[2], card[3], card[4], card[0] } : new[] { "NOT PRESENT", "", "", "", "" };
            beginResponse(0, 0);
            for (int i = 0; i < fields.Length; i++)
            {
                byte[] text = Encoding.UTF8.GetBytes(fields[i]);
                ret = ret && putBuffer(text, inSizes[i]);
                ret = ret && put(new int[] { Math.Min(text.Length, inSizes[i]) }, 1);
            }
            endResponse();
            break;
        }

        }
        return ret;
      }

      private List<double> openCal(int handle)
      {
          string name;
          return m_cals.TryGetValue(handle, out name) ? m_state.Cals[name] : null;
      }

      /// <summary>Reads a byte count and that many bytes, as the client puts a name or message.</summary>
      private bool getBytes(out byte[] data)
      {
          int[] size = new int[1];
          bool ret = get(size, 1) && size[0] >= 0;
          data = new byte[ret ? size[0] : 0];
          ret = ret && get(data, size[0]);
          return ret;
      }

      private bool getString(out string text)
      {
          byte[] data;
          bool ret = getBytes(out data);
          text = Encoding.UTF8.GetString(data).TrimEnd('\0');
          return ret;
      }

      /// <summary>
      /// Puts a reply buffer that the client reads with get(buf, bufSize). The wire format lets an
      /// array carry fewer bytes than asked for, so only the used bytes travel (at least 2, to keep
      /// the array form when bufSize is over 1).
      /// </summary>
      private bool putBuffer(byte[] data, int bufSize)
      {
          int count = bufSize > 1 ? Math.Max(Math.Min(data.Length, bufSize), 2) : bufSize;
          byte[] buf = new byte[Math.Max(count, 0)];
          Array.Copy(data, buf, Math.Min(data.Length, buf.Length));
          return put(buf, count);
      }

      private bool respondSuccess(bool success)
      {
          beginResponse(0, 0);
          bool ret = put(new bool[] { success }, 1);
          endResponse();
          return ret;
      }
    }
}
