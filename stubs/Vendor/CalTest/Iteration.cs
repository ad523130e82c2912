// Stand-in for the vendor manufacturing utilities' iteration helpers (Agilent.Apa.MfgTools.MfgUtils):
// settings and measurements wrapped as objects, the offset-minimising search and the min/max search
// object. Written from their callers in the parts.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    using Math = System.Math;

    public delegate void SettingDelegate(double value);
    public delegate double MeasDelegate();
    /// <summary>Reads an ABUS node, in the form of the DUT drivers' AbusRead.</summary>
    public delegate double AbusMeasDelegate(string abusNode, int numSamples, double period_Usec, double delay_ms);

    /// <summary>
    /// A setting that can be applied: values are kept inside Minimum..Maximum and on the StepSize grid
    /// counted from Minimum (a step of 0 leaves them continuous).
    /// </summary>
    public abstract class Setting
    {
        protected Setting(string name, double initialValue, double minimum, double maximum, double stepSize)
        {
            Name = name;
            Minimum = minimum;
            Maximum = maximum;
            StepSize = stepSize;
            Value = Quantize(initialValue);
        }

        public string Name { get; private set; }
        public double Minimum { get; private set; }
        public double Maximum { get; private set; }
        public double StepSize { get; private set; }
        /// <summary>The value last applied (or the initial one).</summary>
        public double Value { get; private set; }

        public double Quantize(double value)
        {
            value = Math.Max(Minimum, Math.Min(Maximum, value));
            if (StepSize > 0)
                value = Math.Min(Maximum, Minimum + Math.Round((value - Minimum) / StepSize) * StepSize);
            return value;
        }

        /// <summary>Applies the value (quantized) and returns what was applied.</summary>
        public double Apply(double value)
        {
            Value = Quantize(value);
            Write(Value);
            return Value;
        }

        protected abstract void Write(double value);
    }

    /// <summary>A measurement: waits its settling time, then reads.</summary>
    public abstract class Meas
    {
        protected Meas(string name, double settleTime_ms)
        {
            Name = name;
            SettleTime_ms = settleTime_ms;
        }

        public string Name { get; private set; }
        public double SettleTime_ms { get; private set; }
        public double Value { get; private set; }

        public double Measure()
        {
            if (SettleTime_ms > 0)
                Thread.Sleep((int)SettleTime_ms);
            Value = Read();
            return Value;
        }

        protected abstract double Read();
    }

    public class DelegateSettingObj : Setting
    {
        private readonly SettingDelegate mWrite;

        public DelegateSettingObj(SettingDelegate write, string name, double initialValue, double minimum, double maximum, double stepSize)
            : base(name, initialValue, minimum, maximum, stepSize)
        {
            mWrite = write;
        }

        protected override void Write(double value)
        {
            mWrite(value);
        }
    }

    /// <summary>A DAC setting: whole codes from minimum to maximum.</summary>
    public class DelegateDacSettingObj : DelegateSettingObj
    {
        public DelegateDacSettingObj(SettingDelegate write, string name, double initialValue, double minimum, double maximum)
            : base(write, name, initialValue, minimum, maximum, 1)
        {
        }
    }

    /// <summary>A measurement through a delegate; samples and period describe the reading it makes.</summary>
    public class DelegateMeasObj : Meas
    {
        private readonly MeasDelegate mRead;

        public DelegateMeasObj(MeasDelegate read, string name, double settleTime_ms, int numSamples, int period_Usec)
            : base(name, settleTime_ms)
        {
            mRead = read;
            NumSamples = numSamples;
            Period_Usec = period_Usec;
        }

        public int NumSamples { get; private set; }
        public int Period_Usec { get; private set; }

        protected override double Read()
        {
            return mRead();
        }
    }

    /// <summary>An ABUS node read: numSamples readings period_Usec apart, delay_ms after selecting it.</summary>
    public class DelegateAbusMeasObj : Meas
    {
        private readonly AbusMeasDelegate mRead;

        public DelegateAbusMeasObj(AbusMeasDelegate read, string name, string abusNode, int numSamples, double period_Usec, double delay_ms)
            : base(name, 0)
        {
            mRead = read;
            AbusNode = abusNode;
            NumSamples = numSamples;
            Period_Usec = period_Usec;
            Delay_ms = delay_ms;
        }

        public string AbusNode { get; private set; }
        public int NumSamples { get; private set; }
        public double Period_Usec { get; private set; }
        public double Delay_ms { get; private set; }

        protected override double Read()
        {
            return mRead(AbusNode, NumSamples, Period_Usec, Delay_ms);
        }
    }

    /// <summary>
    /// A search for the setting whose measurement is nearest the target: the measurement's offset
    /// (measured minus target minus targetOffset) is driven toward zero within the tolerance, in at
    /// most maxIterations measurements. After the search SettingValue and MeasValue hold the best
    /// pair found.
    /// </summary>
    public class MinimizeOffsetIteration
    {
        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double startSetting, double targetOffset,
                                       double target, double tolerance, double settleTime_ms, int maxIterations)
        {
            Name = name;
            Setting = setting;
            Measurement = meas;
            StartSetting = startSetting;
            TargetOffset = targetOffset;
            Target = target;
            Tolerance = tolerance;
            SettleTime_ms = settleTime_ms;
            MaxIterations = maxIterations;
            SettingValue = setting.Quantize(startSetting);
            MeasValue = double.NaN;
        }

        public string Name { get; private set; }
        public Setting Setting { get; private set; }
        public Meas Measurement { get; private set; }
        public double StartSetting { get; private set; }
        public double TargetOffset { get; private set; }
        public double Target { get; private set; }
        public double Tolerance { get; private set; }
        public double SettleTime_ms { get; private set; }
        public int MaxIterations { get; private set; }

        public double SettingValue { get; set; }
        public double MeasValue { get; set; }

        /// <summary>Measured minus the aim.</summary>
        public double Offset(double measured)
        {
            return measured - (Target + TargetOffset);
        }

        public void ApplySetting(double value)
        {
            SettingValue = Setting.Apply(value);
        }

        /// <summary>Applies the setting, waits and measures.</summary>
        public double MakeMeas(double setting)
        {
            ApplySetting(setting);
            if (SettleTime_ms > 0)
                Thread.Sleep((int)SettleTime_ms);
            MeasValue = Measurement.Measure();
            return MeasValue;
        }
    }

    public static class IterationRoutines
    {
        /// <summary>Reached the tolerance.</summary>
        public const int Converged = 0;
        /// <summary>No setting on the step grid comes nearer (the best one is kept).</summary>
        public const int Resolution = 1;
        /// <summary>The aim needs a setting below the minimum.</summary>
        public const int AtMinimum = 2;
        /// <summary>The aim needs a setting above the maximum.</summary>
        public const int AtMaximum = 3;
        /// <summary>Ran out of iterations.</summary>
        public const int MaxIterations = 4;

        /// <summary>
        /// Secant search of the setting (assumed monotonic near the aim) from the start setting; where
        /// no slope is known yet, or the response is flat, it steps along the grid. Ends with the best
        /// pair found applied and stored in the iteration.
        /// </summary>
        public static void minimizeOffset(MinimizeOffsetIteration iteration, out int numIterations, out int exitCondition)
        {
            Setting setting = iteration.Setting;
            double step = setting.StepSize > 0 ? setting.StepSize : (setting.Maximum - setting.Minimum) / 100.0;
            HashSet<double> tried = new HashSet<double>();

            double s = setting.Quantize(iteration.StartSetting);
            double e = iteration.Offset(iteration.MakeMeas(s));
            double prevS = double.NaN, prevE = double.NaN;
            double bestS = s, bestE = e;
            tried.Add(s);
            numIterations = 1;

            while (true)
            {
                if (Math.Abs(bestE) <= iteration.Tolerance)
                {
                    exitCondition = Converged;
                    break;
                }
                if (numIterations >= iteration.MaxIterations)
                {
                    exitCondition = MaxIterations;
                    break;
                }

                double slope = (!double.IsNaN(prevS) && e != prevE) ? (e - prevE) / (s - prevS) : double.NaN;
                double direction, next;
                if (double.IsNaN(slope))
                {
                    // No slope yet: probe one step up (down at the top); flat: keep going the same way.
                    direction = double.IsNaN(prevS) ? (s + step > setting.Maximum ? -1 : 1) : Math.Sign(s - prevS);
                    next = setting.Quantize(s + direction * step);
                }
                else
                {
                    double wanted = s - e / slope;
                    direction = Math.Sign(wanted - s);
                    next = setting.Quantize(wanted);
                    if (next == s)
                    {
                        // The aim lies within a step: look at the grid neighbour on its side.
                        next = setting.Quantize(s + direction * step);
                        if (next == s)
                        {
                            exitCondition = direction < 0 ? AtMinimum : direction > 0 ? AtMaximum : Resolution;
                            break;
                        }
                    }
                }

                if (tried.Contains(next))
                {
                    // Nothing new on the grid that way: the untried neighbour of the best point, if any.
                    double toward = double.IsNaN(slope) ? direction : -Math.Sign(bestE / slope);
                    next = setting.Quantize(bestS + toward * step);
                    if (tried.Contains(next))
                    {
                        exitCondition = next <= setting.Minimum && toward < 0 ? AtMinimum
                                      : next >= setting.Maximum && toward > 0 ? AtMaximum : Resolution;
                        break;
                    }
                }

                prevS = s;
                prevE = e;
                s = next;
                e = iteration.Offset(iteration.MakeMeas(s));
                tried.Add(s);
                numIterations++;
                if (Math.Abs(e) < Math.Abs(bestE) || double.IsNaN(bestE))
                {
                    bestS = s;
                    bestE = e;
                }
            }

            if (s != bestS)
                iteration.ApplySetting(bestS);
            iteration.SettingValue = bestS;
            iteration.MeasValue = bestE + iteration.Target + iteration.TargetOffset;
        }
    }

    /// <summary>
    /// Holds a setting and its measurement for a search of the setting range (e.g. the bounds where a
    /// detector reads above a threshold). The limits start as the setting's range.
    /// </summary>
    public class FindMinMaxIteration
    {
        private readonly Setting mSetting;
        private readonly Meas mMeas;

        public FindMinMaxIteration(string name, Setting setting, Meas meas)
        {
            Name = name;
            mSetting = setting;
            mMeas = meas;
            SettingValue = setting.Value;
            SettingLowerLimit = setting.Minimum;
            SettingUpperLimit = setting.Maximum;
            MeasValue = double.NaN;
        }

        public string Name { get; private set; }
        public double SettingValue { get; set; }
        public double MeasValue { get; private set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }

        /// <summary>Applies the value (the setting keeps what it writes in range); SettingValue is the value asked.</summary>
        public void ApplySetting(double value)
        {
            mSetting.Apply(value);
            SettingValue = value;
        }

        public double MakeMeas()
        {
            MeasValue = mMeas.Measure();
            return MeasValue;
        }
    }
}
