// Stand-in for the instrument (the signal generator's firmware side): a console program that loads a
// simulated instrument from a state file and serves CalTestSupport to the SS host over a socket; as the
// firmware's front end it takes typed commands for the host's Core and CalTest services.
using System;
using System.Net;
using System.Threading;
using Agilent.SS.Host.Compact.Rpc;

namespace Instrument
{
  public class Program
  {
    static int Main(string[] args)
    {
      if (args.Length < 1)
      {
        Console.WriteLine("usage: Instrument.exe STATEFILE [PORT [HOST_CORE_PORT [HOST]]]   (port 0 or none: a free port)");
        Console.WriteLine("       Instrument.exe STATEFILE -shm ID   (shared memory: Core on ID, CalTestSupport on ID+2)");
        return 1;
      }
      InstrumentState state = InstrumentState.Load(args[0]);
      FrontEnd frontEnd;
      if (args.Length > 2 && args[1] == "-shm")
      {
        int id = int.Parse(args[2]);
        StartServer(state, new SharedMemoryRpcTransport(id + 2));
        Console.WriteLine("{0} {1}: CalTestSupport on shared memory id {2}", state.Model, state.Serial, id + 2);
        frontEnd = new FrontEnd(connectId => new SharedMemoryRpcTransport(connectId), id);
      }
      else
      {
        int port = args.Length > 1 ? int.Parse(args[1]) : 0;
        StartServer(state, port, out port);
        Console.WriteLine("{0} {1}: CalTestSupport on {2} port {3}", state.Model, state.Serial, Dns.GetHostName(), port);
        string host = args.Length > 3 ? args[3] : Dns.GetHostName();
        frontEnd = new FrontEnd(connectId => new SocketRpcTransport(host, connectId), args.Length > 2 ? int.Parse(args[2]) : 0);
      }
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        Console.Write(frontEnd.Execute(line));
        if (line.Trim() == "quit")
        {
          return 0;
        }
      }
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    /// <summary>
    /// Serves CalTestSupport on port (0: a free one, given back in portGot) on a background thread,
    /// one client at a time: when a client disconnects the next one is accepted.
    /// </summary>
    public static CalTestSupportRpcServer StartServer(InstrumentState state, int port, out int portGot)
    {
      SocketRpcTransport transport = new SocketRpcTransport(port);
      portGot = transport.GetConnectionId();
      return StartServer(state, transport);
    }

    public static CalTestSupportRpcServer StartServer(InstrumentState state, IRpcTransport transport)
    {
      CalTestSupportRpcServer server = new CalTestSupportRpcServer(state, transport);
      new Thread(server.serviceThread) { IsBackground = true, Name = "CalTestSupport" }.Start();
      return server;
    }
  }
}
