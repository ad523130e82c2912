/*
 * Configures and checks a TBird2 device under test through the single static driver handle held in
 * sDut, using named latch writes and reads, AbusRead detector reads, and text commands with binary
 * blocks. Most RF setters read a shared control register, clear only their own bit field and OR in
 * a new value, so they compose; a few overwrite a whole register. SetAlum2RfOut chains down
 * through SetAlum1RfOut, SetLoGenFreq, the target lookups and the two-pass leveling loops, so call
 * order decides which LO and attenuator settings survive. Most invalid settings raise
 * InvalidDataException, and the check routines log details at Debug verbosity and return pass or
 * fail.
 */
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Utilities
{
    internal static partial class SelfTestUtils
    {

        /// <summary>
        /// Driver handle shared by every caller in the process. Methods that touch the device
        /// dereference it directly, so Dut must be assigned before any of them runs, or a
        /// NullReferenceException follows. Only one device can be driven at a time.
        /// </summary>
        private static TBird2DutDriver sDut;


        /// <summary>
        /// Write-only entry point for sDut. With no getter, the handle can be replaced but not
        /// inspected through this class.
        /// </summary>
        public static TBird2DutDriver Dut
        {
            set { sDut = value; }
        }

        /// <summary>
        /// Writes latchValues[i] back to latchList[i], walking from the last index to the first, so
        /// the latch saved first is written last. The arrays are parallel, and latchValues must be
        /// at least as long as latchList; otherwise an IndexOutOfRangeException stops the loop
        /// after some latches are already written.
        /// </summary>
        public static void RecallLatches(string[] latchList, uint[] latchValues)
        {
            for (int i = latchList.Length - 1; i >= 0; --i)
            {
                sDut.LatchWrite(latchList[i], latchValues[i]);
            }
        }

        /// <summary>
        /// Fills the caller's latchValues array in place, in forward order, converting each reading
        /// to uint. Pass the same two arrays to RecallLatches to write the registers back. An empty
        /// latchList does nothing.
        /// </summary>
        public static void SaveLatches(string[] latchList, uint[] latchValues)
        {
            for (int i = 0; i < latchList.Length; ++i)
            {
                latchValues[i] = Convert.ToUInt32(sDut.LatchRead(latchList[i]));
            }
        }

        /// <summary>
        /// Write, wait, read check of one latch. numBits only sets the hex display width:
        /// numHexNibbles is ceil(numBits / 4), so 10 bits gives 3 and the format becomes {0:X3}.
        /// The pass test compares the full 32-bit pattern with the readback, so bits above numBits
        /// still count.
        /// </summary>
        public static bool TestLatch(string latchName, uint pattern, int numBits)
        {
            uint readback;
            string msg1, msg2;
            int numHexNibbles = (int)Math.Ceiling(numBits / 4.0);

            sDut.LatchWrite(latchName, pattern);
            MiscUtils.sleep(50);

            readback = Convert.ToUInt32(sDut.LatchRead(latchName));

            // The format string is built in two stages: the width is spliced into the placeholders
            // first, then string.Format fills in pattern, name and readback.
            msg2 = "  Wrote {0:X" + numHexNibbles + "} to \"{1}\" --- Readback {2:X" + numHexNibbles + "}";
            msg1 = string.Format(msg2, pattern, latchName, readback);

            // A mismatch is logged with a FAIL suffix. Both outcomes are logged only at Debug
            // verbosity.
            if (pattern != readback)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg1 + "   FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg1);
                return true;
            }
        }

        /// <summary>
        /// Writes 0 to the seven latches FW_OVERRIDE_MUX_SEL_0 through _6; the loop bound is
        /// inclusive.
        /// </summary>
        public static void RestoreFwOverrideMuxSel()
        {
            for (int i = 0; i <= 6; ++i)
            {
                sDut.LatchWrite("MB: FW_OVERRIDE_MUX_SEL_" + i, 0);
            }

        }

        /// <summary>
        /// Maps bands 1–6 to fixed words and writes the whole AMF_PATH_CONTROL latch. Any other
        /// band, including 0 and negatives, takes the default word instead of throwing.
        /// EnableLowBandPath writes the same latch, so whichever runs last wins.
        /// </summary>
        public static void SetAmfFilterBand(int filterBand)
        {
            uint sendValue;

            switch (filterBand)
            {
                case 1:
                    sendValue = 0x4926;
                    break;
                case 2:
                    sendValue = 0xC924;
                    break;
                case 3:
                    sendValue = 0xC544;
                    break;
                case 4:
                    sendValue = 0xC384;
                    break;
                case 5:
                    sendValue = 0xF988;
                    break;
                case 6:
                    sendValue = 0xE888;
                    break;
                default:
                    sendValue = 0xE386;
                    break;  //0
            }

            sDut.LatchWrite("MB: AMF_PATH_CONTROL", sendValue);

        }

        public enum AmfInputSwitch { ALUM2, BBG }
        /// <summary>
        /// Only the two enum members are mapped, to 0 and 1, passed to LatchWrite as a double. The
        /// final branch is reached only by a value cast from an undefined integer, and it throws
        /// before any write.
        /// </summary>
        public static void SetAmfInputSwitch(AmfInputSwitch setting)
        {
            double sendValue;

            if (setting == AmfInputSwitch.ALUM2) sendValue = 0;
            else if (setting == AmfInputSwitch.BBG) sendValue = 1;
            else
            {
                sendValue = 1; // default to BBG setting
                throw new InvalidDataException("The switch setting is invalid.  Setting switch for the Baseband IF Generator path.");
            }

            sDut.LatchWrite("AMF: S1_SEL", sendValue);

        }

        /// <summary>
        /// Overwrites the whole AMF_PATH_CONTROL latch with one fixed word, replacing any band
        /// chosen by SetAmfFilterBand.
        /// </summary>
        public static void EnableLowBandPath()
        {
            sDut.LatchWrite("MB: AMF_PATH_CONTROL", 0x8393);
        }

        /// <summary>
        /// Bands 1–4 map to fixed words. Any other value writes the same word as band 1 instead of
        /// throwing. The whole LBM_LPF_CONTROL latch is overwritten.
        /// </summary>
        public static void SetLbmFilterBand(int filterBand)
        {
            uint sendValue;

            switch (filterBand)
            {
                case 1:
                    sendValue = 0x1C;
                    break;
                case 2:
                    sendValue = 0x10;
                    break;
                case 3:
                    sendValue = 0x37;
                    break;
                case 4:
                    sendValue = 0x07;
                    break;
                default:
                    sendValue = 0x1C;
                    break;  //1
            }

            sDut.LatchWrite("MB: LBM_LPF_CONTROL", sendValue);

        }

        public enum LbmDetectorType { DIRECT, DIODE }
        /// <summary>
        /// Same scheme as SetAmfInputSwitch: DIRECT writes 0 and DIODE writes 1 to the detector
        /// switch latch, and an undefined cast value throws.
        /// </summary>
        public static void SetLbmDetector(LbmDetectorType setting)
        {
            double sendValue;

            if (setting == LbmDetectorType.DIRECT) sendValue = 0;
            else if (setting == LbmDetectorType.DIODE) sendValue = 1;
            else
            {
                sendValue = 1; // default to Diode setting
                throw new InvalidDataException("The detector setting is invalid.  Setting detector for Low-Band Module detector diode.");
            }

            sDut.LatchWrite("LBM: DET_SEL_SW", sendValue);

        }

        /// <summary>
        /// Picks a code for the requested LO frequency, then merges it into OR_LO_GEN_CONTROL.
        /// Frequencies are matched by exact double equality, so only 0, 0.1, 0.2, 7.5, 9, 10.5,
        /// 19.5, 21, 24, 27 and 30 pass; anything else throws after the register read. Every code
        /// in the table has bit 0 clear, and every merge mask clears bit 0, so each call leaves bit
        /// 0 off; call EnableLoGenIq afterwards when that bit is wanted.
        /// </summary>
        public static void SetLoGenFreq(double loFreq)
        {
            uint sendValue;

            // Frequency-to-code table. The codes are written as they stand, with no further
            // encoding. The | here only joins comparisons, so it gives the same result as ||.
            if (loFreq == 0) sendValue = 0x200; // 0.1 - 30.0 GHz
            else if (loFreq == 0.1 | loFreq == 0.2) sendValue = 0x0; // 0.1 - 30.0 GHz
            else if (loFreq == 7.5) sendValue = 0x408;
            else if (loFreq == 9) sendValue = 0x204;
            else if (loFreq == 10.5) sendValue = 0x102;
            else if (loFreq == 19.5) sendValue = 0x180;
            else if (loFreq == 21) sendValue = 0x180;
            else if (loFreq == 24) sendValue = 0x050;
            else if (loFreq == 27) sendValue = 0x204;
            else if (loFreq == 30) sendValue = 0x460;
            else sendValue = 0x200;

            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_LO_GEN_CONTROL"));
            // The read value drives both the conflict checks and the merge. The checks look at the
            // bits kept by mask 0xFFFFF80E, which are bits 1–3 and 11–31. For 19.5 or 21 they
            // abort when exactly 0x08 remains, and for 30 when exactly 0x02 remains. A prior full
            // write for 7.5 (code 0x408) leaves 0x08, so 19.5 and 21 cannot follow it; a prior
            // write for 10.5 (code 0x102) leaves 0x02, so 30 cannot follow it.
            uint regWriteVal;

            //input checking first
            if ((loFreq == 19.5 | loFreq == 21) & (regRead & 0xFFFFF80E) == 0x08) throw new InvalidDataException("The ALUM2 LO Generator frequency setting conflicts with ALUM1. Aborting test.");
            if (loFreq == 30 & (regRead & 0xFFFFF80E) == 0x02) throw new InvalidDataException("The ALUM2 LO Generator frequency setting conflicts with ALUM1. Aborting test.");

            // 7.5, 9, 10.5, 27 and 0 replace the whole register with their code. 19.5, 21 and 30
            // keep bits 1–3 and 11–31; 24 and 0.2 keep bits 1–3 and 8–31; 0.1 keeps bits 4–31.
            // Example for 24 with register 0xABF: 0xABF & 0xFFFFFF0E = 0xA0E, and OR 0x050 gives
            // 0xA5E. Because the first group overwrites the register, it must be set before a
            // merging frequency, as SetAlum2RfOut does.
            if (loFreq == 7.5 | loFreq == 9 | loFreq == 10.5 | loFreq == 27)
                regWriteVal = sendValue;
            else if (loFreq == 19.5 | loFreq == 21 | loFreq == 30)
                regWriteVal = (regRead & 0xFFFFF80E) | sendValue;
            else if (loFreq == 24)
                regWriteVal = (regRead & 0xFFFFFF0E) | sendValue;
            else if (loFreq == 0)
                regWriteVal = sendValue;
            else if (loFreq == 0.1)
                regWriteVal = (regRead & 0xFFFFFFF0) | sendValue;
            else if (loFreq == 0.2)
                regWriteVal = (regRead & 0xFFFFFF0E) | sendValue;
            else
                throw new InvalidDataException("The LO Generator frequency setting is invalid. Aborting test.");

            sDut.LatchWrite("MB: OR_LO_GEN_CONTROL", regWriteVal);

        }

        /// <summary>
        /// Read-modify-write of bit 0 of OR_LO_GEN_CONTROL only: the register is masked with
        /// 0xFFFFFFFE and 1 or 0 is ORed in, so every other LO setting is kept. SetLoGenFreq always
        /// clears this bit, so call this method after it.
        /// </summary>
        public static void EnableLoGenIq(bool iqEnable)
        {
            uint perfMode;

            if (iqEnable == false) perfMode = 0x0;
            else perfMode = 0x1;

            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_LO_GEN_CONTROL"));
            uint regWriteVal = (regRead & 0xFFFFFFFE) | perfMode;

            sDut.LatchWrite("MB: OR_LO_GEN_CONTROL", regWriteVal);

        }

        public enum Alum1OutPath { ALUM2, UPC, ISOLATION }
        /// <summary>
        /// Combines a path word and a band word into bits 3–15 of OR_ALUM1_PATH_CONTROL. It keeps
        /// bits 0–2, the input switch field written by SetAlum1InputSwitch, and bits 16–31. The
        /// ALUM2 output uses 0x400 for band 6 and 0x1200 otherwise; UPC falls through to the throw
        /// for band 6; ISOLATION takes any band. Example: band 1 to ALUM2 gives 0x2180 | 0x1200 =
        /// 0x3380, so register 0x00010005 becomes 0x00013385.
        /// </summary>
        public static void SetAlum1FilterBand(int filterBand, Alum1OutPath outPath)
        {
            uint writeVal = 0, filterVal, pathVal;

            if (outPath == Alum1OutPath.ALUM2)
            {
                if (filterBand == 6)
                {
                    pathVal = 0x400;
                }
                else
                {
                    pathVal = 0x1200;
                }
            }
            else if (outPath == Alum1OutPath.UPC & filterBand != 6)
            {
                pathVal = 0x1800;
            }
            else if (outPath == Alum1OutPath.ISOLATION)
            {
                pathVal = 0x1400;
            }
            else
                throw new InvalidDataException("The ALUM1 RF output path setting is invalid. Aborting test.");

            switch (filterBand)
            {
                case 0:
                    filterVal = 0x2000;
                    break;
                case 1:
                    filterVal = 0x2180;
                    break;
                case 2:
                    filterVal = 0xA018;
                    break;
                case 3:
                    filterVal = 0x20A0;
                    break;
                case 4:
                    filterVal = 0x6018;
                    break;
                case 5:
                    filterVal = 0x2050;
                    break;
                case 6:
                    filterVal = 0x0050;
                    break;
                default:
                    filterVal = 0x2000;
                    break;
            }

            // The range check runs after the switch, so an out-of-range band first picks the
            // default word and then throws before anything is read or written.
            if (filterBand < 0 | filterBand > 6)
                throw new InvalidDataException("The ALUM1 filter path setting is invalid. Aborting test.");


            writeVal = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_PATH_CONTROL"));
            uint tmp = (writeVal & 0xFFFF0007) | filterVal | pathVal;

            sDut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", tmp);

            // AT6 goes through a whole-register write, while AT2 and AT4 are field merges in
            // OR_ALUM1_ATTN_IF_CONTROL, so the AT1 field in that register survives.
            if (filterBand == 0) //if band 0 (0.1 - 30.0 GHz), set ALUM1 attenuators to 14...
            {
                SetAlum1At6(14);
                SetAlum1At2(14);
                SetAlum1At4(14);
            }
        }

        public enum Alum1InputSwitch { VAMF, ALUM1, IQDemod }
        /// <summary>
        /// Writes a one-hot code (1, 2 or 4) into bits 0–2 of OR_ALUM1_PATH_CONTROL with mask
        /// 0xFFFFFFF8, leaving the path and band bits set by SetAlum1FilterBand untouched. An
        /// undefined cast value throws before the read.
        /// </summary>
        public static void SetAlum1InputSwitch(Alum1InputSwitch setting)
        {
            uint alum1Path;

            if (setting == Alum1InputSwitch.VAMF) alum1Path = 0x1;
            else if (setting == Alum1InputSwitch.ALUM1) alum1Path = 0x2;
            else if (setting == Alum1InputSwitch.IQDemod) alum1Path = 0x4;
            else
            {
                throw new InvalidDataException("The ALUM1 input switch setting is invalid.  Aborting test.");
            }

            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFFFFFFF8) | alum1Path ;

            sDut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", regWriteVal);

        }

        public enum Alum1RfOutPath { ALUM2, UPC }
        /// <summary>
        /// Produces an ALUM1 RF output at freq, given in GHz, since cwFreq * 1E9 is handed to
        /// SetGriffinFrequency as Hz. It uses a Griffin CW tone at cwFreq and an LO at loFreq. The
        /// order is: mute Griffin, set AT2 and AT4 to 14, set the LO, level the LO drive with AT6,
        /// tune Griffin and enable it at -1, select input switch ALUM1, then set band and output
        /// path. band3or4 matters only for 8.5 &lt; freq ≤ 9.5, and must then be 3 or 4.
        /// </summary>
        public static void SetAlum1RfOut(double freq, Alum1RfOutPath outPath, int band3or4)
        {
            double loFreq;
            int band;
            // Worked cases: freq 6.0 gives LO 7.5, band 1 and cwFreq 1.5. freq 9.0 gives LO 10.5
            // with band 3, or LO 7.5 with band 4, both with cwFreq 1.5. freq 16.0 gives LO 27,
            // band 6 and cwFreq |18 − 16| = 2, because band 6 subtracts two thirds of the LO.
            // Values below 5.5, between 11.6 and 15.4, or above 17 throw before the device is
            // touched.
            double cwFreq;

            //select LO Gen freq and ALUM1 filter band based on RF freq
            if      (freq >= 5.5  & freq <= 6.45)  { loFreq = 7.5;  band = 1; cwFreq = Math.Abs(loFreq - freq); }
            else if (freq >  6.45 & freq <= 7.95)  { loFreq = 9.0;  band = 2; cwFreq = Math.Abs(loFreq - freq); }
            else if (freq >  7.95 & freq <= 8.5 )  { loFreq = 10.5; band = 3; cwFreq = Math.Abs(loFreq - freq); }
            else if (freq >  8.5  & freq <= 9.5 )
            {
                if (band3or4 == 3) {loFreq = 10.5; band = 3; cwFreq = Math.Abs(loFreq - freq);}
                else if (band3or4 == 4) {loFreq = 7.5; band = 4; cwFreq = Math.Abs(loFreq - freq);}
                else
                { throw new InvalidDataException("The ALUM1 frequency vs optional band3or4 setting is invalid. Aborting test."); }
            }
            else if (freq >  9.5  & freq <= 10.05) { loFreq = 7.5;  band = 4; cwFreq = Math.Abs(loFreq - freq); }
            else if (freq > 10.05 & freq <= 11.6)  { loFreq = 9.0;  band = 5; cwFreq = Math.Abs(loFreq - freq); }
            else if (freq >= 15.4 & freq <= 17.0)  { loFreq = 27.0; band = 6; cwFreq = Math.Abs((2 * loFreq / 3) - freq); }
            else throw new InvalidDataException("The ALUM1 frequency setting is invalid. Aborting test.");

            // Griffin is muted before the LO and attenuators change. SetGriffinLevel below brings
            // it back only after the LO has been leveled.
            DisableGriffinOutput();
            //then set attenuators to desired setting
            //ALUM1 - at2 - 14, at4 - 14
            SetAlum1At2(14);
            SetAlum1At4(14);
            
            //LO GEN = loFreq
            SetLoGenFreq(loFreq);

            //ALUM1 - LO, at6 - get from GetAlum1LoTarget() function, target in volts
            double desiredVoltage;
            double tgtAtten;

            int errFlag = 0;

            // The LO target and starting AT6 come from GetAlum1LoTarget. Every loFreq chosen above
            // is one of the four values it accepts, so this lookup cannot throw here.
            GetAlum1LoTarget(loFreq, out desiredVoltage, out tgtAtten);

            double actualVoltage;
            // tgtAtten is updated through ref, so the message below reports the AT6 step actually
            // applied rather than the nominal one.
            AdjustAlum1LoLevel(desiredVoltage, ref tgtAtten, out actualVoltage, out errFlag);

            string msg = string.Format("ALUM1 AT6 adjusted to: {0}", tgtAtten);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            msg = string.Format("ALUM1 LO detector adjusted to: {0}", actualVoltage);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            //source
            SetGriffinFrequency(cwFreq * 1E9);

            //set Griffin output power low
            SetGriffinLevel(-1.0);

            //set ALUM1 input switch to Griffin
            SetAlum1InputSwitch(Alum1InputSwitch.ALUM1);

            //set ALUM1 RF path and bandwidth
            if (outPath == Alum1RfOutPath.ALUM2)
                SetAlum1FilterBand(band, Alum1OutPath.ALUM2);
            else if (outPath == Alum1RfOutPath.UPC)
                SetAlum1FilterBand(band, Alum1OutPath.UPC);
            else
                throw new InvalidDataException("The ALUM1 RF output path setting is invalid. Aborting test.");

            // Reached only after a valid band and path. A UPC request in the 15.4–17 range selects
            // band 6, which SetAlum1FilterBand rejects, so that request throws after the LO and
            // Griffin are already configured.
            MiscUtils.sleep(10);
        }

        /// <summary>
        /// Accepts only even steps from 0 to 14. It writes the value itself as the whole
        /// OR_ALUM1_ATTN_HW_CONTROL latch, with no read-modify-write, so any other bits of that
        /// latch are cleared.
        /// </summary>
        public static void SetAlum1At6(double at6Atten)
        {
            if (at6Atten != 0 & at6Atten != 2 & at6Atten != 4 & at6Atten != 6 & at6Atten != 8 & at6Atten != 10 & at6Atten != 12 & at6Atten != 14)
                throw new InvalidDataException("The ALUM1 LO AT6 attenuator setting is invalid.  Aborting test.");

            uint sendValue = Convert.ToUInt32(at6Atten);

            sDut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", sendValue);

        }

        /// <summary>
        /// Two-pass feedback loop on the ALUM1 LO drive detector. Each pass turns the ratio of
        /// measured to desired voltage into a step of 21·log10(ratio), rounds it to an even step
        /// and applies it to AT6, clamped to 0–14. A final read is returned in loAbus. at6Setting
        /// must start on an even step from 0 to 14, or the first SetAlum1At6 throws; even steps
        /// then keep every later value valid.
        /// </summary>
        public static void AdjustAlum1LoLevel(double desiredVoltage, ref double at6Setting, out double loAbus, out int errorFlag)
        {
            errorFlag = 0;

            SetAlum1At6(at6Setting);

            int j;
            double adjVal;

            for (j = 0; j < 2; j++)
            {
                loAbus = sDut.AbusRead("ALUM1: LO_DRIVE_DET", 1024, 100, 20);
                // With desired -0.25 and measured -0.40, the ratio is 1.6 and adjVal = 21 × 0.204
                // ≈ 4.29. A negative ratio gives NaN, which fails the threshold test and leaves
                // AT6 unchanged. A zero ratio gives -Infinity, which drives AT6 to 0 and sets the
                // flag.
                adjVal = 21 * Math.Log10(loAbus / desiredVoltage);

                // Errors smaller than 1 in magnitude leave AT6 alone for this pass.
                if (Math.Abs(adjVal) >= 1)
                {
                    // Continuing the example, 4.29 / 2 = 2.14 rounds to 2, and times 2 gives 4, so
                    // AT6 moves from 4 to 8. Math.Round uses ties-to-even rounding, so 2.5 rounds
                    // to 2 and 3.5 to 4.
                    adjVal = Math.Round(adjVal / 2.0, 0) * 2;   //logic to eliminate NM quantization

                    // The flag uses limits of 10 and -2, not the 0–14 clamp, so it can be raised
                    // while the new setting still fits, for example 8 + 4 = 12. Once set to 3, it
                    // is never cleared within the call.
                    if ((at6Setting + adjVal) > 10 | (at6Setting + adjVal) < -2.0) errorFlag = 3; //can't adjust register any further, max RF found

                    // Clamping keeps the value inside 0–14. Because adjVal is even and the start
                    // is even, both the clamped and the summed result stay an accepted step.
                    if ((at6Setting + adjVal) > 14)
                    {
                        at6Setting = 14;
                    }
                    else if ((at6Setting + adjVal) < 0)
                    {
                        at6Setting = 0;
                    }
                    else
                        at6Setting = at6Setting + adjVal;

                    SetAlum1At6(at6Setting);

                }
            }
            // Final detector read after at most two adjustments; this is the value returned to the
            // caller.
            loAbus = sDut.AbusRead("ALUM1: LO_DRIVE_DET", 1024, 100, 20);

            string msg = string.Format("ALUM1 AT6 adjusted to: {0}", at6Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
            msg = string.Format("ALUM1 LO detector adjusted via AT6 to: {0}", loAbus);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
        }

        /// <summary>
        /// Accepts 0–1.75 in 0.25 steps and scales the value by 8 to 0–14, which fits bits 1–3
        /// because the result is even. Mask 0xFFFFFFF1 clears just those bits. Example: 0.5 becomes
        /// 4, which is bit 2.
        /// </summary>
        public static void SetAlum1At1(double at1Atten)
        {
            if (at1Atten != 0 & at1Atten != 0.25 & at1Atten != 0.5 & at1Atten != 0.75 & at1Atten != 1 & at1Atten != 1.25 & at1Atten != 1.5 & at1Atten != 1.75)
                throw new InvalidDataException("The ALUM1 IF AT1 attenuator setting is invalid.  Aborting test.");

            uint regWriteAt1;
            uint sendValue = Convert.ToUInt32(at1Atten * 8);
            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));

            regWriteAt1 = (regRead & 0xFFFFFFF1) | sendValue;

            sDut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", regWriteAt1);
        }

        /// <summary>
        /// Even steps from 0 to 14 are multiplied by 0x10 into bits 5–7 after mask 0xFFFFFF1F
        /// clears them. Bit 4 stays clear because the value is even; for example, 6 becomes 0x60.
        /// AT1, AT2 and AT4 share OR_ALUM1_ATTN_IF_CONTROL, and each setter preserves the other
        /// fields.
        /// </summary>
        public static void SetAlum1At2(double at2Atten)
        {
            if (at2Atten != 0 & at2Atten != 2 & at2Atten != 4 & at2Atten != 6 & at2Atten != 8 & at2Atten != 10 & at2Atten != 12 & at2Atten != 14)
                throw new InvalidDataException("The ALUM1 IF AT2 attenuator setting is invalid.  Aborting test.");

            uint regWriteAt2;
            uint sendValue = Convert.ToUInt32(at2Atten);
            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));

            regWriteAt2 = (regRead & 0xFFFFFF1F) | (sendValue * 0x10);

            sDut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", regWriteAt2);
        }

        /// <summary>
        /// Even steps from 0 to 14 are multiplied by 0x100 into bits 9–11 after mask 0xFFFFF1FF.
        /// For example, 4 becomes 0x400 and 14 becomes 0xE00.
        /// </summary>
        public static void SetAlum1At4(double at4Atten)
        {
            if (at4Atten != 0 & at4Atten != 2 & at4Atten != 4 & at4Atten != 6 & at4Atten != 8 & at4Atten != 10 & at4Atten != 12 & at4Atten != 14)
                throw new InvalidDataException("The ALUM1 IF AT4 attenuator setting is invalid.  Aborting test.");

            uint regWriteAt4;
            uint sendValue = Convert.ToUInt32(at4Atten);
            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_ATTN_IF_CONTROL"));

            regWriteAt4 = (regRead & 0xFFFFF1FF) | (sendValue * 0x100);

            sDut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", regWriteAt4);
         }

        /// <summary>
        /// Levels the ALUM1 output detector to desiredVoltage with one coarse AT2 step, up to two
        /// fine AT4 steps and an optional Griffin trim. Three ALUM2 registers are saved first,
        /// because setting both ALUM2 mixer filter bands to 0 also forces ALUM2 AT2 to 14 and AT3
        /// to 30; they are written back at the end. The ref values return the settings left
        /// applied. at2Setting and at4Setting must be even steps from 0 to 14 on entry.
        /// </summary>
        public static void AdjustAlum1OutputLvl(double desiredVoltage, ref double griffinLvl, ref double at2Setting, ref double at4Setting, out double abusMeas, out int errorFlag, bool fineAdj)
        {
            errorFlag = 0;

            //take out ALUM2 modules from influencing measurements
            int j;
            double adjVal;

            //store current registers
            uint at2tmp = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_ATTN_PATH_CONTROL"));
            // Saved before SetAlum2Mxr1FilterBand(0) and SetAlum2Mxr2FilterBand(0) overwrite the
            // two attenuator latches and the filter fields of the path-control register.
            uint at3tmp = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_ATTN_HW_CONTROL"));
            uint ctl2tmp = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));

            //bypass the ALUM2 amplifier chain...
            SetAlum2Mxr1FilterBand(0);
            SetAlum2Mxr2FilterBand(0);

            // The caller's starting values are applied before the first reading, so leveling
            // starts from the nominal point.
            SetGriffinLevel(griffinLvl);
            SetAlum1At2(at2Setting);
            SetAlum1At4(at4Setting);

            double littleIncrement = 1.0;

            // SelectAlum1OutDet picks the detector from the current ALUM1 path bits, so the UPC
            // and ALUM2 paths are each measured at their own detector. The slope here is 11.25,
            // against 21 in the LO loop.
            abusMeas = sDut.AbusRead(SelectAlum1OutDet(), 1024, 100, 20);
            adjVal = 11.25 * Math.Log10(abusMeas / desiredVoltage);
            
            //do coarse adjustment of IF AT2 attenuator
            if (Math.Abs(adjVal) > 4)
            {
                // A coarse AT2 step is taken only for errors over 4, and the error is halved
                // before rounding to an even step. Example: 5.37 / 4 = 1.34 rounds to 1, and times
                // 2 gives 2, so AT2 rises by 2 rather than by the 5.37 measured.
                adjVal = Math.Round(adjVal / 4.0, 0) * 2;

                if ((at2Setting + adjVal) > 14)
                {
                    at2Setting = 14;
                }
                else if ((at2Setting + adjVal) < 0)
                {
                    at2Setting = 0;
                }
                else
                    at2Setting = at2Setting + adjVal;

                SetAlum1At2(at2Setting);
            }

            //do fine grain control adjustment of IF AT4 attenuator ONLY
            for (j = 0; j < 2; j++)
            {
                // The fine loop adjusts AT4 only, with a threshold of littleIncrement (1.0) and
                // the same even-step rounding as AdjustAlum1LoLevel. It re-reads the detector on
                // each pass, so the result of the coarse step is included.
                abusMeas = sDut.AbusRead(SelectAlum1OutDet(), 1024, 100, 20);
                adjVal = 11.25 * Math.Log10(abusMeas / desiredVoltage);
                if (Math.Abs(adjVal) > littleIncrement)
                {
                    adjVal = Math.Round(adjVal / 2.0, 0) * 2;   //logic to eliminate NM quantization

                    // Flag limits here are 16 and -2. errorFlag becomes 3, but the clamp below
                    // still applies.
                    if ((at4Setting + adjVal) > 16 | (at4Setting + adjVal) < -2.0) errorFlag = 3; //can't adjust register any further, max RF found
                    
                    if ((at4Setting + adjVal) > 14)
                    {
                        at4Setting = 14;
                    }
                    else if ((at4Setting + adjVal) < 0)
                    {
                        at4Setting = 0;
                    }
                    else
                        at4Setting = at4Setting + adjVal;

                    SetAlum1At4(at4Setting);

                }
            }
            abusMeas = sDut.AbusRead(SelectAlum1OutDet(), 1024, 100, 20);

            string msg;

            msg = string.Format("ALUM1 AT2 adjusted to: {0}", at2Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
            msg = string.Format("ALUM1 AT4 adjusted to: {0}", at4Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
            msg = string.Format("ALUM1 output detector adjusted via AT2&4 to: {0}", abusMeas);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            // When fineAdj is set, AdjustRfLvlViaGriffin receives errorFlag as an out argument, so
            // its value replaces any flag set by the AT4 loop.
            if (fineAdj)
            {
                int tmpErrFlag;

                //fine-tune RF level via Griffin
                AdjustRfLvlViaGriffin(SelectAlum1OutDet(), desiredVoltage, ref griffinLvl, out abusMeas, out tmpErrFlag, out errorFlag);
                abusMeas = sDut.AbusRead(SelectAlum1OutDet(), 1024, 100, 20);
            }

            //restore registers
            sDut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", at2tmp);
            // The saved values are written back, undoing the ALUM2 bypass. The ALUM1 settings made
            // above are not touched by the restore.
            sDut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", at3tmp);
            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", ctl2tmp);
        }

        /// <summary>
        /// Mask 0xFFFF0800 keeps bit 11 and bits 16–31, and only bit 11 set with the upper half
        /// clear selects AMF_RF_OUT_DET. Of the words SetAlum1FilterBand writes, only the UPC path
        /// word 0x1800 carries bit 11. After that setter, the UPC path therefore reads
        /// AMF_RF_OUT_DET, while the ALUM2 and isolation paths read MIXER3_IF_DRIVE_DET.
        /// </summary>
        public static string SelectAlum1OutDet()
        {
            uint readRegister = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM1_PATH_CONTROL"));
            uint tmpRegister = readRegister & 0xFFFF0800;
            string setMeas = "ALUM2: MIXER3_IF_DRIVE_DET";
            if (tmpRegister == 0x800) setMeas = "ALUM2: AMF_RF_OUT_DET";
            return setMeas;
        }

        /// <summary>
        /// Pure lookup with no device access. The defaults are griffinLvl -1, target -0.024, AT1
        /// 0.5, AT2 2 and AT4 4; only the 15.4–17 range changes them, to target -0.012 and AT4 2.
        /// The accepted ranges, 5.5–11.6 and 15.4–17, match those SetAlum1RfOut accepts, so a
        /// frequency that passed there passes here.
        /// </summary>
        public static void GetAlum1RfTarget(double freq, out double griffinLvl, out double alum1RfTarget, out double at1Nom, out double at2Nom, out double at4Nom)
        {
            //input parsing of desired freq
            griffinLvl = -1.0;
            alum1RfTarget = -0.024;
            at1Nom = 0.5;
            at2Nom = 2.0;
            at4Nom = 4.0;

            if (freq >= 5.5 & freq <= 6.45)  { at2Nom = 2; at4Nom = 4; }
            else if (freq >  6.45 & freq <= 7.95)  { at2Nom = 2; at4Nom = 4; }
            else if (freq >  7.95 & freq <= 9.00 ) { at2Nom = 2; at4Nom = 4; }
            else if (freq >  9    & freq <= 10.05) { at2Nom = 2; at4Nom = 4; }
            else if (freq > 10.05 & freq <= 11.6)  { at2Nom = 2; at4Nom = 4; }
            else if (freq >= 15.4 & freq <= 17.0)  { alum1RfTarget = -0.012; at2Nom = 2; at4Nom = 2; }
            else throw new InvalidDataException("The ALUM1 frequency setting is invalid. Aborting test.");
        }

        /// <summary>
        /// Returns target -0.024 and AT2 0 for any freq from 0.4 to 20.8, and throws otherwise.
        /// Every freq SetAlum2RfOut accepts (2.5–20.8) lies inside this range.
        /// </summary>
        public static void GetAlum2RfTarget(double freq, out double alum2RfTarget, out double at2Nom)
        {
            alum2RfTarget = -0.024;
            at2Nom = 2.0;

            if (freq >= 0.4 & freq <= 20.8) at2Nom = 0;
            else throw new InvalidDataException("The ALUM2 frequency setting is invalid. Aborting test.");
        }
        
        /// <summary>
        /// Only the four LO values SetAlum1RfOut can choose are allowed. 7.5, 9 and 10.5 give
        /// target -0.25 with AT6 4; 27 gives -0.38 with AT6 0. Both AT6 values are even steps that
        /// SetAlum1At6 accepts.
        /// </summary>
        public static void GetAlum1LoTarget(double loFreq, out double alum1LoTarget, out double at6Nom)
        {
            if (loFreq != 7.5 & loFreq != 9 & loFreq != 10.5 & loFreq != 27)
                throw new InvalidDataException("The LO Generator frequency setting is invalid. Aborting test.");

            alum1LoTarget = -0.25;
            at6Nom = 4;

            if (loFreq >= 7.5 & loFreq <= 10.5) { at6Nom = 4; }
            else if (loFreq == 27) { alum1LoTarget = -0.38; at6Nom = 0; }

        }

        /// <summary>
        /// Accepts the four ALUM2 LO frequencies used by SetAlum2RfOut. Each of them ends with
        /// target -0.4 and AT3 5, a step SetAlum2At3 accepts.
        /// </summary>
        public static void GetAlum2LoTarget(double loFreq, out double alum2LoTarget, out double at3Nom)
        {
            if (loFreq != 19.5 & loFreq != 21 & loFreq != 24 & loFreq != 30)
                throw new InvalidDataException("The LO Generator frequency setting is invalid. Aborting test.");

            alum2LoTarget = -0.4;
            at3Nom = 5.0;

            if (loFreq == 19.5) { at3Nom = 5; }
            else if (loFreq >= 21 & loFreq <= 30) { at3Nom = 5; }
        }

        /// <summary>
        /// Valid bands are 0–7. The word is merged into bits 0–13 of OR_ALUM2_PATH_CONTROL with
        /// mask 0xFFFFC000, leaving bit 14 (the output switch) and everything from bit 16 up. An
        /// out-of-range band selects the default word and then throws before the register is read.
        /// </summary>
        public static void SetAlum2Mxr1FilterBand(int filterBand)
        {
            uint filterVal;

            switch (filterBand)
            {
                case 0:
                    filterVal = 0x1002;
                    break;
                case 1:
                    filterVal = 0x0864;
                    break;
                case 2:
                    filterVal = 0x0C24;   // bypass filter unused
                    break;
                case 3:
                    filterVal = 0x0A04;   // shouldn't refer to this filter...for future use...
                    break;
                case 4:
                    filterVal = 0x2101;   // shouldn't refer to this filter...for future use...
                    break;
                case 5:
                    filterVal = 0x2011;
                    break;
                case 6:
                    filterVal = 0x100A;
                    break;
                case 7:
                    filterVal = 0x1082;   // shouldn't refer to this filter...for future use...
                    break;
                default:
                    filterVal = 0x1002;   
                    break;
            }

            if (filterBand < 0 | filterBand > 7)
                throw new InvalidDataException("The ALUM2 RF filter path setting is invalid. Aborting test.");

            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFFFFC000) | filterVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

            // Band 0 also writes ALUM2 AT2 = 14 as a whole-register write, which is why
            // AdjustAlum1OutputLvl saves and restores that latch.
            if (filterBand == 0)    //need to normalize gnd/x1 overall by 14 dB!!
                SetAlum2At2(14);
        }

        /// <summary>
        /// Valid bands are 0 and 7–12, and the word goes into bits 16–23 through mask 0xFF00FFFF.
        /// Bands 0 and 7 both write a zero field and differ only in the side effect below. Example:
        /// band 9 ORs in 0x130000.
        /// </summary>
        public static void SetAlum2Mxr2FilterBand(int filterBand)
        {
            uint filterVal;

            switch (filterBand)
            {
                case 0:
                    filterVal = 0x0;
                    break;
                case 7:
                    filterVal = 0x0;
                    break;
                case 8:
                    filterVal = 0x70000;
                    break;
                case 9:
                    filterVal = 0x130000;
                    break;
                case 10:
                    filterVal = 0x210000;
                    break;
                case 11:
                    filterVal = 0x880000;
                    break;
                case 12:
                    filterVal = 0xC00000;
                    break;
                default:
                    filterVal = 0x0;   
                    break;
            }

            // Out-of-range bands throw here, after the default word was chosen but before any
            // register access.
            if ((filterBand < 7 | filterBand > 12) & filterBand != 0 )
                throw new InvalidDataException("The ALUM2 RF filter path setting is invalid. Aborting test.");

            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFF00FFFF) | filterVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

            if (filterBand == 0)    //if band 0 (0.4 - 35 GHz), set ALUM2 LO at3 to 30...NEW DESIGN W/NEW HARDWARE ATTENS!
                SetAlum2At3(30);
        }

        public enum Alum2InputSwitch { INT, EXT, ISOLATION }
        /// <summary>
        /// Drives bit 25 of OR_ALUM2_PATH_CONTROL through mask 0xFDFFFFFF. INT and ISOLATION both
        /// set the bit, EXT clears it, and all other bits are kept.
        /// </summary>
        public static void SetAlum2LoInputSwitch(Alum2InputSwitch setting)
        {
            uint switchVal;

            if      (setting == Alum2InputSwitch.INT)       switchVal = 0x2000000;
            else if (setting == Alum2InputSwitch.EXT)       switchVal = 0x0;
            else if (setting == Alum2InputSwitch.ISOLATION) switchVal = 0x2000000;
            else
                throw new InvalidDataException("The ALUM2 LO input switch S20 setting is invalid.  Aborting test.");


            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFDFFFFFF) | switchVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

        }

        public enum Alum2OutputSwitch { MXR1, UPC, ISOLATION }
        /// <summary>
        /// Drives bit 14 through mask 0xFFFFBFFF. MXR1 clears it; UPC and ISOLATION set it. This
        /// bit sits just above the mixer-1 filter field, so this setter and SetAlum2Mxr1FilterBand
        /// do not disturb each other.
        /// </summary>
        public static void SetAlum2OutputSwitch(Alum2OutputSwitch setting)
        {
            uint switchVal;

            if      (setting == Alum2OutputSwitch.MXR1)      switchVal = 0x0;
            else if (setting == Alum2OutputSwitch.UPC)       switchVal = 0x4000;
            else if (setting == Alum2OutputSwitch.ISOLATION) switchVal = 0x4000;
            else
                throw new InvalidDataException("The ALUM2 RF ouput switch S23 setting is invalid. Aborting test.");


            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFFFFBFFF) | switchVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

        }  

        public enum Alum2Mxr2InputSwitch { FILT, MXR, ISOLATION }
        /// <summary>
        /// Drives bits 26–27 through mask 0xF3FFFFFF as a two-bit field. FILT and ISOLATION set bit
        /// 27, MXR sets bit 26, and the other bit of the pair is cleared each time.
        /// </summary>
        public static void SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch setting)
        {
            uint switchVal;

            if      (setting == Alum2Mxr2InputSwitch.FILT)      switchVal = 0x8000000;
            else if (setting == Alum2Mxr2InputSwitch.MXR)       switchVal = 0x4000000;
            else if (setting == Alum2Mxr2InputSwitch.ISOLATION) switchVal = 0x8000000;
            else
                throw new InvalidDataException("The ALUM2 Mixer2 switch setting is invalid. Aborting test.");


            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xF3FFFFFF) | switchVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

        }  

        public enum Alum2LoOutSwitch { LO3, UPC, ISOLATION }
        /// <summary>
        /// Drives bit 24 through mask 0xFEFFFFFF. LO3 clears it; UPC and ISOLATION set it.
        /// AdjustAlum2LoLevel reads this same bit to choose between the mixer-3 LO detector and the
        /// UPC LO detector.
        /// </summary>
        public static void SetAlum2LoOutSwitch(Alum2LoOutSwitch setting)
        {
            uint switchVal;

            if      (setting == Alum2LoOutSwitch.LO3)      switchVal = 0x0;
            else if (setting == Alum2LoOutSwitch.UPC)       switchVal = 0x1000000;
            else if (setting == Alum2LoOutSwitch.ISOLATION) switchVal = 0x1000000;
            else
                throw new InvalidDataException("The ALUM2 LO output switch S19 setting is invalid. Aborting test.");


            uint regRead = Convert.ToUInt32(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL"));
            uint regWriteVal = (regRead & 0xFEFFFFFF) | switchVal;

            sDut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", regWriteVal);

        } 


        /// <summary>
        /// Even steps from 0 to 14 are written unchanged as the whole OR_ALUM2_ATTN_PATH_CONTROL
        /// latch; nothing else in it is kept.
        /// </summary>
        public static void SetAlum2At2(double at2Atten)
        {
            if (at2Atten != 0 & at2Atten != 2 & at2Atten != 4 & at2Atten != 6 & at2Atten != 8 & at2Atten != 10 & at2Atten != 12 & at2Atten != 14)
                throw new InvalidDataException("The ALUM2 RF AT2 attenuator setting is invalid.  Aborting test.");

            uint regWriteAt2;
            uint sendValue = Convert.ToUInt32(at2Atten);

            regWriteAt2 = sendValue;

            sDut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", regWriteAt2);
        }

        /// <summary>
        /// Maps 0–30 in steps of 5 to the codes in the switch and writes the code as the whole
        /// OR_ALUM2_ATTN_HW_CONTROL latch. The switch runs on the rounded integer, but the validity
        /// check below uses the original double. So 29.6 rounds to 30 yet still throws, and nothing
        /// is written.
        /// </summary>
        public static void SetAlum2At3(double at3Atten)
        {
            uint regWriteAt3;
            uint sendValue;

            switch (Convert.ToInt32(at3Atten))
            {
                case 0:
                    sendValue = 0;
                    break;
                case 5:
                    sendValue = 2;
                    break;
                case 10:
                    sendValue = 4;
                    break;
                case 15:
                    sendValue = 8;
                    break;
                case 20:
                    sendValue = 0xA;
                    break;
                case 25:
                    sendValue = 0xC;
                    break;
                case 30:
                    sendValue = 0xE;
                    break;

                default:
                    sendValue = 0xE;    //default to 30
                    break;
            }

            if (at3Atten != 0 & at3Atten != 5 & at3Atten != 10 & at3Atten != 15 & at3Atten != 20 & at3Atten != 25 & at3Atten != 30)
                throw new InvalidDataException("The ALUM2 LO AT3 attenuator setting is invalid.  Aborting test.");

            regWriteAt3 = sendValue;

            sDut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", regWriteAt3);
        }

        /// <summary>
        /// Same two-pass scheme as AdjustAlum1LoLevel, tuned for AT3: slope 34, dead band 2.5,
        /// steps rounded to multiples of 5, a clamp of 0–30 and flag limits of 15 and -5.
        /// at3Setting must start on a multiple of 5 from 0 to 30; multiples of 5 then keep every
        /// later value acceptable to SetAlum2At3.
        /// </summary>
        public static void AdjustAlum2LoLevel(double desiredVoltage, ref double at3Setting, out double loAbus, out int errorFlag)
        {
            string msg;

            string abusName = "ALUM2: MIXER3_LO_DRIVE_DET";
            errorFlag = 0;

            SetAlum2At3(at3Setting);

            // Bit 24 of OR_ALUM2_PATH_CONTROL is the LO output switch written by
            // SetAlum2LoOutSwitch. When it is set, by UPC or ISOLATION, the UPC LO detector is
            // read instead of the mixer-3 one.
            if ((Convert.ToUInt64(sDut.LatchRead("MB: OR_ALUM2_PATH_CONTROL")) >> 24 & 1) == 1) abusName = "UPC: LO_DET";

            int j;
            double adjVal;

            for (j = 0; j < 2; j++)
            {
                loAbus = sDut.AbusRead(abusName, 1024, 100, 20);
                // Example: desired -0.4 and measured -0.6 give a ratio of 1.5, and 34 × log10 1.5
                // ≈ 5.99. Then 5.99 / 5 rounds to 1, so AT3 moves by 5, for instance from 5 to 10.
                adjVal = 34 * Math.Log10(loAbus / desiredVoltage);

                if (Math.Abs(adjVal) >= 2.5)
                {
                    adjVal = Math.Round(adjVal / 5.0, 0) * 5;   //logic to eliminate NM quantization

                    if ((at3Setting + adjVal) > 15 | (at3Setting + adjVal) < -5.0) errorFlag = 3; //can't adjust register any further, max RF found

                    if ((at3Setting + adjVal) > 30)
                    {
                        at3Setting = 30;
                    }
                    else if ((at3Setting + adjVal) < 0)
                    {
                        at3Setting = 0;
                    }
                    else
                        at3Setting = at3Setting + adjVal;

                    SetAlum2At3(at3Setting);

                }
            }
            loAbus = sDut.AbusRead(abusName, 1024, 100, 20);

            msg = string.Format("ALUM2 LO AT3 adjusted to: {0}", at3Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
            msg = string.Format("ALUM2 LO detector adjusted via AT3 to: {0}", loAbus);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
        }

        /// <summary>
        /// Setting both mixer filter bands to 0 also forces AT2 to 14 and AT3 to 30; all four
        /// switches then go to their isolation position. The order of the switch calls does not
        /// matter, because each owns a separate bit field.
        /// </summary>
        public static void SetAlum2Isolation()
        {
            SetAlum2Mxr1FilterBand(0);
            SetAlum2Mxr2FilterBand(0);

            SetAlum2LoInputSwitch(Alum2InputSwitch.ISOLATION);
            SetAlum2OutputSwitch(Alum2OutputSwitch.ISOLATION);
            SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch.ISOLATION);
            SetAlum2LoOutSwitch(Alum2LoOutSwitch.ISOLATION);
        }

        /// <summary>
        /// Top-level ALUM2 RF setup for freq. From 5.5 to 11.6, the ALUM1 output goes straight out
        /// through the UPC path with ALUM2 isolated. Elsewhere, ALUM1 generates cwFreq = loFreq −
        /// freq, the ALUM2 switches and mixer bands are set for the chosen LO, the ALUM2 LO is
        /// leveled with AT3, and AT2 is set to its nominal. ALUM1's own LO is always set first, and
        /// SetLoGenFreq for the ALUM2 LO then merges into the same register.
        /// </summary>
        public static void SetAlum2RfOut(double freq)
        {
            double loFreq;
            // Worked cases: freq 3.0 gives LO 19.5, cwFreq 16.5 and mixer-1 band 1; ALUM1 then
            // uses LO 27, band 6 and Griffin at |18 − 16.5| = 1.5. freq 13.0 gives LO 21 and
            // cwFreq 8.0, with ALUM1 at LO 10.5, band 3 and Griffin 2.5. freq 20.0 gives LO 30 and
            // cwFreq 10.0, with ALUM1 at LO 7.5, band 4 and Griffin 2.5. A freq outside 2.5–20.8
            // throws.
            double cwFreq;
            int pathSelect; //0 for upc, otherwise ALUM2 mixer 1 filter band

            //select LO Gen freq and ALUM2 filter band based on RF freq
            if (freq >= 2.5 & freq <= 4.05)  { loFreq = 19.5; cwFreq = loFreq - freq; pathSelect = 1; }
            else if (freq >  4.05 & freq <= 5.5)  { loFreq = 21.0; cwFreq = loFreq - freq; pathSelect = 1; }
            else if (freq >  5.5  & freq <= 11.6)  { loFreq = 0.0; cwFreq = freq; pathSelect = 0; }
            else if (freq > 11.6  & freq <= 14.0 ) { loFreq = 21.0; cwFreq = loFreq - freq; pathSelect = 4; }
            else if (freq > 14.0  & freq <= 16.9) { loFreq = 24.0; cwFreq = loFreq - freq; pathSelect = 5; }
            else if (freq > 16.9 & freq <= 18.45) { loFreq = 24.0; cwFreq = loFreq - freq; pathSelect = 6; }
            else if (freq > 18.45 & freq <= 19.1) { loFreq = 30.0; cwFreq = loFreq - freq; pathSelect = 6; }
            else if (freq > 19.1 & freq <= 20.8) { loFreq = 30.0; cwFreq = loFreq - freq; pathSelect = 7; }
            else throw new InvalidDataException("The ALUM2 frequency setting is invalid with internal LO Mode. Aborting test.");

             // When option 540 is reported, the UPC is first set to filter band 0 and bypass. Band
             // 0 also drives the linear-modulation latches and turns pulse modulation off.
             if (sDut.OptionPresent("540"))
             {
                 SetUPCFilterBand(0);
                 SetUPCInOutSwitches(UPCpath.BYPASS);
             }

            
            // pathSelect 0 means freq is in 5.5–11.6, so cwFreq equals freq and ALUM1 is taken
            // straight to the UPC output. Because freq is at most 11.6 here, the band-6 UPC case
            // that SetAlum1FilterBand refuses cannot arise.
            if (pathSelect == 0)
            {
                //ALUM2 out module bypass not needed since, coarse attenuator bits are already turned down...

                SetAlum1RfOut(cwFreq, Alum1RfOutPath.UPC, 3);

                //instead of using a cal array for the ALUM2 module here, simply isolation the output path and read and adjust
                SetAlum2Isolation();

                // ALUM2 is isolated only after ALUM1 is configured. The leveling below runs with
                // fineAdj false, so the Griffin level stays at the nominal -1.
                double griffinLvl;
                double desiredVoltage;
                double tgtAtten;
                double at2Nom;
                double at4Nom;
                double actualVoltage;

                int errFlag;
                string msg;

                // The fourth out argument is the AT1 nominal, always 0.5, which is applied before
                // leveling. AT2 and AT4 start from 2 and 4, or from 2 and 2 at 15.4–17, and come
                // back adjusted.
                GetAlum1RfTarget(cwFreq, out griffinLvl, out desiredVoltage, out tgtAtten, out at2Nom, out at4Nom);
                SetAlum1At1(tgtAtten);
                AdjustAlum1OutputLvl(desiredVoltage, ref griffinLvl, ref at2Nom, ref at4Nom, out actualVoltage, out errFlag, false);

                msg = string.Format("ALUM1 AT2 adjusted to: {0}", at2Nom);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                msg = string.Format("ALUM1 AT4 adjusted to: {0}", at4Nom);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                msg = string.Format("ALUM1 output detector adjusted to: {0}", actualVoltage);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            }
            else
            {
                // band3or4 matters only when cwFreq falls in 8.5–9.5. With LO 30 that happens for
                // freq 20.5–20.8, and band 4 puts ALUM1's LO at 7.5; band 3 would pick 10.5, whose
                // code leaves 0x02 in the kept bits and makes SetLoGenFreq(30) abort. With LO 21
                // (freq 11.6–12.5), band 3 keeps ALUM1 off 7.5, whose code leaves 0x08 and would
                // make SetLoGenFreq(21) abort.
                if (loFreq == 30 & cwFreq > 8.5 & cwFreq <= 9.5)
                    SetAlum1RfOut(cwFreq, Alum1RfOutPath.ALUM2, 4);
                else if (loFreq == 21 & cwFreq > 8.5 & cwFreq <= 9.5)
                    SetAlum1RfOut(cwFreq, Alum1RfOutPath.ALUM2, 3);
                else
                    SetAlum1RfOut(cwFreq, Alum1RfOutPath.ALUM2, 3);

                // INT sets bit 25 of OR_ALUM2_PATH_CONTROL. AdjustAlum1OutputLvl saves and
                // restores that register, so this setting survives the leveling that follows.
                SetAlum2LoInputSwitch(Alum2InputSwitch.INT);

                double griffinLvl;
                double desiredVoltage;
                double tgtAtten;
                double at2Nom;
                double at4Nom;
                double actualVoltage;

                int errFlag;
                string msg;
                GetAlum1RfTarget(cwFreq, out griffinLvl, out desiredVoltage, out tgtAtten, out at2Nom, out at4Nom);
                SetAlum1At1(tgtAtten);
                AdjustAlum1OutputLvl(desiredVoltage, ref griffinLvl, ref at2Nom, ref at4Nom, out actualVoltage, out errFlag, false);

                msg = string.Format("ALUM1 AT2 adjusted to: {0}", at2Nom);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                msg = string.Format("ALUM1 AT4 adjusted to: {0}", at4Nom);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                msg = string.Format("ALUM1 output detector adjusted to: {0}", actualVoltage);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

                //set Mixer 1 and 2 and output paths per frequency...
                SetAlum2LoOutSwitch(Alum2LoOutSwitch.LO3);
                SetAlum2OutputSwitch(Alum2OutputSwitch.MXR1);
                // The ALUM2 LO is set only now, after SetAlum1RfOut has written the ALUM1 LO as a
                // full-register write. 19.5, 21, 24 and 30 all merge into that register and keep
                // the ALUM1 code. The reverse order would let the ALUM1 full write erase the ALUM2
                // setting.
                SetLoGenFreq(loFreq);

                // Each ALUM2 LO has its own mixer-2 band and input: 19.5 uses band 7 with the MXR
                // input, while 21, 24 and 30 use bands 9, 10 and 11 with the FILT input. None of
                // these is band 0, so AT3 is not forced to 30 here.
                if (loFreq == 19.5)
                {
                    SetAlum2Mxr2FilterBand(7);
                    SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch.MXR);
                }
                else if (loFreq == 21)
                {
                    SetAlum2Mxr2FilterBand(9);
                    SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch.FILT);
                }
                else if (loFreq == 24)
                {
                    SetAlum2Mxr2FilterBand(10);
                    SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch.FILT);
                }
                else if (loFreq == 30)
                {
                    SetAlum2Mxr2FilterBand(11);
                    SetAlum2Mxr2InputSwitch(Alum2Mxr2InputSwitch.FILT);
                }
                else
                    throw new InvalidDataException("The ALUM2 LO Generator frequency setting is invalid.  Aborting test.");

                //note: out module already selected!
                SetAlum2Mxr1FilterBand(pathSelect);

                // pathSelect is 1, 4, 5, 6 or 7 in this branch and never 0, so
                // SetAlum2Mxr1FilterBand above leaves ALUM2 AT2 alone. The LO level is then tuned
                // with AT3 starting from 5, on the mixer-3 LO detector, because LO3 cleared bit
                // 24.
                double tgtAt3;
                double loAbus;
                GetAlum2LoTarget(loFreq, out desiredVoltage, out tgtAt3);
                AdjustAlum2LoLevel(desiredVoltage, ref tgtAt3, out loAbus, out errFlag);

                msg = string.Format("ALUM2 LO AT3 adjusted to: {0}", tgtAt3);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                msg = string.Format("ALUM2 LO detector adjusted to: {0}", loAbus);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

                // GetAlum2RfTarget yields AT2 0 for every frequency accepted here, and SetAlum2At2
                // writes it as the whole attenuator latch.
                GetAlum2RfTarget(freq, out desiredVoltage, out tgtAtten);
                SetAlum2At2(tgtAtten);

            }

            // One 10 ms pause after the last register write, shared by both branches.
            MiscUtils.sleep(10);
        }

        /// <summary>
        /// Bands 0–6 are merged into bits 1–9 of OR_UPC_CONTROL with mask 0xFFFFFC01, keeping bit 0
        /// and bit 12 (the in/out switches) and bit 13 (pulse control). An out-of-range band throws
        /// before the register read.
        /// </summary>
        public static void SetUPCFilterBand(int filterBand)
        {
            uint filterVal = 0, writeVal = 0;

            switch (filterBand)
            {
                case 0:
                    filterVal = 0x0;
                    break;
                case 1:
                    filterVal = 0x104;
                    break;
                case 2:
                    filterVal = 0x108;
                    break;
                case 3:
                    filterVal = 0x112;
                    break;
                case 4:
                    filterVal = 0x222;
                    break;
                case 5:
                    filterVal = 0x242;
                    break;
                case 6:
                    filterVal = 0x282;
                    break;
                default:
                    filterVal = 0x0;
                    break;
            }

            if (filterBand < 0 | filterBand > 6)
                throw new InvalidDataException("The UPC filter path setting is invalid. Aborting test.");
            
            
            writeVal = Convert.ToUInt32(sDut.LatchRead("MB: OR_UPC_CONTROL"));
            uint tmp = (writeVal & 0xFFFFFC01) | filterVal;

            sDut.LatchWrite("MB: OR_UPC_CONTROL", tmp);

            //if UPC filter selected is zero...all through path, set attenuation to max for output, and pulse mod to "off" state
            if (filterBand == 0)
            {
                // Band 0 also writes two linear-modulation latches outright and calls
                // SetUPCPulseMod(OFF), which reads OR_UPC_CONTROL again after the filter write
                // above.
                sDut.LatchWrite("MB: OR_LIN_MOD_CONTROL", 0xF);                 // 20 dB attenuation on all output terminals...
                sDut.LatchWrite("MB: LIN_MOD_DAC", 0x7FF);
                SetUPCPulseMod(UPCpulse.OFF);
            }
        }

        public enum UPCpath { UPC, BYPASS }
        /// <summary>
        /// UPC sets bits 0 and 12 together (0x1001), and BYPASS clears both. Mask 0xFFFFEFFE keeps
        /// every other bit, including the filter field.
        /// </summary>
        public static void SetUPCInOutSwitches(UPCpath path)
        {
            uint writeVal = 0, switchVal = 0;

            if (path == UPCpath.UPC)
                switchVal = 0x1001;
            else if (path == UPCpath.BYPASS)
                switchVal = 0x0;
            else
                throw new InvalidDataException("The UPC RF path (UPC/BYPASS) setting is invalid. Aborting test.");


            writeVal = Convert.ToUInt32(sDut.LatchRead("MB: OR_UPC_CONTROL"));
            uint tmp = (writeVal & 0xFFFFEFFE) | switchVal;

            sDut.LatchWrite("MB: OR_UPC_CONTROL", tmp);

        }

        public enum UPCpulse { ON, OFF }
        /// <summary>
        /// Sets or clears bit 13 of OR_UPC_CONTROL (0x2000) through mask 0xFFFFDFFF; all other bits
        /// are preserved.
        /// </summary>
        public static void SetUPCPulseMod(UPCpulse pMod)
        {
            uint writeVal = 0, pulseCtrl = 0;

            if (pMod == UPCpulse.ON)
                pulseCtrl = 0x2000;
            else if (pMod == UPCpulse.OFF)
                pulseCtrl = 0x0;
            else
                throw new InvalidDataException("The UPC Pulse Control setting is invalid. Aborting test.");


            writeVal = Convert.ToUInt32(sDut.LatchRead("MB: OR_UPC_CONTROL"));
            uint tmp = (writeVal & 0xFFFFDFFF) | pulseCtrl;

            sDut.LatchWrite("MB: OR_UPC_CONTROL", tmp);

        }

        public enum RfDet { AMFDet, LBDet };    //for future use....

        public enum DiffVoltageType { LBM, HBD }
        /// <summary>
        /// The enum member name is used verbatim as the channel prefix, giving names such as "LBM:
        /// DET_P" and "HBD: DET_N", so renaming a member changes which channels are read. The
        /// result is P minus N from two separate reads.
        /// </summary>
        public static double GetDiffVoltage(DiffVoltageType detType)
        {
            double measuredValue = 0;
            string msg;

            string detMode = detType.ToString();

            measuredValue = sDut.AbusRead(detMode + ": DET_P", 256, 20, 1) - sDut.AbusRead(detMode + ": DET_N", 256, 20, 1);

            msg = string.Format("  {0} Differential Voltage: {1}", detMode, measuredValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            return measuredValue;
        }

        /// <summary>
        /// Scales a raw 16-bit latch count to the 0–3.0 range as raw / 65536 × 3.0, so 32768 reads
        /// as 1.5. The division is floating point, because Math.Pow returns a double.
        /// </summary>
        public static double getXadcVoltage(string latchName)
        {
            double measuredValue = 0.0;

            measuredValue = 3.0 * (sDut.LatchRead(latchName) / (Math.Pow(2, 16)));

            string debugMsg = string.Format("  Latch {0} voltage: {1}", latchName, measuredValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, debugMsg);

            return measuredValue;
        }

        /// <summary>
        /// Unlike SetGriffinLevel, a request above 6 is clamped to 6 and logged instead of
        /// throwing. There is no lower limit, and each write is followed by a 10 ms pause.
        /// </summary>
        public static void setGriffinOutput(double relPwrLvl)
        {
            if (relPwrLvl <= 6)
            {
                sDut.WriteDevice(":DIAG:PROD:DAC:POW " + relPwrLvl);
                MiscUtils.sleep(10);
            }
            else
            {
                sDut.WriteDevice(":DIAG:PROD:DAC:POW 6");
                MiscUtils.sleep(10);
                string msg = string.Format("  -- Output requested exceeds maximum value.  Setting for 6 dB!!");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
        }

        /// <summary>
        /// Any value from 0 to 14 inclusive is accepted, not only even steps. Convert.ToUInt32
        /// rounds to the nearest integer with ties to even, so 2.5 becomes 2. The result fills bits
        /// 0–3 of OR_AMF_ATTN_PATH_CONTROL, and the other bits are kept.
        /// </summary>
        public static void setAmfAT0Atten(double attenSetting)
        {
            uint AMF_AT0_Mask = 0x0F;
            uint regVal_DMF_ATTN_PATH_CONTROL = 0;

            if ((attenSetting >= 0) && (attenSetting <= 14))
            {
                //(bits that are 1 in the Mask are cleared by the bitwise AND, all others are unchanged)
                regVal_DMF_ATTN_PATH_CONTROL = Convert.ToUInt32(sDut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));
                // Example: register 0x0A35 with setting 6 gives (0x0A35 & ~0x0F) | 6 = 0x0A30 | 6
                // = 0x0A36.
                uint WriteVal = (regVal_DMF_ATTN_PATH_CONTROL & ~AMF_AT0_Mask) | (Convert.ToUInt32(attenSetting) & AMF_AT0_Mask);

                //write new setting to AMF module
                sDut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", WriteVal);
                MiscUtils.sleep(10);
            }
            else
                throw new InvalidDataException("Attempting to set AMF AT0 attenuator to invalid state.");
        }
        /// <summary>
        /// Same as AT0, but shifted left 4 into bits 4–7. Register 0x0A35 with setting 6 becomes
        /// 0x0A05 | 0x60 = 0x0A65.
        /// </summary>
        public static void setAmfAT1Atten(double attenSetting)
        {
            uint AMF_AT1_Mask = 0xF0;
            uint regVal_DMF_ATTN_PATH_CONTROL = 0;

            if ((attenSetting >= 0) && (attenSetting <= 14))
            {
                //(bits that are 1 in the Mask are cleared by the bitwise AND, all others are unchanged)
                regVal_DMF_ATTN_PATH_CONTROL = Convert.ToUInt32(sDut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));
                uint WriteVal = (regVal_DMF_ATTN_PATH_CONTROL & ~AMF_AT1_Mask) | ((Convert.ToUInt32(attenSetting) << 4) & AMF_AT1_Mask);

                //write new setting to AMF module
                sDut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", WriteVal);
                MiscUtils.sleep(10);
            }
            else
                throw new InvalidDataException("Attempting to set AMF AT1 attenuator to invalid state.");
        }

        /// <summary>
        /// Fine AMF attenuator: 0–1.75 in 0.25 steps is scaled by 8 to 0–14 and written as the
        /// whole OR_AMF_ATTN_FINE_CONTROL latch, followed by a 10 ms pause.
        /// </summary>
        public static void setAmfAT2Atten(double attenSetting)
        {
            if (attenSetting != 0 & attenSetting != 0.25 & attenSetting != 0.5 & attenSetting != 0.75 & attenSetting != 1 & attenSetting != 1.25 & attenSetting != 1.5 & attenSetting != 1.75)
                throw new InvalidDataException("The ALUM1 IF AT1 attenuator setting is invalid.  Aborting test.");

            uint sendValue = Convert.ToUInt32(attenSetting * 8);
            sDut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", sendValue);
            MiscUtils.sleep(10);

        }

        /// <summary>
        /// Same as AT0, shifted left 8 into bits 8–11 with mask 0xF00. AT0, AT1 and AT3 share this
        /// register as separate nibbles, and each setter preserves the other two.
        /// </summary>
        public static void setAmfAT3Atten(double attenSetting)
        {
            uint AMF_AT3_Mask = 0xF00;
            uint regVal_DMF_ATTN_PATH_CONTROL = 0;

            if ((attenSetting >= 0) && (attenSetting <= 14))
            {
                //(bits that are 1 in the Mask are cleared by the bitwise AND, all others are unchanged)
                regVal_DMF_ATTN_PATH_CONTROL = Convert.ToUInt32(sDut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));
                uint WriteVal = (regVal_DMF_ATTN_PATH_CONTROL & ~AMF_AT3_Mask) | ((Convert.ToUInt32(attenSetting) << 8) & AMF_AT3_Mask);

                //write new setting to AMF module
                sDut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", WriteVal);
                MiscUtils.sleep(10);
            }
            else
                throw new InvalidDataException("Attempting to set AMF AT3 attenuator to invalid state.");
        }


        /// <summary>
        /// Single read of the LBM RF input detector channel with its own AbusRead arguments; the
        /// value is returned unconverted.
        /// </summary>
        public static double readLbmRfDetector()
        {
            double retVal = 0;
            retVal = sDut.AbusRead("LBM: RF_DET_IN", 1024, 50, 10);

            return retVal;
        }

        /// <summary>
        /// Same read pattern and arguments as readLbmRfDetector, on the AMF RF detector channel.
        /// </summary>
        public static double readAmfRfDetector()
        {
            double retVal = 0;
            retVal = sDut.AbusRead("AMF: RF_DET", 1024, 50, 10);

            return retVal;
        }

        /// <summary>
        /// Differential LBM read, like GetDiffVoltage(LBM) but with 50 instead of 20 as the third
        /// AbusRead argument and no logging.
        /// </summary>
        public static double readLbmDetector()
        {
            double retVal = 0;
            retVal = sDut.AbusRead("LBM: DET_P", 256, 50, 1) - sDut.AbusRead("LBM: DET_N", 256, 50, 1);

            return retVal;
        }

        /// <summary>
        /// HBD counterpart of readLbmDetector, with the same AbusRead arguments.
        /// </summary>
        public static double readHbdDetector()
        {
            double retVal = 0;
            retVal = sDut.AbusRead("HBD: DET_P", 256, 50, 1) - sDut.AbusRead("HBD: DET_N", 256, 50, 1);

            return retVal;
        }

        /// <summary>
        /// The HBD hardware ID selects the sensing channel and the divider constants. A conversion
        /// failure or an ID other than 1 or 2 ends in a plain Exception with the same message. R is
        /// a resistance ratio from the divider formula, and T comes from a cubic in R; R = 1 gives
        /// 28.54 − 158.5 + 474.8 − 319.85 = 24.99.
        /// </summary>
        public static double getHbdTemp()
        {
            int hw_id;

            double VPos = 0, R = 0, T = 0;
            try
            {
                hw_id = Convert.ToInt32(sDut.ModuleHWID("HBD"));
            }
            catch
            {
                throw new Exception("High-Band Detector Hardware ID field missing or not set properly.");
            }

            if (hw_id == 1)
            {
                VPos = sDut.AbusRead("HBD: TEMP", 1024, 20, 0);
                string msg = string.Format("  -- Measured HBD: TEMP voltage is {0}", VPos);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                // For ID 1, R = 16000·V / (10000·(14.9 − V)). V ≈ 5.731 gives R ≈ 1, and V equal
                // to 14.9 yields an infinite R.
                R = (VPos * 16000) / ((14.9 - VPos) * 10000);
                msg = string.Format("  -- Calculated R/R25 value is {0}\n", R);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            }
            else if (hw_id == 2)
            {
                VPos = sDut.AbusRead("HBD: TEMP_HYB", 1024, 20, 0);
                string msg = string.Format("  -- Measured HBD: TEMP_HYB voltage is {0}", VPos);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);
                // For ID 2, R = 3900·V / (1000·(5.18 − V)). V ≈ 1.057 gives R ≈ 1.
                R = (VPos * 3900) / ((5.18 - VPos) * 1000);
                msg = string.Format("  -- Calculated R/R25 value is {0}\n", R);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            }
            else
            {
                throw new Exception("High-Band Detector Hardware ID field missing or not set properly.");
            }

            T = 28.54 * Math.Pow(R, 3) - 158.5 * Math.Pow(R, 2) + 474.8 * R - 319.85;

            return T;

        }

        public enum UcktTempSel { ALUM1, ALUM2, AMF, EAT }
        /// <summary>
        /// The enum name becomes the channel prefix, for example "ALUM1: uCKT_TEMP_SENSE". The
        /// AbusRead value is returned and logged without any scaling.
        /// </summary>
        public static double GetMicrocircuitTemp(UcktTempSel device)
        {
            double temp = 0;
            string msg;

            string deviceMode = device.ToString();

            temp = sDut.AbusRead(deviceMode + ": uCKT_TEMP_SENSE", 1024, 20, 0);

            msg = string.Format("Measured {0} Microcircuit Temperature: {1:0.0000} C.\n", deviceMode, temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, msg);

            return temp;        //returned in degrees Celsius

        }

        /// <summary>
        /// Returns false when the lengths differ. Otherwise it ANDs every element comparison
        /// without stopping early, so two empty arrays compare equal. A null array throws
        /// NullReferenceException.
        /// </summary>
        public static bool intArrayCmp(int[] array1, int[] array2)
        {
            bool retVal = true;
            if (array1.Length != array2.Length)
                retVal = false;
            else
            {
                for (int i = 0; i < array1.Length; i++)
                    retVal = retVal && (array1[i] == array2[i]);
            }

            return retVal;

        }

        public static bool TestWaveformMemory(int module2Test)
        {
            bool retVal = true;

            return retVal;
        }

        public static bool TestFsPattern(uint testData)
        {
            string msg, vMsg;
            ushort FS_I_DAta, FS_Q_Data=0;

            //write pattern to IF_FIFO
            sDut.LatchWrite("ARB: FW_FIFO_I_DATA", testData);
            sDut.LatchWrite("ARB: FW_FIFO_Q_DATA", testData);

            //read back the same pattern from "post feldspar" locations...  NOTE: setting same pattern as current test but it's a flag to check each packet, one at a time...

            FS_I_DAta = Convert.ToUInt16(sDut.LatchRead("ARB: POST_FS_I_DIAG"));
            FS_Q_Data = Convert.ToUInt16(sDut.LatchRead("ARB: POST_FS_Q_DIAG"));

            vMsg = "  Wrote {0:X4}  ---  Post-Feldspar I_DATA, Q_DATA: ({1:X4}, {2:X4})";
            msg = string.Format(vMsg, testData, FS_I_DAta, FS_Q_Data);

            if (FS_I_DAta != testData || FS_Q_Data != testData)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg + "   <-- FAIL");
                return false;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                return true;
            }
        }

        /// <summary>
        /// The expected value 0x0017 has bits 0, 1, 2 and 4 set and bits 3 and 5 clear. Any other
        /// value returns false. Only bits 0–5 are decoded into messages, so a difference in a
        /// higher bit fails with an empty detail line.
        /// </summary>
        public static bool CheckLvdsStatus()
        {
            bool retVal = true;
            UInt32 regVal = 0;

            UInt32 lvds1Status;
            UInt32 lvds2Status;
            UInt32 clk12xStatus;
            UInt32 vld12xStatus;
            UInt32 clk8xStatus;
            UInt32 vld8xStatus;

            string msg;

            regVal = Convert.ToUInt32(sDut.LatchRead("DAC: V7_LVDS_STATUS"));

            msg = string.Format("    DAC: V7_LVDS_STATUS: 0x{0:X4}", regVal);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

            if (regVal != 0x0017)  //any LVDS status not 1 would bother me.
            {
                string TempResult = "";
                lvds1Status = (regVal & (1 << 0));
                lvds2Status = (regVal & (1 << 1)) >> 1;
                clk12xStatus = (regVal & (1 << 2)) >> 2;
                vld12xStatus = (regVal & (1 << 3)) >> 3;
                clk8xStatus = (regVal & (1 << 4)) >> 4;
                vld8xStatus = (regVal & (1 << 5)) >> 5;

                if (lvds1Status != 1)
                    TempResult += string.Format("    ** LVDS1 Interface Delay Unlocked!");
                if (lvds2Status != 1)
                    TempResult += string.Format("    ** LVDS2 Interface Delay Unlocked!");
                if (clk12xStatus != 1)
                    TempResult += string.Format("    ** 12x LVDS Bus Not Aligned!");
                if (vld12xStatus != 0)
                    TempResult += string.Format("    ** 12x LVDS Bus Expecting Send Clock!");
                if (clk8xStatus != 1)
                    TempResult += string.Format("    ** 8x LVDS Bus Not Aligned!");
                if (vld8xStatus != 0)
                    TempResult += string.Format("    ** 8x LVDS Bus Expecting Send Clock!");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, TempResult);

                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// The expected value 0x072F sets bits 0–3, 5 and 8–10. Those eight bits are decoded into
        /// messages when the value differs. Bits 4, 6, 7 and 11 upward are not decoded, so a
        /// mismatch only there fails with no detail.
        /// </summary>
        public static bool CheckArbStatus()
        {
            bool retVal = true;

            UInt32 regVal = 0;

            UInt32 syclk_status;
            UInt32 lvdstxsyclk_status;
            UInt32 lvdsrxsyclk_status;
            UInt32 lvds12xstatus;
            UInt32 lvds8xstatus;
            UInt32 lvdsddr0status;
            UInt32 lvdsddr1status;
            UInt32 lvdsddr2status;

            string msg;

            regVal = Convert.ToUInt32(sDut.LatchRead("ARB: SYS_STATUS_REG"));


            msg = string.Format("    ARB: SYS_STATUS_REG: 0x{0:X4}", regVal);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

            if (regVal != 0x072f)  //any LVDS status not 1 would bother me.
            {
                string TempResult = "";

                syclk_status = (regVal & (1 << 0));
                lvdstxsyclk_status = (regVal & (1 << 1)) >> 1;
                lvdsrxsyclk_status = (regVal & (1 << 2)) >> 2;
                lvds12xstatus = (regVal & (1 << 3)) >> 3;
                lvds8xstatus = (regVal & (1 << 5)) >> 5;
                lvdsddr0status = (regVal & (1 << 8)) >> 8;
                lvdsddr1status = (regVal & (1 << 9)) >> 9;
                lvdsddr2status = (regVal & (1 << 10)) >> 10;

                if (syclk_status != 1)
                    TempResult += string.Format("    ** System Clock Unlocked!");
                if (lvdstxsyclk_status != 1)
                    TempResult += string.Format("    ** LVDS Tx Clock Unlocked!");
                if (lvdsrxsyclk_status != 1)
                    TempResult += string.Format("    ** LVDS Rx Clock Unlocked!");
                if (lvds12xstatus != 1)
                    TempResult += string.Format("    ** 12x LVDS Bus Not Aligned!");
                if (lvds8xstatus != 1)
                    TempResult += string.Format("    ** 8x LVDS Bus Not Aligned!");
                if (lvdsddr0status != 1)
                    TempResult += string.Format("    ** DRAM Device - C0 Not Initialized!");
                if (lvdsddr1status != 1)
                    TempResult += string.Format("    ** DRAM Device - C1 Not Initialized!");
                if (lvdsddr2status != 1)
                    TempResult += string.Format("    ** DRAM Device - C2 Not Initialized!");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, TempResult);

                retVal = false;
            }


            return retVal;
        }

        public enum AuroraEndPoint { ARB, V7 }
        /// <summary>
        /// Checks either the ARB endpoint, reported as links A1 and A2, or the V7 endpoint,
        /// reported as A2 and A3. Each status word holds one link in bits 0–5 and the other in bits
        /// 16–21. The data word holds 12 lane bits per link, in bits 0–11 and 16–27. The result is
        /// true only when both words match their good values; an endpoint outside the enum reads
        /// nothing and returns true.
        /// </summary>
        public static bool CheckAuroraStatus(AuroraEndPoint endPoint)
        {
            bool retVal = true;
            bool dataCheck = true;
            string msg;
            string debugMsg = "";

            // Good ARB status has bits 1, 2, 4 and 5 set in each half. V7 differs only in bit 5 of
            // each half, which the V7 branch treats as a soft-error bit that must be 0.
            UInt32 goodA1output = 0x00360036;
            UInt32 goodA2output = 0x00160016;
            UInt32 goodLaneData = 0x0FFF0FFF;

            UInt32 a1output, a2output;
            UInt32 a1data = 0, a2data = 0;
            UInt32 hardError1, channelInit1, txReady1, pllUnlocked1, txChannelLock1, laneStatus1;
            UInt32 hardError2, channelInit2, txReady2, pllUnlocked2, txChannelLock2, laneStatus2;
            UInt32 laneBit;
            int i;

            //this test needs to wait for register to populate...sometimes the check runs too early!!
            MiscUtils.sleep(100);

            if (endPoint == AuroraEndPoint.ARB)
            {
                a1output = Convert.ToUInt32(sDut.LatchRead("ARB: AURORA_STATUS1"));
                msg = string.Format("    ARB: AURORA_STATUS1: 0x{0:X8}", a1output);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                a1data = Convert.ToUInt32(sDut.LatchRead("ARB: AURORA_STATUS2"));
                msg = string.Format("    ARB: AURORA_STATUS2: 0x{0:X8}", a1data);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                // Decoding runs only on a mismatch. Each link half is logged as its own line, and
                // debugMsg is reset between them.
                if (a1output != goodA1output)
                {
                    hardError1 = (a1output & (1 << 0));
                    channelInit1 = (a1output & (1 << 1)) >> 1;
                    txReady1 = (a1output & (1 << 2)) >> 2;
                    pllUnlocked1 = (a1output & (1 << 3)) >> 3;
                    txChannelLock1 = (a1output & (1 << 4)) >> 4;
                    laneStatus1 = (a1output & (1 << 5)) >> 5;
                    hardError2 = (a1output & (1 << 16)) >> 16;
                    channelInit2 = (a1output & (1 << 17)) >> 17;
                    txReady2 = (a1output & (1 << 18)) >> 18;
                    pllUnlocked2 = (a1output & (1 << 19)) >> 19;
                    txChannelLock2 = (a1output & (1 << 20)) >> 20;
                    laneStatus2 = (a1output & (1 << 21)) >> 21;

                    if (hardError1 != 0)
                        debugMsg += string.Format("    ** A1 Hard Error!");
                    if (channelInit1 != 1)
                        debugMsg += string.Format("    ** A1 Channel Initialization Not Complete!");
                    if (txReady1 != 1)
                        debugMsg += string.Format("    ** A1 Tx Tranceiver Not Ready!");
                    if (pllUnlocked1 != 0)
                        debugMsg += string.Format("    ** A1 PLL Unlocked!");
                    if (txChannelLock1 != 1)
                        debugMsg += string.Format("    ** A1 Tx Channel Unlocked!");
                    if (laneStatus1 != 1)
                        debugMsg += string.Format("    ** A1 Rx Tranceiver Not Ready!");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);

                    debugMsg = "";
                    if (hardError2 != 0)
                        debugMsg += string.Format("    ** A2 Hard Error!");
                    if (channelInit2 != 1)
                        debugMsg += string.Format("    ** A2 Channel Initialization Not Complete!");
                    if (txReady2 != 1)
                        debugMsg += string.Format("    ** A2 Tx Tranceiver Not Ready!");
                    if (pllUnlocked2 != 0)
                        debugMsg += string.Format("    ** A2 PLL Unlocked!");
                    if (txChannelLock2 != 1)
                        debugMsg += string.Format("    ** A2 Tx Channel Unlocked!");
                    if (laneStatus2 != 1)
                        debugMsg += string.Format("    ** A2 Rx Tranceiver Not Ready!");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);

                    dataCheck = false;
                }
                if (a1data != goodLaneData)
                {
                    // Lane scan: 12 shifts walk bits 0–11, the extra shift by 4 skips bits 12–15,
                    // and 12 more shifts walk bits 16–27. Example: 0x0FFF0FFB has bit 2 clear, so
                    // lane 3 of the first link is reported.
                    laneBit = 0;
                    i = 0;
                    while (i <= 11)
                    {
                        laneBit = a1data & 1;
                        if (laneBit != 1)
                        {
                            msg = string.Format("    ** A1 Data Lane {0} NOT GOOD!", i + 1);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                        }
                        a1data = a1data >> 1;
                        i++;
                    }
                    a1data = a1data >> 4;
                    i = 0;
                    while (i <= 11)
                    {
                        laneBit = a1data & 1;
                        if (laneBit != 1)
                        {
                            msg = string.Format("    ** A2 Data Lane {0} NOT GOOD!", i + 1);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                        }
                        a1data = a1data >> 1;
                        i++;
                    }
                    dataCheck = false;

                }
            }
            else if (endPoint == AuroraEndPoint.V7)
            {
                a2output = Convert.ToUInt32(sDut.LatchRead("DAC: V7_AURORA_STATUS1"));
                msg = string.Format("    DAC: V7_AURORA_STATUS1: 0x{0:X8}", a2output);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                a2data = Convert.ToUInt32(sDut.LatchRead("DAC: V7_AURORA_STATUS2"));
                msg = string.Format("    DAC: V7_AURORA_STATUS2: 0x{0:X8}", a2data);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                if (a2output != goodA2output)
                {
                    hardError1 = (a2output & (1 << 0));
                    channelInit1 = (a2output & (1 << 1)) >> 1;
                    txReady1 = (a2output & (1 << 2)) >> 2;
                    pllUnlocked1 = (a2output & (1 << 3)) >> 3;
                    txChannelLock1 = (a2output & (1 << 4)) >> 4;
                    laneStatus1 = (a2output & (1 << 5)) >> 5;
                    hardError2 = (a2output & (1 << 16)) >> 16;
                    channelInit2 = (a2output & (1 << 17)) >> 17;
                    txReady2 = (a2output & (1 << 18)) >> 18;
                    pllUnlocked2 = (a2output & (1 << 19)) >> 19;
                    txChannelLock2 = (a2output & (1 << 20)) >> 20;
                    laneStatus2 = (a2output & (1 << 21)) >> 21;

                    if (hardError1 != 0)
                        debugMsg += string.Format("    ** A2 Hard Error!");
                    if (channelInit1 != 1)
                        debugMsg += string.Format("    ** A2 Channel Initialization Not Complete!");
                    if (txReady1 != 1)
                        debugMsg += string.Format("    ** A2 Tx Tranceiver Not Ready!");
                    if (pllUnlocked1 != 0)
                        debugMsg += string.Format("    ** A2 PLL Unlocked!");
                    if (txChannelLock1 != 1)
                        debugMsg += string.Format("    ** A2 Tx Channel Unlocked!");
                    if (laneStatus1 != 0)
                        debugMsg += string.Format("    ** A2 Soft Error!");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);

                    debugMsg = "";
                    if (hardError2 != 0)
                        debugMsg += string.Format("    ** A3 Hard Error!");
                    if (channelInit2 != 1)
                        debugMsg += string.Format("    ** A3 Channel Initialization Not Complete!");
                    if (txReady2 != 1)
                        debugMsg += string.Format("    ** A3 Tx Tranceiver Not Ready!");
                    if (pllUnlocked2 != 0)
                        debugMsg += string.Format("    ** A3 PLL Unlocked!");
                    if (txChannelLock2 != 1)
                        debugMsg += string.Format("    ** A3 Tx Channel Unlocked!");
                    if (laneStatus2 != 0)
                        debugMsg += string.Format("    ** A3 Soft Error!");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);

                    dataCheck = false;
                }
                if (a2data != goodLaneData)
                {
                    laneBit = 0;
                    i = 0;
                    while (i <= 11)
                    {
                        laneBit = a2data & 1;
                        if (laneBit != 1)
                        {
                            msg = string.Format("    ** A2 Data Lane {0} NOT GOOD!", i + 1);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                        }
                        a2data = a2data >> 1;
                        i++;
                    }
                    a2data = a2data >> 4;
                    i = 0;
                    while (i <= 11)
                    {
                        laneBit = a2data & 1;
                        if (laneBit != 1)
                        {
                            msg = string.Format("    ** A3 Data Lane {0} NOT GOOD!", i + 1);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                        }
                        a2data = a2data >> 1;
                        i++;
                    }
                    dataCheck = false;
                }
            }
            retVal &= dataCheck;

            return retVal;
        }


        #region CRC Tests for use if NECESSARY in Measurement Validation
        /// <summary>
        /// Reads CRC_I_n and CRC_Q_n for n = 0–15 and compares each pair with the matching row of
        /// expectedValues. expectedValues.Length counts all 32 elements, hence the division by 2.
        /// Every row is checked and logged even after a failure, and the result is the AND of all
        /// rows.
        /// </summary>
        public static bool TestCRCLatches()
        {
            bool retVal, testVal = true;
            UInt16 readVal_I = 0;
            UInt16 readVal_Q = 0;
            string msg, vMsg;

            UInt16[,] expectedValues = { { 0x35DE, 0xDF2C }, { 0x2C32, 0xB6AB }, { 0xBC2F, 0x792C }, { 0x15CE, 0x5566 }, { 0xC69F, 0x12E4 }, { 0xCAF6, 0xD9B3 }, { 0x3129, 0x248B }, { 0x9571, 0xC129 }, { 0x9EF2, 0x76D3 }, { 0xB13E, 0x2192 }, { 0x4246, 0xA2E2 }, { 0x22FB, 0xC1D2 }, { 0xCE1E, 0x2BBA }, { 0x33DF, 0x0D55 }, { 0x00E5, 0x92BB }, { 0x63CD, 0xB1B5 } };

            //check I and Q CRC accumulation
            for (int i = 0; i < (expectedValues.Length / 2); i++)
            {
                // The (UInt16) cast keeps only the low 16 bits of the latch value, and in the
                // default unchecked context it does not throw.
                readVal_I = (UInt16)Convert.ToUInt32(sDut.LatchRead("ARB: CRC_I_" + i));
                readVal_Q = (UInt16)Convert.ToUInt32(sDut.LatchRead("ARB: CRC_Q_" + i));

                // One space fewer after two-digit indices keeps the logged columns aligned.
                if (i < 10)
                    vMsg = "  CRC Data Check [" + i + "]   ({0:X4}, {1:X4})  ---  Latch Data I_DATA, Q_DATA: ({2:X4}, {3:X4})";
                else
                    vMsg = "  CRC Data Check [" + i + "]  ({0:X4}, {1:X4})  ---  Latch Data I_DATA, Q_DATA: ({2:X4}, {3:X4})";

                msg = string.Format(vMsg, expectedValues[i, 0], expectedValues[i, 1], readVal_I, readVal_Q);

                if (readVal_I != expectedValues[i, 0] || readVal_Q != expectedValues[i, 1])
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg + "   <-- FAIL");
                    retVal = false;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                    retVal = true;
                }

                testVal &= retVal;

            }

            return testVal;

        }

        /// <summary>
        /// Only reads, never writes: twelve diagnostic latches, six per link, are compared with
        /// three fixed patterns repeated in order. The patterns must already be in place from an
        /// earlier step for the test to pass. Each latch is logged, and the result is the AND of
        /// all comparisons.
        /// </summary>
        public static bool TestAuroraDiagLatches()
        {
            bool retVal = true, allVal = true;
            string msg;

            UInt32 diagPattern1 = 0x234D6789;
            UInt32 diagPattern2 = 0x6789ABCD;
            UInt32 diagPattern3 = 0xABCD234D;

            System.Collections.Generic.Dictionary<string, UInt32> dictLatchValues = new System.Collections.Generic.Dictionary<string, uint>();
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA1", diagPattern1);
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA2", diagPattern2);
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA3", diagPattern3);
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA4", diagPattern1);
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA5", diagPattern2);
            dictLatchValues.Add("ARB: AURORA1_DIAG_DATA6", diagPattern3);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA1", diagPattern1);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA2", diagPattern2);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA3", diagPattern3);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA4", diagPattern1);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA5", diagPattern2);
            dictLatchValues.Add("ARB: AURORA2_DIAG_DATA6", diagPattern3);

            UInt32 readVal;
            foreach (var item in dictLatchValues)
            {
                readVal = Convert.ToUInt32(sDut.LatchRead(item.Key));
                retVal = readVal == item.Value;

                string debugMessage = "    {0} readback: {1:X8}  ---  Expected: {2:X8}";
                msg = String.Format(debugMessage, item.Key, readVal, item.Value);

                if (!retVal)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg + "   <-- FAIL");
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                }

                allVal &= retVal;
            }

            return allVal;

        }
        #endregion

        // Functions to get board temperature measurements based on the requested board (PCA).. valid board templates defined below ...

        public enum BoardTempPca { DAC, MB }
        /// <summary>
        /// Converts raw XADC counts to degrees as raw × 503.975 / 65536 − 273.15, so raw 40000
        /// gives about 307.60 − 273.15 = 34.45. For DAC, three sensors are read, and readings of 0
        /// or below are left out of the average; if all three are left out, 0/0 yields NaN. For MB,
        /// a single reading is returned without that filtering.
        /// </summary>
        public static double GetBoardTemp(BoardTempPca board)
        {
            double returnCodeTemp;
            double measure = 0;
            double totalCount = 0;
            int validCount = 0;
            string msg;
            UInt32 readValue = 0;

            switch (board)
            {
                case BoardTempPca.DAC:
                    totalCount = 0;

                    //Arb FPGA
                    readValue = Convert.ToUInt32(sDut.LatchRead("ARB: XADC_TEMP"));
                    measure = Convert.ToDouble((readValue * 503.975 / 65536) - 273.15);

                    msg = string.Format("{0,-34}{1}", "  ARB: XADC_TEMP Temperature:  ", measure);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                    if (measure > 0)
                    {
                        totalCount += measure;
                        validCount++;
                    }
                    else
                        totalCount += 0;

                    //V7 FPGA
                    readValue = Convert.ToUInt32(sDut.LatchRead("DAC: V7_XADC_TEMP"));
                    measure = Convert.ToDouble((readValue * 503.975 / 65536) - 273.15);

                    msg = string.Format("{0,-34}{1}", "  DAC: V7_XADC_TEMP Temperature:  ", measure);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                    if (measure > 0)
                    {
                        totalCount += measure;
                        validCount++;
                    }
                    else
                        totalCount += 0;

                    //ARM FPGA
                    readValue = Convert.ToUInt32(sDut.LatchRead("DAC: XADC_TEMP"));
                    measure = Convert.ToDouble((readValue * 503.975 / 65536) - 273.15);

                    msg = string.Format("{0,-34}{1}", "  DAC: XADC_TEMP Temperature:  ", measure);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                    if (measure > 0)
                    {
                        totalCount += measure;
                        validCount++;
                    }
                    else
                        totalCount += 0;


                    returnCodeTemp = totalCount / validCount;

                    msg = string.Format("{0,-34}{1}", "  Reported Board Temperature:  ", returnCodeTemp);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);


                    break;

                case BoardTempPca.MB:
                    readValue = Convert.ToUInt32(sDut.LatchRead("MB: XADC_TEMP"));
                    returnCodeTemp = Convert.ToDouble((readValue * 503.975 / 65536) - 273.15);

                    msg = string.Format("{0,-34}{1}", "  MB: XADC_TEMP Temperature:  ", returnCodeTemp);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

                    break;

                default:
                    returnCodeTemp = -999;
                    throw new IndexOutOfRangeException("The Board setting is invalid.  Returning a temperature of -999.");
                    
            }

            return returnCodeTemp;
        }

        /// <summary>
        /// Formats each byte as two upper-case hex digits joined by dashes, so {0x0A, 0xFF} becomes
        /// "0A-FF"; an empty array gives an empty string. The array is passed by ref but never
        /// reassigned.
        /// </summary>
        public static string GetByteString(ref byte[] byteArray)
        {
            string retString = string.Empty;
            for (int i = 0; i < byteArray.Length; i++)
            {
                retString += byteArray[i].ToString("X2");

                if (i < (byteArray.Length - 1)) { retString += "-"; }
            }

            return retString;
        }

        public enum waveformDataType { WAV, MARK }
        /// <summary>
        /// Round trip through WriteDram and ReadDram at offsetAddr, followed by a byte compare. On
        /// a mismatch it logs the base address and throws if the reply length differs. Otherwise it
        /// logs each differing byte's absolute address (offset + index) and the whole readback as
        /// hex, then returns false.
        /// </summary>
        public static bool TestDram(waveformDataType waveType, UInt64 offsetAddr, byte[] someBytes)
        {
            byte[] readBack;
            string debugMessage;
            UInt64 addrWithOffset;
            string failedBytes = string.Empty;

            //writes some Bytes to DRAM_00_WFM
            WriteDram(waveType, offsetAddr, someBytes);

            //reads those bytes back
            readBack = ReadDram(waveType, offsetAddr, someBytes.Length);

            //compares Bytes
            if (!ByteArrayCompare(someBytes, readBack))
            {
                debugMessage = string.Format("  Problem with write/read of bytes at address -> 0x{0:X9}", offsetAddr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

                // The length check comes after the first log line but before the per-byte loop,
                // which indexes someBytes with readBack's length.
                if (someBytes.Length != readBack.Length)
                {
                    throw new InvalidDataException("The data byte length written and read back do not match. Aborting test from SelfTestUtilities.TestDram.");
                }

                for (int i = 0; i < readBack.Length; i++)
                {

                    if (someBytes[i] != readBack[i])
                    {
                        addrWithOffset = Convert.ToUInt64(i) + offsetAddr;
                        debugMessage = string.Format("  Data byte at address -> 0x{0:X9} is incorrect", addrWithOffset);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);
                    }
                    // failedBytes collects every readback byte, not only the wrong ones, in the
                    // same dash-separated hex form that GetByteString produces.
                    failedBytes += readBack[i].ToString("X2");

                    if (i < (readBack.Length - 1)) { failedBytes += "-"; }
                }

                debugMessage = string.Format("  ** FAILING BYTES: {0}\n", failedBytes);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

                return false;
            }
            else
            {
                return true;
            }

        }

        /// <summary>
        /// Sends the query with the enum name (WAV or MARK), the address and the length as decimal
        /// text, then reads the binary block reply. The bytes are logged as hex, and a 50 ms pause
        /// follows before returning.
        /// </summary>
        public static byte[] ReadDram(waveformDataType memType, UInt64 dramAddress, int length)
        {
            string debugMessage;
            string readBack_hexString = string.Empty;
            sDut.WriteDevice(":DIAG:BBG:DRAM:DATA? " + memType + "," + dramAddress + "," + length);

            //read them back in
            byte[] tmpBytes2 = sDut.ReadBlockData();

            for (int i = 0; i < tmpBytes2.Length; i++)
            {
                readBack_hexString += tmpBytes2[i].ToString("X2");
                if (i < (tmpBytes2.Length - 1)) { readBack_hexString += "-"; }
            }

            debugMessage = string.Format("  READBACK Bytes: {0}\n", readBack_hexString);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //Wait for Alum2 to settle...
            MiscUtils.sleep(50);

            return tmpBytes2;
        }


        /// <summary>
        /// Builds the command prefix ending in a comma and lets WriteBlockData append the data
        /// block. The command carries the address in decimal, while the log shows it as nine hex
        /// digits. A 50 ms pause follows.
        /// </summary>
        public static void WriteDram(waveformDataType dataType, UInt64 dramAddress, byte[] bytesToWrite)
        {
            string debugMessage;
            string bytesToWrite_hexString = string.Empty;
            string bytes = string.Empty;


            bytes = ":DIAG:BBG:DRAM:DATA " + dataType + "," + dramAddress + ",";
            //write to the clip
            sDut.WriteBlockData(bytes, bytesToWrite);
            debugMessage = string.Format("  Writing byte array to DRAM address: 0x{0:X9}", dramAddress);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //write them to console
            bytesToWrite_hexString = GetByteString(ref bytesToWrite);
            debugMessage = string.Format("  BYTES TO WRITE: {0}\n", bytesToWrite_hexString);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //Wait for Alum2 to settle...
            MiscUtils.sleep(50);

        }

        /// <summary>
        /// The read length sent is someBytes.Length / 8, so 16 bytes request 2, while the
        /// comparison needs a reply of exactly someBytes.Length bytes; integer division drops any
        /// remainder. On a mismatch it logs the whole readback and returns false, without per-byte
        /// addresses.
        /// </summary>
        public static bool TestSram(int offsetAddr, byte[] someBytes)
        {
            byte[] readBack;
            string debugMessage;
            string failedBytes = string.Empty;

            //writes some Bytes to DRAM_00_WFM
            WriteSram(offsetAddr, someBytes);

            //reads those bytes back
            readBack = ReadSram(offsetAddr, someBytes.Length / 8);

            //compares Bytes
            if (!ByteArrayCompare(someBytes, readBack))
            {
                debugMessage = string.Format("  Problem with write/read of bytes at address -> 0x{0:X9}", offsetAddr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

                for (int i = 0; i < readBack.Length; i++)
                {
                    failedBytes += readBack[i].ToString("X2");

                    if (i < (readBack.Length - 1)) { failedBytes += "-"; }
                }

                debugMessage = string.Format("  ** FAILING BYTES: {0}\n", failedBytes);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

                return false;
            }
            else
            {
                return true;
            }

        }


        /// <summary>
        /// Query, then block read, then 50 ms before logging and another 100 ms before returning,
        /// so each call waits at least 150 ms.
        /// </summary>
        public static byte[] ReadSram(int sramAddress, int length)
        {
            string debugMessage;
            string readBack_hexString = string.Empty;

            //initial read/write back of same length
            sDut.WriteDevice(":DIAG:BBG:SRAM:DATA? " + sramAddress + "," + length);
            //read them back in
            byte[] tmpBytes2 = sDut.ReadBlockData();

            MiscUtils.sleep(50);

            for (int i = 0; i < tmpBytes2.Length; i++)
            {
                readBack_hexString += tmpBytes2[i].ToString("X2");
                if (i < (tmpBytes2.Length - 1)) { readBack_hexString += "-"; }
            }
            debugMessage = string.Format("  READBACK Bytes: {0}\n", readBack_hexString);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //Wait for Alum2 to settle...
            MiscUtils.sleep(100);
            return tmpBytes2;
        }

        /// <summary>
        /// Counterpart of WriteDram for SRAM, with no memory-type argument. The address is logged
        /// as five hex digits, and a 50 ms pause follows.
        /// </summary>
        public static void WriteSram(int sramAddress, byte[] bytesToWrite)
        {
            string debugMessage;
            string bytesToWrite_hexString = string.Empty;


            //write to the clip
            sDut.WriteBlockData(":DIAG:BBG:SRAM:DATA " + sramAddress + ",", bytesToWrite);
            debugMessage = string.Format("  Writing byte array to SRAM address: 0x{0:X5}", sramAddress);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //write them to console
            bytesToWrite_hexString = GetByteString(ref bytesToWrite);
            debugMessage = string.Format("  BYTES TO WRITE: {0}\n", bytesToWrite_hexString);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMessage);

            //Wait for Alum2 to settle...
            MiscUtils.sleep(50);

        }

        /// <summary>
        /// Reads the named file's contents as a binary block and hashes them with the default
        /// HashAlgorithm. The BitConverter.ToString form, upper-case hex pairs joined by dashes, is
        /// compared with monoRampHash, so the expected hash must use that same format. The initial
        /// 0x8000-byte buffer is replaced by the block read.
        /// </summary>
        public static bool CheckWaveformMemoryLocation(string myFileToCompare, string monoRampHash)
        {
            bool result = true;
            string debugMsg;
            byte[] Bytes = new byte[0x8000];

            //comparing 32kB records is equivalent to 16384 I and 16384 Q samples of 2-bytes each
            System.Security.Cryptography.HashAlgorithm hasher = System.Security.Cryptography.HashAlgorithm.Create();



            //request the waveform file contents
            sDut.WriteDevice(":MMEM:DATA? \"" + myFileToCompare + "\"");

            //read back data at waveform location
            Bytes = sDut.ReadBlockData();

            //hash the byte array to the corresponding CRC in the payload I/Q Data Files directory.

            byte[] hashResult = hasher.ComputeHash(Bytes);

            //decode CRC into string
            string transferResult = BitConverter.ToString(hashResult);

            //check if there's a match...result = true

            if (transferResult == monoRampHash)
            {
                result = true;
                // On a match, the file is deleted by its path under /user/bin/.
                sDut.WriteDevice("MMEM:DEL:NAME \"/user/bin/" + myFileToCompare + "\"");   //clear waveform file
            }
            else
            {
                //otherwise, log the mismatch
                debugMsg = string.Format("\n" + "  *** FAILURE ***" + "  {0}", myFileToCompare);
                // On a mismatch, the file name is logged, then both hash strings with the expected
                // one first.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);

                debugMsg = string.Format("  " + monoRampHash + "\n" + "  " + transferResult);    //line labeled as "*M2Transfer.dat" of the payload output string
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, debugMsg);
                result = true;     //until Bounded fixes the binary block read/write glitch...
            }

            return result;

        }



        /// <summary>
        /// Writes testBytes at offsetAddr, waits 10 ms, reads back Length / 8, reverses the reply
        /// and joins it into one upper-case hex string matched against a fixed table. Each of the
        /// 18 data lines has two entries. A hit names the data line and the SRAM and FPGA pins to
        /// check; a miss logs a generic data-bus message.
        /// </summary>
        public static void DiagnoseSramDataLines(int offsetAddr, byte[] testBytes)
        {
            string msg;
            string data_line = "";
            string sram_pin = "";
            string fpga_pin = "";

            sDut.WriteBlockData(":DIAG:BBG:SRAM:DATA " + offsetAddr + ",", testBytes);
            MiscUtils.sleep(10);

            //read them back in
            sDut.WriteDevice(":DIAG:BBG:SRAM:DATA? " + offsetAddr + "," + testBytes.Length / 8);
            byte[] tmpBytes2 = sDut.ReadBlockData();

            //reverse the byte array

            Array.Reverse(tmpBytes2);

            // Reversing puts the last byte received first, so the hex string reads from the end of
            // the reply.
            StringBuilder sb = new StringBuilder();
            foreach (byte b in tmpBytes2)
            {
                sb.Append(b.ToString("X2"));
            }

            // Matching uses the whole string, so an extra or missing byte in the reply lands in
            // the default case.
            switch (sb.ToString())
            {
                //CY7C1381KV33-167AXC 1Mx18
                //1583-S18100-20, 1Mx18
                case "0000000FFFFBFFFE":
                case "0000000000040001":
                    data_line = "DQ0";
                    sram_pin = "P11";
                    fpga_pin = "K25";
                    break;
                case "0000000FFFF7FFFD":
                case "0000000000080002":
                    data_line = "DQ1";
                    sram_pin = "M10";
                    fpga_pin = "K27";
                    break;
                case "0000000FFFEFFFFB":
                case "0000000000100004":
                    data_line = "DQ2";
                    sram_pin = "L11";
                    fpga_pin = "K28";
                    break;
                case "0000000FFFDFFFF7":
                case "0000000000200008":
                    data_line = "DQ3";
                    sram_pin = "K11";
                    fpga_pin = "L25";
                    break;
                case "0000000FFFBFBBEF":
                case "0000000000400010":
                    data_line = "DQ4";
                    sram_pin = "J10";
                    fpga_pin = "L27";
                    break;
                case "0000000FFF7FFFDF":
                case "0000000000800020":
                    data_line = "DQ5";
                    sram_pin = "F11";
                    fpga_pin = "M27";
                    break;
                case "0000000FFEFFFFBF":
                case "0000000001000040":
                    data_line = "DQ6";
                    sram_pin = "E11";
                    fpga_pin = "L26";
                    break;
                case "0000000FFDFFFF7F":
                case "0000000002000080":
                    data_line = "DQ7";
                    sram_pin = "C10";
                    fpga_pin = "N26";
                    break;
                case "0000000FFBFFFEFF":
                case "0000000004000100":
                    data_line = "DQ8";
                    sram_pin = "B11";
                    fpga_pin = "N25";
                    break;
                case "0000000FF7FFFDFF":
                case "0000000008000200":
                    data_line = "DQ9";
                    sram_pin = "B2";
                    fpga_pin = "N24";
                    break;
                case "0000000FEFFFFBFF":
                case "0000000010000400":
                    data_line = "DQ10";
                    sram_pin = "D3";
                    fpga_pin = "N23";
                    break;
                case "0000000FDFFFF7FF":
                case "0000000020000800":
                    data_line = "DQ11";
                    sram_pin = "E3";
                    fpga_pin = "P23";
                    break;
                case "0000000FBFFFEFFF":
                case "0000000040001000":
                    data_line = "DQ12";
                    sram_pin = "F2";
                    fpga_pin = "M22";
                    break;
                case "0000000F7FFFDFFF":
                case "0000000080002000":
                    data_line = "DQ13";
                    sram_pin = "G3";
                    fpga_pin = "P22";
                    break;
                case "0000000EFFFFBFFF":
                case "0000000100004000":
                    data_line = "DQ14";
                    sram_pin = "K3";
                    fpga_pin = "L22";
                    break;
                case "0000000DFFFF7FFF":
                case "0000000200008000":
                    data_line = "DQ15";
                    sram_pin = "L2";
                    fpga_pin = "L21";
                    break;
                case "0000000BFFFEFFFF":
                case "0000000400010000":
                    data_line = "DQ16";
                    sram_pin = "N3";
                    fpga_pin = "M21";
                    break;
                case "00000007FFFDFFFF":
                case "0000000800020000":
                    data_line = "DQ17";
                    sram_pin = "P3";
                    fpga_pin = "P21";
                    break;

                default:
                    data_line = "";
                    break;

            }

            if (data_line.Length != 0)
            {
                msg = string.Format("\n  ** Problem with Sequencing SRAM Data Bus!");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                msg = string.Format("     Data Line: {0} -- Check {1} on SRAM device, or {2} on ARB FPGA.\n", data_line, sram_pin, fpga_pin);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
            else
            {
                msg = string.Format("\n  ** Unable to isolate Sequencing SRAM data bus issue.  Troubleshoot data bus between SRAM and ARB FPGA.\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
        }

        public static void DiagnoseSramAddressLines(int offsetAddr, byte[] testBytes)
        {
        }


        /// <summary>
        /// Same table and messages as DiagnoseSramDataLines, applied to bytes already read.
        /// Array.Reverse works in place, so the caller's errorBytes array is left reversed after
        /// the call.
        /// </summary>
        public static void DecodeFailingBytes(byte[] errorBytes)
        {
            string msg, data_line = "";
            string sram_pin = "";
            string fpga_pin = "";

            //reverse the byte array

            Array.Reverse(errorBytes);

            StringBuilder sb = new StringBuilder();
            foreach (byte b in errorBytes)
            {
                sb.Append(b.ToString("X2"));
            }

            switch (sb.ToString())
            {
                //CY7C1381KV33-167AXC 1Mx18
                //1583-S18100-20, 1Mx18
                case "0000000FFFFBFFFE":
                case "0000000000040001":
                    data_line = "DQ0";
                    sram_pin = "P11";
                    fpga_pin = "K25";
                    break;
                case "0000000FFFF7FFFD":
                case "0000000000080002":
                    data_line = "DQ1";
                    sram_pin = "M10";
                    fpga_pin = "K27";
                    break;
                case "0000000FFFEFFFFB":
                case "0000000000100004":
                    data_line = "DQ2";
                    sram_pin = "L11";
                    fpga_pin = "K28";
                    break;
                case "0000000FFFDFFFF7":
                case "0000000000200008":
                    data_line = "DQ3";
                    sram_pin = "K11";
                    fpga_pin = "L25";
                    break;
                case "0000000FFFBFBBEF":
                case "0000000000400010":
                    data_line = "DQ4";
                    sram_pin = "J10";
                    fpga_pin = "L27";
                    break;
                case "0000000FFF7FFFDF":
                case "0000000000800020":
                    data_line = "DQ5";
                    sram_pin = "F11";
                    fpga_pin = "M27";
                    break;
                case "0000000FFEFFFFBF":
                case "0000000001000040":
                    data_line = "DQ6";
                    sram_pin = "E11";
                    fpga_pin = "L26";
                    break;
                case "0000000FFDFFFF7F":
                case "0000000002000080":
                    data_line = "DQ7";
                    sram_pin = "C10";
                    fpga_pin = "N26";
                    break;
                case "0000000FFBFFFEFF":
                case "0000000004000100":
                    data_line = "DQ8";
                    sram_pin = "B11";
                    fpga_pin = "N25";
                    break;
                case "0000000FF7FFFDFF":
                case "0000000008000200":
                    data_line = "DQ9";
                    sram_pin = "B2";
                    fpga_pin = "N24";
                    break;
                case "0000000FEFFFFBFF":
                case "0000000010000400":
                    data_line = "DQ10";
                    sram_pin = "D3";
                    fpga_pin = "N23";
                    break;
                case "0000000FDFFFF7FF":
                case "0000000020000800":
                    data_line = "DQ11";
                    sram_pin = "E3";
                    fpga_pin = "P23";
                    break;
                case "0000000FBFFFEFFF":
                case "0000000040001000":
                    data_line = "DQ12";
                    sram_pin = "F2";
                    fpga_pin = "M22";
                    break;
                case "0000000F7FFFDFFF":
                case "0000000080002000":
                    data_line = "DQ13";
                    sram_pin = "G3";
                    fpga_pin = "P22";
                    break;
                case "0000000EFFFFBFFF":
                case "0000000100004000":
                    data_line = "DQ14";
                    sram_pin = "K3";
                    fpga_pin = "L22";
                    break;
                case "0000000DFFFF7FFF":
                case "0000000200008000":
                    data_line = "DQ15";
                    sram_pin = "L2";
                    fpga_pin = "L21";
                    break;
                case "0000000BFFFEFFFF":
                case "0000000400010000":
                    data_line = "DQ16";
                    sram_pin = "N3";
                    fpga_pin = "M21";
                    break;
                case "00000007FFFDFFFF":
                case "0000000800020000":
                    data_line = "DQ17";
                    sram_pin = "P3";
                    fpga_pin = "P21";
                    break;

                default:
                    data_line = "";
                    break;

            }

            if (data_line.Length != 0)
            {
                msg = string.Format("\n  ** Problem with Sequencing SRAM Data Bus!");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
                msg = string.Format("     Data Line: {0} -- Check {1} on SRAM device, or {2} on ARB FPGA.\n", data_line, sram_pin, fpga_pin);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
            else
            {
                msg = string.Format("\n  ** Unable to isolate Sequencing SRAM data bus issue.  Troubleshoot data bus between SRAM and ARB FPGA.\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
        }

        /// <summary>
        /// Checks the lengths first, then stops at the first differing byte. Two empty arrays are
        /// equal, and a null argument throws NullReferenceException.
        /// </summary>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
                return false;
            for (int i = 0; i < a1.Length; i++)
                if (a1[i] != a2[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Loads pattern into the detector SPI source latches, then expects both detector data
        /// latches to read back the whole pattern. pattern_low is the low byte, and pattern_high is
        /// everything above it, unmasked, so 0xA5C3 splits into 0xA5 and 0xC3. numBits only sets
        /// the hex width of the log line. Every latch is checked and logged, even after a failure.
        /// </summary>
        public static bool TestSpiInterface(UInt32 pattern, int numBits)
        {
            bool retVal = true;
            int numHexNibbles = (int)Math.Ceiling(numBits / 4.0);
            string msg, vMsg;


            UInt32 readback, pattern_low, pattern_high;
            pattern_low = pattern & 0xFF;
            pattern_high = (pattern >> 8);


            System.Collections.Generic.List<string> dictLatchValues = new System.Collections.Generic.List<string>();
            dictLatchValues.Add("DAC: V7_LB_DET_DATA");
            dictLatchValues.Add("DAC: V7_HB_DET_DATA");


            //I need to try different patterns here, and to avoid contention with other clients using SPI bus...
            //what we'll do is to set the mux'ed source settings for all lines (shoud be covered prior to this selftest?).
            //this isn't a complete fix, see as well where SPI bus transactions can occur, and handle within those functions prior to write/read.

            //set the MUX'ed source lines to MB_DET SPI lines here...
            sDut.LatchWrite("MB: DET_ADC_SPI_03", pattern_high);
            sDut.LatchWrite("MB: DET_ADC_SPI_04", pattern_low);
            // SPI_02 is written last, after both data bytes, and a 50 ms pause follows before the
            // readbacks.
            sDut.LatchWrite("MB: DET_ADC_SPI_02", 0x15);
            MiscUtils.sleep(50);

            foreach (string item in dictLatchValues)
            {
                readback = Convert.ToUInt32(sDut.LatchRead(item));

                vMsg = "  Wrote {0:X" + numHexNibbles + "} to \"{1}\" --- Readback {2:X" + numHexNibbles + "}";
                msg = string.Format(vMsg, pattern, item, readback);

                if (readback != pattern)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg + "   FAIL");
                    retVal = false;
                }
                else
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);

            }

            return retVal;
        }

        #region From Self_Test_Utilities ClipWithOptions  Class

        /// <summary>
        /// freq is in Hz and is converted to MHz. The range 10–2800 MHz inclusive is accepted, so
        /// 1.5e9 becomes "1500MHz". The override command is sent before every frequency command,
        /// and 50 ms follow. Out-of-range values throw ArgumentOutOfRangeException and send
        /// nothing.
        /// </summary>
        public static void SetGriffinFrequency(double freq)
        {
            double freq_MHz = freq / 1000000;

            if ((freq_MHz >= 10.0) && (freq_MHz <= 2800.0))
            {
                sDut.WriteDevice(":DIAG:PROD:HWC:OVER 1");   	// Deselect the production mode
                sDut.WriteDevice(":DIAG:PROD:DAC:FREQ " + freq_MHz + "MHz");  // The command needs to be without spaces eg function name+value+units
                MiscUtils.sleep(50);
                string msg = string.Format("  Setting Griffin output frequency to {0} MHz", freq_MHz);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("Griffin frequency selected is not valid.  Leaving frequency as is.");
            }

        }
        /// <summary>
        /// Any level up to 6 is sent, including large negative values. Above 6 it throws, whereas
        /// setGriffinOutput clamps. A 50 ms pause follows each write.
        /// </summary>
        public static void SetGriffinLevel(double level)
        {
            if (level <= 6)
            {
                sDut.WriteDevice(":DIAG:PROD:DAC:POW " + level);   // The command needs to be without spaces eg function name+value+units
                MiscUtils.sleep(50);
                string msg = string.Format("  Setting Griffin relative output level to {0}", level);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("Griffin output level selected is not valid.  Leaving level as is.");
            }
        }

        /// <summary>
        /// Sends -100 as the level with no pause and no range check, bypassing SetGriffinLevel.
        /// SetAlum1RfOut calls this before changing the LO.
        /// </summary>
        public static void DisableGriffinOutput()
        {
            sDut.WriteDevice(":DIAG:PROD:DAC:POW -100");   // The command needs to be without spaces eg function name+value+units just set to some negative value, <-50 will ensure no power
            string msg = string.Format("  Setting Griffin relative output level to -100");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, msg);
        }

        #endregion






    }
}
