/*
 * Measures the AMF RF detector. It first adjusts the Griffin source at 250 MHz until the detector
 * reads a target voltage. It then reuses that source level for a frequency sweep and for two
 * reduced-power steps at 2 GHz. UserRun saves the LBM_TEST latch, calls initTestSetup to set up
 * routing, logs the PCB temperature, then works through the test table, checking each reading
 * against limits and recording it. Operator flags returned by CheckFlagsAndPause can repeat one
 * condition or restart the table. The saved latch is restored at the end, and UserCleanup disables
 * the Griffin output.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Framework;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// A simple test class
    /// </summary>
    [
    	CalTestAlgorithm(902, "Mod Filter RF Detector Test", 
    	                 OperationTypeEnum.UNATTENDED, 
    	                 OperationRecoverTypeEnum.RETRY)
    ]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class VectorAmfDetector : TBird2SelfTestBase 
    {
        /// <summary>
        /// Holds the latch that initTestSetup overwrites with LBM_TEST, so UserRun saves it before
        /// setup and recalls it afterwards.
        /// </summary>
        private static string[] latchList = {"MB: LBM_TEST"};
        /// <summary>
        /// Sized from latchList and passed to both SaveLatches and RecallLatches, so the two arrays
        /// must keep the same length.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
           
        /// <summary>
        /// One row of the test table: a condition name used for logging and limit lookup, a source
        /// frequency in Hz, and a dB offset added to the calibrated source level.
        /// </summary>
        public struct testParams
        {
			public string testConditionName;
			public double testFrequency;
			public double deltaPower;
			
			public testParams(string condName, double frequency, double power)
			{
				testConditionName = condName;
				testFrequency = frequency;
				deltaPower = power;
			}
        }
        
        public VectorAmfDetector(System.ComponentModel.IContainer container) : base(container)
        {
        }

        ///<summary>
        ///Required when using a system designer
        ///</summary>
        public VectorAmfDetector() 
        {
        }
        
        protected override void UserSetup()
        {
            base.UserSetup();
        }
        
		protected override void UserCleanup()
		{	
			SelfTestUtils.DisableGriffinOutput();
			
			base.UserCleanup();
		}
		
        public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();
    		bool		abortTest = false;
    		bool 		retestRF = false;
    		bool 		redoFullTest = false;
    		// Set only after the level-finding condition succeeds. It is not cleared when the
    		// table is restarted, so a restart reuses the level found earlier.
    		bool 		firstPass = false;
    		double		abusValue = -99999.0;
    		double		targetLevelV = -0.160;	//--Log Amp output level is 40mV/dB
    		double[] 	detRawData = new double[13];
    		double 		testLevel = -1;
    		double		attenCorrect = 0;
    		int			levelStatus = 0;
    		int			testStatus = 0;
    		int			retryCount = 0;
			int			i = 0;
			int			thisOperNum = OperationNumber;
			PrimaryOutcome returnValue = PrimaryOutcome.PASS;
	
			// Row 0 must stay first, because it finds testLevel and sets firstPass. Rows 1 to 10
			// sweep frequency at that level, and rows 11 and 12 apply -3 and -6 dB at 2 GHz.
			// detRawData and the progress step count both assume 13 rows.
			testParams[] Parms = new testParams[13] {new testParams("Level at Detector", 250E6, 0),
													new testParams("Freq at 250 MHz", 250E6, 0),
													new testParams("Freq at 500 MHz", 500E6, 0),
													new testParams("Freq at 750 MHz", 750E6, 0),
													new testParams("Freq at 1.0 GHz", 1E9, 0),
													new testParams("Freq at 1.25 GHz", 1.25E9, 0),
													new testParams("Freq at 1.5 GHz", 1.5E9, 0),
													new testParams("Freq at 1.75 GHz", 1.75E9, 0),
													new testParams("Freq at 2.0 GHz", 2.0E9, 0),
													new testParams("Freq at 2.3 GHz", 2.3E9, 0),
													new testParams("Freq at 2.6 GHz", 2.6E9, 0),
													new testParams("Freq at 2.0 GHz, -3dB", 2.0E9, -3),
													new testParams("Freq at 2.0 GHz, -6dB", 2.0E9, -6)};
													
			base.SetProgressBarTotalSteps(13);

			SelfTestUtils.SaveLatches(latchList, latchValues);
			
			initTestSetup();
		
			//--Read and report the ambient temperature
			abusValue = Dut.AbusRead("AMF: PCB_TEMP_SENSE",1024, 20.0, 0.0);
			string logMsg = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", abusValue);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);
			
			
			// Read once and passed to every limit check.
			double dutTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);
			
			// Repeats the whole table while CheckFlagsAndPause asks for an RF retest.
			do 
			{
				Dut.CheckInstErrors();

				// Reset on each pass, so only warnings from the last pass through the table are
				// reported.
				returnValue = PrimaryOutcome.PASS;

				retestRF = false;
				// After retestRF is set, the remaining rows are skipped, and the outer loop then
				// starts again at row 0.
				for (i=0; i<Parms.Length; i++)
				{
					//--Run each test if we're not in abort mode
					if (!retestRF && !base.AbortRequested)
					{
						// The row index doubles as the limit and result identifier passed to
						// CompareDatumToLimits, CheckFlagsAndPause and AddTestResult.
						testStatus = i;
						
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, 
							Environment.NewLine);
						
						logMsg = String.Format("Test Condition: {0}", Parms[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);
						logMsg = String.Format("  Test Frequency: {0} GHz", Parms[i].testFrequency / 1E9);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);
						logMsg = String.Format("  Delta Power Level: {0}", Parms[i].deltaPower);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);

						do
						{
							SelfTestUtils.SetGriffinFrequency(Parms[i].testFrequency);
							
							// Among the row names, only row 0 ("Level at Detector") contains
							// "Level", so only that row runs the level search.
							if (Parms[i].testConditionName.Contains("Level"))
							{
								SelfTestUtils.SetGriffinLevel(testLevel);
								SelfTestUtils.adjustAlum1InputAtten(targetLevelV, SelfTestUtils.RfDet.AMFDet);
								SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET",
								                                   targetLevelV,
								                                   ref testLevel,
								                                   out attenCorrect,
								                                   out retryCount,
								                                   out levelStatus);
								// A status of 5 means the target voltage was not reached with the
								// source at maximum. The reading is then forced to -999 so it
								// fails its limit check.
								if (levelStatus == 5)
								{
									abusValue = -999;
									logMsg = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMsg);
								}
								else
								{
									MiscUtils.sleep(10);
									detRawData[i] = SelfTestUtils.readAmfRfDetector();
									logMsg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format ("{0:0.0000}", detRawData[i]));
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);
									abusValue = detRawData[i];
									firstPass = true;
								}
							}

							else
							{	
								// Without a successful level search there is no reference level to
								// offset, so the row is recorded as -999.
								if (firstPass)
								{
									// For example, if the search left testLevel at -10, the -3 dB
									// row sets the source to -13.
									SelfTestUtils.setGriffinOutput(testLevel + Parms[i].deltaPower);
									logMsg = string.Format("  Setting Griffin output level to {0}.",
									                       testLevel + Parms[i].deltaPower);
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMsg);
									MiscUtils.sleep(10);
									detRawData[i] = SelfTestUtils.readAmfRfDetector();
									logMsg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format ("{0:0.0000}", detRawData[i]));
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMsg);
									abusValue = detRawData[i];
								}
								else 
								{
									abusValue = -999;
								}
							}
							
							// A limit failure downgrades the outcome to WARNING but does not stop
							// the sweep.
							if(!CompareDatumToLimits(testStatus, ref abusValue, dutTemp, Parms[i].testConditionName))
								returnValue = PrimaryOutcome.WARNING;

							// redoFullTest repeats this condition, and retestRF restarts the
							// table.
							CheckFlagsAndPause(testStatus, abusValue, Parms[i].testConditionName, out redoFullTest, out retestRF, out abortTest); 
						}
						
						while (redoFullTest);

						// Only the final reading of a repeated condition is recorded.
						AddTestResult(testStatus, abusValue, Parms[i].testConditionName);

						IncrementProgress();
					}
                }	
				// An abort request overrides PASS or WARNING.
				if (base.AbortRequested) returnValue = PrimaryOutcome.ABORTED;
					
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, 
					Environment.NewLine);
				Dut.CheckInstErrors();
				

			} while (retestRF);
			
			// Runs only when UserRun returns normally. UserCleanup handles the Griffin output
			// separately.
			SelfTestUtils.RecallLatches(latchList, latchValues);
			SelfTestUtils.RestoreFwOverrideMuxSel();
			return returnValue;
		}
		
		/// <summary>
		/// Turns the RF output off first, then sets the ALUM, AMF and LBM path and detector
		/// latches, then waits before any measurement starts.
		/// </summary>
		public void initTestSetup()
		{
			//turn off RF output
			Dut.WriteDevice(":OUTP " +0);
			
			Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL",14);
			Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL",0xEE4);	// 20dB IF attenuation
			Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL",13313);
			Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL",14);
			Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL",14);
			Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL",134219777);

			//set LO to minimum freq so it doesn't interfere
			SelfTestUtils.SetLoGenFreq(0);

			//set AMF detector attenuation to 0dB
			Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL",0);
			Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL",3598);
			Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL",33683);
			
			//spec alc log amp default values
			Dut.LatchWrite("MB: OR_LBM_DET_CONTROL",1);
			Dut.LatchWrite("MB: OR_LBM_DET_GAIN",8);
			Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL",28);
			// This is the latch listed in latchList, which is why UserRun saves and restores it
			// around the test.
			Dut.LatchWrite("MB: LBM_TEST",2);
			Dut.LatchWrite("MB: OR_HBD_ALC_GAIN",8);
			
			MiscUtils.sleep(10);
		}
	}
}
