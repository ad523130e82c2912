using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2CalibrationModule;
using Agilent.CalTest.TBird2Calibration.Measurements;
using Agilent.SS.Host.Compact;
using Agilent.TMFramework.ComponentModel;
using Instrument;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>
  /// The TBird2 calibration module (001): each operation through the host and the instrument stand-in
  /// on the TBird2 calibration state file, then the rules the operations rest on, with the module run
  /// in-process on the stand-in so the arrays it writes can be read back.
  /// </summary>
  public class TBird2CalibrationTests
  {
    const string Module001 = "Agilent.CalTest.TBird2Calibration.dll";

    /// <summary>The ALC detector latch that reads dB (the detector's mean square: 2^21 / 20 is 0 dB).</summary>
    static string Detector(double dB)
      => "latch DAC: V7_ALC_DEBUG_VDET_SQ_AVG = " + (int)Math.Round(Math.Pow(2, 21) / 20 * Math.Pow(10, dB / 10));

    #region Through the host

    [Theory]
    [InlineData(100, "", 0)]
    [InlineData(101, "", 0)]
    [InlineData(101, "abus LBM: +3.3VR_R = 3.5", 1)]          // reference 6 % high
    [InlineData(111, "", 0)]
    [InlineData(111, "abus ALUM2: MIXER3_IF_DRIVE_DET = -0.01", 1)]   // no null: the attenuation rails
    [InlineData(204, "", 0)]
    [InlineData(205, "", 0)]
    [InlineData(205, "latch DAC: V7_ALC_DEBUG_VDET_SQ_AVG = 331589", 1)]   // 5 dB above the set power
    [InlineData(209, "", 0)]
    [InlineData(210, "", 0)]
    public void EveryOperationPerformsThroughTheHost(int id, string stateLines, int status)
    {
      using (var session = new HostSession(Module001, "TBird2Cal.txt", stateLines))
      {
        if (id == 100)
        {
          string list = session.Type("list", "^\\d+ operations");
          Assert.Contains("7 operations", list);
          foreach (int op in new[] { 100, 101, 111, 204, 205, 209, 210 })
            Assert.Matches("\\b" + op + " +TBird2 Alignments ", list);
        }
        string output;
        Assert.Equal(status, session.Perform(id, out output));
        Assert.DoesNotContain("failed with an error", output);
      }
    }

    #endregion

    #region In-process

    /// <summary>The test system's equipment: the instrument's RpcDirectIO as the "DUT".</summary>
    /// <summary>The module with its DUT, and the simulated instrument behind it.</summary>
    class Bench
    {
      public InstrumentState State;
      public TBird2CalibrationModuleClass Module = new TBird2CalibrationModuleClass();
      public List<double> Cal(string name) => State.Cals[name];
      public CalTestStatusEnum Perform(int id) => Module.Perform(id);

      /// <summary>Runs a measurement made in the module's container as the module runs its own.</summary>
      public void Run(TmrMeasurementModule measurement)
        => typeof(TmrMeasurementModule).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(measurement, new object[] { null });
    }

    /// <summary>Starts the instrument from the state file plus extra lines (which override earlier ones).</summary>
    static Bench Connect(params string[] extraLines)
    {
      Bench bench = new Bench { State = DriverTests.State("TBird2Cal.txt", extraLines) };
      RpcDirectIO dut = DriverTests.Open(bench.State);
      bench.Module.Add(new HostServices(dut.TestSupportRpc, dut));
      return bench;
    }

    [Fact]
    public void CalArrayDefaultPutsBackEveryArrayTheMasterListNames()
    {
      Bench bench = Connect("cal MB: ATTEN_TRIP = 9, 9, 9, 9, 9, 9, 9, 9",
                            "cal MB: FREQ_BAND_CW_SWITCH = 1, 2, 3, 4, 5, 6, 7, 8",
                            "cal MB: FREQ_BAND_TO_LO_MODE_ID = -1, -1, -1, -1, -1, -1, -1, -1",
                            "cal MB: PATH_GAIN_AMPL_03 = " + string.Join(", ", Enumerable.Repeat("7", 32)),
                            "cal DAC: ADC_OFFSET = 0.3, 0.3");
      Assert.Equal(CalTestStatusEnum.Pass, bench.Perform(100));

      // The state file holds a defaulted instrument: every array is back to it.
      InstrumentState defaulted = DriverTests.State("TBird2Cal.txt");
      foreach (string name in defaulted.CalNames)
        Assert.True(defaulted.Cals[name].SequenceEqual(bench.Cal(name)), name);
      Assert.Equal(new double[] { 10e6, 250e6, 437.5e6, 625e6, 812.5e6, 1000e6, 1187.5e6, 1375e6 }, bench.Cal("MB: FREQ_BAND_CW_SWITCH"));
      Assert.Equal(new double[] { 0, 750e6, 937.5e6, 1125e6, 1312.5e6, 1500e6, 1687.5e6, 0 }, bench.Cal("MB: LO_FREQ_TABLE"));
      Assert.Equal(Enumerable.Range(0, 8).Select(i => (double)i), bench.Cal("MB: FREQ_BAND_TO_LO_MODE_ID"));
      Assert.All(bench.Cal("MB: AMPL_ABS"), v => Assert.Equal(-40000, v));
    }

    /// <summary>CalArrayDefault with a master list of its own, and what it could not default.</summary>
    class CalArrayDefaultWithList : CalArrayDefault
    {
      readonly string mList;
      public CalArrayDefaultWithList(IContainer container, string list) : base(container) { mList = list; }
      protected override StringReader GetMasterListReader() => new StringReader(mList);
      public ICollection<string> NotDefaulted => mArraysThatWontBeDefaulted;
      public List<string> NotLoaded => mEntriesNotLoaded;
    }

    [Fact]
    public void MasterListGroupsAndHandlersDecideWhatIsDefaulted()
    {
      string[] disturbed = { "cal DAC: ADC_OFFSET = 0.3, 0.3", "cal MB: ADC_GAIN = 2, 2", "cal ALUM1: ADC_OFFSET = 0.4, 0.4",
                             "cal MB: ATTEN_TRIP = 9, 9, 9, 9, 9, 9, 9, 9", "cal MB: LIN_MOD_CONTROL = 1, 1, 1, 1, 1, 1, 1, 1" };

      // Only the groups asked for: the DAC and motherboard arrays, not ALUM1's nor the HW config table's.
      Bench bench = Connect(disturbed);
      var groups = new CalArrayDefault(bench.Module) { GroupToDefault = CalArrayDefault.TBird2CalArrayGroup.Dac | CalArrayDefault.TBird2CalArrayGroup.MB };
      bench.Run(groups);
      Assert.Equal(new double[] { 0, 0 }, bench.Cal("DAC: ADC_OFFSET"));
      Assert.Equal(new double[] { 4.375, 4.375 }, bench.Cal("MB: ADC_GAIN"));
      Assert.Equal(new double[] { 0.4, 0.4 }, bench.Cal("ALUM1: ADC_OFFSET"));
      Assert.All(bench.Cal("MB: ATTEN_TRIP"), v => Assert.Equal(9, v));

      // A handler works a table into arrays; an entry whose resource or handler is missing is listed
      // and its arrays are left as they are, the others are still defaulted.
      bench = Connect(disturbed);
      var list = new CalArrayDefaultWithList(bench.Module,
        "' test list\nNoSuchResource,Dac,\nDacAdcOffset,Dac,\nMbAdcGain,MB,NoSuchHandler\naCalculatedHwcDef,Hwc,CalculateHwc\n");
      bench.Run(list);
      Assert.Equal(PrimaryOutcome.Pass, list.Status);
      Assert.Equal(new[] { "NoSuchResource", "MbAdcGain" }, list.NotLoaded);
      Assert.Equal(new double[] { 0, 0 }, bench.Cal("DAC: ADC_OFFSET"));
      Assert.Equal(new double[] { 2, 2 }, bench.Cal("MB: ADC_GAIN"));
      Assert.Equal(new double[] { 8, 8, 9, 10, 11, 12, 13, 8 }, bench.Cal("MB: LIN_MOD_CONTROL"));
      Assert.All(bench.Cal("MB: ATTEN_TRIP"), v => Assert.Equal(3, v));
      Assert.Contains("MB: ADC_GAIN", list.NotDefaulted);
      Assert.DoesNotContain("DAC: ADC_OFFSET", list.NotDefaulted);
      Assert.DoesNotContain("MB: ATTEN_TRIP", list.NotDefaulted);
    }

    [Fact]
    public void AbusCalibrationCommitsPassingBoardsAndPutsBackFailingOnes()
    {
      Bench bench = Connect();
      Assert.Equal(CalTestStatusEnum.Pass, bench.Perform(101));
      Assert.Equal(new[] { -0.01, 0 }, bench.Cal("DAC: ADC_OFFSET"));          // ground read 0.01 V
      Assert.Equal(new[] { 1.0, 1 }, bench.Cal("DAC: ADC_GAIN"));
      Assert.Equal(new[] { -2.58, 0 }, bench.Cal("MB: ADC_OFFSET"));
      Assert.Equal(new[] { 4.375, 4.375 }, bench.Cal("MB: ADC_GAIN"));
      Assert.Equal(-0.005, bench.Cal("RPL: ADC_OFFSET")[0], 9);                 // (1.26 - 1.25) / mux gain 2

      // The motherboard's ground is off: its arrays go back to what they held, although the
      // calibration wrote trial values; the other boards are still committed.
      bench = Connect("abus MB: DCOM_1 = 0.5", "cal MB: ADC_GAIN = 2, 2", "cal MB: ADC_OFFSET = 0.7, 0.7");
      Assert.Equal(CalTestStatusEnum.Fail, bench.Perform(101));
      Assert.Equal(new[] { 2.0, 2 }, bench.Cal("MB: ADC_GAIN"));
      Assert.Equal(new[] { 0.7, 0.7 }, bench.Cal("MB: ADC_OFFSET"));
      Assert.Equal(new[] { -0.01, 0 }, bench.Cal("DAC: ADC_OFFSET"));
    }

    [Theory]
    [InlineData("-0.010, -0.006, -0.002", CalTestStatusEnum.Pass, 9)]     // the null is passed at 10: one below
    [InlineData("0.01, 0.01, 0.01, 0.01, -0.003", CalTestStatusEnum.Pass, 4)]   // going down, the first at the null
    [InlineData("0.01, 0.01, 0.01, 0.01, 0.01, -0.003", CalTestStatusEnum.Fail, 3)]
    [InlineData("-0.01, -0.01, -0.01, -0.01, -0.01, -0.002", CalTestStatusEnum.Pass, 12)]
    [InlineData("-0.01, -0.01, -0.01, -0.01, -0.01, -0.01, -0.002", CalTestStatusEnum.Fail, 13)]
    [InlineData("-0.01", CalTestStatusEnum.Fail, 8)]                        // never nulls: railed, not written
    [InlineData("0.01", CalTestStatusEnum.Fail, 8)]                         // below 3, not written
    public void IfAttenSelectionPassesBetween4And12(string detector, CalTestStatusEnum status, int selected)
    {
      Bench bench = Connect("abus ALUM2: MIXER3_IF_DRIVE_DET = " + detector);
      Assert.Equal(status, bench.Perform(111));
      Assert.Equal(new double[] { 8, selected }, bench.Cal("MB: NOM_IF_ATTEN_SETTING"));   // calset 0 is not searched
    }

    [Theory]
    [InlineData(205, 1.9, CalTestStatusEnum.Pass)]
    [InlineData(205, -1.9, CalTestStatusEnum.Pass)]
    [InlineData(205, 2.1, CalTestStatusEnum.Fail)]
    [InlineData(205, -2.1, CalTestStatusEnum.Fail)]
    [InlineData(204, 2.1, CalTestStatusEnum.Pass)]      // internal LO only: +/-20 dB
    [InlineData(204, 19.9, CalTestStatusEnum.Pass)]
    [InlineData(204, 20.1, CalTestStatusEnum.Fail)]
    public void AbsolutePowerIsJudgedAgainstTheSetPower(int id, double detectorDb, CalTestStatusEnum status)
    {
      // The set power is 3 dB below the 3 dBm attenuator trip: 0 dBm, so the reading is the error.
      Bench bench = Connect(Detector(detectorDb));
      Assert.Equal(status, bench.Perform(id));
      if (status == CalTestStatusEnum.Fail)
        Assert.All(bench.Cal("MB: AMPL_ABS"), v => Assert.Equal(-40000, v));   // not committed
      else
        Assert.All(bench.Cal("MB: AMPL_ABS"), v => Assert.NotEqual(-40000, v));
    }

    [Fact]
    public void AbsolutePowerCorrectionsFollowTheReadingsAndAFailPutsTheIfAttenBack()
    {
      Bench at0 = Connect(Detector(0)), at1 = Connect(Detector(1));
      Assert.Equal(CalTestStatusEnum.Pass, at0.Perform(205));
      Assert.Equal(CalTestStatusEnum.Pass, at1.Perform(205));
      List<double> ampl0 = at0.Cal("MB: AMPL_ABS"), ampl1 = at1.Cal("MB: AMPL_ABS");
      Assert.Equal(ampl0.Count, ampl1.Count);
      for (int i = 0; i < ampl0.Count; i++)
        Assert.Equal(1000, ampl1[i] - ampl0[i], 0);                              // mdB
      Assert.Equal(new double[] { 8, 9 }, at0.Cal("MB: NOM_IF_ATTEN_SETTING"));  // the IF atten selection ran first

      Bench fail = Connect(Detector(3));
      Assert.Equal(CalTestStatusEnum.Fail, fail.Perform(205));
      Assert.Equal(new double[] { 8, 8 }, fail.Cal("MB: NOM_IF_ATTEN_SETTING"));
    }

    [Theory]
    [InlineData(209, "ID")]
    [InlineData(210, "WB")]
    public void PathAttenCalibrationWritesItsLookupsThenTheAbsolutePower(int id, string mode)
    {
      Bench bench = Connect();
      List<double> lookup = new List<double>(bench.Cal("MB: PATH_GAIN_LOOKUP_" + mode));
      Assert.Equal(CalTestStatusEnum.Pass, bench.Perform(id));
      // A flat detector: no step of the path attenuator changes the reading, so no step adds gain.
      Assert.NotEqual(lookup, bench.Cal("MB: PATH_GAIN_LOOKUP_" + mode));
      Assert.All(bench.Cal("MB: PATH_GAIN_LOOKUP_" + mode), v => Assert.Equal(0, v));
      Assert.All(bench.Cal("MB: AMPL_ABS"), v => Assert.NotEqual(-40000, v));
    }

    #endregion
  }
}
