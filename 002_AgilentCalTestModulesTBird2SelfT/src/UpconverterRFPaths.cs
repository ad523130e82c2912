using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{	/// <summary>
	/// Summary description for UpconverterRFPaths.
	/// </summary>
	[Agilent.CalTest.ModuleCommon.CalTestAlgorithm(805, "Upconverter RF Paths Test")]
	internal class UpconverterRFPaths : TBird2SelfTestBase
	{			
        //latchList[], latchValues[] define the latches that should be initialized before
        //this measurement and recall the saved values after
        static private string[] latchList = new string[]{};
        /// <summary>
        /// Static initializers run in textual order, so latchList must stay declared above this
        /// line to give its length here.
        /// </summary>
        static private uint[] latchValues = new uint[latchList.Length];


		//structure to hold parameters for test temporarily
		public struct testParams 
		{
			//test point name
			public string testConditionName;
			//measurement data:
			//readback parameters or abus channels
			public string abusName;
		    
            //Constructor
            //Assign values to the structure
			public testParams (
				string condName,
				string abusNode 
				)
			{
				testConditionName = condName;
				abusName = abusNode;
			}
		}
		#region Constructors
		public UpconverterRFPaths(System.ComponentModel.IContainer container) : base(container)
		{
		}

		public UpconverterRFPaths() : base()
		{}
		#endregion
		
		#region UserSetup and CleanUp
		protected override void UserSetup()
		{
			base.UserSetup ();
		}

		protected override void UserCleanup()
		{
			base.UserCleanup();
		}

		#endregion

		#region UserRun_Method
		public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object [] passParameters)
		{
				//init SelfTestUtils object used for this module
				InitSelfTestUtils();

				bool bFail = false;
				bool loopOnFailure = false;
				bool loopOnExit = false;
				double dRFMeasured = 0.0;
				double dPowerMeasured = -99999;
				// Indexed by the test point index j, so it needs at least as many slots as
				// testParamsArray has entries.
				double [] ABUS_return = new double [1];
				
				//test index for ABUS test
				int iIndex = 0;

				PrimaryOutcome testResult;
				
				//used for Agilent INTERNAL TESTING only
				int operationNum = this.OperationNumber;
				
				//update progress bar
				//test points and ABUSes to read
				testParams[] testParamsArray = new testParams[1]{
															 new testParams("Some testpoint name", "Some ABUS node, or ?")
												        };

				// Must match the number of test points, as progress advances once per recorded
				// point.
				base.SetProgressBarTotalSteps(1);

                // Saved before initTestSetup and recalled once after all passes, so the settings
                // from before this step come back.
                SelfTestUtils.SaveLatches(latchList, latchValues);

				initTestSetup();

				//begin testing
				do	//do {} while (loopOnFailure); kludge for 'goto' responding to opError
				{					
					((TBirdDutBase) Dut).CheckInstErrors();
				
					//Outcome of module
					testResult = PrimaryOutcome.Pass;
					// Reset on every pass, as testResult is just above, so only the last pass
					// decides the outcome.
					loopOnExit = false;

					//input data chain
		            for (int j = 0; j < testParamsArray.Length; j++)
					{
						// After a repeat or abort request the remaining points are skipped unread
						// and unrecorded; a repeat then restarts the list from the first point.
						if (loopOnExit || base.AbortRequested)// if not pass
							continue;
						
						//index for test so we can return to it
						iIndex = j;

						#region INTERNAL test code, don't change this code unless you are a core test engineer on TBird2
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.text, Environment.NewLine);
						string message = string.Format("Test Condition: {0}", testParamsArray[j].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.narrative,  message);

						message = string.Format("  ABUS Node: {0}", testParamsArray[j].abusName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.narrative, message);
						#endregion

			            // Repeats the read while loopOnFailure is set. dPowerMeasured goes to
			            // CompareDatumToLimits by ref, so the flag and result calls get whatever
			            // value it leaves. A failed check keeps testResult at Fail for this pass.
			            do //do {} while (loopOnFailure);
			            {
				            #region Example Measurement Sequence, use as template
							//get ABUS Value
				            ABUS_return[j] = ((EsgCompatibleDutBase) Dut).AbusRead(testParamsArray[j].abusName,
																  1024, 
																  20, 0);

							message = string.Format("  ** Raw Abus Data: {0}", ABUS_return[j]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.narrative, message);
				            //get measured value
				            dPowerMeasured = ABUS_return[j];

				            //Compare to Limits and display results as a pass or fail value
				            if (!CompareDatumToLimits(iIndex, ref dPowerMeasured, dRFMeasured, testParamsArray[j].testConditionName))
				                testResult = PrimaryOutcome.Fail;

				            //do any exception handling like looping the measurement, or pausing based on user.
				            CheckFlagsAndPause(iIndex, dPowerMeasured, testParamsArray[j].testConditionName,
					            out loopOnFailure, out loopOnExit, out bFail);

				            #endregion

			            }
			            while (loopOnFailure);

			            //increment progress bar
			            AddTestResult(iIndex, dPowerMeasured, testParamsArray[j].testConditionName);

                        base.IncrementProgress();

					}//end test parameters array
			
					//if gui exited, stop this test
		            if(base.AbortRequested)
		     		    testResult = PrimaryOutcome.TestSystemError;

					//added newline for HTML report alignment
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.text, Environment.NewLine);

					//check for supervisor errors
					((TBirdDutBase) Dut).CheckInstErrors();
				}while(loopOnExit);

                SelfTestUtils.RecallLatches(latchList, latchValues);

				return testResult;

		}//end UserRun
		#endregion

		#region private methods

        public void initTestSetup()
		{
		}
		#endregion
	}//end class
}//end namespace
