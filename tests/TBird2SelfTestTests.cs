using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest;
using Agilent.CalTest.Modules.TBird2SelfTest.Measurements;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.Modules.TBird2SelfTest.WrapperServices;
using Agilent.SS.Host.Compact;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>
  /// The TBird2 self-test module (002) through its real classes, the DUT driver over RpcDirectIO to
  /// the instrument stand-in started from the TBird2 state file.
  /// </summary>
  public class TBird2SelfTestTests
  {
    /// <summary>The "DUT" RpcDirectIO to a stand-in started from the TBird2 state plus extra (overriding) lines.</summary>
    static RpcDirectIO Connect(params string[] extraLines)
    {
      return DriverTests.Open(DriverTests.State("TBird2.txt", extraLines));
    }

    static TBird2SelfTestModule Module(params string[] extraLines)
    {
      var module = new TBird2SelfTestModule();
      RpcDirectIO dut = Connect(extraLines);
      module.Add(new HostServices(dut.TestSupportRpc, dut));
      return module;
    }

    /// <summary>The driver SelfTestUtils works through, on a stand-in with the extra lines.</summary>
    static RpcTBird2DutDriver Dut(params string[] extraLines)
    {
      var dut = new RpcTBird2DutDriver(Connect(extraLines));
      SelfTestUtils.Dut = dut;
      return dut;
    }

    [Fact]
    public void OperationsAreFilteredByTheHbdHwidAndOption540()
    {
      int[] upc = Enumerable.Range(801, 8).ToArray();

      // HBD hwid 3 and option 540: every operation is listed.
      int[] ids = Module().GetOperationIds(OperationTypeEnum.None);
      Assert.Equal(78, ids.Length);
      Assert.Contains(701, ids);
      Assert.Subset(new HashSet<int>(ids), new HashSet<int>(upc));

      // HBD2 fitted: the HBD1 voltages test (701) is dropped, the other HBD tests stay.
      ids = Module("board HBD = 2,P0000-61016,US0000HBD2,1,A,High Band Deck").GetOperationIds(OperationTypeEnum.None);
      Assert.DoesNotContain(701, ids);
      Assert.Contains(703, ids);

      // HBD1 fitted: 701 is listed.
      Assert.Contains(701, Module("board HBD = 1,P0000-61016,US0000HBD2,1,A,High Band Deck").GetOperationIds(OperationTypeEnum.None));

      // Without option 540 the upconverter tests 801-808 are dropped, nothing else.
      ids = Module("options = 1EA,UNT,BBM").GetOperationIds(OperationTypeEnum.None);
      Assert.Empty(ids.Intersect(upc));
      Assert.Equal(70, ids.Length);
    }

    [Fact]
    public void GroupNamesGoByBlocksOfHundred()
    {
      var module = new TBird2SelfTestModule();
      Assert.Equal("PSI: Power Supply Self Tests", module.GetOperationGroupName(100));
      Assert.Equal("PSI: Power Supply Self Tests", module.GetOperationGroupName(199));
      Assert.Equal("ARB: Baseband IF Generator Self Tests", module.GetOperationGroupName(200));
      Assert.Equal("MB: Motherboard Self Tests", module.GetOperationGroupName(305));
      Assert.Equal("LOG: Fixed LO Generator Self Tests", module.GetOperationGroupName(405));
      Assert.Equal("ALUM1: Linear Upconverter #1 Self Tests", module.GetOperationGroupName(510));
      Assert.Equal("ALUM2: Linear Upconverter #2 Self Tests", module.GetOperationGroupName(607));
      Assert.Equal("HBD: High-Band Detector Self Tests", module.GetOperationGroupName(704));
      Assert.Equal("UPC: 44GHz Upconverter Self Tests", module.GetOperationGroupName(808));
      Assert.Equal("AMF: Agile Mod Filter Self Tests", module.GetOperationGroupName(911));
      Assert.Equal("LBM: Low-Band Module Self Tests", module.GetOperationGroupName(1008));
      Assert.Equal("EAT: Electronic Attenuator Self Tests", module.GetOperationGroupName(1199));
      Assert.Equal("RPL: Rear Panel Self Tests", module.GetOperationGroupName(1200));
      Assert.Equal("Diagnostic Self Tests", module.GetOperationGroupName(9999));
      Assert.Equal("TBird2 Self Tests", module.GetOperationGroupName(99));
      Assert.Equal("TBird2 Self Tests", module.GetOperationGroupName(1300));
      Assert.Equal("TBird2 Self Tests", module.GetOperationGroupName(10000));
    }

    [Fact]
    public void DatapointLimitsComeFromTheInstrumentByTestAndCondition()
    {
      var module = Module("limit 101 3 = 4.75, 5.25", "limit 102 3 = -1, 1");
      var datapoints = (IDatapointService)module.GetService(typeof(IDatapointService));
      Assert.IsType<TBird2DatapointService>(datapoints);
      double lower, upper;

      datapoints.GetLimits(new PowerSupplyVoltages(), new Dictionary<string, object> { { "+5V", 3 } }, out lower, out upper);
      Assert.Equal((4.75, 5.25), (lower, upper));
      datapoints.GetLimits(new PowerSupplySyncClock(), new Dictionary<string, object> { { "+5V", 3 } }, out lower, out upper);
      Assert.Equal((-1.0, 1.0), (lower, upper));
      datapoints.GetLimits(new PowerSupplyVoltages(), new Dictionary<string, object> { { "+15V", 1 } }, out lower, out upper);
      Assert.Equal((14.25, 15.75), (lower, upper));

      // No temperature compensation is served: false, the caller's values left alone.
      double target = 25, tc = 0.5;
      Assert.False(datapoints.GetTempComp(new PowerSupplyVoltages(), new Dictionary<string, object> { { "+5V", 3 } }, ref target, ref tc));
      Assert.Equal((25.0, 0.5), (target, tc));
    }

    [Fact]
    public void GriffinLevelingReachesTheTargetOrReportsTheSourceLimit()
    {
      // The detector follows the source: 0.1 V at the start, 0.2 V one step up, 0.3 V (the target) the next.
      var dut = Dut("abus AMF: RF_DET = 0.1, 0.2, 0.3");
      double level = -1, measured;
      int iterations, status;
      SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", 0.3, ref level, out measured, out iterations, out status);
      Assert.Equal((0, 3), (status, iterations));
      Assert.Equal(0.3, measured, 9);
      Assert.Equal(-0.9998, level, 6);
      Assert.Equal(level, double.Parse(dut.QueryDevice(":DIAG:PROD:DAC:POW?")), 6);

      // Short of the target even at the top level 6: status 5, the source left at 6.
      dut = Dut("abus AMF: RF_DET = 0.2, 0.1");
      level = 6;
      SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", 0.3, ref level, out measured, out iterations, out status);
      Assert.Equal(5, status);
      Assert.Equal((6.0, 0.2), (level, measured));
      Assert.Equal(6.0, double.Parse(dut.QueryDevice(":DIAG:PROD:DAC:POW?")));

      // Above the target even at the bottom level -20: status 4.
      Dut("abus LBM: RF_DET_IN = 0.4, 0.5");
      level = -20;
      SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", 0.3, ref level, out measured, out iterations, out status);
      Assert.Equal(4, status);
      Assert.Equal((-20.0, 0.4), (level, measured));
    }

    [Fact]
    public void AmfAt1TakesHalfTheErrorIn2dBStepsWhenOffByMoreThan4dB()
    {
      // AT1 starts at 6 (bits 4-7), AT0 at 3 (bits 0-3, kept). Target 0.1 V; the readings are
      // +9 dB, +3 dB and -40 dB off it.
      var dut = Dut("latch MB: OR_AMF_ATTN_PATH_CONTROL = 99", "abus AMF: RF_DET = 0.28184, 0.14125, 0.001", "abus LBM: RF_DET_IN = 1.0");
      SelfTestUtils.adjustAmfAT1Atten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0xA3, dut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));    // 6 + Round(2.25)*2 = 10
      SelfTestUtils.adjustAmfAT1Atten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0xA3, dut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));    // within 4 dB: unchanged
      SelfTestUtils.adjustAmfAT1Atten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0x03, dut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));    // -20 held at 0
      SelfTestUtils.adjustAmfAT1Atten(0.1, SelfTestUtils.RfDet.LBDet);
      Assert.Equal(0xA3, dut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));    // LBM detector, +20 dB: +10
    }

    [Fact]
    public void Alum1InputAttenTakesTheErrorInQuarterDecibelSteps()
    {
      // AT1 0.5 (code 4, bits 1-3) beside AT2 4 and AT4 2, which are kept. Target 0.1 V; the
      // readings are +0.75 dB, -0.1 dB and +6 dB off it.
      var dut = Dut("latch MB: OR_ALUM1_ATTN_IF_CONTROL = 580", "abus AMF: RF_DET = 0.10902, 0.09886, 0.2");
      SelfTestUtils.adjustAlum1InputAtten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0x24A, dut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));   // 1.25 dB
      SelfTestUtils.adjustAlum1InputAtten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0x24A, dut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));   // under a step: unchanged
      SelfTestUtils.adjustAlum1InputAtten(0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(0x24E, dut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));   // held at 1.75 dB
    }

    [Fact]
    public void Alum2OutputLevelStartsAtTheGivenAt2AndTakesHalfTheError()
    {
      // Target 0.1 V; the AMF detector reads -9 dB, then +20 dB off it; the LBM detector +1.6 dB.
      var dut = Dut("abus AMF: RF_DET = 0.035481, 1.0", "abus LBM: RF_DET_IN = 0.12");
      SelfTestUtils.adjustAlum2OutputLevel(6, 0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(2, dut.LatchRead("MB: OR_ALUM2_ATTN_PATH_CONTROL"));     // 6 + Round(-2.25)*2
      SelfTestUtils.adjustAlum2OutputLevel(6, 0.1, SelfTestUtils.RfDet.LBDet);
      Assert.Equal(6, dut.LatchRead("MB: OR_ALUM2_ATTN_PATH_CONTROL"));     // within 4 dB: at2 as given
      SelfTestUtils.adjustAlum2OutputLevel(12, 0.1, SelfTestUtils.RfDet.AMFDet);
      Assert.Equal(14, dut.LatchRead("MB: OR_ALUM2_ATTN_PATH_CONTROL"));    // +10 held at 14
    }
  }
}

