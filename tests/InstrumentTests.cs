using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;
using Instrument;
using Xunit;

namespace Agilent.Tests
{
  public class InstrumentTests
  {
    const string State =
      "model = SG-TEST\nfwrev = A.01.20\nserial = US123\noptions = 1EA,540\n" +
      "board AMF = 4,P0000-60019,US0000AMF1,1,B,AMF\n" +
      "latch MID: ATTN_ELECTRONIC = 3\n" +
      "abus default = 0.5\nabus AMF: TEMP_SENSE = 1.25, 1.5\n" +
      "cal MID: FREQ_BAND_LOW = 1, 2, 3\n";

    /// <summary>Starts the stand-in on a free port from the state above and runs body on a client.</summary>
    static void WithInstrument(Action<CalTestSupportRpcClient> body)
    {
      string path = Path.GetTempFileName();
      File.WriteAllText(path, State);
      int port;
      var server = Program.StartServer(InstrumentState.Load(path), 0, out port);
      File.Delete(path);
      var transport = new SocketRpcTransport(Dns.GetHostName(), port);
      Assert.True(transport.ClientOpen());
      var client = new CalTestSupportRpcClient(transport);
      var run = Task.Run(() => body(client));
      Assert.True(run.Wait(10000), "the calls hung");
      run.GetAwaiter().GetResult();
      client.Dispose();
      server.stop(true);
    }

    static byte[] B(string s) { return Encoding.ASCII.GetBytes(s); }

    [Fact]
    public void LatchWrittenIsReadBack()
    {
      WithInstrument(c =>
      {
        byte[] name = B("MID: ATTN_ELECTRONIC");
        Assert.True(c.WriteLatch(name, name.Length, 42));
        int value;
        Assert.True(c.ReadLatch(name, name.Length, out value));
        Assert.Equal(42, value);
      });
    }

    [Fact]
    public void AbusReadingsStepThroughTheFileListTheLastRepeating()
    {
      WithInstrument(c =>
      {
        byte[] node = B("AMF: TEMP_SENSE"), other = B("REF: BOARD_TEMP");
        double a, b, d, o;
        Assert.True(c.ReadAbus(node, node.Length, 10, 1, 0, out a));
        Assert.True(c.ReadAbus(node, node.Length, 10, 1, 0, out b));
        Assert.True(c.ReadAbus(node, node.Length, 10, 1, 0, out d));
        Assert.True(c.ReadAbus(other, other.Length, 10, 1, 0, out o));
        Assert.Equal(new[] { 1.25, 1.5, 1.5, 0.5 }, new[] { a, b, d, o });
      });
    }

    [Fact]
    public void ScpiQueryReplyIsReadInPieces()
    {
      WithInstrument(c =>
      {
        byte[] cmd = B("*idn?\n"), buf = new byte[100];
        bool ok;
        int n1, n2, n3;
        Assert.True(c.WriteSCPI(cmd, cmd.Length, out ok) && ok);
        Assert.True(c.ReadSCPI(10, buf, out n1));
        string first = Encoding.ASCII.GetString(buf, 0, n1);
        Assert.True(c.ReadSCPI(100, buf, out n2));
        Assert.Equal("Agilent Technologies,SG-TEST,US123,A.01.20\n", first + Encoding.ASCII.GetString(buf, 0, n2));
        Assert.True(c.ReadSCPI(100, buf, out n3));
        Assert.Equal(0, n3);
      });
    }

    [Fact]
    public void CalArrayOpenedResizedWrittenReadAndClosed()
    {
      WithInstrument(c =>
      {
        byte[] name = B("MID: FREQ_BAND_LOW");
        int handle;
        bool resized, written, closed;
        double kept, value;
        Assert.True(c.OpenCal(name, name.Length, out handle));
        Assert.True(c.ResizeCal(handle, 5, out resized) && resized);
        Assert.True(c.WriteCal(handle, 4, 7.5, out written) && written);
        Assert.True(c.ReadCal(handle, 2, out kept));
        Assert.True(c.ReadCal(handle, 4, out value));
        Assert.Equal(3.0, kept);
        Assert.Equal(7.5, value);
        Assert.True(c.CloseCal(handle, out closed) && closed);
        Assert.True(c.WriteCal(handle, 0, 1, out written));
        Assert.False(written);
      });
    }

    [Fact]
    public void DeviceInfoComesFromTheCardDataOfAFittedBoardOnly()
    {
      WithInstrument(c =>
      {
        foreach (string board in new[] { "AMF", "M40X" })
        {
          byte[] m = B(board), d1 = new byte[30], d2 = new byte[30], d3 = new byte[3], d4 = new byte[2], d5 = new byte[5];
          int n1, n2, n3, n4, n5;
          Assert.True(c.GetDeviceInfo(m, m.Length, d1.Length, d2.Length, d3.Length, d4.Length, d5.Length,
                                      d1, out n1, d2, out n2, d3, out n3, d4, out n4, d5, out n5));
          string info = string.Join("|", Encoding.UTF8.GetString(d1, 0, n1), Encoding.UTF8.GetString(d2, 0, n2),
                                    Encoding.UTF8.GetString(d3, 0, n3), Encoding.UTF8.GetString(d4, 0, n4), Encoding.UTF8.GetString(d5, 0, n5));
          Assert.Equal(board == "AMF" ? "P0000-60019|US0000AMF1|1|B|4" : "NOT PRESENT||||", info);
        }
      });
    }
  }
}
