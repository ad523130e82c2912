using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Etms.DutDrivers.SS;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>The TBird2 DUT driver (004) over RpcDirectIO to the instrument stand-in.</summary>
  public class TBird2DriverTests
  {
    /// <summary>
    /// Starts the instrument stand-in from the TBird2 state file (plus extra lines, which override
    /// earlier ones) and returns the driver the TBird2 modules build on the "DUT" RpcDirectIO.
    /// </summary>
    static RpcTBird2DutDriver Connect(params string[] extraLines)
    {
      return new RpcTBird2DutDriver(DriverTests.Open(DriverTests.State("TBird2.txt", extraLines)));
    }

    /// <summary>The frequency-plan cal arrays, read from the instrument as the calibrations read them.</summary>
    class Plan
    {
      public List<double> CwSwitch, LoFreq, AbsStep, LoOffset, IfPol;
      public Dictionary<string, List<double>> HwModes, LoModes;
      public Dictionary<int, List<string>> ModesByHwc;
      public Dictionary<int, List<int>> BandsByHwc, BandsByLoc, LocsByHwc;
      public Dictionary<int, int> HwcByLoc;
      public Dictionary<string, Dictionary<int, int>> HwcByModeAndBand;
      public Dictionary<int, Dictionary<int, List<double>>> Cal, Result, CalAtIF, ResultAtIF;
      public int Total;

      public Plan(RpcTBird2DutDriver dut)
      {
        CwSwitch = dut.CalArrayRead("MB: FREQ_BAND_CW_SWITCH");
        LoFreq = dut.CalArrayRead("MB: LO_FREQ_TABLE");
        AbsStep = dut.CalArrayRead("MB: ABS_FREQ_STEP");
        LoOffset = dut.CalArrayRead("MB: LO_OFFSET_FREQ");
        IfPol = dut.CalArrayRead("MB: IF_POLARITY");
        dut.GetCalArraysMatchingExpression(".*HW_MODE.*", out HwModes);
        dut.GetCalArraysMatchingExpression(".*LO_MODE.*", out LoModes);
      }

      public void ModesAndBands(RpcTBird2DutDriver dut)
        => dut.GetFrequencyModesAndBandByHwc(CwSwitch, HwModes, LoModes, ref ModesByHwc, ref BandsByHwc, ref BandsByLoc,
             ref LocsByHwc, ref HwcByLoc, ref HwcByModeAndBand);

      public void FreqsByHwcAndLoc(RpcTBird2DutDriver dut)
        => dut.GetCalFrequenciesByHwcAndLoc(CwSwitch, LoFreq, AbsStep, LoOffset, IfPol, HwModes, LoModes,
             ref Cal, ref Result, ref CalAtIF, ref ResultAtIF, ref Total);
    }

    static double[] Steps(double first, double step, int count) => Enumerable.Range(0, count).Select(i => first + i * step).ToArray();

    /// <summary>Cal points: the range edges with the step's multiples between them.</summary>
    static double[] Cal(double low, double first, double step, int count, double high)
      => new[] { low }.Concat(Steps(first, step, count)).Concat(new[] { high }).ToArray();

    [Fact]
    public void DriverReadsAndSetsTheTBird2OverRpc()
    {
      RpcTBird2DutDriver dut = Connect();
      dut.DisplayInstrumentInfo();
      Assert.False(dut.CheckInstErrors());   // every revision latch it reads is there

      dut.FreqModeSet("ID");
      Assert.Equal(TBird2FreqMode.NB_DIRECT_INTERNAL, dut.FreqModeGet());
      dut.FreqModeSet(TBird2FreqMode.NB_UPCONVERT);
      Assert.Equal(TBird2FreqMode.NB_UPCONVERT, dut.FreqModeGet());

      dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 77);
      Assert.Equal(77, dut.LatchRead("MB: OR_ALUM1_PATH_CONTROL"));
      Assert.Equal(1.25, dut.AbusRead("AMF: TEMP_SENSE", 128, 1.0, 0), 9);

      dut.LatchWrite("MB: FW_OVERRIDE_MUX_SEL_0", 3);
      dut.LatchWrite("MB: FW_OVERRIDE_MUX_SEL_6", 9);
      dut.RestoreFwOverrideMuxSel();
      for (int i = 0; i <= 6; i++)
        Assert.Equal(0, dut.LatchRead("MB: FW_OVERRIDE_MUX_SEL_" + i));
      Assert.False(dut.CheckInstErrors());
    }

    [Fact]
    public void OverridesHoldAValueAndMinusOneReleasesThem()
    {
      RpcTBird2DutDriver dut = Connect();
      dut.PathAttenValueSet(3);
      dut.FinePathAttenValueSet(2);
      dut.LOConfigSet(4);
      dut.HardWareConfigSet(2);
      dut.SetModScale(dut.ModScaleNominal(3));
      Assert.Equal(new[] { "1", "3", "1", "2", "1", "4", "1", "2", "0" }, new[] { "DIAG:POW:ATT:PATH:OVER:STAT?", "DIAG:POW:ATT:PATH:OVER?",
        "DIAG:POW:ATT:FINE:OVER:STAT?", "DIAG:POW:ATT:FINE:OVER?", ":DIAG:PROD:HWC:LOC:LOCK?", ":DIAG:PROD:HWC:LOC?",
        ":DIAG:PROD:HWC:LOCK?", ":DIAG:PROD:HWC?", ":DIAG:PROD:MOD:SCAL:AUTO?" }.Select(dut.QueryDevice));
      Assert.Equal(-6, dut.ModScaleGet());   // HW config 3 has 6 dB of modulator headroom

      dut.PathAttenValueSet(-1);
      dut.FinePathAttenValueSet(-1);
      dut.LOConfigSet(-1);
      dut.HardWareConfigSet(-1);
      dut.UnSetModScale();
      Assert.Equal(new[] { "0", "0", "0", "0", "1" }, new[] { "DIAG:POW:ATT:PATH:OVER:STAT?", "DIAG:POW:ATT:FINE:OVER:STAT?",
        ":DIAG:PROD:HWC:LOC:LOCK?", ":DIAG:PROD:HWC:LOCK?", ":DIAG:PROD:MOD:SCAL:AUTO?" }.Select(dut.QueryDevice));
      Assert.False(dut.CheckInstErrors());
    }

    [Fact]
    public void ModesAndLoConfigsByHwcAndBandFromTheModeArrays()
    {
      RpcTBird2DutDriver dut = Connect();
      var plan = new Plan(dut);
      plan.ModesAndBands(dut);

      // a HW config collects the modes and bands that name it; -1 leaves a band out of a mode
      Assert.Equal(new[] { "WB", "ED" }, plan.ModesByHwc[1]);
      Assert.Equal(new[] { "ED" }, plan.ModesByHwc[3]);
      Assert.Equal(new[] { 1, 2 }, plan.BandsByHwc[1]);
      Assert.Equal(new[] { 3, 4 }, plan.BandsByHwc[2]);
      Assert.Equal(new Dictionary<int, int> { { 0, 3 }, { 1, 1 } }, plan.HwcByModeAndBand["ED"]);
      // LO configs by band, and the HW config each belongs to; both modes use LO config 1 in band 1
      Assert.Equal(new[] { 1 }, plan.BandsByLoc[1]);
      Assert.Equal(new[] { 3, 4 }, plan.LocsByHwc[2]);
      Assert.Equal(new Dictionary<int, int> { { 0, 0 }, { 1, 1 }, { 2, 1 }, { 3, 2 }, { 4, 2 }, { 5, 3 } }, plan.HwcByLoc);

      // an LO config may serve one HW config only
      plan.LoModes["MB: FREQ_BAND_TO_LO_MODE_ED"][1] = 0;
      Assert.Contains("LO config 0", Assert.ThrowsAny<Exception>(() => plan.ModesAndBands(dut)).Message);

      // bands starting at or above the instrument maximum are left out
      RpcTBird2DutDriver small = Connect("setting :SOURce:FREQuency:CENTer MAX = 1.8e9");
      plan = new Plan(small);
      plan.ModesAndBands(small);
      Assert.Equal(new[] { 0, 1, 3 }, plan.BandsByHwc.Keys.OrderBy(h => h));
      Assert.Equal(new[] { 0, 1, 2 }, plan.HwcByModeAndBand["WB"].Keys);
    }

    [Fact]
    public void CalFrequenciesByHwcAndLocAtRfAndIf()
    {
      RpcTBird2DutDriver dut = Connect();
      var plan = new Plan(dut);
      plan.FreqsByHwcAndLoc(dut);

      // the cal edges are the band edges (up to 1 Hz below the next CW switch point), the result
      // edges lie on the LO config's step
      Assert.Equal(Cal(10e6, 250e6, 250e6, 3, 1e9 - 1), plan.Cal[0][0]);
      Assert.Equal(Steps(0, 250e6, 5), plan.Result[0][0]);
      Assert.Equal(Cal(1e9, 1.1e9, 100e6, 4, 1.5e9 - 1), plan.Cal[1][1]);
      Assert.Equal(new[] { 1, 2 }, plan.Cal[1].Keys);
      Assert.Equal(5 + 6 + 6 + 6 + 6 + 5, plan.Total);
      // IF polarity 0: RF - LO + offset; otherwise LO - RF - offset
      Assert.Equal(Cal(0.5e9, 0.6e9, 100e6, 4, 1e9 - 1), plan.CalAtIF[1][1]);
      Assert.Equal(Cal(0.99e9, 0.89e9, -100e6, 4, 0.49e9 + 1), plan.CalAtIF[2][3]);
      Assert.Equal(plan.Cal[3][5], plan.CalAtIF[3][5]);   // a direct path (no LO, no offset)

      // a raised minimum frequency moves the low edge
      dut.MinFreqMHz = 100;
      plan.FreqsByHwcAndLoc(dut);
      Assert.Equal(Cal(100e6, 250e6, 250e6, 3, 1e9 - 1), plan.Cal[0][0]);
    }

    [Fact]
    public void CalFrequenciesByRfIfAndOaCalset()
    {
      RpcTBird2DutDriver dut = Connect();
      var plan = new Plan(dut);
      plan.ModesAndBands(dut);
      plan.FreqsByHwcAndLoc(dut);
      Dictionary<int, List<double>> cal = null, result = null;
      Dictionary<int, Dictionary<int, List<double>>> calByHwc = null, resultByHwc = null;
      int total = 0;
      void ByCalset(Dictionary<int, Dictionary<int, List<double>>> freqs, string mapping, string step, string type)
        => dut.GetCalFrequenciesByCalset(plan.CwSwitch, plan.BandsByHwc, freqs, dut.CalArrayRead(mapping), dut.CalArrayRead(step), type,
             plan.IfPol, plan.LoOffset, plan.LoFreq, ref cal, ref result, ref calByHwc, ref resultByHwc, ref total);

      // RF: a calset spans the HW configs mapped to it, on its own step
      ByCalset(plan.Cal, "MB: RF_CAL_SET_MAPPING", "MB: PATH_FREQ_STEP", "RF");
      Assert.Equal(Cal(10e6, 250e6, 250e6, 3, 1e9 - 1), cal[0]);
      Assert.Equal(Cal(1e9, 1.5e9, 500e6, 3, 3e9 - 1), cal[1]);
      Assert.Equal(new[] { 0, 3 }, calByHwc[0].Keys);
      Assert.Equal(Cal(2e9, 2.5e9, 500e6, 1, 3e9 - 1), calByHwc[1][2]);
      Assert.Equal(10, total);

      // IF: IF frequencies; unmapped HW configs and direct (zero LO) paths have no IF calset
      ByCalset(plan.CalAtIF, "MB: IF_CAL_SET_MAPPING", "MB: IF_FREQ_STEP", "IF");
      Assert.Equal(new[] { 1 }, calByHwc[0].Keys);
      Assert.Equal(Cal(0.5e9, 0.6e9, 100e6, 4, 1e9 - 1), cal[0]);
      Assert.Equal(Cal(0.49e9 + 1, 0.5e9, 100e6, 5, 0.99e9), cal[1]);
      Assert.Equal(Steps(0.4e9, 100e6, 7), result[1]);
      Assert.Equal(6 + 7, total);

      // OA: its own mapping and step
      ByCalset(plan.Cal, "MB: OA_CAL_SET_MAPPING", "HBD: OA_FREQ_STEP", "OA");
      Assert.Equal(Cal(10e6, 1e9, 1e9, 2, 3e9 - 1), cal[0]);
      Assert.Equal(Steps(0, 1e9, 4), result[0]);
      Assert.Equal(Cal(10e6, 0.5e9, 0.5e9, 1, 1e9 - 1), cal[1]);
      Assert.Equal(new[] { 0, 1, 2 }, calByHwc[0].Keys);

      Assert.Contains("not a valid calset type", Assert.ThrowsAny<Exception>(
        () => ByCalset(plan.Cal, "MB: OA_CAL_SET_MAPPING", "HBD: OA_FREQ_STEP", "LO")).Message);
    }
  }
}
