/*
 * Runs the RPC client and server over a shared-memory transport keyed by a numeric id. Each test
 * takes a fresh id from UniqueId and starts the server's service loop on a background thread. It
 * then opens the client through Open, which polls until the server has created the shared objects.
 * LongEchoServer and LongEchoClient use the array length as the function code, so one call can
 * carry a message larger than the shared buffer. Other tests open a client with no server, and
 * abort a read that has nothing to receive.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Agilent.SS.Host.Compact.Rpc;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>A server that reads one long int array and sends it back, each value plus one.</summary>
  class LongEchoServer : RpcServer
  {
    public LongEchoServer(IRpcTransport transport) : base("LongEcho", 1, transport) { }

    /// <summary>
    /// The function code is the element count the client gave to beginCall; for example, 30000
    /// sizes a 30000-element array.
    /// </summary>
    protected override bool dispatch(int functionCode)
    {
      int[] values = new int[functionCode];
      bool ret = get(values, values.Length);
      for (int n = 0; n < values.Length; n++) values[n] += 1;
      beginResponse(0, 0);
      ret = ret && put(values, values.Length);
      endResponse();
      return ret;
    }
  }

  class LongEchoClient : RpcClient
  {
    public LongEchoClient(IRpcTransport transport) : base(1, transport) { }

    /// <summary>
    /// values.Length goes out as the function code the server sizes its array from. The reply
    /// overwrites values in place, and endCall runs whether or not a step failed.
    /// </summary>
    public bool Echo(int[] values)
    {
      bool ret = beginCall(values.Length, 0) && put(values, values.Length) && processResponse()
              && get(values, values.Length);
      endCall();
      return ret;
    }
  }

  public class SharedMemoryTests
  {
    static int s_next;

    /// <summary>An id no other test, nor another test run at the same time, uses.</summary>
    static int UniqueId()
    {
      // Process id modulo 100000, times 100, plus a per-process counter: process 123456's first
      // call gives 23456 * 100 + 1 = 2345601.
      return Process.GetCurrentProcess().Id % 100000 * 100 + Interlocked.Increment(ref s_next);
    }

    /// <summary>Opens a client once the server thread has created the shared objects.</summary>
    static SharedMemoryRpcTransport Open(int id)
    {
      var transport = new SharedMemoryRpcTransport(id);
      var watch = Stopwatch.StartNew();
      // ClientOpen fails until the server's accept has created the objects, so it is retried every
      // 10 ms for up to 10 s.
      while (!transport.ClientOpen())
      {
        Assert.True(watch.ElapsedMilliseconds < 10000, "the server never created its objects");
        Thread.Sleep(10);
      }
      return transport;
    }

    [Fact]
    public void EveryParameterTypeGoesToTheServerAndBack()
    {
      int id = UniqueId();
      var server = new EchoServer(new SharedMemoryRpcTransport(id));
      new Thread(server.serviceThread) { IsBackground = true }.Start();
      var client = new EchoClient(Open(id));
      int[] i = { 7, -8, 9 }; bool[] b = { true, false, true }; byte[] y = { 1, 2, 254 };
      float[] f = { 1.5f, -2.25f, 3f }; double[] d = { 0.125, -1e300, 2.5 }; long[] l = { 1L << 40, -5, 6 };
      var call = Task.Run(() => client.Echo(i, b, y, f, d, l));
      Assert.True(call.Wait(10000), "the call hung");
      Assert.True(call.Result);
      Assert.Equal(new[] { 8, -7, 10 }, i);
      Assert.Equal(new[] { false, true, false }, b);
      Assert.Equal(new byte[] { 2, 3, 255 }, y);
      Assert.Equal(new[] { 3f, -4.5f, 6f }, f);
      Assert.Equal(new[] { 0.25, -2e300, 5.0 }, d);
      Assert.Equal(new[] { (1L << 40) + 1, -4L, 7L }, l);
      server.stop(true);
      client.Dispose();
    }

    [Fact]
    public void MessageLongerThanTheSharedBufferGoesInPieces()
    {
      int id = UniqueId();
      var server = new LongEchoServer(new SharedMemoryRpcTransport(id));
      new Thread(server.serviceThread) { IsBackground = true }.Start();
      var client = new LongEchoClient(Open(id));
      int[] values = new int[30000];   // 120000 bytes, over three times the 32768-byte buffer
      // Each value differs by index, so a piece that is lost, repeated or out of order shows up as
      // a wrong value.
      for (int n = 0; n < values.Length; n++) values[n] = n * 7;
      var call = Task.Run(() => client.Echo(values));
      Assert.True(call.Wait(10000), "the call hung");
      Assert.True(call.Result);
      for (int n = 0; n < values.Length; n++) Assert.Equal(n * 7 + 1, values[n]);
      server.stop(true);
      client.Dispose();
    }

    [Fact]
    public void ClientBeforeServerGetsFalse()
    {
      using (var client = new SharedMemoryRpcTransport(UniqueId()))
      {
        // No server was created under this fresh id, so the open has nothing to attach to.
        Assert.False(client.ClientOpen());
      }
    }

    [Fact]
    public void AbortStopsABlockedRead()
    {
      int id = UniqueId();
      var server = new SharedMemoryRpcTransport(id);
      // ServerAccept blocks until a client opens, so it runs on a task while Open connects.
      var accept = Task.Run(() => server.ServerAccept());
      var client = Open(id);
      Assert.True(accept.Wait(10000), "the accept hung");
      Assert.True(accept.Result);
      int bytesRead = -1;
      var read = Task.Run(() => client.Read(new byte[16], 0, 16, out bytesRead));
      // Nothing is ever written, so the read must still be blocked after 700 ms. Abort, called
      // from this thread, must then free it with false and no bytes read.
      Assert.False(read.Wait(700), "the read returned with nothing sent");
      client.Abort();
      Assert.True(read.Wait(5000), "the aborted read hung");
      Assert.False(read.Result);
      Assert.Equal(0, bytesRead);
      client.Dispose();
      server.Dispose();
    }
  }
}
