/*
 * Adapts the module's host-service interfaces to calls on a CalTestSupportRpcClient, passing each
 * string as an ASCII byte array with an explicit length. HostServices holds the client and the
 * device object it was given. The module uses it to look up that device by name and type, to
 * report condition results against an operation, to show dialogs, to set progress and to poll for
 * abort. HostLog copies every character to the wrapped console writer and buffers it until a
 * newline, then sends the finished line through WriteLog. While it sends, it holds a lock on the
 * shared client.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.SS.Host.Compact.RpcServices;

namespace Agilent.SS.Host.Compact
{
  /// <summary>
  /// The services the host gives the module, each through the matching call of the instrument's
  /// CalTestSupport service: the "DUT" device, condition status, dialogs, progress and abort.
  /// </summary>
  [DesignerCategory("Code")]
  public class HostServices : Component, IEquipmentService, IStatusService, ISequenceService, IProgressService, IAbortService
  {
    private CalTestSupportRpcClient m_support;
    /// <summary>
    /// The object handed to the module as the device named "DUT".
    /// </summary>
    private object m_dut;

    public HostServices(CalTestSupportRpcClient support, object dut)
    {
      m_support = support;
      m_dut = dut;
    }

    public object GetDevice(string name, Type type)
    {
      // The match on "DUT" is exact and case-sensitive, and the object must be an instance of the
      // requested type. Any other name, a type it does not satisfy, or a null m_dut gives null.
      return name == "DUT" && type.IsInstanceOfType(m_dut) ? m_dut : null;
    }

    public void UpdateConditionStatus(object operation, string conditionName, double datum, double upperLimit, double lowerLimit, CalTestStatusEnum status)
    {
      // A null condition name goes out as an empty array, and characters outside ASCII become '?'.
      byte[] cond = Encoding.ASCII.GetBytes(conditionName ?? "");
      bool success;
      // The operation must be a TmrMeasurementModule or the cast throws. The limits go out lower
      // first, the reverse of this method's parameter order. The RPC result and success flag are
      // not looked at.
      m_support.WriteRecordWithLimits(((TmrMeasurementModule)operation).OperationNumber, cond, cond.Length, datum, lowerLimit, upperLimit, out success);
    }

    public int PopupDialogBox(string message, string key1, string key2, string key3, string key4, string key5)
    {
      byte[][] texts = new byte[6][];
      // The order is fixed as message, then soft keys 1 to 5; a null entry becomes an empty array.
      string[] strings = { message, key1, key2, key3, key4, key5 };
      for (int i = 0; i < texts.Length; i++)
      {
        texts[i] = Encoding.ASCII.GetBytes(strings[i] ?? "");
      }
      int keyPressed;
      m_support.ShowDialog(texts[0], texts[0].Length, texts[1], texts[1].Length, texts[2], texts[2].Length,
                           texts[3], texts[3].Length, texts[4], texts[4].Length, texts[5], texts[5].Length, out keyPressed);
      // The key number is whatever the instrument answers.
      return keyPressed;
    }

    public void UpdateProgress(object operation, int percentComplete, string message)
    {
      // Only the percentage reaches the instrument; the operation and message are dropped.
      m_support.SetPercentComplete(percentComplete);
    }

    public bool AbortRequested
    {
      get
      {
        bool abortRequested;
        // True only when the RPC itself succeeds and the instrument reports an abort, so a failed
        // call reads as no abort.
        return m_support.CheckAbortCondition(out abortRequested) && abortRequested;
      }
    }
  }

  /// <summary>
  /// The host's log: what the host and the module write to the console also goes, line by line, to
  /// the instrument's log (WriteLog).
  /// </summary>
  public class HostLog : TextWriter
  {
    private TextWriter m_console;
    private CalTestSupportRpcClient m_support;
    private StringBuilder m_line = new StringBuilder();

    public HostLog(TextWriter console, CalTestSupportRpcClient support)
    {
      m_console = console;
      m_support = support;
    }

    public override Encoding Encoding
    {
      // Reports the console's encoding, although the log copy is always encoded as ASCII.
      get { return m_console.Encoding; }
    }

    public override void Write(char value)
    {
      m_console.Write(value);
      // Characters from several threads are kept from mixing inside one buffered line, though the
      // console write above happens outside the lock.
      lock (m_line)
      {
        if (value == '\n')
        {
          // The '\n' is not sent, and TrimEnd drops any trailing '\r' so that CRLF output logs the
          // same as LF.
          byte[] msg = Encoding.ASCII.GetBytes(m_line.ToString().TrimEnd('\r'));
          // The buffer is cleared before the send, ready for the next line.
          m_line.Length = 0;
          bool success;
          // Text never followed by '\n' stays buffered and does not reach the log.
          lock (m_support) m_support.WriteLog(msg, msg.Length, out success);
        }
        else
        {
          m_line.Append(value);
        }
      }
    }
  }
}
