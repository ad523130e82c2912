// Part of the instrument stand-in: the firmware's front end to the SS host. It finds the CalTest
// service through the host's Core service list and takes the typed commands list, perform, flag,
// getflag and quit.
using System;
using System.Text;
using Agilent.SS.Host.Compact.Rpc;

namespace Instrument
{
  public class FrontEnd
  {
    private Func<int, IRpcTransport> m_open;
    private int m_corePort;
    private CoreRpcClient m_core;
    private CalTestRpcClient m_calTest;

    /// <summary>
    /// open gives a client transport to a connect id (a port, or a shared-memory id).
    /// </summary>
    public FrontEnd(Func<int, IRpcTransport> open, int corePort)
    {
      m_open = open;
      m_corePort = corePort;
    }

    /// <summary>
    /// Runs one typed command and gives back what it printed.
    /// </summary>
    public string Execute(string line)
    {
      string[] words = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
      if (words.Length == 0)
      {
        return "";
      }
      if (!connect())
      {
        return string.Format("no CalTest service through Core at {0}\n", m_corePort);
      }
      StringBuilder output = new StringBuilder();
      byte[] text = new byte[256];
      int count;
      switch (words[0])
      {
        case "list":
          int opType = words.Length > 1 ? int.Parse(words[1]) : 0;
          m_calTest.GetNumOperationIds(opType, out count);
          int[] ids = new int[Math.Max(count, 1)];
          m_calTest.GetOperationIds(opType, count, ids, out count);
          for (int i = 0; i < count; i++)
          {
            m_calTest.GetOperationGroupName(opType, ids[i], text.Length, text, out int groupCount);
            string group = Encoding.ASCII.GetString(text, 0, groupCount);
            m_calTest.GetOperationName(opType, ids[i], text.Length, text, out int nameCount);
            output.AppendFormat("{0,6}  {1,-20}  {2}\n", ids[i], group, Encoding.ASCII.GetString(text, 0, nameCount));
          }
          output.AppendFormat("{0} operations\n", count);
          break;
        case "perform":
          output.AppendFormat("perform {0}: {1}\n", words[1], m_calTest.Perform(0, int.Parse(words[1])) ? "done" : "failed");
          break;
        case "flag":
          byte[] name = Encoding.ASCII.GetBytes(words[1]);
          byte[] value = Encoding.ASCII.GetBytes(words.Length > 2 ? words[2] : "");
          m_calTest.SetFlag(name, name.Length, value, value.Length);
          output.AppendFormat("{0} = {1}\n", words[1], words.Length > 2 ? words[2] : "");
          break;
        case "getflag":
          byte[] flag = Encoding.ASCII.GetBytes(words[1]);
          m_calTest.GetFlag(flag, flag.Length, text.Length, text, out count);
          output.AppendFormat("{0} = {1}\n", words[1], Encoding.ASCII.GetString(text, 0, count));
          break;
        case "quit":
          m_core.StopServices();
          break;
        default:
          output.Append("commands: list [TYPE], perform ID, flag NAME VALUE, getflag NAME, quit\n");
          break;
      }
      return output.ToString();
    }

    /// <summary>
    /// Connects to Core once and to the CalTest service its service list names.
    /// </summary>
    private bool connect()
    {
      if (m_calTest == null)
      {
        IRpcTransport coreTransport = m_open(m_corePort);
        if (!coreTransport.ClientOpen())
        {
          return false;
        }
        m_core = new CoreRpcClient(coreTransport);
        byte[] me = Encoding.ASCII.GetBytes(System.Net.Dns.GetHostName());
        m_core.ConnectClient(me, me.Length, m_core.getRevision(), IntPtr.Size == 8 ? 1 : 0, out bool supported, out int revision);
        m_core.GetServiceCount(out int services);
        for (int i = 0; i < services; i++)
        {
          byte[] name = new byte[64];
          m_core.GetServiceData(i, name.Length, name, out int serviceRevision, out int connectId);
          if (Encoding.ASCII.GetString(name).TrimEnd('\0') == "CalTest")
          {
            IRpcTransport transport = m_open(connectId);
            if (transport.ClientOpen())
            {
              m_calTest = new CalTestRpcClient(transport);
            }
          }
        }
      }
      return m_calTest != null;
    }
  }
}
