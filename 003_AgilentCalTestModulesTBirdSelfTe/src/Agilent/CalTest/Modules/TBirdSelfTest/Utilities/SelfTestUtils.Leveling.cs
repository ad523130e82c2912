using System;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Utilities
{
    static partial class SelfTestUtils
    {
        #region Constants
        /// <summary>Verbosity of the plain progress lines (blank lines between conditions).</summary>
        public const LogVerbosityEnum LogLevel = LogVerbosityEnum.NORMAL;

        /// <summary>Abus samples averaged for a flat (unmodulated) RF detector reading.</summary>
        public const int FLAT_RF_DATA = 1024;
        /// <summary>Abus sample period in microseconds.</summary>
        public const double ABUS_TIMEOUT = 20.0;
        /// <summary>Settling delay in ms when no mux or switch changed before the read.</summary>
        public const double NO_MUX = 0.0;

        /// <summary>A datum that has not been measured yet.</summary>
        public const double MissingValue = -99999;

        /// <summary>M20X input attenuator value that engages the through path (0 dB).</summary>
        public const int Engage_Per0313_17 = 0;
        /// <summary>M20X 3-bit step attenuator settings.</summary>
        public const int USE_MINIMUM_ATTENUATION = 0;
        public const int USE_MAXIMUM_ATTENUATION = 7;

        /// <summary>
        /// Leveling status: 0 leveled, 1 the level stays below the target with the control at its
        /// maximum signal, 2 the level stays above the target with the control at its minimum.
        /// </summary>
        public const int LEVEL_OK = 0;
        public const int LEVEL_TOO_LOW = 1;
        public const int LEVEL_TOO_HIGH = 2;

        /// <summary>A detector level within 2 % of its target counts as leveled.</summary>
        private const double LEVEL_TOLERANCE = 0.02;
        private const int DAC_LEVEL_MAX = 0xFFFF;
        private const int M20X_ATTN_MAX = 7;
        /// <summary>100 MHz VCO detector voltage above which the tank oscillates.</summary>
        private const double MUAT_OSC_THRESHOLD = 0.5;
        #endregion

        #region Leveling
        //
        // Levels the 20x multiplier input: the Griffin DAC level is searched until the detector
        // on abusNode reads the target magnitude (the detectors read negative volts).
        //
        static public void Adjust20MultInputLvl(double target, string abusNode, out double dacLevel, out double level, out int status, out int steps)
        {
            LevelByDac("20 MULTIPLIER INPUT LEVEL ITERATION (" + abusNode + ")", target,
                       () => sDut.AbusRead(abusNode, FLAT_RF_DATA, ABUS_TIMEOUT, 10),
                       out dacLevel, out level, out status, out steps);
        }
        //
        // Levels one doubler stage of the 20x multiplier: the 3-bit attenuator attnLatch before
        // the stage is stepped until the detector detNode is nearest the target magnitude.
        //
        static public void Adjust20MultiplierLevel(double target, string detNode, string attnLatch, string stageName, out double attnSetting, out double level, out int status, out int steps)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "  " + stageName);
            double goal = Math.Abs(target);
            int atten = (int)MiscUtils.clip(sDut.LatchRead(attnLatch), 0, M20X_ATTN_MAX);
            level = ReadAtAtten(detNode, attnLatch, atten);
            // More attenuation lowers the detected level.
            int dir = Math.Abs(level) > goal ? 1 : -1;
            int bestAtten = atten;
            double bestErr = Math.Abs(Math.Abs(level) - goal);
            bool bracketed = bestErr <= goal * LEVEL_TOLERANCE;
            steps = 0;

            while (!bracketed && atten + dir >= 0 && atten + dir <= M20X_ATTN_MAX)
            {
                atten += dir;
                steps++;
                level = ReadAtAtten(detNode, attnLatch, atten);
                double err = Math.Abs(Math.Abs(level) - goal);
                if (err < bestErr)
                {
                    bestErr = err;
                    bestAtten = atten;
                }
                // The target lies between the last two settings once the level crosses it.
                if ((Math.Abs(level) > goal ? 1 : -1) != dir || err <= goal * LEVEL_TOLERANCE)
                    bracketed = true;
            }

            if (atten != bestAtten)
                level = ReadAtAtten(detNode, attnLatch, bestAtten);
            attnSetting = bestAtten;
            if (bracketed)
                status = LEVEL_OK;
            else
                status = Math.Abs(level) < goal ? LEVEL_TOO_LOW : LEVEL_TOO_HIGH;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE,
                String.Format("  {0} = {1}   {2} = {3}   status {4}", attnLatch, attnSetting, detNode, level, status));
        }
        //
        // Levels the low-band output, read on the low-band detector, with the Griffin DAC level.
        //
        static public void AdjustLowBandOutputLvl(double target, out double dacLevel, out double level, out int status, out int steps)
        {
            LevelByDac("LOW-BAND OUTPUT LEVEL ITERATION", target, () => ReadDetectorVoltage(DetectorBand.Low),
                       out dacLevel, out level, out status, out steps);
        }
        //
        // Levels the low-band path as seen by the high-band detector (AMF low-band path test).
        //
        static public void AdjustLowBandOutputLvlHbd(double target, out double dacLevel, out double level, out int status, out int steps)
        {
            LevelByDac("LOW-BAND OUTPUT LEVEL ITERATION (HBD)", target, () => ReadDetectorVoltage(DetectorBand.High),
                       out dacLevel, out level, out status, out steps);
        }
        //
        // Levels a low-band module input detector (abusNode) with the Griffin DAC level.
        //
        static public void AdjustLowBandInputLvl(double target, string abusNode, out double dacLevel, out double level, out int status, out int steps)
        {
            LevelByDac("LOW-BAND INPUT LEVEL ITERATION (" + abusNode + ")", target,
                       () => sDut.AbusRead(abusNode, FLAT_RF_DATA, ABUS_TIMEOUT, 10),
                       out dacLevel, out level, out status, out steps);
        }
        //
        // Levels the mod filter output, read on the AMF RF detector, with the Griffin DAC level.
        //
        static public void AdjustAmfOutputLvl(double target, out double dacLevel, out double level, out int status, out int steps)
        {
            LevelByDac("AMF OUTPUT LEVEL ITERATION", target, () => sDut.AbusRead("AMF: RF_DET", FLAT_RF_DATA, ABUS_TIMEOUT, 10),
                       out dacLevel, out level, out status, out steps);
        }

        static private double ReadAtAtten(string detNode, string attnLatch, int atten)
        {
            sDut.LatchWrite(attnLatch, atten);
            MiscUtils.sleep(50);            // relay attenuator settling
            return sDut.AbusRead(detNode, FLAT_RF_DATA, ABUS_TIMEOUT, 10);
        }

        //
        // Binary search of the Griffin modulator level (DAC: V6_FW_MOD_LEVEL, 0..65535) until the
        // detector magnitude is within LEVEL_TOLERANCE of the target magnitude. The modulator band
        // already set by the caller is kept.
        //
        static private void LevelByDac(string iterName, double target, Func<double> measure,
                                       out double dacLevel, out double level, out int status, out int steps)
        {
            double goal = Math.Abs(target);
            int lo = 0;
            int hi = DAC_LEVEL_MAX;
            int dac = 0;
            level = 0;
            steps = 0;
            status = LEVEL_TOO_LOW;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "  " + iterName);
            while (lo <= hi)
            {
                dac = (lo + hi) / 2;
                sDut.LatchWrite("DAC: V6_FW_MOD_LEVEL", dac);
                sDut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
                MiscUtils.sleep(10);
                level = measure();
                steps++;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("   DAC LEVEL = {0,5}     DET = {1}", dac, level));

                if (Math.Abs(Math.Abs(level) - goal) <= goal * LEVEL_TOLERANCE)
                {
                    status = LEVEL_OK;
                    break;
                }
                if (Math.Abs(level) < goal)
                {
                    status = LEVEL_TOO_LOW;
                    lo = dac + 1;
                }
                else
                {
                    status = LEVEL_TOO_HIGH;
                    hi = dac - 1;
                }
            }
            dacLevel = dac;
            if (status != LEVEL_OK)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL,
                    String.Format("Error!  {0}: level {1} did not reach target {2}.", iterName, level, target));
        }
        #endregion

        #region Ref
        //
        // 100 MHz VCO tank trim: finds the tank trim pot range over which the VCO oscillates and
        // settles in its middle. optDac is that setting (-1 or -2 when no oscillation was found)
        // and abus the VCXO detector voltage there.
        //
        static public bool CalMuatTankTrim(out int optDac, out double abus)
        {
            FindMinMaxIteration tankTrim = new FindMinMaxIteration(
                "100 MHz VCO Tank Trim Iteration",
                new DelegateDacSettingObj(setting => sDut.LatchWrite("REF: MUAT_TANK_TRIM_POT", setting), "REF: MUAT_TANK_TRIM_POT", 0, 0, 255),
                new DelegateAbusMeasObj(sDut.AbusRead, "REF: 100MHZ_VCXO_DET", "REF: 100MHZ_VCXO_DET", 0x400, 20.0, 0.0));

            bool found = FindOscillationBounds(tankTrim, MUAT_OSC_THRESHOLD);
            optDac = (int)tankTrim.SettingValue;
            abus = tankTrim.MeasValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("Tank trim setting {0}, VCXO detector {1} V", optDac, abus));
            return found;
        }
        #endregion

        #region Acl
        //
        // Sister of FindAclPretuneByPfd: sets the ACL up for freq, pretunes the VCO to the PFD flip
        // (fpdac is the start and returns the pretune found) and reads the pretune tuning voltage
        // there.
        //
        static public bool FindAclPretuneByVtune(double freq, ref double fpdac, out double vtune)
        {
            int pfdPolarity;
            ConfigureAcl(freq, out pfdPolarity);
            bool bVal = FindAclPretuneByPfd(ref fpdac);
            vtune = sDut.AbusRead("ACL: VCO_PRETUNE", 256, 20.0, 10.0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("   {0} MHz: FPDAC = {1,5}     VTUNE = {2}", freq / 1e6, fpdac, vtune));
            return bVal;
        }
        #endregion
    }
}
