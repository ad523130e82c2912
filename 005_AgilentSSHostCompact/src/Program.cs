/*
 * Parses the arguments and connects to the CalTestSupport service first, because the log redirect,
 * the module's services and the CalTest dispatch all use that client. Console output is then
 * routed through HostLog. Next it loads the module assembly, creates its first concrete
 * TmrCalTestModule and gives it HostServices with an RpcDirectIO as the DUT. Finally it serves
 * Core and CalTest, each on its own thread. The process lives as long as the Core thread; the
 * CalTest thread is a background thread and does not keep it alive.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;
using RpcDrivers;

namespace Agilent.SS.Host.Compact
{
  /// <summary>
  /// The SS host's start: connects to the instrument's CalTestSupport service, loads the module and
  /// serves Core and CalTest to the instrument until Core's StopServices.
  /// </summary>
  public class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length < 3)
      {
        Console.WriteLine("usage: Agilent.SS.Host.Compact.exe MODULE.dll SUPPORT_PORT CORE_PORT [INSTRUMENT_HOST]");
        Console.WriteLine("       Agilent.SS.Host.Compact.exe MODULE.dll -shm ID   (shared memory: Core on ID, CalTest on ID+1, CalTestSupport on ID+2)");
        return 1;
      }
      // With "-shm", args[2] is a base id: for example, "-shm 5" puts Core on 5, CalTest on 6 and
      // CalTestSupport on 7. Without it, args[1] is the support port and args[2] the Core port.
      // int.Parse throws on non-numeric text.
      bool sharedMemory = args[1] == "-shm";
      int id = int.Parse(args[2]);
      // The host name is used only by the socket transport.
      string host = args.Length > 3 ? args[3] : Dns.GetHostName();
      IRpcTransport supportTransport = sharedMemory ? (IRpcTransport)new SharedMemoryRpcTransport(id + 2) : new SocketRpcTransport(host, int.Parse(args[1]));
      if (!supportTransport.ClientOpen())
      {
        Console.WriteLine("no CalTestSupport service at {0} {1}", host, sharedMemory ? id + 2 : int.Parse(args[1]));
        return 1;
      }
      CalTestSupportRpcClient support = new CalTestSupportRpcClient(supportTransport);
      // From here on, console output also goes to the instrument's log; the earlier messages reach
      // the console only.
      Console.SetOut(new HostLog(Console.Out, support));

      Assembly assembly = Assembly.LoadFrom(args[0]);
      TmrCalTestModule module = (TmrCalTestModule)Activator.CreateInstance(
        assembly.GetTypes().First(t => typeof(TmrCalTestModule).IsAssignableFrom(t) && !t.IsAbstract));
      module.Add(new HostServices(support, new RpcDirectIO(support)));

      CoreRpcDispatch coreDispatch = new CoreRpcDispatch();
      IRpcTransport coreTransport = sharedMemory ? (IRpcTransport)new SharedMemoryRpcTransport(id) : new SocketRpcTransport(id);
      CoreRpcServer core = new CoreRpcServer(coreDispatch, coreTransport);
      CalTestRpcServer calTest = new CalTestRpcServer(new CalTestRpcDispatch(module, support),
                                                      sharedMemory ? (IRpcTransport)new SharedMemoryRpcTransport(id + 1) : new SocketRpcTransport(0));
      // Core must come first, because CoreRpcDispatch treats servers[0] as itself for revisions.
      coreDispatch.Attach(support, core, calTest);
      Thread coreThread = new Thread(core.serviceThread);
      coreThread.Start();
      new Thread(calTest.serviceThread) { IsBackground = true }.Start();
      Console.WriteLine("{0}: Core on {1} {2}", assembly.GetName().Name, sharedMemory ? "shared memory id" : "port", coreTransport.GetConnectionId());

      // Main returns 0 once the Core service thread ends.
      coreThread.Join();
      return 0;
    }
  }
}
