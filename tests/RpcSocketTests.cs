/*
 * Checks the RPC client and server over sockets by running a server's service loop on a background
 * thread and calling it from the test. EchoServer and EchoClient agree on one fixed message: the
 * first element of each of six parameter types, then three-element arrays of the same types. The
 * server sends every value back changed, so a completed round trip can be seen. TrickleTransport
 * wraps a socket transport so that writes reach the server in small pieces. The tests cover a full
 * round trip sent whole and in pieces, a call after the server is disposed, and a stray block that
 * is not a call, followed by a fresh client.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Agilent.SS.Host.Compact.Rpc;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>A server that reads one value and one array of every parameter type and sends each back changed.</summary>
  class EchoServer : RpcServer
  {
    public EchoServer(IRpcTransport transport) : base("Echo", 1, transport) { }

    /// <summary>
    /// The reads must follow the exact order of the puts in EchoClient.Echo. The &amp;&amp; chain
    /// stops at the first failed step, but the response is still begun and ended, so the client
    /// gets a reply even then.
    /// </summary>
    protected override bool dispatch(int functionCode)
    {
      int[] i = new int[3]; bool[] b = new bool[3]; byte[] y = new byte[3]; float[] f = new float[3]; double[] d = new double[3]; long[] l = new long[3];
      int[] i1 = new int[1]; bool[] b1 = new bool[1]; byte[] y1 = new byte[1]; float[] f1 = new float[1]; double[] d1 = new double[1]; long[] l1 = new long[1];
      bool ret = get(i1, 1) && get(b1, 1) && get(y1, 1) && get(f1, 1) && get(d1, 1) && get(l1, 1)
              && get(i, 3) && get(b, 3) && get(y, 3) && get(f, 3) && get(d, 3) && get(l, 3);
      // Every type gets a visibly different value: 7 becomes 8, true becomes false, 254 becomes
      // 255, 1.5 becomes 3, 0.125 becomes 0.25, and 1<<40 gains one.
      for (int n = 0; n < 3; n++) { i[n] += 1; b[n] = !b[n]; y[n] += 1; f[n] *= 2; d[n] *= 2; l[n] += 1; }
      beginResponse(0, 0);
      // The single values get the same change as the arrays, so the client can compare each with
      // its array's first element.
      ret = ret && put(new[] { i1[0] + 1 }, 1) && put(new[] { !b1[0] }, 1) && put(new[] { (byte)(y1[0] + 1) }, 1)
               && put(new[] { f1[0] * 2 }, 1) && put(new[] { d1[0] * 2 }, 1) && put(new[] { l1[0] + 1 }, 1)
               && put(i, 3) && put(b, 3) && put(y, 3) && put(f, 3) && put(d, 3) && put(l, 3);
      endResponse();
      return ret;
    }
  }

  class EchoClient : RpcClient
  {
    public EchoClient(IRpcTransport transport) : base(1, transport) { }

    /// <summary>
    /// Sends the first element of each array as a single value, then the whole arrays. It reads the
    /// changed single values into fresh one-element arrays and the changed arrays over the caller's
    /// own. The final check ties the two together: with i = {7, -8, 9}, the server returns 8 as the
    /// single value and 8 as i[0]. endCall runs even when a step failed.
    /// </summary>
    public bool Echo(int[] i, bool[] b, byte[] y, float[] f, double[] d, long[] l)
    {
      bool ret = beginCall(1, 0);
      ret = ret && put(i, 1) && put(b, 1) && put(y, 1) && put(f, 1) && put(d, 1) && put(l, 1)
               && put(i, 3) && put(b, 3) && put(y, 3) && put(f, 3) && put(d, 3) && put(l, 3);
      ret = ret && processResponse();
      int[] i1 = new int[1]; bool[] b1 = new bool[1]; byte[] y1 = new byte[1]; float[] f1 = new float[1]; double[] d1 = new double[1]; long[] l1 = new long[1];
      ret = ret && get(i1, 1) && get(b1, 1) && get(y1, 1) && get(f1, 1) && get(d1, 1) && get(l1, 1)
               && get(i, 3) && get(b, 3) && get(y, 3) && get(f, 3) && get(d, 3) && get(l, 3);
      endCall();
      return ret && i1[0] == i[0] && b1[0] == b[0] && y1[0] == y[0] && f1[0] == f[0] && d1[0] == d[0] && l1[0] == l[0];
    }

    /// <summary>
    /// Writes the words with no call header from beginCall and then flushes; three words make 12
    /// bytes.
    /// </summary>
    public bool SendRaw(int[] words) { return internalPut(words, words.Length * 4) && flushOutput(); }
  }

  /// <summary>A client transport that sends each write in 5-byte pieces, so the server's reads come short.</summary>
  class TrickleTransport : IRpcTransport
  {
    readonly SocketRpcTransport m_inner;
    public TrickleTransport(SocketRpcTransport inner) { m_inner = inner; }
    public bool ClientOpen() { return m_inner.ClientOpen(); }
    public bool ClientClose() { return m_inner.ClientClose(); }
    public bool ServerAccept() { return m_inner.ServerAccept(); }
    public bool ServerClose() { return m_inner.ServerClose(); }
    public int GetOptimalBufferSize() { return m_inner.GetOptimalBufferSize(); }
    public int GetConnectionId() { return m_inner.GetConnectionId(); }
    public bool Write(byte[] buf, int bufCount, out int bytesWritten) { return Write((System.Array)buf, 0, bufCount, out bytesWritten); }
    /// <summary>
    /// Passes at most five bytes to each inner write, with a 5 ms pause between writes. A 12-byte
    /// write therefore goes out as 5, 5 and 2 bytes.
    /// </summary>
    public bool Write(System.Array buf, int bufOffset, int bufCount, out int bytesWritten)
    {
      for (bytesWritten = 0; bytesWritten < bufCount; bytesWritten += 5)
      {
        m_inner.Write(buf, bufOffset + bytesWritten, System.Math.Min(5, bufCount - bytesWritten), out int n);
        Thread.Sleep(5);
      }
      return true;
    }
    public bool Read(byte[] buf, int bufOffset, int numToRead, out int bytesRead) { return m_inner.Read(buf, bufOffset, numToRead, out bytesRead); }
    public bool Read(System.Array buf, int bufOffset, int numToRead, out int bytesRead) { return m_inner.Read(buf, bufOffset, numToRead, out bytesRead); }
    public bool Flush() { return m_inner.Flush(); }
    public bool Abort() { return m_inner.Abort(); }
    public void Dispose() { m_inner.Dispose(); }
  }

  public class RpcSocketTests
  {
    /// <summary>
    /// The server transport is built with 0, and the port a client must dial is read back from
    /// GetConnectionId. The service loop runs on a background thread so it cannot keep the test
    /// process alive.
    /// </summary>
    internal static EchoServer StartServer(out int port)
    {
      var transport = new SocketRpcTransport(0);
      port = transport.GetConnectionId();
      var server = new EchoServer(transport);
      new Thread(server.serviceThread) { IsBackground = true }.Start();
      return server;
    }

    static EchoClient Connect(int port, bool trickle = false)
    {
      var transport = new SocketRpcTransport(Dns.GetHostName(), port);
      Assert.True(transport.ClientOpen());
      // With trickle, only the client's writes are split; the server side reads from a plain
      // socket transport.
      return new EchoClient(trickle ? (IRpcTransport)new TrickleTransport(transport) : transport);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EveryParameterTypeGoesToTheServerAndBack(bool arrivingInPieces)
    {
      // Runs once plain and once trickled. The expected arrays below are the inputs after the
      // server's change, for example -2.25f times 2 gives -4.5f.
      var server = StartServer(out int port);
      var client = Connect(port, arrivingInPieces);
      int[] i = { 7, -8, 9 }; bool[] b = { true, false, true }; byte[] y = { 1, 2, 254 };
      float[] f = { 1.5f, -2.25f, 3f }; double[] d = { 0.125, -1e300, 2.5 }; long[] l = { 1L << 40, -5, 6 };
      Assert.True(client.Echo(i, b, y, f, d, l));
      Assert.Equal(new[] { 8, -7, 10 }, i);
      Assert.Equal(new[] { false, true, false }, b);
      Assert.Equal(new byte[] { 2, 3, 255 }, y);
      Assert.Equal(new[] { 3f, -4.5f, 6f }, f);
      Assert.Equal(new[] { 0.25, -2e300, 5.0 }, d);
      Assert.Equal(new[] { (1L << 40) + 1, -4L, 7L }, l);
      server.stop(true);
    }

    [Fact]
    public void ClientWhoseServerIsGoneGetsFalse()
    {
      var server = StartServer(out int port);
      var client = Connect(port);
      Assert.True(client.Echo(new int[3], new bool[3], new byte[3], new float[3], new double[3], new long[3]));
      server.Dispose();
      // The call runs on a task so that a hang fails the 30-second wait instead of blocking the
      // test run.
      var call = Task.Run(() => client.Echo(new int[3], new bool[3], new byte[3], new float[3], new double[3], new long[3]));
      Assert.True(call.Wait(30000), "the call hung");
      Assert.False(call.Result);
    }

    [Fact]
    public void BlockThatIsNotACallEndsTheSession()
    {
      var server = StartServer(out int port);
      var client = Connect(port);
      // Three raw words go out before any call, so the server receives a block that is not a call.
      // The same client's next Echo must then fail, while a new connection must still be served.
      Assert.True(client.SendRaw(new[] { 0x12345678, 4, 1 }));
      var call = Task.Run(() => client.Echo(new int[3], new bool[3], new byte[3], new float[3], new double[3], new long[3]));
      Assert.True(call.Wait(30000), "the call hung");
      Assert.False(call.Result);
      var next = Task.Run(() => Connect(port).Echo(new int[3], new bool[3], new byte[3], new float[3], new double[3], new long[3]));
      Assert.True(next.Wait(30000) && next.Result, "the next client was not served");
      server.stop(true);
    }
  }
}
