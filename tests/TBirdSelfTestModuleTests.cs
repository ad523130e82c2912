using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Agilent.CalTest.Modules.TBirdSelfTest;
using Xunit;

namespace Agilent.Tests
{
  /// <summary>
  /// The TBird self-test module (003) in the host, on the instrument stand-in: each group's listed
  /// operations performed on the healthy TBird state, each result following from the records the
  /// operation wrote, then one reading out of its limits failing the group's voltages test. A
  /// reading given as "good, bad" serves the good value to the group's run and the bad one after.
  /// </summary>
  public static class TBirdGroup
  {
    const string Module003 = "Agilent.CalTest.Modules.TBirdSelfTest.dll";

    /// <summary>The detector ADC data as it reads after 704's SPI bus patterns (LBM 803, AMF 1002).</summary>
    public const string AfterSpiTest = "latch DAC: V6_LB_DET_DATA = 0\nlatch DAC: V6_HB_DET_DATA = 0";

    /// <summary>
    /// group is the start of an id block, such as 1200. stateLines are state lines added over the
    /// state file, separated by newlines. A null failingRecord runs only the passing half.
    /// </summary>
    public static void Check(string stateFile, int group, int failingOp, string stateLines, string failingRecord)
    {
      using (var session = new HostSession(Module003, stateFile, stateLines))
      {
        // Only list lines that start with an id followed by two spaces are counted. Integer
        // division picks the block: for group 1200, 1201 / 100 = 12 matches and 1301 / 100 = 13
        // does not.
        int[] ids = Regex.Matches(session.Type("list", "^\\d+ operations"), "^ *(\\d+)  ", RegexOptions.Multiline)
                         .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Where(id => id / 100 == group / 100).ToArray();
        // The failing half would mean nothing for an operation the module does not list with this
        // state.
        Assert.Contains(failingOp, ids);
        foreach (int id in ids)
        {
          string output;
          int status = session.Perform(id, out output);
          // Status 0 alone does not pass. InLimits also fails an operation that writes no records,
          // and the message carries the output for diagnosis.
          Assert.True(status == 0 && InLimits(id, output), "operation " + id + " status " + status + ":\n" + output);
        }
        if (failingRecord != null)
        {
          string failed;
          // This second run of the operation reads the bad value, because the group run above used
          // the good one.
          Assert.Equal(1, session.Perform(failingOp, out failed));
          Assert.False(InLimits(failingOp, failed));
          // Matching the whole record text pins the name, the value and both limits, for example
          // "+12V Voltage = 5 [10.8, 13.2]".
          Assert.Contains("Record " + failingOp + ": " + failingRecord, failed);
        }
      }
    }