namespace Agilent.Tests
{
  /// <summary>
  /// The TBird2 self tests through the program: the instrument stand-in lists a group's operations of
  /// the host on the 002 module and performs each. One class per group, so that groups run in parallel.
  /// </summary>
  public static class TBird2Groups
  {
    const string Module002 = "Agilent.CalTest.Modules.TBird2SelfTest.dll";

    /// <summary>
    /// On the healthy TBird2 every listed operation of the group records its conditions and passes;
    /// then one operation performed again, whose node's next reading (the last of the list in
    /// failReading) is out of its limits, fails. Returns the number of operations the group lists.
    /// </summary>
    public static int PassesThenFailsOutOfLimits(string group, int failId, string failReading, string stateFile = "TBird2.txt")
    {
      int count = 0;
      using (var session = new HostSession(Module002, stateFile, failReading))
      {
        string list = session.Type("list", "^\\d+ operations");
        foreach (Match m in Regex.Matches(list, "^ *(\\d+) +" + group + ": ", RegexOptions.Multiline))
        {
          int id = int.Parse(m.Groups[1].Value);
          string output = session.Type("perform " + id, "^perform " + id + ": ", 180000);
          Assert.True(output.Contains("Record " + id + ": "), output);
          Assert.True(output.Contains("CloseRecord " + id + " status 0"), output);
          count++;
        }
        string failed;
        Assert.Equal(1, session.Perform(failId, out failed));
      }
      return count;
    }
  }

