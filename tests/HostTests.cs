using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>
  /// The program as a user starts it: the instrument stand-in from a state file, then the SS host on a
  /// module, both as processes; commands are typed at the stand-in's console.
  /// </summary>
  public class HostSession : IDisposable
  {
    static readonly string Bin = Path.GetDirectoryName(typeof(HostSession).Assembly.Location);

    // Each session reads both programs' output on pool threads while tests run in parallel and wait.
    static HostSession()
    {
      ThreadPool.SetMinThreads(64, 64);
    }
    readonly Process m_instrument, m_host;
    readonly StringBuilder m_output = new StringBuilder();
    readonly string m_state = Path.GetTempFileName();

    /// <summary>
    /// Starts both programs, over sockets or, with a sharedMemoryId, over shared memory; stateLines are
    /// added to (and override) the shipped state file.
    /// </summary>
    public HostSession(string module, string stateFile, string stateLines, int sharedMemoryId = 0)
    {
      File.WriteAllText(m_state, "include = " + Path.Combine(Bin, "states", stateFile) + "\n" + stateLines + "\n");
      string link = sharedMemoryId != 0 ? "-shm " + sharedMemoryId : FreePort() + " " + FreePort();
      m_instrument = Start("Instrument.exe", string.Format("\"{0}\" {1}", m_state, link));
      try
      {
        WaitFor("CalTestSupport on", 20000);
        m_host = Start("Agilent.SS.Host.Compact.exe", string.Format("\"{0}\" {1}", Path.Combine(Bin, module), link));
        WaitFor("Log: .*Core on", 20000);
      }
      catch (TimeoutException)
      {
        Dispose();
        throw;
      }
    }

    Process Start(string exe, string args)
    {
      var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
      { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
      var process = Process.Start(info);
      DataReceivedEventHandler collect = (s, e) => { if (e.Data != null) lock (m_output) m_output.AppendLine(e.Data); };
      process.OutputDataReceived += collect;
      process.ErrorDataReceived += collect;
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      return process;
    }

    static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Any, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Everything both programs printed since the last call.</summary>
    public string WaitFor(string pattern, int timeoutMs)
    {
      DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
      while (true)
      {
        lock (m_output)
        {
          string text = m_output.ToString();
          if (Regex.IsMatch(text, pattern, RegexOptions.Multiline))
          {
            m_output.Length = 0;
            return text;
          }
          if (DateTime.Now > end)
            throw new TimeoutException("no \"" + pattern + "\" in:\n" + text);
        }
        Thread.Sleep(50);
      }
    }

    /// <summary>Types a command at the stand-in and gives back what was printed until the pattern.</summary>
    public string Type(string command, string until, int timeoutMs = 60000)
    {
      m_instrument.StandardInput.WriteLine(command);
      m_instrument.StandardInput.Flush();
      return WaitFor(until, timeoutMs);
    }

    /// <summary>Performs the operation and gives back the status the host closed its record with.</summary>
    public int Perform(int id, out string output)
    {
      output = Type("perform " + id, "^perform " + id + ": ");
      return int.Parse(Regex.Match(output, "CloseRecord " + id + " status (\\d+)").Groups[1].Value);
    }

    public void Dispose()
    {
      try { m_instrument.StandardInput.WriteLine("quit"); m_instrument.StandardInput.Flush(); } catch (IOException) { }
      foreach (var process in new[] { m_instrument, m_host })
      {
        if (process == null)
          continue;
        if (!process.WaitForExit(5000))
          process.Kill();
      }
      File.Delete(m_state);
    }
  }

  public class HostTests
  {
    const string Module003 = "Agilent.CalTest.Modules.TBirdSelfTest.dll";
    const string PsiInLimits =
      "abus PSI: +32VA = 32\nabus PSI: +15VA = 15\nabus PSI: FAN_PWR = 10\nabus PSI: +12V = 12\nabus PSI: +9VA = 9\n" +
      "abus PSI: +5VA = 5\nabus PSI: +5V_REF_OCXO_SW = 5\nabus PSI: +5V_STBY_SW = 5\nabus PSI: +5V_REF = 5\n" +
      "abus PSI: +2.5VD = 2.5\nabus PSI: +1.2VD = 1.2\nabus PSI: -7VA = -7\nabus PSI: -15VA = -15\nabus PSI: ACOM = 0";

    [Fact]
    public void InstrumentListsPerformsAndFlagsThroughTheHost()
    {
      using (var session = new HostSession(Module003, "TBird.txt", PsiInLimits))
      {
        string list = session.Type("list", "^\\d+ operations");
        Assert.Matches("101 +PSI: .* Power Supply Voltages Test", list);
        Assert.Contains("1401 ", list);             // option AT1
        Assert.DoesNotContain("1101 ", list);       // no option 54E or 540
        Assert.DoesNotContain("1201 ", list);       // HBD hwid 2 lists 1202, not 1201
        Assert.DoesNotContain("1501 ", list);       // no option CC3

        Assert.Contains("StopOnFail = False", session.Type("flag StopOnFail False", "StopOnFail ="));
        Assert.Contains("StopOnFail = False", session.Type("getflag StopOnFail", "StopOnFail ="));

        string output;
        Assert.Equal(0, session.Perform(101, out output));     // CalTestStatusEnum.Pass
        Assert.Contains("Record 101: +32VA Voltage = 32 [28.8, 35.2]", output);
        Assert.Contains("Log: Test Condition: -15VA Voltage", output);

        Assert.Equal(3, session.Perform(4242, out output));    // Error: not an operation of the module
        Assert.Contains("does not list operation 4242", output);
      }
    }

    [Fact]
    public void InstrumentListsAndPerformsOverSharedMemory()
    {
      using (var session = new HostSession(Module003, "TBird.txt", PsiInLimits, 7000 + Environment.TickCount % 1000 * 3))
      {
        Assert.Matches("101 +PSI: .* Power Supply Voltages Test", session.Type("list", "^\\d+ operations"));
        string output;
        Assert.Equal(0, session.Perform(101, out output));
      }
    }
  }
}
