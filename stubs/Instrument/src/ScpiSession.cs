// Stand-in for the instrument (the signal generator's firmware side): its SCPI parser. One session
// per channel (the WriteSCPI/ReadSCPI channel and each remote session), all on one InstrumentState.
//
// Bytes written are buffered until a whole message is there: a message ends at '\n' or at the end of
// a write, but not inside a definite-length block (#<d><len><bytes>) that has not fully arrived, so a
// block may come over several writes. A message holds commands separated by ';' (each taken from the
// root). Headers are matched ignoring case, with every node cut to its short form (SOURce -> SOUR,
// FREQuency -> FREQ), so long and short forms meet. Commands not known here are settings: the value
// is kept and the query of the same header returns it. A query with no answer adds -113 to the error
// queue. A CPU register (DIAG:CPU:REG:SEL) passes on the words written to it (DIAG:REG:VAL n,word):
// each DIAG:REG:VAL? gives the oldest word not yet read, 0 when none is left. Replies of one
// message are joined with ';' and end with '\n'; a new message drops any reply not yet read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Instrument
{
  public class ScpiSession
  {
    InstrumentState m_state;
    List<byte> m_input = new List<byte>();
    List<byte> m_output = new List<byte>();
    string m_latch = "";
    string m_abusNode = "";
    string m_register = "";
    int m_calListIndex;

    public ScpiSession(InstrumentState state)
    {
      m_state = state;
    }

    public void Write(byte[] data, int count)
    {
      for (int i = 0; i < count && i < data.Length; i++)
        m_input.Add(data[i]);
      byte[] buf = m_input.ToArray();
      int start = 0;
      try
      {
        while (start < buf.Length)
        {
          int end = ProcessMessage(buf, start);
          if (end < 0)
            break;    // a block is still arriving
          start = end;
        }
      }
      catch (FormatException)
      {
        m_state.AddError(-100, "Command error");
        start = buf.Length;
      }
      m_input.RemoveRange(0, start);
    }

    /// <summary>Returns up to size bytes of the pending reply; the rest stays for the next read.</summary>
    public byte[] Read(int size)
    {
      int n = Math.Max(0, Math.Min(size, m_output.Count));
      byte[] data = m_output.GetRange(0, n).ToArray();
      m_output.RemoveRange(0, n);
      return data;
    }

    /// <summary>
    /// Runs the message that starts at start; returns the index after it, or -1 when it is not whole.
    /// </summary>
    int ProcessMessage(byte[] buf, int start)
    {
      List<string> texts = new List<string>();
      List<byte[]> blocks = new List<byte[]>();
      int cmdStart = start;
      byte[] block = null;
      int blockAt = -1;
      byte quote = 0;
      int i = start;
      bool endOfMessage = false;
      while (i < buf.Length && !endOfMessage)
      {
        byte c = buf[i];
        if (quote != 0)
        {
          if (c == quote)
            quote = 0;
          i++;
        }
        else if (c == '"' || c == '\'')
        {
          quote = c;
          i++;
        }
        else if (c == '#')
        {
          if (i + 1 >= buf.Length)
            return -1;
          int digits = buf[i + 1] - '0';
          if (digits < 1 || digits > 9)
          {
            i++;
            continue;
          }
          if (i + 2 + digits > buf.Length)
            return -1;
          int len = int.Parse(Encoding.ASCII.GetString(buf, i + 2, digits), CultureInfo.InvariantCulture);
          int dataAt = i + 2 + digits;
          if (dataAt + len > buf.Length)
            return -1;
          blockAt = i;
          block = new byte[len];
          Array.Copy(buf, dataAt, block, 0, len);
          i = dataAt + len;
        }
        else if (c == ';' || c == '\n')
        {
          texts.Add(Encoding.ASCII.GetString(buf, cmdStart, (blockAt >= 0 ? blockAt : i) - cmdStart));
          blocks.Add(block);
          block = null;
          blockAt = -1;
          endOfMessage = c == '\n';
          i++;
          cmdStart = i;
        }
        else
        {
          i++;
        }
      }
      if (!endOfMessage)
      {
        texts.Add(Encoding.ASCII.GetString(buf, cmdStart, (blockAt >= 0 ? blockAt : i) - cmdStart));
        blocks.Add(block);
      }

      bool empty = true;
      foreach (string t in texts)
        if (t.Trim().Length > 0)
          empty = false;
      if (!empty)
      {
        m_output.Clear();
        List<byte[]> replies = new List<byte[]>();
        for (int k = 0; k < texts.Count; k++)
        {
          byte[] reply = Execute(texts[k].Trim(), blocks[k]);
          if (reply != null)
            replies.Add(reply);
        }
        for (int k = 0; k < replies.Count; k++)
        {
          if (k > 0)
            m_output.Add((byte)';');
          m_output.AddRange(replies[k]);
        }
        if (replies.Count > 0)
          m_output.Add((byte)'\n');
      }
      return i;
    }

    /// <summary>Runs one command; returns the reply of a query, or null.</summary>
    byte[] Execute(string text, byte[] block)
    {
      if (text.Length == 0)
        return null;
      int sp = text.IndexOfAny(new[] { ' ', '\t' });
      string header = sp < 0 ? text : text.Substring(0, sp);
      string args = sp < 0 ? "" : text.Substring(sp + 1).Trim();
      bool query = header.EndsWith("?");
      string key = Normalize(header);
      List<string> p = SplitArgs(args);
      string p0 = p.Count > 0 ? p[0] : "";
      InstrumentState s = m_state;

      if (query)
      {
        switch (key)
        {
          case "*IDN": return Text(string.Format("Agilent Technologies,{0},{1},{2}", s.Model, s.Serial, s.FwRevision));
          case "*OPT": return Text(string.Join(",", s.Options.ToArray()));
          case "*OPC": return Text("1");
          case "*STB": return Text(s.Errors.Count > 0 ? "4" : "0");
          case "SYST:ERR":
          case "SYST:ERR:NEXT":
            if (s.Errors.Count == 0)
              return Text("+0,No error");
            string error = s.Errors[0];
            s.Errors.RemoveAt(0);
            return Text(error);
          case "SYST:ERR:COUN": return Text(s.Errors.Count.ToString(CultureInfo.InvariantCulture));
          case "DIAG:LATC:SEL": return Text(m_latch);
          case "DIAG:LATC:VAL":
            long latch;
            if (!s.ReadLatch(m_latch, out latch))
              s.AddError(-224, "Illegal parameter value; no latch " + m_latch);
            return Text(latch.ToString(CultureInfo.InvariantCulture));
          case "DIAG:BLOC:ABUS": return Text(m_abusNode);
          case "DIAG:REG:VAL":
            Queue<long> words;
            return Text((s.Registers.TryGetValue(m_register, out words) && words.Count > 0 ? words.Dequeue() : 0).ToString(CultureInfo.InvariantCulture));
          case "DIAG:BLOC:ABUS:AVER": return Number(s.ReadAbus(m_abusNode));
          case "SERV:PROD:CARD:DAT": return Text("\"" + CardData(p0) + "\"");
          case "SERV:CARD:DAT": return Text(CardData(p0));
          case "SERV:PROD:CAL:COUN": return Text(s.CalNames.Count.ToString(CultureInfo.InvariantCulture));
          case "SERV:PROD:CAL:LIST":
            return Text(m_calListIndex < s.CalNames.Count ? s.CalNames[m_calListIndex++] : "");
          case "SERV:PROD:CAL:SIZ": return Text(Cal(p0).Count.ToString(CultureInfo.InvariantCulture));
          case "SERV:PROD:CAL":
          {
            List<double> cal = Cal(p0);
            int index = p.Count > 1 ? ParseInt(p[1]) : 0;
            if (index < 0 || index >= cal.Count)
            {
              if (cal != m_none)
                s.AddError(-222, "Data out of range");
              return Number(0);
            }
            return Number(cal[index]);
          }
          case "SERV:CAL:BLOC":
          {
            List<double> cal = Cal(p0);
            byte[] data = new byte[cal.Count * 8];
            Buffer.BlockCopy(cal.ToArray(), 0, data, 0, data.Length);
            return Block(data);
          }
        }
        byte fill;
        if (s.Memories.TryGetValue(key, out fill))
        {
          foreach (KeyValuePair<string, byte[]> written in s.Blocks)
            if ((key + " " + args.ToUpperInvariant()).StartsWith(written.Key + ",", StringComparison.Ordinal))
              return Block(written.Value);
          byte[] unwritten = new byte[p.Count > 0 ? Math.Max(0, ParseInt(p[p.Count - 1])) : 0];
          for (int k = 0; k < unwritten.Length; k++)
            unwritten[k] = fill;
          return Block(unwritten);
        }
        string value;
        if (s.Settings.TryGetValue(key + " " + args.ToUpperInvariant(), out value) || s.Settings.TryGetValue(key, out value))
          return Text(value);
        s.AddError(-113, "Undefined header; " + header);
        return null;
      }

      switch (key)
      {
        case "*CLS": s.Errors.Clear(); break;
        case "DIAG:LATC:SEL": m_latch = p0; break;
        case "DIAG:LATC:VAL": s.WriteLatch(m_latch, (long)ParseDouble(p0)); break;
        case "DIAG:BLOC:ABUS": m_abusNode = p0; break;
        case "DIAG:CPU:REG:SEL": m_register = p0; break;
        case "DIAG:REG:VAL":
          if (!s.Registers.ContainsKey(m_register))
            s.Registers[m_register] = new Queue<long>();
          s.Registers[m_register].Enqueue((long)ParseDouble(p.Count > 1 ? p[1] : p0));
          break;
        case "SERV:PROD:CAL:LIST": m_calListIndex = 0; break;
        case "SERV:PROD:CAL:SIZ":
        {
          List<double> cal = Cal(p0);
          if (cal != m_none)
            Resize(cal, p.Count > 1 ? ParseInt(p[1]) : 0);
          break;
        }
        case "SERV:PROD:CAL":
        {
          List<double> cal = Cal(p0);
          int index = p.Count > 1 ? ParseInt(p[1]) : 0;
          if (cal == m_none)
            break;
          if (index < 0 || index >= cal.Count || p.Count < 3)
            s.AddError(-222, "Data out of range");
          else
            cal[index] = ParseDouble(p[2]);
          break;
        }
        case "SERV:CAL:BLOC":
        {
          List<double> cal = Cal(p0);
          if (block != null && cal != m_none)
          {
            double[] values = new double[block.Length / 8];
            Buffer.BlockCopy(block, 0, values, 0, values.Length * 8);
            cal.Clear();
            cal.AddRange(values);
          }
          break;
        }
        default:
          // A block written to a memory (state file "memory") is kept by its leading arguments.
          if (block != null && s.Memories.ContainsKey(key))
            s.Blocks[key + " " + args.TrimEnd(',').ToUpperInvariant()] = block;
          else
            s.Settings[key] = SettingValue(args);
          break;
      }
      return null;
    }

    List<double> m_none = new List<double>();

    /// <summary>The named cal array; an unknown name adds an error and gives an empty list.</summary>
    List<double> Cal(string name)
    {
      List<double> cal;
      if (m_state.Cals.TryGetValue(name, out cal))
        return cal;
      m_state.AddError(-224, "Illegal parameter value; no cal array " + name);
      m_none.Clear();
      return m_none;
    }

    public static void Resize(List<double> cal, int size)
    {
      if (size < cal.Count)
        cal.RemoveRange(size, cal.Count - size);
      while (cal.Count < size)
        cal.Add(0.0);
    }

    /// <summary>The card data "hwid,partno,serial,vuf,ofrev,name" of a board; "" when not fitted.</summary>
    string CardData(string board)
    {
      string[] card;
      return m_state.Boards.TryGetValue(board, out card) ? string.Join(",", card) : "";
    }

    /// <summary>
    /// The header cut to short forms and upper case, without leading ':' and trailing '?'; the
    /// optional [:SOURce] root is dropped, and a few synonyms meet.
    /// </summary>
    public static string Normalize(string header)
    {
      string h = header.Trim().TrimStart(':').TrimEnd('?').ToUpperInvariant();
      if (h.StartsWith("*"))
        return h;
      string[] nodes = h.Split(':');
      for (int i = 0; i < nodes.Length; i++)
      {
        string node = nodes[i];
        int d = node.Length;
        while (d > 0 && char.IsDigit(node[d - 1]))
          d--;
        string word = node.Substring(0, d);
        if (word.Length > 4)
          word = word.Substring(0, 4);
        if (word.Length == 4 && "AEIOU".IndexOf(word[3]) >= 0)
          word = word.Substring(0, 3);
        nodes[i] = word + node.Substring(d);
      }
      h = string.Join(":", nodes);
      if (h.StartsWith("SOUR:"))
        h = h.Substring(5);
      switch (h)
      {
        case "POW:LEV:IMM:AMPL":
        case "POW:LEV":
        case "POW:AMPL": return "POW";
        case "FREQ:CW":
        case "FREQ:FIX": return "FREQ";
        case "OUTP": return "OUTP:STAT";
      }
      return h;
    }

    /// <summary>The settings key of a state-file name "HEADER" or "HEADER ARG".</summary>
    public static string SettingKey(string name)
    {
      int sp = name.IndexOf(' ');
      return sp < 0 ? Normalize(name) : Normalize(name.Substring(0, sp)) + " " + name.Substring(sp + 1).Trim().ToUpperInvariant();
    }

    /// <summary>The kept value of a setting: ON/OFF as 1/0, and a number without its unit.</summary>
    static string SettingValue(string args)
    {
      string v = args.Trim();
      if (v.Equals("ON", StringComparison.OrdinalIgnoreCase))
        return "1";
      if (v.Equals("OFF", StringComparison.OrdinalIgnoreCase))
        return "0";
      string[] words = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      double d;
      if (words.Length == 2 && double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
        return words[0];
      return v;
    }

    /// <summary>Arguments split at ',' outside quotes, trimmed, quotes removed.</summary>
    static List<string> SplitArgs(string args)
    {
      List<string> list = new List<string>();
      StringBuilder cur = new StringBuilder();
      char quote = '\0';
      foreach (char c in args)
      {
        if (quote != '\0')
        {
          if (c == quote)
            quote = '\0';
          else
            cur.Append(c);
        }
        else if (c == '"' || c == '\'')
          quote = c;
        else if (c == ',')
        {
          list.Add(cur.ToString().Trim());
          cur.Length = 0;
        }
        else
          cur.Append(c);
      }
      if (cur.ToString().Trim().Length > 0 || list.Count > 0)
        list.Add(cur.ToString().Trim());
      return list;
    }

    static int ParseInt(string s)
    {
      return (int)ParseDouble(s);
    }

    static double ParseDouble(string s)
    {
      double d;
      double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
      return d;
    }

    static byte[] Text(string s)
    {
      return Encoding.ASCII.GetBytes(s);
    }

    /// <summary>A definite-length block: #, the digit count, the byte count, the bytes.</summary>
    static byte[] Block(byte[] data)
    {
      string len = data.Length.ToString(CultureInfo.InvariantCulture);
      List<byte> reply = new List<byte>(Encoding.ASCII.GetBytes("#" + len.Length + len));
      reply.AddRange(data);
      return reply.ToArray();
    }

    static byte[] Number(double d)
    {
      return Text(d.ToString("R", CultureInfo.InvariantCulture));
    }
  }
}
