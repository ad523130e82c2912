using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// This is the base class for the self-test measurements. It wraps DUT access, database limit
	/// lookup, status reporting and operator pause handling.
	/// </summary>
	public abstract class TBirdSelfTestBase : TmrMeasurementModule
	{
		// Algorithm File Parameters
		CalTestAlgorithmAttribute mCalTestAttribute;

		// Test condition flags
		protected DiagnosticFlagsEnum mInteractiveFlag;
		protected bool mStopOnFailFlag;

		// Module objects
		TBirdDutDriver mDut;
		IConfigurationService mConfigurationService;
		IStatusService mStatusService;
		IDatapointService mTBirdDatapointService;
		
		public TBirdSelfTestBase(IContainer container)
			:
			base(container)
		{
			// The first CalTestAlgorithmAttribute, inherited ones included, is kept. When there is
			// none, mCalTestAttribute stays null.
			object[] attr = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
			if (attr.Length > 0)
			{
				CalTestAlgorithmAttribute aAttr = (CalTestAlgorithmAttribute)attr[0];
				mCalTestAttribute = aAttr;
			}
		}

		/// <summary>
		/// The parameterless constructor skips the attribute lookup.
		/// </summary>
		public TBirdSelfTestBase()
		{}


		// DUT driver
		internal TBirdDutDriver Dut
		{
			get { return mDut; }
		}

		#region Services
		// Configuration Service Object
		protected IConfigurationService ConfigurationService
		{
			get
			{
				// Each service is resolved once and then cached. A null result is not cached, so
				// the lookup repeats on the next access.
				if (mConfigurationService == null)
					mConfigurationService = (IConfigurationService)GetService(typeof (IConfigurationService));
				return mConfigurationService;
			}
		}

		// Status Service Object
		protected IStatusService StatusService
		{
			get
			{
				if (mStatusService == null)
					mStatusService = (IStatusService)GetService(typeof (IStatusService));
				return mStatusService;
			}
		}

		// Reference to the TBird Datapoint Service
		protected IDatapointService TBirdDatapointService
		{
			get
			{
				if (mTBirdDatapointService == null)
					mTBirdDatapointService = (IDatapointService)GetService(typeof (IDatapointService));
				return mTBirdDatapointService;
			}
		}
		#endregion // Services


		/// <summary>
		/// Get module objects from the submodule service.
		/// </summary>
		protected override void UserAssemble()
		{
			// Dut stays null until this runs, so every Dut access must come after assembly.
			base.UserAssemble();

			// Get submodule objects
			mDut = (TBirdDutDriver)SubmoduleService.GetSubmodule(this, "DUT", typeof(TBirdDutDriver), true);

		}

		/// <summary>
		/// Standard setup that all ESG modules will do before the user tests are run
		/// </summary>
		protected override void UserSetup()
		{
			// The error queue is switched to alternate mode here and set back to primary in
			// UserCleanup; the two calls must stay paired.
			base.UserSetup();

			// Set the system error queue mode to ALTernate
			Dut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");

			// Set up the flags
			string flagValue = ConfigurationService.GetFlag("Interactive Debug");
			// A missing flag means None. An unknown name makes Enum.Parse throw, which aborts
			// setup.
			if (flagValue == null)
				mInteractiveFlag = DiagnosticFlagsEnum.None;
			else
				mInteractiveFlag = (DiagnosticFlagsEnum) Enum.Parse(typeof (DiagnosticFlagsEnum), flagValue, true);

			// Convert.ToBoolean accepts only "True" or "False" in any case; any other text throws.
			flagValue = ConfigurationService.GetFlag("StopOnFail");
			if (flagValue == null)
				mStopOnFailFlag = false;
			else
				mStopOnFailFlag = Convert.ToBoolean(flagValue);

		} // UserSetup


		/// <summary>
		/// Standard cleanup that all ESG modules will do after the user tests are run
		/// </summary>
		protected override void UserCleanup()
		{
			// Check error queue
			((TBirdDutBase)mDut).CheckInstErrors();

			// Set the system error queue back to PRIMary mode
			Dut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");

		} // UserCleanup

		#region Dut CalArray Access

		/// <summary>
		/// Override to write a cal array with the given name and data to the
		/// DUT.  This implementation uses the EsgCompatibleDut object.
		/// </summary>
		protected override void WriteCalArray(string calArrayName, List<double> array)
		{
			Dut.CalArrayWrite(calArrayName, array);
		}

		/// <summary>
		/// Override to read a calibration array with the given name from the DUT.
		/// This implementation uses the EsgCompatibleDut object.
		/// </summary>
		protected override List<double> GetCalArray(string calArrayName)
		{
			return Dut.CalArrayRead(calArrayName);
		}

		/// <summary>
		/// Override to set the size of the specified calibration array on the DUT.
		/// </summary>
		protected override void SetCalArraySize(string calArrayName, int size)
		{
			Dut.CalArrayResize(calArrayName, size);
		}

		/// <summary>
		/// Override to get the size of the specified calibration array on the DUT.
		/// </summary>
		protected override int GetCalArraySize(string calArrayName)
		{
			return Dut.CalArrayGetSize(calArrayName);
		}

		/// <summary>
		/// Override to persist the DUT's calibration arrays to EEPROM.
		/// </summary>
		protected override void PersistCalArrays()
		{
			Dut.CalStoreToEeprom();
		}

		/// <summary>
		/// Override to tell the DUT to apply the current value of the calibration 
		/// arrays. This implementation uses the EsgCompatibleDut object.
		/// </summary>
		protected override void ApplyCalArrays()
		{
			Dut.CalRefresh();
		}
		#endregion // Dut CalArray Access


		/// <summary>
		/// Call to initialize the SelfTestUtils class so it can access object defined in the measurement
		/// </summary>
		protected void InitSelfTestUtils()
		{
			// This sets a static field, so whichever measurement ran InitSelfTestUtils last
			// decides which DUT SelfTestUtils talks to.
			Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.Dut = Dut;
		}


		/// <summary>
		/// Both limits are inclusive. A NaN datum fails because both comparisons are false.
		/// conditionName is unused.
		/// </summary>
		protected bool CompareDatumToLimits(double datum, double lower, double upper, string conditionName)
		{
			bool pass = true;

			// Check the limits from the database to see if the measured value is within spec
			if (datum >= lower && datum <= upper)
			{}
			else
				pass = false;

			return pass;
		} // CompareDatumToLimits


		/// <summary>
		/// Method to compare the measured datum to the limits for the given limit index,
		/// to query the limits automatically from the database and passes them to the original
		/// method.
		/// </summary>
		/// <param name="limIndex"></param>
		/// <param name="datum"></param>
		/// <param name="conditionName"></param>
		/// <returns></returns>
		protected bool CompareDatumToLimits(int limIndex, double datum, string conditionName)
		{
			double lowLimit;
			double highLimit;

			// Build the condition for the database queries
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			double intercept = 0;
			double tempCoeff = 0;
			// The temperature-compensation values are fetched but not applied in this overload;
			// the datum is compared raw.
			if (TBirdDatapointService.GetTempComp(this, condition, ref intercept, ref tempCoeff))
			{}
			// Retrieve the limits from the database
			TBirdDatapointService.GetLimits(this, condition, out lowLimit, out highLimit);

			return CompareDatumToLimits(datum, lowLimit, highLimit, conditionName);
		} // CompareDatumToLimits


		/// <summary>
		/// Method to compare the measured datum to the limits for the given limit index,
		/// to query the limits automatically from the database and passes them to the original
		/// method.
		/// </summary>
		/// <param name="limIndex"></param>
		/// <param name="datum"></param>
		/// <param name="boardTemp"></param>
		/// <param name="conditionName"></param>
		/// <returns></returns>
		protected bool CompareDatumToLimits(int limIndex, ref double datum, double boardTemp, string conditionName)
		{
			double lowLimit;
			double highLimit;
			double intercept = 0;
			double tempCoeff = 0;
			double tempAdjustment;
			string messageText;

			// Build the condition for the database queries
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// The correction is applied only when the database supplies temperature-compensation
			// values for this condition.
			if (TBirdDatapointService.GetTempComp(this, condition, ref intercept, ref tempCoeff))
			{
				// Do the temperature corrections
				tempAdjustment = (boardTemp - intercept) * (tempCoeff / 55.0);	// 55.0 is the canned adlimit
				messageText = String.Format("  Temperature Correction: {0}", tempAdjustment);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, messageText);
				// datum is passed by ref, so the caller receives the corrected value and should
				// report that value.
				datum = datum + tempAdjustment;
				messageText = String.Format("  ** Datum (raw + temp corr): {0}", datum);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, messageText);
			}
			// Retrieve the limits from the database
			TBirdDatapointService.GetLimits(this, condition, out lowLimit, out highLimit);

			return CompareDatumToLimits(datum, lowLimit, highLimit, conditionName);
		} // CompareDatumToLimits

		
		/// <summary>
		/// Here the two database values mean a nominal value and a half-width, not a low and high
		/// limit. For example, nominal 2.0, delta 0.5 and scale 2 give the range [1.0, 3.0].
		/// </summary>
		protected bool CompareDatumToDeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
		{
			bool pass = true;
			double limitVal;
			double delta;
			double mLowDeltaLimit;
			double mHighDeltaLimit;
			
			// Build the condition for the database query
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// Retrieve the high power limits from the database
			TBirdDatapointService.GetLimits(this, condition, out limitVal, out delta);

			mLowDeltaLimit = (limitVal - (delta * scaleFactor));
			mHighDeltaLimit = (limitVal + (delta * scaleFactor));

			pass = CompareDatumToLimits(datum, mLowDeltaLimit, mHighDeltaLimit, conditionName);

			return pass;
		} // CompareDatumToDeltaLimits


		/// <summary>
		/// Add a test result to the Status Service
		/// </summary>
		/// <param name="limIndex"></param>
		/// <param name="datum"></param>
		/// <param name="conditionName"></param>
		protected void AddTestResult(int limIndex, double datum, string conditionName)
		{
			double lower, upper;
			CalTestStatusEnum pass;
			
			// Build the condition for the database query
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// Retrieve the limits from the database
			TBirdDatapointService.GetLimits(this, condition, out lower, out upper);

			// This repeats the inclusive rule of CompareDatumToLimits, so the reported status
			// matches the boolean check for the same index.
			pass = (datum >= lower && datum <= upper) ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail;

			StatusService.UpdateConditionStatus(this, conditionName, datum, upper, lower, pass);
		} // AddTestResult


		/// <summary>
		/// Add a test result to the Status Service using a delta
		/// </summary>
		/// <param name="datum"></param>
		/// <param name="conditionName"></param>
		protected void AddTestResult_DeltaLimits(int limIndex, double datum, string conditionName, double scaleFactor)
		{
			double limitVal;
			double delta;
			double mLowDeltaLimit;
			double mHighDeltaLimit;
			CalTestStatusEnum pass;
			
			// Build the condition for the database query
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// Retrieve the high power limits from the database
			TBirdDatapointService.GetLimits(this, condition, out limitVal, out delta);

			mLowDeltaLimit = (limitVal - (delta * scaleFactor));
			mHighDeltaLimit = (limitVal + (delta * scaleFactor));
			
			pass = (datum >= mLowDeltaLimit && datum <= mHighDeltaLimit) ? CalTestStatusEnum.Pass : CalTestStatusEnum.Fail;

			// Note the order: UpdateConditionStatus takes the upper limit before the lower.
			StatusService.UpdateConditionStatus(this, conditionName, datum, mHighDeltaLimit, mLowDeltaLimit, pass);
		} // AddTestResult_DeltaLimits


		/// <summary>
		/// Check the execution engine flags
		/// </summary>
		protected void CheckFlagsAndPause(double datum, double lower, double upper, string conditionName,
		                                  out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			// Set the condition
			TestCondition = new ConditionResult(conditionName, datum, lower, upper, true);
			// Any exception from the pause check, not only a missing service, sets abortFlag and
			// clears both repeat flags.
			try
			{
				// Check the user flags through the pause service.
				PauseService.Check(this);

				// Save the returned flags
				condRepeat = TestCondition.RepeatCondition;
				testRepeat = TestCondition.RepeatTest;
				abortFlag = TestCondition.AbortFlag;
			}
			catch
			{
				// We will get here if the PauseService doesn't exist
				condRepeat = false;
				testRepeat = false;
				abortFlag = true;
			}
		} // CheckFlagsAndPause


		/// <summary>
		/// Method to check the flags at the given limit for the datum taken
		/// </summary>
		/// <param name="limIndex"></param>
		/// <param name="datum"></param>
		/// <param name="conditionName"></param>
		/// <param name="condRepeat"></param>
		/// <param name="testRepeat"></param>
		/// <param name="abortFlag"></param>
		protected void CheckFlagsAndPause(int limIndex, double datum, string conditionName,
		                                  out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			double limlow;
			double limhigh;
			// testname and calliteration are read but not used.
			string testname = base.OperationName;
			double calliteration = OperationNumber;
			
			// Build the condition for the database query
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// Retrieve the limits from the database
			TBirdDatapointService.GetLimits(this, condition, out limlow, out limhigh);

			CheckFlagsAndPause(datum, limlow, limhigh, conditionName, out condRepeat, out testRepeat, out abortFlag);
		} // CheckFlagsAndPause


		protected void CheckFlagsAndPauseDelta(int limIndex, double datum, string conditionName, double scaleFactor,
		                                       out bool condRepeat, out bool testRepeat, out bool abortFlag)
		{
			double limitVal;
			double delta;
			double mLowDeltaLimit;
			double mHighDeltaLimit;
			string testname = base.OperationName;
			double calliteration = OperationNumber;
			
			// Build the condition for the database query
			Dictionary<string, object> condition = new Dictionary<string, object>();
			condition.Add(conditionName, limIndex);
			// Retrieve the high power limits from the database
			TBirdDatapointService.GetLimits(this, condition, out limitVal, out delta);

			mLowDeltaLimit = (limitVal - (delta * scaleFactor));
			mHighDeltaLimit = (limitVal + (delta * scaleFactor));

			CheckFlagsAndPause(datum, mLowDeltaLimit, mHighDeltaLimit, conditionName, out condRepeat, out testRepeat, out abortFlag);
		} // CheckFlagsAndPauseDelta


		#region UISupport
		/// <summary>
		/// Show a message in a popup dialog box
		/// </summary>
		/// <param name="message"></param>
		protected void DisplayMessage(string message)
		{
			ISequenceService sequenceService = (ISequenceService)GetService(typeof(ISequenceService));
				// When no sequence service is found, the message is silently dropped.
				if (sequenceService != null)
					sequenceService.PopupDialogBox(message, "Cont", "", "", "", "");
		} // DisplayMessage


		#endregion

	} // TBirdSelfTestBase
}
