using Agilent.Apa.MfgTools.MfgUtils;
using System;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Utilities
{
    /// <summary>
    /// The leveling half of the self test utilities: the Griffin source and the path attenuators
    /// are set so that a detector reads a target voltage.
    /// </summary>
    internal static partial class SelfTestUtils
    {
        /// <summary>
        /// Levels the Griffin source until the ABUS detector abusNode reads targetV. The search
        /// starts at griffinLevel and stays within -20..6; griffinLevel returns the level reached
        /// and measured the last detector reading. iterations counts the steps taken, status is the
        /// search result: 4 = source at minimum, 5 = source at maximum, without reaching the target.
        /// </summary>
        public static void AdjustRfLvlViaGriffin(string abusNode, double targetV, ref double griffinLevel, out double measured, out int iterations, out int status)
        {
            DelegateSettingObj griffinSetting = new DelegateSettingObj(setGriffinOutput, "Griffin Output Setting Object", griffinLevel, -20.0, 6.0, 1.0E-4);
            DelegateMeasObj detector = new DelegateMeasObj(() => sDut.AbusRead(abusNode, 1024, 100, 20), abusNode + " Measurement Object", 0.0, 20, 128);
            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration("Griffin Output, " + abusNode + " Offset Iteration",
                griffinSetting, detector, griffinLevel, 0.0, targetV, 1.0E-4, 0.0, 30);

            IterationRoutines.minimizeOffset(iteration, out iterations, out status);
            measured = iteration.MeasValue;
            griffinLevel = iteration.SettingValue;
            iteration.ApplySetting(griffinLevel);

            string msg = string.Format("  Griffin output set to {0}, to achieve {1} volts at {2}.", griffinLevel, measured, abusNode);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
        }

        /// <summary>
        /// Reads the AMF RF detector or the LBM RF input detector.
        /// </summary>
        private static double readRfDetector(RfDet det)
        {
            return (det == RfDet.AMFDet) ? readAmfRfDetector() : readLbmRfDetector();
        }

        /// <summary>
        /// Moves AMF AT1 (bits 4-7 of the path attenuator register) toward level at the detector:
        /// when the reading is off by more than 4 dB, half the error rounded to a 2 dB step is
        /// added, held to 0..14.
        /// </summary>
        public static void adjustAmfAT1Atten(double level, RfDet det)
        {
            double at1 = (Convert.ToUInt32(sDut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL")) & 0xF0) >> 4;
            double adjVal = 20 * Math.Log10(readRfDetector(det) / level);

            if (Math.Abs(adjVal) > 4)
            {
                adjVal = Math.Round(adjVal / 4, 0) * 2;
                at1 = Math.Min(Math.Max(at1 + adjVal, 0), 14);
                setAmfAT1Atten(at1);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, string.Format("  AMF AT1 attenuator adjusted to {0}", at1));
        }

        /// <summary>
        /// Moves the ALUM1 input attenuator AT1 (0..1.75 in 0.25 dB steps) toward level at the
        /// detector: the dB error rounded to a 0.25 dB step is added, held to 0..1.75.
        /// </summary>
        public static void adjustAlum1InputAtten(double level, RfDet det)
        {
            double at1 = (Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL")) & 0xE) / 8.0;
            double adjVal = Math.Round(4 * 20 * Math.Log10(readRfDetector(det) / level), 0) / 4;

            if (Math.Abs(adjVal) >= 0.25)
            {
                at1 = Math.Min(Math.Max(at1 + adjVal, 0), 1.75);
                SetAlum1At1(at1);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, string.Format("  ALUM1 input attenuator AT1 adjusted to {0}", at1));
        }

        /// <summary>
        /// Sets ALUM2 AT2 to at2, then moves it toward level at the detector: when the reading is
        /// off by more than 4 dB, half the error rounded to a 2 dB step is added, held to 0..14.
        /// </summary>
        public static void adjustAlum2OutputLevel(double at2, double level, RfDet det)
        {
            SetAlum2At2(at2);
            MiscUtils.sleep(10);
            double adjVal = 20 * Math.Log10(readRfDetector(det) / level);

            if (Math.Abs(adjVal) > 4)
            {
                adjVal = Math.Round(adjVal / 4, 0) * 2;
                at2 = Math.Min(Math.Max(at2 + adjVal, 0), 14);
                SetAlum2At2(at2);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, string.Format("  ALUM2 AT2 attenuator adjusted to {0}", at2));
        }
    }
}