    /// <summary>Whether the operation wrote records and each lies within its limits.</summary>
    static bool InLimits(int id, string output)
    {
      // Only lines shaped "Record id: name = value [lower, upper]" count. Parsing with the
      // invariant culture reads "2.97" the same way under any locale.
      var records = Regex.Matches(output, "^Record " + id + ": .* = (\\S+) \\[(\\S+), (\\S+)\\]$", RegexOptions.Multiline).Cast<Match>()
                         .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value }
                         .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
      // Both bounds are inclusive, so 13.2 against [10.8, 13.2] passes. An empty record list gives
      // false.
      return records.Count > 0 && records.All(r => r[1] <= r[0] && r[0] <= r[2]);
    }
  }

  public class TBirdPsiTests
  {
    [Fact]
    public void PsiOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 100, 101, "abus PSI: +12V = 12, 5", "+12V Voltage = 5 [10.8, 13.2]");
  }

  public class TBirdInfTests
  {
    [Fact]
    public void InfOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 200, 201, "abus INF: +12VD = 12, 14", "+12VD Voltage = 14 [10.8, 13.2]");

    [Theory]
    [InlineData(203, "latch INF: FPGA_CLK_FREQ_HZ = 240000000")]   // 4 % below the 250 MHz sync clock
    [InlineData(204, "latch INF: INT_CONDITION = 24")]             // fans 0 and 1 at fault at once
    public void AnOffNominalClockOrTwoFaultedFansFail(int id, string stateLines)
    {
      // Only the status is checked here; the records are not inspected.
      using (var session = new HostSession("Agilent.CalTest.Modules.TBirdSelfTest.dll", "TBird.txt", stateLines))
        Assert.Equal(1, session.Perform(id, out string output));
    }
  }

  public class TBirdRefTests
  {
    [Fact]
    public void RefOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 300, 301, "abus REF: +26VF = 26, 20", "+26VF Voltage = 20 [23.4, 28.6]");

    [Fact]
    public void AnUnlockedMezzanineFailsTheLockCheck()
    {
      // Both mezzanine lock latches are set to 0, and only the DRO unlock latch reads 1.
      const string Locked = "latch REF: STATUS_MUAT_LOCK_INT = 0\nlatch REF: STATUS_MUAT_LOCK_VTUNE = 0\n";
      using (var session = new HostSession("Agilent.CalTest.Modules.TBirdSelfTest.dll", "TBird.txt", Locked + "latch REF: STATUS_DRO_UNLOCK = 1"))
      {
        Assert.Equal(1, session.Perform(391, out string output));
        // The lock status reads 1 against limits [0, 0], so only 0 can pass.
        Assert.Contains("Record 391: REF MEZZ LOCK STATUS = 1 [0, 0]", output);
      }
    }
  }

  public class TBirdRefmTests
  {
    [Fact]
    public void RefmOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 400, 401, "abus REFM: -5VF = -5, 0", "-5VF Voltage = 0 [-5.5, -4.5]");
  }

  public class TBirdDacTests
  {
    [Fact]
    public void DacOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 500, 501, "abus DAC: +3.3V = 3.3, 2.5", "+3.3V Voltage = 2.5 [2.97, 3.63]");
  }

  public class TBirdAclTests
  {
    [Fact]
    public void AclOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 600, 602, "abus ACL: +15VF = 15, 12", "+15VF Voltage = 12 [13.5, 16.5]");
  }

  public class TBirdMidTests
  {
    [Fact]
    public void MidOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 700, 701, "abus MID: +8V_REG = 8, 9", "+8V Regulator Voltage = 9 [7.2, 8.8]");
  }

  public class TBirdLbmTests
  {
    [Fact]
    public void LbmOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 800, 801, "abus LBM: +15VF_F = 15, 0\n" + TBirdGroup.AfterSpiTest, "+15VF_F Voltage = 0 [13.5, 16.5]");
  }

  public class TBirdM20xTests
  {
    [Fact]
    public void M20xOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 900, 901, "abus M20X: -13V_REG = -13, -10", "-13V Regulator Voltage = -10 [-14.3, -11.7]");
  }

  public class TBirdAmfTests
  {
    [Fact]
    public void AmfOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 1000, 1001, "abus AMF: -13V_REG = -13, -15\n" + TBirdGroup.AfterSpiTest, "-13V Regulator Voltage = -15 [-14.3, -11.7]");
  }

  public class TBirdM40xTests
  {
    [Fact]
    public void M40xOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird-Options.txt", 1100, 1101, "abus M40X: VDBLT = 0.5, 25", "VDBLT Voltage = 25 [-20, 20]");
  }

  public class TBirdHbdTests
  {
    [Fact]
    public void HbdOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 1200, 1202, "abus HBD: -5VAF = -5, -6", "-5VAF Voltage = -6 [-5.5, -4.5]");

    [Fact]
    public void HbdOddHardwareIdOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird-Options.txt", 1200, 1201, "abus HBD: -5VAF = -5, -4", "-5VAF Voltage = -4 [-5.5, -4.5]");
  }

  public class TBirdRplTests
  {
    // 1301 checks the register patterns the stand-in gives back and 1302 only logs the revision
    // latches, so no reading can fail them.
    [Fact]
    public void RplOperationsPass() => TBirdGroup.Check("TBird.txt", 1300, 1301, "", null);
  }

  public class TBirdEatTests
  {
    [Fact]
    public void EatOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird.txt", 1400, 1401, "abus EAT: +12V = 12, 10", "+12VF Voltage = 10 [10.8, 13.2]");
  }

  public class TBirdEthernetRplTests
  {
    [Fact]
    public void EthernetRplOperationsFollowTheirReadings() =>
      TBirdGroup.Check("TBird-Options.txt", 1500, 1501, "abus RPL: +2.5V = 2.5, 3", "+2.5V Voltage = 3 [2.25, 2.75]");
  }

  /// <summary>
  /// The module's rules: which operations list for the instrument's boards, options and flags,
  /// and the group names of the id blocks.
  /// </summary>
  public class TBirdSelfTestModuleTests
  {
    const string Module003 = "Agilent.CalTest.Modules.TBirdSelfTest.dll";

    /// <summary>
    /// Parses the list output into a set of ids. Because it takes a session, it can list again
    /// after a flag changes within that session.
    /// </summary>
    static HashSet<int> List(HostSession session)
    {
      return new HashSet<int>(Regex.Matches(session.Type("list", "^\\d+ operations"), "^ *(\\d+)  ", RegexOptions.Multiline)
                                   .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)));
    }

    /// <summary>
    /// Opens and disposes a separate host session for each listing.
    /// </summary>
    static HashSet<int> List(string stateFile, string stateLines)
    {
      using (var session = new HostSession(Module003, stateFile, stateLines))
        return List(session);
    }

    /// <summary>
    /// The ACL operations that are dropped for ACL hardware id 4 and up, as checked below.
    /// </summary>
    static readonly int[] AclPll = { 603, 604, 605, 606, 608, 609, 611, 612, 613 };

    [Fact]
    public void CardDataHardwareIdsChooseTheAclAndHbdOperations()
    {
      // ACL hwid 2 with HBD hwid 1: 610 is absent and 1201 is listed in place of 1202. 303 is
      // never listed.
      HashSet<int> ids = List("TBird.txt", "board ACL = 2,P0000-60015,US0000ACL1,1,A,ACL\nboard HBD = 1,P0000-60020,US0000HBD1,1,A,HBD");
      Assert.True(ids.IsSupersetOf(AclPll) && ids.Contains(601) && ids.Contains(607) && !ids.Contains(610));
      Assert.True(ids.Contains(1201) && !ids.Contains(1202));
      Assert.False(ids.Contains(303));

      // ACL hwid 3 brings 610. HBD hwid 4 swaps 1201 for 1202.
      ids = List("TBird.txt", "board ACL = 3,P0000-60015,US0000ACL1,1,A,ACL\nboard HBD = 4,P0000-60020,US0000HBD1,1,A,HBD");
      Assert.True(ids.IsSupersetOf(AclPll) && ids.Contains(610));
      Assert.True(ids.Contains(1202) && !ids.Contains(1201));

      // hwid 4 and up: the pretune and PLL tests go; an HBD hwid outside 1-6 keeps both;
      // a hwid that is not a number counts as ACL 0 (no 610) and HBD 3 (1201)
      ids = List("TBird.txt", "board ACL = 4,P0000-60015,US0000ACL1,1,A,ACL\nboard HBD = 7,P0000-60020,US0000HBD1,1,A,HBD");
      Assert.True(!ids.Overlaps(AclPll) && !ids.Contains(610) && ids.Contains(607));
      Assert.True(ids.Contains(1201) && ids.Contains(1202));
      ids = List("TBird.txt", "board ACL = A,P0000-60015,US0000ACL1,1,A,ACL\nboard HBD = B,P0000-60020,US0000HBD1,1,A,HBD");
      Assert.True(ids.IsSupersetOf(AclPll) && !ids.Contains(610));
      Assert.True(ids.Contains(1201) && !ids.Contains(1202));
    }

    [Fact]
    public void OptionsAndTheRearPanelBoardChooseTheOperations()
    {
      // The two rear panel blocks, which are never listed together.
      int[] rpl = { 1301, 1302 }, ethernetRpl = { 1501, 1502, 1503, 1504, 1505, 1506 };
      // The options line takes the place of the state's options. With CC3 the Ethernet rear panel
      // block replaces 1301-1302.
      HashSet<int> ids = List("TBird.txt", "options = 1EA,UNT,540,CC3,AT2");
      Assert.True(ids.IsSupersetOf(ethernetRpl) && !ids.Overlaps(rpl));
      Assert.True(ids.Contains(1101) && ids.Contains(1102) && ids.Contains(1401));

      // Without CC3 the older rear panel block lists. 1101-1102 still list under 54E, but 1401
      // does not list with this option set.
      ids = List("TBird.txt", "options = 1EA,54E");
      Assert.True(ids.IsSupersetOf(rpl) && !ids.Overlaps(ethernetRpl));
      Assert.True(ids.Contains(1101) && ids.Contains(1102) && !ids.Contains(1401));

      // no rear panel board fitted: neither block lists, whatever CC3 says
      string state = Path.GetTempFileName();
      try
      {
        // The state files are read from the states folder next to the test assembly.
        string bin = Path.GetDirectoryName(typeof(TBirdSelfTestModuleTests).Assembly.Location);
        // Builds a state from TBird.txt without its RPL board line, followed by TBird-Options.txt
        // without its include lines.
        File.WriteAllLines(state, File.ReadAllLines(Path.Combine(bin, "states", "TBird.txt")).Where(l => !l.StartsWith("board RPL "))
                                  .Concat(File.ReadAllLines(Path.Combine(bin, "states", "TBird-Options.txt")).Where(l => !l.StartsWith("include "))));
        using (var session = new HostSession(Module003, state, ""))
        {
          ids = List(session);
          // With no RPL board, neither rear panel block lists, even though the options include
          // CC3.
          Assert.True(ids.Contains(1401) && !ids.Overlaps(rpl) && !ids.Overlaps(ethernetRpl) && ids.Contains(1101));

          // Pretest=Reference keeps the reference groups only
          session.Type("flag Pretest Reference", "Pretest =");
          ids = List(session);
          // Every id left lies in the REF and REFM blocks, 300-499.
          Assert.True(ids.Contains(301) && ids.Contains(390) && ids.Contains(408) && ids.All(id => id >= 300 && id < 500));
          session.Type("flag Pretest Off", "Pretest =");
          // Turning Pretest off brings the PSI block back.
          Assert.Contains(101, List(session));
        }
      }
      finally
      {
        // The finally block deletes the temporary state even when an assertion fails.
        File.Delete(state);
      }
    }

    [Fact]
    public void OperationGroupNamesFollowTheIdBlocks()
    {
      // A module with no host services added still names its groups.
      var module = new TBirdSelfTestModule();
      // The edges are covered: 1500 names the Ethernet rear panel block, apart from the 1300 one.
      // 9000-9999 are Diagnostic. 99, 1600, 8999, 10000 and -1 fall back to the general name.
      var names = new Dictionary<int, string>
      {
        { 100, "PSI: PS Interface Self Tests" }, { 199, "PSI: PS Interface Self Tests" }, { 200, "INF: Infrastructure Board Self Tests" },
        { 390, "REF: Reference Main Self Tests" }, { 408, "REFM: Reference Mezz Self Tests" }, { 599, "DAC: Dac Board Self Tests" },
        { 610, "ACL: Cleanup Loop Self Tests" }, { 706, "MID: RF Deck Interface Self Tests" }, { 811, "LBM: Low-Band Module Self Tests" },
        { 914, "M20X: 20 GHz Multiplier Module Self Tests" }, { 1012, "AMF: Agile Mod Filter Self Tests" },
        { 1102, "M40X: 40 GHz Doubler Self Tests" }, { 1203, "HBD: High-Band Detector Self Tests" },
        { 1399, "RPL: Rear Panel Board Self Tests" }, { 1401, "EAT: Electronic Attenuator Self Tests" },
        { 1500, "RPL: Ethernet Rear Panel Board Self Tests" }, { 9000, "Diagnostic Self Tests" }, { 9999, "Diagnostic Self Tests" },
        { 99, "TBird Self Tests" }, { 1600, "TBird Self Tests" }, { 8999, "TBird Self Tests" }, { 10000, "TBird Self Tests" }, { -1, "TBird Self Tests" },
      };
      foreach (var name in names)
        Assert.Equal(name.Value, module.GetOperationGroupName(name.Key));
    }
  }
}