  public class TBird2PsiGroup
  {
    [Fact]
    public void PsiPassesInItsLimitsAndFailsOutOfThem()
    {
      Assert.Equal(2, TBird2Groups.PassesThenFailsOutOfLimits("PSI", 101, "abus PSI: +3.3V = 3.3, 2.5"));
      // The shipped variant: the -7 V supply at -5 V fails both.
      using (var session = new HostSession("Agilent.CalTest.Modules.TBird2SelfTest.dll", "TBird2-PSI-fail.txt", ""))
      {
        string output;
        Assert.Equal(1, session.Perform(101, out output));
        Assert.Equal(1, session.Perform(102, out output));
      }
    }
  }

  public class TBird2BbgGroup { [Fact] public void BbgPassesAndFails() => Assert.Equal(14, TBird2Groups.PassesThenFailsOutOfLimits("ARB", 205, "abus DAC: REF_CLK_DET = 0.5, 0.9")); }
  public class TBird2MbGroup { [Fact] public void MbPassesAndFails() => Assert.Equal(5, TBird2Groups.PassesThenFailsOutOfLimits("MB", 301, "abus MB: -18V = -18, -12")); }
  public class TBird2LogGroup { [Fact] public void LogPassesAndFails() => Assert.Equal(5, TBird2Groups.PassesThenFailsOutOfLimits("LOG", 401, "abus LOG: -5V = -5, -4")); }
  public class TBird2Alum1Group { [Fact] public void Alum1PassesAndFails() => Assert.Equal(10, TBird2Groups.PassesThenFailsOutOfLimits("ALUM1", 501, "abus ALUM1: +12Vsw = 12, 10")); }
  public class TBird2Alum2Group { [Fact] public void Alum2PassesAndFails() => Assert.Equal(7, TBird2Groups.PassesThenFailsOutOfLimits("ALUM2", 601, "abus ALUM2: -13V_TC964 = -13, -10")); }
  public class TBird2HbdGroup { [Fact] public void HbdPassesAndFails() => Assert.Equal(3, TBird2Groups.PassesThenFailsOutOfLimits("HBD", 701, "abus HBD: -5VAF = -5, -4")); }
  public class TBird2UpcGroup { [Fact] public void UpcPassesAndFails() => Assert.Equal(8, TBird2Groups.PassesThenFailsOutOfLimits("UPC", 801, "abus UPC: +12Vsw = 6.5, 5")); }
  public class TBird2AmfGroup { [Fact] public void AmfPassesAndFails() => Assert.Equal(11, TBird2Groups.PassesThenFailsOutOfLimits("AMF", 901, "abus AMF: +11V_TWA5_VDD = 11, 9")); }
  public class TBird2LbmGroup { [Fact] public void LbmPassesAndFails() => Assert.Equal(8, TBird2Groups.PassesThenFailsOutOfLimits("LBM", 1001, "abus LBM: -15VF_F = -15, -12")); }
  public class TBird2EatGroup { [Fact] public void EatPassesAndFails() => Assert.Equal(1, TBird2Groups.PassesThenFailsOutOfLimits("EAT", 1101, "abus EAT: -12VF = -12, -10")); }
  public class TBird2RplGroup { [Fact] public void RplPassesAndFails() => Assert.Equal(4, TBird2Groups.PassesThenFailsOutOfLimits("RPL", 1201, "abus RPL: +10V_ZENER = 10, 8")); }
}
