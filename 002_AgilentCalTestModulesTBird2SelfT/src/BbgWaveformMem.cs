/*
 * Runs a self-test on the waveform and marker memory of one to three DRAM devices, called C0, C1
 * and C2. The framework calls UserRun, and UserRun decides which devices to test from the "BBM"
 * option and the instrument's reply to ":INST:NSEL?". initTestSetup then saves the regions the
 * tests will overwrite. Each test condition runs a data bus, marker bus or address bus check and
 * reports pass or fail as 1 or 0 against limits. UserCleanup writes the saved bytes back. The
 * saved-byte fields, instMode and optBBM are shared state, so UserRun has to set them before
 * initTestSetup and UserCleanup use them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Standalone;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;



namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	//Common module measurement attributes for MDDL setup
	[System.ComponentModel.DesignerCategory("Code")]	//assures attributes are preserved by MDDL
	[CalTestAlgorithm(208, 
		"Baseband IF Gen Waveform Memory Test", 
		OperationTypeEnum.BasebandGeneratorVerification, 
		OperationRecoverTypeEnum.Unspecified)]			//Algorithm Plug-In Attribute used to assign an ID, Label
	
	#region Class Overhead
	internal class BbgWaveformMem : TBird2SelfTest.Measurements.TBird2SelfTestBase
	{
	
		//User attribute Normal constructor
		public BbgWaveformMem(System.ComponentModel.IContainer container) : base(container)
		{
		}
		//User attribute Compact constructor
		public BbgWaveformMem(): base ()
		{
		}
		#endregion

		/// <summary>
		/// One entry in the list that UserRun builds. The condition name picks the kind of test by
		/// substring and is also the label for limits and results; dramSelection picks the device.
		/// </summary>
		public struct testParams
		{
			/// <summary>
			/// UserRun dispatches on this text: names containing "Data Bus Test" or "Marker Bus
			/// Test" run those checks, and any other name runs the address bus check.
			/// </summary>
			public string testConditionName;
			/// <summary>
			/// Device index 0, 1 or 2. testDataBus and testMarkerBus multiply it into a base
			/// address, and testAddressBus uses it to choose an address table.
			/// </summary>
			public int dramSelection;
			public testParams( string condName, int dramNum )
			{
				this.testConditionName = condName;
				this.dramSelection = dramNum;
			}
		}

        /// <summary>
        /// Waveform bytes read from the start of each device by initTestSetup, sized to
        /// mWalking1Bytes (256 bytes), and written back by UserCleanup.
        /// </summary>
        private byte[] originalDataBytesC0;
        private byte[] originalDataBytesC1;
        private byte[] originalDataBytesC2;
        /// <summary>
        /// One marker byte per device, saved from each device's marker base address and restored in
        /// UserCleanup.
        /// </summary>
        private byte[] originalMrkBytesC0;
        private byte[] originalMrkBytesC1;
        private byte[] originalMrkBytesC2;
        /// <summary>
        /// One row per entry of the matching address table and 16 columns (diagBytes_F.Length): the
        /// original bytes at each tested address. UserRun allocates these before initTestSetup
        /// fills them.
        /// </summary>
        private byte[,] originalAddrBytesC0;
        private byte[,] originalAddrBytesC1;
        private byte[,] originalAddrBytesC2;
        /// <summary>
        /// The address table of the device now under test. testAddressBus sets it and
        /// CheckAddressResults reads it, so CheckAddressResults is only valid after testAddressBus
        /// has chosen the table.
        /// </summary>
        private ulong[] myCurrentAddressBits = new ulong[1];
        /// <summary>
        /// 256-byte pattern (32 rows of 8) that testDataBus writes and verifies at the device base.
        /// Its length also sets how many waveform bytes are saved and restored at each base.
        /// </summary>
        private byte[] mWalking1Bytes = new byte[] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x80,
				0x02,0x00,0x00,0x00,0x00,0x00,0x00,0x40,
				0x04,0x00,0x00,0x00,0x00,0x00,0x00,0x20,
				0x08,0x00,0x00,0x00,0x00,0x00,0x00,0x10,
				0x10,0x00,0x00,0x00,0x00,0x00,0x00,0x08,
				0x20,0x00,0x00,0x00,0x00,0x00,0x00,0x04,
				0x40,0x00,0x00,0x00,0x00,0x00,0x00,0x02,
				0x80,0x00,0x00,0x00,0x00,0x00,0x00,0x01,
				0x00,0x01,0x00,0x00,0x00,0x00,0x80,0x00,
				0x00,0x02,0x00,0x00,0x00,0x00,0x40,0x00,
				0x00,0x04,0x00,0x00,0x00,0x00,0x20,0x00,
				0x00,0x08,0x00,0x00,0x00,0x00,0x10,0x00,
				0x00,0x10,0x00,0x00,0x00,0x00,0x08,0x00,
				0x00,0x20,0x00,0x00,0x00,0x00,0x04,0x00,
				0x00,0x40,0x00,0x00,0x00,0x00,0x02,0x00,
				0x00,0x80,0x00,0x00,0x00,0x00,0x01,0x00,
				0x00,0x00,0x01,0x00,0x00,0x80,0x00,0x00,
				0x00,0x00,0x02,0x00,0x00,0x40,0x00,0x00,
				0x00,0x00,0x04,0x00,0x00,0x20,0x00,0x00,
				0x00,0x00,0x08,0x00,0x00,0x10,0x00,0x00,
				0x00,0x00,0x10,0x00,0x00,0x08,0x00,0x00,
				0x00,0x00,0x20,0x00,0x00,0x04,0x00,0x00,
				0x00,0x00,0x40,0x00,0x00,0x02,0x00,0x00,
				0x00,0x00,0x80,0x00,0x00,0x01,0x00,0x00,
				0x00,0x00,0x00,0x01,0x80,0x00,0x00,0x00,
				0x00,0x00,0x00,0x02,0x40,0x00,0x00,0x00,
				0x00,0x00,0x00,0x04,0x20,0x00,0x00,0x00,
				0x00,0x00,0x00,0x08,0x10,0x00,0x00,0x00,
				0x00,0x00,0x00,0x10,0x08,0x00,0x00,0x00,
				0x00,0x00,0x00,0x20,0x04,0x00,0x00,0x00,
				0x00,0x00,0x00,0x40,0x02,0x00,0x00,0x00,
				0x00,0x00,0x00,0x80,0x01,0x00,0x00,0x00  
			};
        /// <summary>
        /// Second 256-byte data bus pattern, tested at the same base address right after
        /// mWalking1Bytes.
        /// </summary>
        private byte[] mWalking0Bytes = new byte[] {  0xFE,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x7F,
				0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xBF,
				0xFB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xDF,
				0xF7, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xEF,
				0xEF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xF7,
				0xDF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFB,
				0xBF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFD,
				0x7F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE,
				0xFF, 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F, 0xFF,
				0xFF, 0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xBF, 0xFF,
				0xFF, 0xFB, 0xFF, 0xFF, 0xFF, 0xFF, 0xDF, 0xFF,
				0xFF, 0xF7, 0xFF, 0xFF, 0xFF, 0xFF, 0xEF, 0xFF,
				0xFF, 0xEF, 0xFF, 0xFF, 0xFF, 0xFF, 0xF7, 0xFF,
				0xFF, 0xDF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFB, 0xFF,
				0xFF, 0xBF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFD, 0xFF,
				0xFF, 0x7F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF,
				0xFF, 0xFF, 0xFE, 0xFF, 0xFF, 0x7F, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFD, 0xFF, 0xFF, 0xBF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFB, 0xFF, 0xFF, 0xDF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xF7, 0xFF, 0xFF, 0xEF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xEF, 0xFF, 0xFF, 0xF7, 0xFF, 0xFF,
				0xFF, 0xFF, 0xDF, 0xFF, 0xFF, 0xFB, 0xFF, 0xFF,
				0xFF, 0xFF, 0xBF, 0xFF, 0xFF, 0xFD, 0xFF, 0xFF,
				0xFF, 0xFF, 0x7F, 0xFF, 0xFF, 0xFE, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFE, 0x7F, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFD, 0xBF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xFB, 0xDF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xF7, 0xEF, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xEF, 0xF7, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xDF, 0xFB, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0xBF, 0xFD, 0xFF, 0xFF, 0xFF,
				0xFF, 0xFF, 0xFF, 0x7F, 0xFE, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// 16 bytes of 0xFF that testAddressBus writes to one address at a time. Its length sets
        /// the span saved, restored and compared at each address.
        /// </summary>
        private byte[] diagBytes_F = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        /// <summary>
        /// 16 zero bytes used to clear every tested address. Every address except the one being
        /// checked must read back equal to this.
        /// </summary>
        private byte[] diagBytes_0 = new byte[16];
        /// <summary>
        /// Single-byte marker values. testMarkerBus writes each one to the marker location in turn
        /// and verifies it.
        /// </summary>
        private byte[] markerBytes_1 = new byte[] { 0x01 };
        private byte[] markerBytes_2 = new byte[] { 0x02 };
        private byte[] markerBytes_4 = new byte[] { 0x04 };
        private byte[] markerBytes_8 = new byte[] { 0x08 };
        private byte[] markerBytes_F = new byte[] { 0x0F };
        private byte[] markerBytes_E = new byte[] { 0x0E };
        private byte[] markerBytes_D = new byte[] { 0x0D };
        private byte[] markerBytes_B = new byte[] { 0x0B };
        private byte[] markerBytes_7 = new byte[] { 0x07 };
        private byte[] markerBytes_0 = new byte[1];
        /// <summary>
        /// The 16 C0 test addresses used when the BBM option is present. UserRun copies this
        /// reference into addressBitsC0.
        /// </summary>
        private ulong[] addressBitsC0BBM = new ulong[] {
            256,512,1024,2048,4096,8192,16384,32768,
            117440512,251658240,385875968,520093696,
            654311424,788529152,922746880,1056964608 };
        /// <summary>
        /// The 4 C0 test addresses used when the BBM option is absent.
        /// </summary>
        private ulong[] addressBitsC0STD = new ulong[] { 256, 512, 1024, 2048 };
        /// <summary>
        /// The 16 C1 addresses. The first one is 256 above the C1 waveform base 8589934592, the
        /// base that testDataBus computes for module 1.
        /// </summary>
        private ulong[] addressBitsC1 = new ulong[] {
            8589934848,8589935104,8589935616,8589936640,8589938688,
            8589942784,8589950976,8589967360,8707375104,8841592832,
            8975810560,9110028288,9244246016,9378463744,9512681472,
            9646899200 };
        /// <summary>
        /// The 16 C2 addresses. The first one is 256 above the C2 waveform base 17179869184 (2 ×
        /// 8192 × 1024 × 1024).
        /// </summary>
        private ulong[] addressBitsC2 = new ulong[] {
            17179869440,17179869696,17179870208,17179871232,17179873280,
            17179877376,17179885568,17179901952,17297309696,17431527424,
            17565745152,17699962880,17834180608,17968398336,18102616064,
            18236833792 };
        /// <summary>
        /// UserRun replaces this with addressBitsC0BBM or addressBitsC0STD before any code reads
        /// it. The step count, the saved-byte arrays and the restore loops all take their size from
        /// this array.
        /// </summary>
        private ulong[] addressBitsC0 = new ulong[1]; // Dummy init - will be overwritten at runtime
        private static string[] latchList = new string[] { };
        /// <summary>
        /// Sized to match latchList, so SaveLatches and RecallLatches get arrays of equal length.
        /// Both are empty as declared.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// Holds the raw reply to ":INST:NSEL?". Only "+5" adds the C2 device, in both setup and
        /// cleanup.
        /// </summary>
        private String instMode = string.Empty;
        /// <summary>
        /// UserRun sets this from the DUT's "BBM" option. When false, only C0 is tested, saved and
        /// restored.
        /// </summary>
        private Boolean optBBM = true;  // Will change at runtime

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Output is disabled before any DRAM is rewritten, so the restore writes happen with
            // output off.
            SelfTestUtils.DisableGriffinOutput();

            // One 16-byte buffer is reused for every address. Each inner loop overwrites all 16
            // bytes, so nothing carries over from the previous address.
            byte[] singleAddrWriteBytes = new byte[diagBytes_F.Length];
            // Restore original DRAM waveform data
            SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, 0, originalDataBytesC0);
            SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.MARK, 0, originalMrkBytesC0);
            // Copies row i of the saved 2-D array into the flat buffer, because WriteDram takes a
            // byte[]. The rows follow the order of addressBitsC0, so that array must be the same
            // one initTestSetup used.
            for (int i = 0; i < addressBitsC0.Length; i++)
            {
                for (int j = 0; j < diagBytes_F.Length; j++)
                {
                    singleAddrWriteBytes[j] = originalAddrBytesC0[i, j];
                }
                SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, addressBitsC0[i], singleAddrWriteBytes);
            }
            // The C1 and C2 restore runs under the same optBBM and instMode conditions as the save
            // in initTestSetup. If those conditions changed, it would write back arrays that were
            // never filled.
            if (optBBM)  // Restore BBM DRAM waveform data
            {
                // These waveform and marker base addresses must match the ones used in
                // initTestSetup and the ones testDataBus and testMarkerBus compute for module 1.
                SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, 8589934592, originalDataBytesC1);
                SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.MARK, 2147483648, originalMrkBytesC1);
                for (int i = 0; i < addressBitsC1.Length; i++)
                {
                    for (int j = 0; j < diagBytes_F.Length; j++)
                    {
                        singleAddrWriteBytes[j] = originalAddrBytesC1[i, j];
                    }
                    SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, addressBitsC1[i], singleAddrWriteBytes);
                }
                // C2 exists only in the "+5" mode, matching the extra test conditions added in
                // UserRun.
                if (instMode == "+5")
                {
                    SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, 17179869184, originalDataBytesC2);
                    SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.MARK, 4294967296, originalMrkBytesC2);
                    for (int i = 0; i < addressBitsC2.Length; i++)
                    {
                        for (int j = 0; j < diagBytes_F.Length; j++)
                        {
                            singleAddrWriteBytes[j] = originalAddrBytesC2[i, j];
                        }
                        SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, addressBitsC2[i], singleAddrWriteBytes);
                    }
                }
            }

            base.UserCleanup();
        }

        /// <summary>
        /// Picks the device set, validates the vector mode, saves latches and DRAM contents, and
        /// then runs every test condition in order. The result is Fail if any condition misses its
        /// limits, and Abort if the user aborted. The outer loop lets the debug pause restart the
        /// whole list with new limits.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passparameters)
        {
            InitSelfTestUtils();
            Boolean retest = false;
            Boolean retestWithNewLimits = false;
            Boolean done = false;
            // Starts at a sentinel value. Every path through the inner loop overwrites it with 1
            // (pass) or 0 (fail) before it is compared to limits.
            Double measResult = -99999.0;
            Double boardTemp = 0.0;
            double[] testTimes = new double[9];
            int pNdx = 0;
            int opNum = OperationNumber;
            string outputString;
            PrimaryOutcome testStatus;

            // This choice must come first: addressBitsC0 sets the size of the saved-byte arrays
            // just below and the progress step count.
            if (((DutBase)Dut).OptionPresent("BBM"))
            {
                optBBM = true;
                addressBitsC0 = addressBitsC0BBM;
            }
            else
            {
                optBBM = false;
                addressBitsC0 = addressBitsC0STD;
            }

            // Create arrays for storing original waveform DRAM data for after testing
            originalAddrBytesC0 = new byte[addressBitsC0.Length, diagBytes_F.Length];
            // C1 and C2 arrays are allocated even without BBM, but they are filled and used only
            // when their device is tested.
            originalAddrBytesC1 = new byte[addressBitsC1.Length, diagBytes_F.Length];
            originalAddrBytesC2 = new byte[addressBitsC2.Length, diagBytes_F.Length];


            //Note instrument's current Vector Mode selection & report to user
            ((InstrumentBase)Dut).WriteDevice(":INST:NSEL?");
            // Any reply other than "+5" or "+6" throws before latches are saved or DRAM is
            // touched.
            instMode = ((InstrumentBase)Dut).ReadDevice();
            if (instMode == "+5")
                outputString = string.Format("Instrument Vector Mode is set to Streaming. Test conditions vary depending on the mode.\n");
            else if (instMode == "+6")
                outputString = string.Format("Instrument Vector Mode is set to Wideband Streaming. Test conditions vary depending on the mode.\n");
            else
                throw new InvalidDataException("Instrument Vector Mode is invalid. Aborting test.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, outputString);

            // Save latch state for later restoration
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Create test description array...
            List<testParams> testDescription = new List<testParams>();
            
            // The order of this list sets pNdx. With BBM and "+5", index 0 to 8 map to C0, C1 and
            // C2 in data, marker, address order, and that order must match the limit table indexed
            // by pNdx.
            testDescription.Add(new testParams("DRAM C0 - Data Bus Test", 0));
            testDescription.Add(new testParams("DRAM C0 - Marker Bus Test", 0));
            testDescription.Add(new testParams("DRAM C0 - Address Bus Test", 0));
            // Each device adds three condition steps (one IncrementProgress per condition) plus
            // one step per address from testAddressBus. For example, without BBM the total is 3 +
            // 4 = 7.
            int ProgressStepCount = 3 + addressBitsC0.Length;

            if (optBBM)
            {
                testDescription.Add(new testParams("DRAM C1 - Data Bus Test", 1));
                testDescription.Add(new testParams("DRAM C1 - Marker Bus Test", 1));
                testDescription.Add(new testParams("DRAM C1 - Address Bus Test", 1));
                // With BBM, addressBitsC0 is the 16-entry table, the same length as the C1 and C2
                // tables. So each device adds 3 + 16 = 19 steps, up to 57 in all.
                ProgressStepCount += 3 + addressBitsC0.Length;
                if (instMode == "+5")
                {
                    testDescription.Add(new testParams("DRAM C2 - Data Bus Test", 2));
                    testDescription.Add(new testParams("DRAM C2 - Marker Bus Test", 2));
                    testDescription.Add(new testParams("DRAM C2 - Address Bus Test", 2));
                    ProgressStepCount += 3 + addressBitsC0.Length;
                }
            }
            SetProgressBarTotalSteps(ProgressStepCount);

            // Read and store the starting temperature of the BB Gen DAC board
            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            // The temperature is logged once, before testing. It is not used in pass/fail.
            outputString = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, outputString);

            // Must run after optBBM, instMode and the saved-byte arrays are set, and before any
            // test writes DRAM, because it reads the regions the tests overwrite.
            initTestSetup();

            // The following do/while loop allows user to observe (and even reset) failures encountered during testing...
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // Reset on each outer pass, so the returned status reflects only the last pass
                // through the list.
                testStatus = PrimaryOutcome.Pass;
                retestWithNewLimits = false;

                // for each defined test in testDescription list initiate a test...
                for (int i = 0; i < testDescription.Count; i++)
                {
                    // When the debug pause asks for new limits, the rest of the list is skipped
                    // and the outer loop starts again at index 0. An abort also skips the
                    // remaining conditions.
                    if (!retestWithNewLimits && !AbortRequested)  // This if statement controls debug loop
                    {
                        pNdx = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, Environment.NewLine);
                        outputString = string.Format("Test Condition: {0}", testDescription[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, outputString);
                        outputString = string.Format("  DDR3 DRAM Device: C{0}", testDescription[i].dramSelection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, outputString);

                        do
                        {
                            // Dispatch is by substring of the condition name, so renaming a
                            // condition changes which check runs. Any name that fails both tests
                            // runs the address bus check.
                            if (testDescription[i].testConditionName.Contains("Data Bus Test"))
                                measResult = testDataBus(testDescription[i].dramSelection) ? 1 : 0;
                            else if (testDescription[i].testConditionName.Contains("Marker Bus Test"))
                                measResult = testMarkerBus(testDescription[i].dramSelection) ? 1 : 0;
                            else
                                measResult = testAddressBus(testDescription[i].dramSelection) ? 1 : 0;

                            // Check result against limits (and easy debug exit)
                            if (!CompareDatumToLimits(pNdx, measResult, testDescription[i].testConditionName))
                                testStatus = PrimaryOutcome.Fail;

                            // retest repeats the same condition; retestWithNewLimits ends this
                            // pass and restarts the list.
                            CheckFlagsAndPause(pNdx, measResult, testDescription[i].testConditionName, out retest, out retestWithNewLimits, out done);
                        } while (retest && !AbortRequested);  // This while statement controls debug loop

                        // Aborted runs record no result for the current condition. Progress is
                        // still incremented.
                        if(!AbortRequested)
                            AddTestResult(pNdx, measResult, testDescription[i].testConditionName);
                        
                        IncrementProgress();
                    }
                }
                // Abort overrides both Pass and Fail.
                if( AbortRequested )
                    testStatus = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

                // End of debugging loop
            } while (retestWithNewLimits);

            // Restore original latch configuration
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Latches are recalled only on this normal path. DRAM contents are restored separately
            // in UserCleanup.
            return testStatus;
        }

        /// <summary>
        /// Reads back every region the tests will write: 256 waveform bytes and 1 marker byte at
        /// each device base, plus 16 bytes at each table address. UserCleanup can then put them
        /// back. It covers C1 only with BBM, and C2 only with BBM and "+5".
        /// </summary>
        public void initTestSetup()
        {
            // Save current DRAM contents for restoration after testing
            originalDataBytesC0 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, 0, mWalking1Bytes.Length);
            // The C0 marker base is 0, the same value testMarkerBus computes for module 0.
            originalMrkBytesC0 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.MARK, 0, 1);
            // Flattens each 16-byte read into row i of the 2-D array, in the order of
            // addressBitsC0.
            for (int i = 0; i < addressBitsC0.Length; i++)
            {
                byte[] singleAddrReadBytes = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, addressBitsC0[i], diagBytes_F.Length);
                for (int j = 0; j < diagBytes_F.Length; j++)
                {
                    originalAddrBytesC0[i, j] = singleAddrReadBytes[j];
                }
            }
            if (optBBM) // Continue saving contents for BBM DRAMs
            {
                // Waveform base for C1: 1 × 8192 × 1024 × 1024 = 8589934592. Marker base: that
                // value divided by 4, 2147483648.
                originalDataBytesC1 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, 8589934592, mWalking1Bytes.Length);
                originalMrkBytesC1 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.MARK, 2147483648, 1);
                for (int i = 0; i < addressBitsC1.Length; i++)
                {
                    byte[] singleAddrReadBytes = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, addressBitsC1[i], diagBytes_F.Length);
                    for (int j = 0; j < diagBytes_F.Length; j++)
                    {
                        originalAddrBytesC1[i, j] = singleAddrReadBytes[j];
                    }
                }
                if (instMode == "+5")
                {
                    // Waveform base for C2: 17179869184. Marker base: 17179869184 / 4 =
                    // 4294967296.
                    originalDataBytesC2 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, 17179869184, mWalking1Bytes.Length);
                    originalMrkBytesC2 = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.MARK, 4294967296, 1);
                    for (int i = 0; i < addressBitsC2.Length; i++)
                    {
                        byte[] singleAddrReadBytes = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, addressBitsC2[i], diagBytes_F.Length);
                        for (int j = 0; j < diagBytes_F.Length; j++)
                        {
                            originalAddrBytesC2[i, j] = singleAddrReadBytes[j];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes and verifies the two 256-byte patterns at the device's waveform base and returns
        /// true only if both compare equal. A failure is logged only at verbose level.
        /// </summary>
        private Boolean testDataBus(int module)
        {
            Boolean retVal = true;  // Assume success...
            String outputString;

            // Walking 1's and 0's in first 256 bytes...
            UInt64 i = Convert.ToUInt64(module * 8192);
            // The base is module × 8192 × 1024 × 1024, in UInt64 so it does not overflow. Module 0
            // gives 0, 1 gives 8589934592, and 2 gives 17179869184.
            UInt64 j = i * 1024 * 1024;
            // &= is not short-circuiting, so the second pattern is still written and checked after
            // the first one fails.
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.WAV, j, mWalking1Bytes);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.WAV, j, mWalking0Bytes);
            if (!retVal)
            {
                outputString = string.Format("  Data Bus write/read error.");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
            }

            return retVal;
        }

        /// <summary>
        /// Writes and verifies ten single-byte marker values at the device's marker base. The
        /// result is true only if every read-back matches.
        /// </summary>
        private Boolean testMarkerBus(int module)
        {
            Boolean retVal = true;  // Assume success...
            String outputString;

            UInt64 i = Convert.ToUInt64(module * 8192);
            // The marker address is the waveform base divided by 4. For module 1: 8589934592 / 4 =
            // 2147483648.
            UInt64 j = i * 1024 * 1024 / 4;
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_1);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_2);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_4);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_8);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_F);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_E);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_D);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_B);
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_7);
            // The zero value is written last, so the marker location ends cleared. UserCleanup
            // still restores the saved byte afterwards.
            retVal &= SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.MARK, j, markerBytes_0);
            if (!retVal)
            {
                outputString = string.Format("  Marker Bus write/read error.");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
            }

            return retVal;
        }

        /// <summary>
        /// Clears every address in the device's table. Then, one address at a time, it writes 0xFF,
        /// checks that only that address reads back 0xFF and the others still read zero, and clears
        /// it again. It returns false if the clear or any check failed.
        /// </summary>
        private Boolean testAddressBus(int module)
        {
            // Define array of addresses to be tested...
            Boolean retVal = true;  // Assume success...
            String outputString;

            // There is no default case. A module outside 0–2 keeps the table from the previous
            // call.
            switch( module )
            {
				case 0:
					myCurrentAddressBits = addressBitsC0;
					break;
				case 1:
					myCurrentAddressBits = addressBitsC1;
					break;
				case 2:
					myCurrentAddressBits = addressBitsC2;
					break;
            }

            outputString = string.Format("  Setting all address locations to 0's.");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
            // All addresses must start at zero, because CheckAddressResults expects zeros at every
            // address except the one just set.
            retVal &= SetAllZeros(myCurrentAddressBits);

            // If the initial clear failed, the per-address checks are skipped entirely. No
            // progress steps are added for them in that case.
            if (!retVal)
            {
                return retVal;  //There was a problem setting all address locations to zero so skip individual tests
            }
            else
            {
                // An abort stops the loop early and skips the remaining per-address progress
                // steps.
                for (int i = 0; i < myCurrentAddressBits.Length && !AbortRequested; i++)
                {
                    outputString = string.Format("  \n---------------------------------------");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                    outputString = string.Format("  Setting address 0x{0:X9} to all F's", myCurrentAddressBits[i]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                    SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, myCurrentAddressBits[i], diagBytes_F);

                    // CheckAddressResults reads myCurrentAddressBits, which was set above for this
                    // module.
                    retVal &= CheckAddressResults(myCurrentAddressBits[i]);

                    outputString = string.Format("  Re-Setting address 0x{0:X9} to all 0's", myCurrentAddressBits[i]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                    // The address is cleared again so the next iteration's check sees only its own
                    // address set to 0xFF.
                    SelfTestUtils.WriteDram(SelfTestUtils.waveformDataType.WAV, myCurrentAddressBits[i], diagBytes_0);
                    // One progress step per address, counted in ProgressStepCount in UserRun.
                    IncrementProgress();
                }
                return retVal;
            }

        }

        //This function will write zeros to all the addresses and check that they weren't set high.
        private Boolean SetAllZeros(ulong[] moduleBits)
        {
            // For each address, writes and verifies 16 zero bytes through TestDram. On a mismatch
            // it marks failure and re-reads the address five times, logging the bytes that differ
            // each time. The re-reads only add diagnostics and never change the result.
            Boolean retVal = true;
            Boolean tmpRetVal = true;
            String outputString = "";
            UInt64 curAddrVal;
            byte[] result;

            foreach (var address in moduleBits)
            {
                curAddrVal = address;

                //Write to the current address...
                tmpRetVal = SelfTestUtils.TestDram(SelfTestUtils.waveformDataType.WAV, curAddrVal, diagBytes_0);
                // A failure makes the whole result false, but the loop goes on so every address
                // gets its write attempt.
                if (!tmpRetVal)
                {
                    retVal &= false;
                    tmpRetVal = true;
                    outputString = string.Format("  Problem setting address {0} to all 0's.", curAddrVal);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);

                    // The re-reads do not write again, so they show whether the wrong bytes stay
                    // wrong across reads.
                    for (int j = 0; j < 5; j++)  // Re-read up to 5 times
                    {
                        outputString = string.Format("  Re-reading address {0}.", curAddrVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);

                        // Reads the same 16-byte span that was written.
                        result = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, curAddrVal, diagBytes_0.Length);

                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_0, result))
                        {
                            outputString = string.Format("  Problem with re-read of bytes at address -> 0x{0:X9}", curAddrVal);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);

                            // A read of the wrong length throws instead of comparing only part of
                            // the span.
                            if (diagBytes_0.Length != result.Length)
                            {
                                throw new InvalidDataException("The data byte length written and read back do not match. Aborting test from SelfTestUtilities.TestDram.");
                            }

                            string ByteResultStr = string.Empty;
                            // Logs each wrong byte's address (base + offset) and builds a
                            // dash-separated hex dump of all 16 bytes, for example "00-00-FF-…".
                            for (int i = 0; i < result.Length; i++)
                            {
                                if(diagBytes_0[i] != result[i])
                                {
                                    UInt64 debugAddrVal;
                                    debugAddrVal = Convert.ToUInt64(i) + curAddrVal;

                                    outputString = string.Format("  Data byte at address -> 0x{0:X9} is incorrect", debugAddrVal);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                                }
                                ByteResultStr += result[i].ToString("X2");
                                if (i < result.Length - 1)
                                {
                                    ByteResultStr += "-";
                                }
                            }
                            outputString = string.Format("  ** FAILING BYTES: {0}\n", ByteResultStr);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                        }
                    }
                }
            }   // End foreach (var address in moduleBits) loop

            // True only if every address's zero write verified on the first TestDram call.
            return retVal;
        }

        /// <summary>
        /// Reads every address in myCurrentAddressBits. addressToCheck must read all 0xFF and every
        /// other address all zero. A write to one address that shows up at another listed address
        /// makes the check fail.
        /// </summary>
        private Boolean CheckAddressResults(ulong addressToCheck)
        {
            Boolean retVal = true;
            String outputString = "";
            byte[] result;
            UInt64 debugAddrVal;
            string ByteResultStr = string.Empty;
            
            // Iterates the shared table set by testAddressBus, so addressToCheck must be one of
            // its entries for the 0xFF comparison to run at all.
            foreach (var address in myCurrentAddressBits)
            {
                UInt64 curAddrVal = address;
                // After an abort, the remaining addresses are not read, and the result can stay
                // true.
                if (!AbortRequested)
                {
                    // Only the address just written is expected to hold 0xFF. All others must
                    // still hold the zeros from SetAllZeros or from the previous iteration's
                    // clear.
                    if (curAddrVal == addressToCheck)
                    {
                        outputString = string.Format("  Reading bytes from DRAM address: 0x{0:X5}", curAddrVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                        // The byte count comes from diagBytes_F, so the comparison covers exactly
                        // the written span.
                        result = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, curAddrVal, diagBytes_F.Length);

                        // One mismatch makes the result false but does not stop the loop. Every
                        // other address is still read and logged.
                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_F, result))
                        {
                            retVal = false;
                            outputString = string.Format("  Problem setting address {0} to all 1's.", curAddrVal);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);

                            // A wrong read length throws before the per-byte loop could index past
                            // the shorter array.
                            if (diagBytes_F.Length != result.Length)
                            {
                                throw new InvalidDataException("The data byte length written and read back do not match. Aborting test from SelfTestUtilities.TestDram.");
                            }
                            ByteResultStr = string.Empty;
                            for (int i = 0; i < result.Length; i++)
                            {
                                if (diagBytes_F[i] != result[i])
                                {
                                    // Offset i is added to the address to give each wrong byte's
                                    // own location. For example, byte 3 at 256 is logged as
                                    // 0x000000103.
                                    debugAddrVal = Convert.ToUInt64(i) + curAddrVal;
                                    outputString = string.Format("  Data byte at address -> 0x{0:X9} is incorrect", debugAddrVal);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                                }

                                // The dump covers all 16 bytes, correct ones included, so the
                                // whole span can be compared at a glance.
                                ByteResultStr += result[i].ToString("X2");
                                if (i < result.Length - 1)
                                {
                                    ByteResultStr += "-";
                                }
                            }
                            outputString = string.Format("  ** FAILING BYTES: {0}\n", ByteResultStr);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                        }
                    }
                    else
                    {
                        // Same read and compare as above, but the expected value is zero for the
                        // untouched addresses.
                        outputString = string.Format("  Reading bytes from DRAM address: 0x{0:X5}", curAddrVal);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                        result = SelfTestUtils.ReadDram(SelfTestUtils.waveformDataType.WAV, curAddrVal, diagBytes_0.Length);

                        if (!SelfTestUtils.ByteArrayCompare(diagBytes_0, result))
                        {
                            retVal = false;
                            outputString = string.Format("  Problem setting address {0} to all 0's.", curAddrVal);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);

                            if (diagBytes_0.Length != result.Length)
                            {
                                throw new InvalidDataException("The data byte length written and read back do not match. Aborting test from SelfTestUtilities.TestDram.");
                            }
                            ByteResultStr = string.Empty;
                            for (int i = 0; i < result.Length; i++)
                            {
                                if (diagBytes_0[i] != result[i])
                                {
                                    debugAddrVal = Convert.ToUInt64(i) + curAddrVal;
                                    outputString = string.Format("  Data byte at address -> 0x{0:X9} is incorrect", debugAddrVal);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                                }
                                ByteResultStr += result[i].ToString("X2");
                                if (i < result.Length - 1)
                                {
                                    ByteResultStr += "-";
                                }
                            }
                            outputString = string.Format("  ** FAILING BYTES: {0}\n", ByteResultStr);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbose, outputString);
                        }
                    }
                }
            }   // End foreach loop
            // False if any address held the wrong value. Skipped addresses after an abort do not
            // count as failures.
            return retVal;
        }
    }
}
