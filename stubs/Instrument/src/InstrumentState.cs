// Stand-in for the instrument (the signal generator's firmware side): the simulated instrument's
// state, read from a plain text state file.
//
// State file format: one entry a line, "<kind> <name> = <value>"; blank lines and lines starting
// with '#' are skipped. Names may hold spaces and ':' (never '='); they are matched ignoring case.
//   include = TBird.txt                the entries of another state file (beside this one), which the
//                                      entries after this line add to or override
//   model = SG-TBIRD                   model number (*IDN? field 1, GetModelNumber)
//   fwrev = A.01.20                    firmware revision (*IDN? field 3, GetFwRevision)
//   serial = US00000001                serial number (*IDN? field 2)
//   options = 1EA,UNT,540              options (*OPT?, IsOptionPresent)
//   board REF = 3,P0000-60001,US0001,1,A,Reference    a fitted board and its card data:
//                                      hwid,partno,serial,vuf,ofrev,name
//   latch REF: REV_NUMBER = 5          a latch value (an integer; 32-bit registers hold up to 0xFFFFFFFF);
//   latch PSI: DEBUG_COUNTER = 1, 2    or values that successive reads step through (the last repeats)
//                                      until a write sets one value
//   abus AMF: TEMP_SENSE = 1.2, 1.3    ABUS reading(s) of a node: successive reads step through the
//                                      list and the last one repeats
//   abus default = 0.5                 the reading of every node not listed
//   cal MID: FREQ_BAND_LOW = 1e5, 3e9  a cal array (a list of doubles, may be empty)
//   limit 101 1 = -0.5, 0.5            ReadLimits of test 101, condition 1: lower, upper
//   setting :SOURce:FREQuency = 1e9    the starting value of a SCPI setting, which the query of the
//                                      same header returns (any long/short form; "setting HDR ARG"
//                                      answers the query "HDR? ARG" only)
//   memory :DIAG:BBG:SRAM:DATA = 0     a memory written with "HDR ARGS,#<block>" and read with
//                                      "HDR? ARGS,COUNT": the block last written with the same
//                                      leading ARGS, else COUNT bytes of the value (a byte)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Instrument
{
  public class InstrumentState
  {
    public string Model = "";
    public string FwRevision = "";
    public string Serial = "";
    public List<string> Options = new List<string>();
    // card data fields by board name: hwid, partno, serial, vuf, ofrev, name
    public Dictionary<string, string[]> Boards = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, long> Latches = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    // the values later reads of a latch step through, after the one in Latches
    public Dictionary<string, Queue<long>> LatchSteps = new Dictionary<string, Queue<long>>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, List<double>> Abus = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
    public double AbusDefault;
    // cal arrays in file order, which SERV:PROD:CAL:LIST? walks
    public List<string> CalNames = new List<string>();
    public Dictionary<string, List<double>> Cals = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
    // the words written to each CPU register (DIAG:CPU:REG), not yet read back
    public Dictionary<string, Queue<long>> Registers = new Dictionary<string, Queue<long>>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double[]> Limits = new Dictionary<string, double[]>();
    // SCPI settings by normalized header (see ScpiSession.Normalize)
    public Dictionary<string, string> Settings = new Dictionary<string, string>();
    // memories: the fill byte of unwritten memory by normalized header, and the blocks written, by
    // normalized header and the arguments before the block
    public Dictionary<string, byte> Memories = new Dictionary<string, byte>();
    public Dictionary<string, byte[]> Blocks = new Dictionary<string, byte[]>();
    public List<string> Errors = new List<string>();

    public static InstrumentState Load(string path)
    {
      InstrumentState s = new InstrumentState();
      s.Read(path);
      return s;
    }

    private void Read(string path)
    {
      InstrumentState s = this;
      int lineNo = 0;
      foreach (string raw in File.ReadAllLines(path))
      {
        lineNo++;
        string line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("#"))
          continue;
        int eq = line.IndexOf('=');
        if (eq < 0)
          throw new FormatException(string.Format("{0}({1}): no '='", path, lineNo));
        string left = line.Substring(0, eq).Trim();
        string value = line.Substring(eq + 1).Trim();
        int sp = left.IndexOf(' ');
        string kind = (sp < 0 ? left : left.Substring(0, sp)).ToLowerInvariant();
        string name = sp < 0 ? "" : left.Substring(sp + 1).Trim();
        switch (kind)
        {
          case "include": s.Read(Path.Combine(Path.GetDirectoryName(path), value)); break;
          case "model": s.Model = value; break;
          case "fwrev": s.FwRevision = value; break;
          case "serial": s.Serial = value; break;
          case "options": s.Options = SplitList(value); break;
          case "board":
            string[] card = value.Split(',');
            if (card.Length != 6)
              throw new FormatException(string.Format("{0}({1}): card data needs 6 fields", path, lineNo));
            for (int i = 0; i < card.Length; i++)
              card[i] = card[i].Trim();
            s.Boards[name] = card;
            break;
          case "latch":
            Queue<long> steps = new Queue<long>();
            foreach (double step in ParseDoubles(value))
              steps.Enqueue((long)step);
            s.Latches[name] = steps.Dequeue();
            s.LatchSteps[name] = steps;
            break;
          case "abus":
            if (name.Equals("default", StringComparison.OrdinalIgnoreCase))
              s.AbusDefault = double.Parse(value, CultureInfo.InvariantCulture);
            else
              s.Abus[name] = ParseDoubles(value);
            break;
          case "cal":
            if (!s.Cals.ContainsKey(name))
              s.CalNames.Add(name);
            s.Cals[name] = ParseDoubles(value);
            break;
          case "limit":
            List<double> lim = ParseDoubles(value);
            if (lim.Count != 2)
              throw new FormatException(string.Format("{0}({1}): a limit needs lower, upper", path, lineNo));
            s.Limits[LimitKey(name)] = lim.ToArray();
            break;
          case "setting": s.Settings[ScpiSession.SettingKey(name)] = value; break;
          case "memory": s.Memories[ScpiSession.Normalize(name)] = byte.Parse(value, CultureInfo.InvariantCulture); break;
          default:
            throw new FormatException(string.Format("{0}({1}): unknown entry '{2}'", path, lineNo, kind));
        }
      }
    }

    public static string LimitKey(string testAndCondition)
    {
      string[] parts = testAndCondition.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      return int.Parse(parts[0], CultureInfo.InvariantCulture) + " " + int.Parse(parts[1], CultureInfo.InvariantCulture);
    }

    static List<string> SplitList(string value)
    {
      List<string> list = new List<string>();
      foreach (string item in value.Split(','))
        if (item.Trim().Length > 0)
          list.Add(item.Trim());
      return list;
    }

    static List<double> ParseDoubles(string value)
    {
      List<double> list = new List<double>();
      foreach (string item in SplitList(value))
        list.Add(double.Parse(item, CultureInfo.InvariantCulture));
      return list;
    }

    /// <summary>The next ABUS reading of a node: the list steps on and its last value repeats.</summary>
    public double ReadAbus(string node)
    {
      List<double> readings;
      if (!Abus.TryGetValue(node, out readings) || readings.Count == 0)
        return AbusDefault;
      double value = readings[0];
      if (readings.Count > 1)
        readings.RemoveAt(0);
      return value;
    }

    /// <summary>A latch read: its value, after which the latch steps to the next value listed.</summary>
    public bool ReadLatch(string name, out long value)
    {
      Queue<long> steps;
      if (!Latches.TryGetValue(name, out value))
        return false;
      if (LatchSteps.TryGetValue(name, out steps) && steps.Count > 0)
        Latches[name] = steps.Dequeue();
      return true;
    }

    /// <summary>A latch write: the value stays until the next write.</summary>
    public void WriteLatch(string name, long value)
    {
      Latches[name] = value;
      LatchSteps.Remove(name);
    }

    public void AddError(int number, string text)
    {
      Errors.Add(string.Format("{0},\"{1}\"", number, text));
    }
  }
}
