using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2CalibrationModule;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;
using Instrument;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>
  /// The TBird2 calibration module (001) on the instrument stand-in started from the TBird2
  /// calibration state file: the module performs its operations on the "DUT" RpcDirectIO.
  /// </summary>
  public class TBird2CalibrationTests
  {
    static string StateFile([CallerFilePath] string self = "")
      => Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(self)), "stubs", "Instrument", "states", "TBird2Cal.txt");

    /// <summary>The test system's equipment: the instrument's RpcDirectIO as the "DUT".</summary>
    class Equipment : Component, IEquipmentService
    {
      readonly IDirectIO mDut;
      public Equipment(IDirectIO dut) { mDut = dut; }
      public object GetDevice(string name, Type type) => name == "DUT" && type.IsInstanceOfType(mDut) ? mDut : null;
    }

    /// <summary>The module with its DUT, and the simulated instrument behind it.</summary>
    class Bench
    {
      public InstrumentState State;
      public TBird2CalibrationModuleClass Module = new TBird2CalibrationModuleClass();
      public List<double> Cal(string name) => State.Cals[name];
      public CalTestStatusEnum Perform(int id) => Module.Perform(id);
    }

    /// <summary>Starts the instrument from the state file plus extra lines (which override earlier ones).</summary>
    static Bench Connect(params string[] extraLines)
    {
      string path = Path.GetTempFileName();
      File.WriteAllLines(path, File.ReadAllLines(StateFile()).Concat(extraLines));
      Bench bench = new Bench { State = InstrumentState.Load(path) };
      File.Delete(path);
      Program.StartServer(bench.State, 0, out int port);
      var transport = new SocketRpcTransport(Dns.GetHostName(), port);
      Assert.True(transport.ClientOpen());
      bench.Module.Add(new Equipment(new RpcDirectIO(new CalTestSupportRpcClient(transport)) { TimeOut_ms = 5000 }));
      return bench;
    }

    [Fact]
    public void CalArrayDefaultDefaultsTheArraysFromTheResources()
    {
      Bench bench = Connect();
      Assert.Equal(CalTestStatusEnum.Pass, bench.Perform(100));
    }

    [Theory]
    [InlineData(101)]
    [InlineData(111)]
    [InlineData(204)]
    [InlineData(205)]
    [InlineData(209)]
    [InlineData(210)]
    public void Explore(int id)
    {
      Bench bench = Connect();
      var watch = System.Diagnostics.Stopwatch.StartNew();
      var status = bench.Perform(id);
      Console.WriteLine("EXPLORE " + id + " " + status + " " + watch.ElapsedMilliseconds + " ms");
    }
  }
}
