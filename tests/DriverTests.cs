using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Agilent.Etms.DutDrivers.SS;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.SS.Host.Compact.RpcServices;
using Instrument;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>The TBird DUT driver (004) over RpcDirectIO to the instrument stand-in.</summary>
  public class DriverTests
  {
    /// <summary>A shipped state file (stubs/Instrument/states) with extra lines, which override its entries.</summary>
    internal static InstrumentState State(string stateFile, params string[] extraLines)
    {
      string path = Path.GetTempFileName();
      File.WriteAllLines(path, new[] { "include = " + Path.Combine(Path.GetDirectoryName(typeof(DriverTests).Assembly.Location), "states", stateFile) }.Concat(extraLines));
      InstrumentState state = InstrumentState.Load(path);
      File.Delete(path);
      return state;
    }

    /// <summary>Starts the instrument stand-in on the state and gives the "DUT" RpcDirectIO the host makes to it.</summary>
    internal static RpcDirectIO Open(InstrumentState state)
    {
      Program.StartServer(state, 0, out int port);
      var transport = new SocketRpcTransport(Dns.GetHostName(), port);
      Assert.True(transport.ClientOpen());
      return new RpcDirectIO(new CalTestSupportRpcClient(transport)) { TimeOut_ms = 5000 };
    }

    /// <summary>The driver the self-test module builds on the "DUT" RpcDirectIO, to a TBird with the extra lines.</summary>
    internal static RpcTBirdDutDriver Connect(params string[] extraLines)
    {
      return new RpcTBirdDutDriver(Open(State("TBird.txt", extraLines)));
    }

    [Fact]
    public void DriverReadsAndWritesTheInstrumentOverRpc()
    {
      RpcTBirdDutDriver dut = Connect();
      dut.DisplayInstrumentInfo();
      Assert.Equal("4", dut.ModuleHWID("REF"));

      dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 1234);
      Assert.Equal(1234, dut.LatchRead("ACL: VCO_PRETUNE_DAC"));
      Assert.Equal(1.25, dut.AbusRead("AMF: TEMP_SENSE"), 9);

      var values = new List<double> { 1.5, -2.25, 1e-9, 12345.678 };
      dut.CalArrayWrite("MID: ATTEN_TRIP", values);
      Assert.Equal(values, dut.CalArrayRead("MID: ATTEN_TRIP"));

      Assert.False(dut.CheckInstErrors());
      dut.LatchRead("MID: NO_SUCH_LATCH");   // the instrument refuses the unknown latch
      Assert.True(dut.CheckInstErrors());
      Assert.False(dut.CheckInstErrors());
    }

    /// <summary>A frequency plan small enough to work out by hand (see CalPlanLines).</summary>
    static readonly string[] CalPlanLines =
    {
      "setting :SOURce:FREQuency:CENTer MAX = 20e9",
      "setting :SOURce:FREQuency:CENTer MIN = 250e3",
      "cal MID: FREQ_BAND_LOW = 1e5, 3.2e9, 10e9, 20e9",
      "cal MID: FREQ_BAND_HIGH = 3.2e9, 10e9, 20e9, 40e9",
      "cal MID: FREQ_BAND_TO_HW_MODE_0 = 0, 1, 2, 2",
      "cal MID: FREQ_BAND_TO_HW_MODE_5 = 0, -1, 3, 3",
      "cal MID: SWEPT_PATH_FREQ_STEP = 1e9, 1e9, 2e9, 4e9",
      "cal MID: HW_CONFIG_TO_ATTEN = 0, 0, 1, 1",
      "cal HBD: OUTPUT_ATTEN_FREQ_STEP = 2e9, 5e9",
    };

    [Fact]
    public void CalPlanGroupsBandsByHwcAndRoundsTheEdgesToTheStep()
    {
      RpcTBirdDutDriver dut = Connect(CalPlanLines);
      dut.GetCalFrequenciesByHwc(out var modesByHwc, out var bandsByHwc, out var hwcByModeAndBand, out var cal, out var result, out int total);

      // band 3 lies above the 20 GHz maximum; a negative entry leaves the band out of that mode
      Assert.Equal(new[] { 0, 5 }, modesByHwc[0]);
      Assert.Equal(new[] { 5 }, modesByHwc[3]);
      Assert.Equal(new[] { 2 }, bandsByHwc[3]);
      Assert.Equal(new Dictionary<int, int> { { 0, 0 }, { 1, 1 }, { 2, 2 } }, hwcByModeAndBand[0]);
      Assert.Equal(new Dictionary<int, int> { { 0, 0 }, { 2, 3 } }, hwcByModeAndBand[5]);

      // the cal edges are the band edges clamped to the instrument's range; the result edges are
      // rounded down and (past the truncated high edge) one step up
      Assert.Equal(new[] { 250e3, 1e9, 2e9, 3e9, 3.2e9 }, cal[0]);
      Assert.Equal(new[] { 0.0, 1e9, 2e9, 3e9, 4e9 }, result[0]);
      Assert.Equal(new[] { 3.2e9, 4e9, 5e9, 6e9, 7e9, 8e9, 9e9, 10e9, 10e9 }, cal[1]);
      Assert.Equal(new[] { 3e9, 4e9, 5e9, 6e9, 7e9, 8e9, 9e9, 10e9, 11e9 }, result[1]);
      Assert.Equal(new[] { 10e9, 12e9, 16e9, 20e9, 20e9 }, cal[3]);
      Assert.Equal(new[] { 8e9, 12e9, 16e9, 20e9, 24e9 }, result[3]);
      Assert.Equal(5 + 9 + 7 + 5, total);

      // attenuator bands take the union of their configs' ranges, on their own step
      dut.GetCalFrequenciesByOutputAttenuatorBand(bandsByHwc, out var hwcByAttenBand, out var attenCal, out var attenResult, out int attenTotal);
      Assert.Equal(new[] { 0, 1 }, hwcByAttenBand[0]);
      Assert.Equal(new[] { 2, 3 }, hwcByAttenBand[1]);
      Assert.Equal(new[] { 250e3, 2e9, 4e9, 6e9, 8e9, 10e9, 10e9 }, attenCal[0]);
      Assert.Equal(new[] { 10e9, 15e9, 20e9, 25e9 }, attenResult[1]);
      Assert.Equal(7 + 4, attenTotal);
    }

    [Fact]
    public void VernierLevelsByNameNumberAndAmHeadroom()
    {
      RpcTBirdDutDriver dut = Connect(CalPlanLines.Concat(new[] { "options = UNT,520", "setting AM1:STATe = 0", "setting AM2:STATe = 0",
        "setting :DIAGnostic:PRODuction:HWConfig:FREQ:BAND = 1", "setting :SOURce:FREQuency = 1e9" }).ToArray());
      var normal = new Dictionary<string, string> { { "FreqMode", "Normal" }, { "FreqBand", "1" } };
      Assert.Equal(5, dut.Vernier_dBm("5dB", normal, 1000));
      Assert.Equal(-3.5, dut.Vernier_dBm("-3.5", normal, 1000));
      Assert.Equal(23, dut.Vernier_dBm("Max", normal, 1000));
      Assert.Equal(10, dut.Vernier_dBm("MaxSpec", normal, 1000));

      // mode names: FixedLpf2 is mode 5 (its band 2 exists), FixedLpf3 mode 6 (no table here)
      Assert.Equal(23, dut.Vernier_dBm("Max", new Dictionary<string, string> { { "FreqMode", "FixedLpf2" }, { "FreqBand", "2" } }, 1000));
      Assert.ThrowsAny<Exception>(() => dut.Vernier_dBm("Max", new Dictionary<string, string> { { "FreqMode", "FixedLpf3" }, { "FreqBand", "2" } }, 1000));
      Assert.Contains("Invalid input Freqmode", Assert.ThrowsAny<Exception>(
        () => dut.Vernier_dBm("Max", new Dictionary<string, string> { { "FreqMode", "Wide" }, { "FreqBand", "1" } }, 1000)).Message);

      // with AM on, a named level leaves room for the upper AM peak under the spec maximum (10 dBm)
      dut.WriteDevice("AM1:STAT ON");
      dut.WriteDevice("AM1:DEPTH 50");
      Assert.Equal(10 - 20 * Math.Log10(1.5), dut.Vernier_dBm("Max", normal, 1000), 9);
      Assert.Equal(5, dut.Vernier_dBm("5dB", normal, 1000));
    }

    static double Poly(double f, params double[] c) => c.Select((x, i) => x * Math.Pow(f, i)).Sum();

    [Fact]
    public void MidDetectorVoltageMapsToPowerByFrequencyDependentThresholds()
    {
      var dut = new RpcTBirdDutDriver(null);   // pure maths: no instrument traffic
      const double f = 1e9;
      Assert.Equal(-120, dut.ConvertMidDetAbusValueToPower(0.0, f));
      Assert.Equal(-120, dut.ConvertMidDetAbusValueToPower(0.3, f));

      double t0 = Poly(f, -0.066351973, -6.0725e-14, -1.23195e-22);
      Assert.Equal(7 + 10 * Math.Log10(0.5), dut.ConvertMidDetAbusValueToPower(t0 / 2, f), 9);
      double t1 = Poly(f, -0.089994635, -9.29744e-14, -1.61462e-22);
      Assert.Equal(9 + 10 * Math.Log10(-0.08 / t1), dut.ConvertMidDetAbusValueToPower(-0.08, f), 9);
      double t3 = Poly(f, -0.159899377, -8.5597e-13, -2.25592e-22);
      Assert.Equal(13 + 20 * Math.Log10(-0.15 / t3), dut.ConvertMidDetAbusValueToPower(-0.15, f), 9);
      double last = Poly(f, -0.545566571, -1.41403e-13, -8.59668e-22);
      Assert.Equal(23 + 20 * Math.Log10(-1.0 / last), dut.ConvertMidDetAbusValueToPower(-1.0, f), 9);
      // the thresholds move with frequency: the same voltage reads lower at 20 GHz
      Assert.True(dut.ConvertMidDetAbusValueToPower(-0.08, 20e9) < dut.ConvertMidDetAbusValueToPower(-0.08, f));
    }

    [Fact]
    public void FirmwareRevisionComparesFieldsNumericallyIgnoringTheLetter()
    {
      RpcTBirdDutDriver dut = Connect("fwrev = A.01.20");
      Assert.True(dut.IsFwRevGreaterThanOrEqual("A.01.20"));
      Assert.True(dut.IsFwRevGreaterThanOrEqual("A.01.19"));
      Assert.True(dut.IsFwRevGreaterThanOrEqual("A.00.99"));
      Assert.True(dut.IsFwRevGreaterThanOrEqual("A.1.5"));
      Assert.True(dut.IsFwRevGreaterThanOrEqual("B.01.20"));
      Assert.False(dut.IsFwRevGreaterThanOrEqual("A.01.21"));
      Assert.False(dut.IsFwRevGreaterThanOrEqual("A.02.00"));
    }
  }
}
