/*
 * Calibrates the gain and offset of the analog-bus ADC on each selected board of the device under
 * test, then checks the result against a known reference voltage. UserRun first fills a set of
 * parallel lists from the BoardsToCal flags, one entry per board. It then walks those lists by
 * index. For each board it resets the calibration entries to unity, reads a ground node to derive
 * an offset correction, writes the nominal gain with that offset, and reads a reference node to
 * verify the result. Each board's pass or fail flag goes to the commit step, and any failure or
 * abort sets the overall outcome.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;

namespace Agilent.CalTest.TBird2Calibration.Measurements
{
    [CalTestAlgorithm(101, "ABUS Calibration")]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalAbus : TBird2AdjustmentBase
    {
        /// <summary>
        /// Bit flags, so several boards can be chosen at once, and UserRun tests each one with a
        /// bitwise AND.
        /// </summary>
        [Flags]
        public enum Boards : ulong
        {
            PsInterface = 0x01,
            BbIfGenerator = 0x02,
            Motherboard = 0x04,
            LoGenerator = 0x08,
            LinearUpcon1 = 0x10,
            LinearUpcon2 = 0x20,
            ModFilter = 0x40,
            LowBandModule = 0x80,
            HbDetector = 0x100,
            ElecAtten = 0x200,
            RearPanel = 0x400,
            Upconverter = 0x800,
            /// <summary>
            /// Every bit is set, so every board check in UserRun passes when this value is
            /// selected.
            /// </summary>
            All = 0xFFFFFFFFFFFFFFFF
        }

        /// <summary>
        /// Defaults to All, so if nothing else is set, every board that has a block in UserRun is
        /// queued.
        /// </summary>
        private Boards mBoardsToCal = Boards.All;
        public Boards BoardsToCal
        {
            get { return mBoardsToCal; }
            set { mBoardsToCal = value; }
        }


        /// <summary>
        /// Ten parallel lists follow, and entry i of each describes the same board, so they must
        /// only be appended and cleared together through AddAbusCalParams and ClearAbusCalParams.
        /// Each int[] here holds the indices within the board's gain and offset arrays that this
        /// calibration changes.
        /// </summary>
        private List<int[]> mCalArrayElements = new List<int[]>();
        private List<double> mRefAbusVoltages = new List<double>();
        private List<double> mNominalGain = new List<double>();
        private List<double> mNominalOffset = new List<double>();

        private List<string> mBoardNames = new List<string>();
        private List<string> mCalArrayGainNames = new List<string>();
        private List<string> mCalArrayOffsetNames = new List<string>();
        private List<string> mRefAbus = new List<string>();
        private List<string> mGroundAbus = new List<string>();
        private List<double> mMuxGainValue = new List<double>();

        public CalAbus(IContainer container)
            : base(container)
        {
        }

        public CalAbus()
        {
        }

        /// <summary>
        /// Setup runs the base setup before CalibrationBegin; cleanup reverses this, presetting
        /// adjustments and ending calibration before the base cleanup.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
        }
        protected override void UserCleanup()
        {
            Dut.AdjustmentPreset();
            CalibrationEnd();
            base.UserCleanup();
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            // The offset check uses an absolute limit in volts, while the reference check is
            // relative, in percent of the expected voltage.
            const double refNominalError = 0.1; // +/- 0.1 V
            const double refMeasError = 5; // Percent

            // Stays true only if every board passes, because each board's result is ANDed in at
            // the end of its iteration.
            bool calSuccess = true;

            // Clear existing lists
            ClearAbusCalParams();

            // Baseband IF Generator
            if ( (BoardsToCal & Boards.BbIfGenerator) != 0 ) 
            {
                const string kRefAbus = "DAC: +3.3V"; // 3.3V
                const string kGroundAbus = "DAC: DCOM_1"; // AUX MUX 1, input 1, board only
                // The arguments after the ground node are the expected reference voltage, nominal
                // gain, nominal offset and mux gain; a mux gain of 1 selects the plain offset rule
                // later.
                AddAbusCalParams("Baseband IF Generator", "DAC: ADC_GAIN", "DAC: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 3.3, 1, 0, 1);
            }

            // Motherboard
            if ( (BoardsToCal & Boards.Motherboard) != 0 ) 
            {
                const string kRefAbus = "MB: +5V_2"; // 5V
                const string kGroundAbus = "MB: DCOM_1"; // AUX MUX 1, input 1, board only
                AddAbusCalParams("Motherboard", "MB: ADC_GAIN", "MB: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 5, 4.375, -2.57142857142857, 1);
            }


            // Fixed LO Generator
            if ( (BoardsToCal & Boards.LoGenerator) != 0 ) 
            {
                const string kRefAbus = "LOG: +5V";
                const string kGroundAbus = "LOG: ACOM"; // AUX MUX 1, input 3, board only
                AddAbusCalParams("Fixed LO Generator", "LOG: ADC_GAIN", "LOG: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 5, 4.375, -2.57142857142857, 1);
            }

            // Agile Linear Upconverter #1
            if ( (BoardsToCal & Boards.LinearUpcon1) != 0 ) 
            {
                const string kRefAbus = "ALUM1: +8Vsw"; // 8 V 
                const string kGroundAbus = "ALUM1: ACOM"; // AUX MUX 1, input 6, board only
                AddAbusCalParams("Agile Linear Upconverter #1", "ALUM1: ADC_GAIN", "ALUM1: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 8, 4.375, -2.57142857142857, 1);
            }

            // Agile Linear Upconverter #2
            if ( (BoardsToCal & Boards.LinearUpcon2) != 0 ) 
            {
                const string kRefAbus = "ALUM2: +9Vsw";  // 9 V
                const string kGroundAbus = "ALUM2: ACOM_2"; // AUX MUX 1, input 7, one of two ACOM_2 (IG1448 or IG2447)
                AddAbusCalParams("Agile Linear Upconverter #2", "ALUM2: ADC_GAIN", "ALUM2: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 9, 4.375, -2.57142857142857, 1);
            }

            // Agile Mod Filter
            if ( (BoardsToCal & Boards.ModFilter) != 0 ) 
            {
                const string kRefAbus = "AMF: +1.5Vgg2"; // 1.5 V
                const string kGroundAbus = "AMF: ACOM"; // AUX MUX 1, input 8, board only
                AddAbusCalParams("Agile Mod Filter", "AMF: ADC_GAIN", "AMF: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 1.5, 4.375, -2.57142857142857, 1);
            }

            // Low-Band Module
            if ( (BoardsToCal & Boards.LowBandModule) != 0 ) 
            {
                const string kRefAbus = "LBM: +3.3VR_R"; // 3.3 V
                const string kGroundAbus = "LBM: ACOM_2"; // AUX MUX 1, input 9, one of two ACOM_2 (IG1448 or IG2447)
                AddAbusCalParams("Low-Band Module", "LBM: ADC_GAIN", "LBM: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 3.3, 4.375, -2.57142857142857, 1);
            }

            // Millimeter Wave Detector
            if ( (BoardsToCal & Boards.HbDetector) != 0 ) 
            {
                const string kRefAbus = "HBD: +3.3VAF"; // 3.3 V
                const string kGroundAbus = "HBD: ACOM"; // AUX MUX 1, input 11, board only
                AddAbusCalParams("Millimeter Wave Detector", "HBD: ADC_GAIN", "HBD: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 3.3, 4.375, -2.57142857142857, 1);
            }

            // Electronic Attenuator
            if ( (BoardsToCal & Boards.ElecAtten) != 0 ) 
            {
                const string kRefAbus = "EAT: +12VF"; // 12 V
                const string kGroundAbus = "EAT: ACOM"; // AUX MUX 1, input 13, board only
                AddAbusCalParams("Electronic Attenuator", "EAT: ADC_GAIN", "EAT: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 12, 4.375, -2.57142857142857, 1);
            }

            // Rear Panel
            if ( (BoardsToCal & Boards.RearPanel) != 0 ) 
            {
				// The rear panel is queued only when this card-data query returns some text.
				string r = Dut.QueryDevice("serv:prod:card:data? \"RPL\"");
				if (r != "") 
				{
					const string kRefAbus = "RPL: ABUS_VREF_P"; // 1.25 V D5 Reference
					const string kGroundAbus = "RPL: ABUS_VREF_P";
					// Uses a mux gain of 2 and a nominal offset of 1.25, so its offset is computed
					// by the mux rule, which subtracts 1.25 before halving.
					AddAbusCalParams("Rear Panel Board", "RPL: ADC_GAIN", "RPL: ADC_OFFSET", new int[] { 0 }, kRefAbus, kGroundAbus, 1.25, 1, 1.25, 2);
				}
            }


            // One step per queued board; IncrementProgress runs once per iteration even after an
            // abort, so the bar still reaches this total.
            SetProgressBarTotalSteps(mBoardNames.Count);

            for (int i = 0; i < mBoardNames.Count; i++)
            {
                List<double> newGainArray = null;
                List<double> newOffsetArray = null;
                bool isItemCalGood = true;

                // Each stage checks AbortRequested, so an abort skips the rest of this board and
                // of every later board while the loop still runs to its end.
                if ( !AbortRequested ) {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbosityVerbose, "\nCalibrating \"" + mBoardNames[i] + "\"");

                    newGainArray = GetCalArrayForReadWrite(mCalArrayGainNames[i]);
                    newOffsetArray = GetCalArrayForReadWrite(mCalArrayOffsetNames[i]); // Written to dut at end of loop if calibration is passing


                    // Setting gain 1 and offset 0 and then refreshing means the following ground
                    // reading is uncorrected.
                    for (int j = 0; j < mCalArrayElements[i].Length; j++)
                    {
                        newGainArray[mCalArrayElements[i][j]] = 1;
                        newOffsetArray[mCalArrayElements[i][j]] = 0;
                    }

                    Dut.CalArrayWrite(mCalArrayGainNames[i], newGainArray);
                    Dut.CalArrayWrite(mCalArrayOffsetNames[i], newOffsetArray);

                    Dut.CalRefresh();
                }

                if ( !AbortRequested ) {
                    // The ground node reading becomes the basis of the offset correction for every
                    // listed index.
                    double measGround = Dut.AbusRead(mGroundAbus[i], 1024, 20, 0);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbosityVerbose, string.Format("{0} Meas = {1}", mGroundAbus[i], measGround));

                    for (int j = 0; j < mCalArrayElements[i].Length; j++)
                    {
                        // For mux boards, the nominal offset is removed and the result is scaled
                        // by the mux gain: with the rear panel values, a ground reading of 1.27
                        // gives -((1.27 - 1.25) / 2) = -0.01. For other boards, a reading of 0.03
                        // simply gives -0.03.
                        if ( mMuxGainValue[i] != 1 ) {
                            newOffsetArray[mCalArrayElements[i][j]] = -((measGround - mNominalOffset[i]) / mMuxGainValue[i]); // Abus mux gain value must be accounted for in the offset correction value
                        }
                        else {
                            newOffsetArray[mCalArrayElements[i][j]] = -(measGround / mMuxGainValue[i]); // Abus mux gain value must be accounted for in the offset correction value
                        }
                    }

                    // Only the first listed index is checked, which covers all of them because
                    // each index receives the same correction.
                    double limit = refNominalError;
                    if ( mMuxGainValue[i] != 1 ) {
                        // The nominal offset was already removed from the correction above, so the
                        // correction itself is held within +/- the limit. A correction of -0.5 or
                        // +0.11 fails against the 0.1 V limit.
                        if ( Math.Abs(newOffsetArray[mCalArrayElements[i][0]]) > limit ) {
                            isItemCalGood = false;
                            LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} offset correction value {1} is > the nominal correction {2} +/- {3} V. ***** FAIL", mGroundAbus[i], newOffsetArray[mCalArrayElements[i][0]], mNominalOffset[i], limit));
                        }
                    }
                    else {
                        // Compares the correction with the nominal offset; for the Baseband IF
                        // Generator, whose nominal offset is 0, a correction of -0.03 passes and
                        // -0.15 fails.
                        if ( Math.Abs(newOffsetArray[mCalArrayElements[i][0]] - mNominalOffset[i]) > limit ) {
                            isItemCalGood = false;
                            LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} offset correction value {1} is > the nominal correction {2} +/- {3} V. ***** FAIL", mGroundAbus[i], newOffsetArray[mCalArrayElements[i][0]], mNominalOffset[i], limit));
                        }
                    }
                }

                if ( !AbortRequested ) {
                    // The gain is not measured; every listed index gets the board's nominal gain,
                    // which is written with the new offset and refreshed before the reference
                    // check.
                    for (int j = 0; j < mCalArrayElements[i].Length; j++)
                        newGainArray[mCalArrayElements[i][j]] = mNominalGain[i];

                    Dut.CalArrayWrite(mCalArrayGainNames[i], newGainArray);
                    Dut.CalArrayWrite(mCalArrayOffsetNames[i], newOffsetArray);

                    Dut.CalRefresh();

                    double limit = refMeasError;
                    object measReference = Dut.AbusRead(mRefAbus[i], 1024, 20, 0);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbosityVerbose, string.Format("{0} Meas = {1}", mRefAbus[i], measReference));

                    // Relative error in percent: for a 3.3 V reference, a reading of 3.4 V gives
                    // about 3.03 percent and passes, while 3.5 V gives about 6.06 percent and
                    // fails.
                    if ( Math.Abs(((double)measReference - mRefAbusVoltages[i]) / mRefAbusVoltages[i]) * 100 > limit ){
                        isItemCalGood = false;
                        LoggingUtils.logErrorMessage("Abus Calibration", string.Format("The {0} measured voltage of {1} is outside the nominal voltage of {2} +/- {3:g}%. ***** FAIL", mRefAbus[i], measReference, mRefAbusVoltages[i], limit));
                    }
                }

                if ( !AbortRequested ) {
                    // Each array name is passed with the same pass flag, so the gain and offset
                    // arrays are handed over under one verdict.
                    CommitModifiedArrayToDut(isItemCalGood, mCalArrayGainNames[i]);
                    CommitModifiedArrayToDut(isItemCalGood, mCalArrayOffsetNames[i]);
                }

                // Reached even after an abort; an aborted board leaves isItemCalGood true unless
                // an earlier check had already failed.
                calSuccess &= isItemCalGood;
                IncrementProgress();
            }

            // Abort takes precedence over failure, and Pass requires both no abort and every board
            // good; if no board was queued, the loop does nothing and the result is Pass.
            if ( AbortRequested ) {
                Status = PrimaryOutcome.Aborted;
            }
            else if ( !calSuccess ) {
                Status = PrimaryOutcome.Fail;
            }
            else {
                Status = PrimaryOutcome.Pass;
            }
            return Status;    
        }

        /// <summary>
        /// Appends one entry to each parallel list in the same order, keeping index i aligned
        /// across all of them for UserRun.
        /// </summary>
        private void AddAbusCalParams(string boardName, string adcGainName, string adcOffsetName, int[] calIndices, string refAbusName, string groundAbusName, double refAbusVoltage, double nominalGain, double nominalOffset, double muxGainValue)
        {
            mBoardNames.Add(boardName);
            mCalArrayGainNames.Add(adcGainName);
            mCalArrayOffsetNames.Add(adcOffsetName);
            mCalArrayElements.Add(calIndices);
            mRefAbus.Add(refAbusName);
            mGroundAbus.Add(groundAbusName);
            mRefAbusVoltages.Add(refAbusVoltage);
            mNominalGain.Add(nominalGain);
            mNominalOffset.Add(nominalOffset);
            mMuxGainValue.Add(muxGainValue); // Gain from Abus mux (will be 1 for boards not using an Abus mux)
        }

        /// <summary>
        /// Called at the start of each run, so a repeated run does not queue the same boards twice.
        /// </summary>
        private void ClearAbusCalParams()
        {
            mBoardNames.Clear();
            mCalArrayGainNames.Clear();
            mCalArrayOffsetNames.Clear();
            mCalArrayElements.Clear();
            mRefAbus.Clear();
            mGroundAbus.Clear();
            mRefAbusVoltages.Clear();
            mNominalGain.Clear();
            mNominalOffset.Clear();
            mMuxGainValue.Clear();
        }
    }
}
