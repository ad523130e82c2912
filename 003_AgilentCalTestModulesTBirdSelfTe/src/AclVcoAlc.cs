/*
 * Runs eleven readings of the ACL node VCO_DET_OUT while stepping ALC_REF_DAC through 0, 64, 128,
 * 196 and 255 under ALC_CONTROL values 10, 5 and 0, and checks each reading against limits.
 * UserRun saves the listed latches, then runs passes of InitialSetup plus the cases in order until
 * no case asks for a repeat. It then restores the latches and returns the outcome of the last
 * pass. The cases do not reset the hardware between them, so a case can depend on latch values
 * that earlier cases left. The static latchList and latchValues arrays carry the saved values from
 * the save call to the recall call.
 */
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
   /// <summary>
   /// Each run writes latches on the DUT and leaves them as it found them, by pairing SaveLatches
   /// and RecallLatches around the whole test.
   /// </summary>
   [DesignerCategory("Code"), CalTestAlgorithmAttribute(   606, 
                                                           "VCO ALC Test",
                                                           OperationTypeEnum.SYSTEM, 
                                                           OperationRecoverTypeEnum.N_A)]
   internal class AclVcoAlc : TBirdSelfTestBase
   {
      #region "Public Member Functions"

      /// <summary>
      /// Both constructors only forward to TBirdSelfTestBase; the class adds no instance fields of
      /// its own, and its latch arrays are static.
      /// </summary>
      public AclVcoAlc(System.ComponentModel.IContainer container)
			: base(container) { }

      public AclVcoAlc()
         : base() { }

      /// <summary>
      /// Returns Pass unless a case in the final pass reads outside its limits. The flags filled by
      /// CheckFlagsAndPause steer control: _ignoreFlag reruns the current case's writes and read,
      /// and repeatFlag skips the remaining cases and restarts the whole pass. AbortRequested skips
      /// the remaining cases without restarting.
      /// </summary>
      public override TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
      {   // Initialize internal collection of self-test limit objects
			 InitSelfTestUtils();

			bool repeatFlag = false;
			bool retryFlag = false;

			// The latch save that follows runs once, before the first InitialSetup write, so the
			// recall at the end restores the values that were present before the test.
			bool _ignoreFlag = false;

			// Save
			SelfTestUtils.SaveLatches(latchList, latchValues);

			string datum_title;
			double datum;
			int case_idx;
			TMFramework.ComponentModel.PrimaryOutcome stepOutcome;

			// Each pass starts from Pass with repeatFlag cleared, so only the last pass decides
			// the result. For example, if case 3 asks for a repeat, cases 4 to 10 are skipped and
			// any Fail already held in stepOutcome is dropped. The next pass then begins again at
			// InitialSetup.
			do
			{
			 Dut.CheckInstErrors();
			 // Set overall test status status
			 stepOutcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
			  
			 //
			 // loop: Repeat all test cases for a single measurement
			 //
			 repeatFlag = false;
			// Rewrites the full starting latch set on every pass, which also undoes whatever the
			// cases of a previous pass left behind.
			InitialSetup();
	
			case_idx = 0;
			// Once repeatFlag or an abort is seen, no later case in this pass touches the
			// hardware; every case below uses the same guard.
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			// The writes and read repeat for as long as CheckFlagsAndPause returns _ignoreFlag
			// true; AddTestResult afterwards records only the last datum read.
			do
			{
				datum_title = "VCO ALC Ref Min, High BW";
// VCO ALC Ref Min, High BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  // Every case first writes 255 to ALC_REF_DAC before its target value; case 0 goes straight on to
  // 0 without the 10 sleep that all the other cases use.
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  Dut.LatchWrite("ACL: ALC_REF_DAC",0);
  // Every case reads the same node with 256 and 20; the last argument is 100 here and 500 in the
  // three Low BW cases.
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				// A Fail only sets stepOutcome and does not stop the pass, so the remaining cases
				// still run.
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				// Called after the limit check so it sees the datum. Its out values are rewritten
				// on every call, and a repeatFlag set here is what the guards of the following
				// cases test.
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 1;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				// Cases 1 to 4 do not write ALC_CONTROL, so they run at the value 10 left by
				// InitialSetup and case 0.
				datum_title = "VCO ALC Ref 1/4 Max, High BW";
// VCO ALC Ref 1/4 Max, High BW
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",64);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 2;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Mid, High BW";
// VCO ALC Ref Mid, High BW
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 3;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref 3/4 Max, High BW";
// VCO ALC Ref 3/4 Max, High BW
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",196);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 4;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Max, High BW";
// VCO ALC Ref Max, High BW
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  // There is no second DAC write because this case's target is the 255 just written; only the
  // sleep separates the write from the read.
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 5;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Min, Mid BW";
// VCO ALC Ref Min, Mid BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  // From case 5 on, each case writes ALC_CONTROL 10 along with the 255 reference before it
  // switches to its own control value: 5 here, and 0 in the Low BW cases.
  Dut.LatchWrite("ACL: ALC_CONTROL",5);
  Dut.LatchWrite("ACL: ALC_REF_DAC",0);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 6;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Mid, Mid BW";
// VCO ALC Ref Mid, Mid BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_CONTROL",5);
  Dut.LatchWrite("ACL: ALC_REF_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 7;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Max, Mid BW";
// VCO ALC Ref Max, Mid BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_CONTROL",5);
  // 255 is written again after the control change, because this case's target equals the preset
  // value.
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 100);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 8;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Min, Low BW";
// VCO ALC Ref Min, Low BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_CONTROL",0);
  Dut.LatchWrite("ACL: ALC_REF_DAC",0);
  // The Low BW cases pass 500 as the last AbusRead argument where the other cases pass 100.
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 500);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 9;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Mid, Low BW";
// VCO ALC Ref Mid, Low BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_CONTROL",0);
  Dut.LatchWrite("ACL: ALC_REF_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 500);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 10;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO ALC Ref Max, Low BW";
// VCO ALC Ref Max, Low BW
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  MiscUtils.sleep(10);
  Dut.LatchWrite("ACL: ALC_CONTROL",0);
  // ALC_REF_DAC is not written after the control change, so this read happens with the 255 written
  // above.
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 500);
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			// Checked again at the end of each pass, before the repeatFlag test decides whether
			// another pass runs.
			Dut.CheckInstErrors();
			} while (repeatFlag);
		// Recall
		SelfTestUtils.RecallLatches(latchList, latchValues);

			// Reached after the latch recall, so the latches are restored on Pass, on Fail and
			// after an abort alike.
			return stepOutcome;
		}


     
      #endregion "Public Member Functions"

      #region "Private Member Functions"
      /// <summary>
      /// Every latch written here is in latchList and is therefore restored at the end. The
      /// ALC_CONTROL 10 and ALC_REF_DAC 255 set here match the state that case 0 starts from.
      /// </summary>
      void InitialSetup()
      {
//Initial_Setup
  Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG",8);
  Dut.LatchWrite("ACL: PLL_CONTROL",176);
  Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW",14);
  Dut.LatchWrite("ACL: VCO_PRETUNE_DAC",8192);
  Dut.LatchWrite("ACL: ALC_PRETUNE",4);
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",0);
  Dut.LatchWrite("ACL: ALC_CONTROL",10);
  Dut.LatchWrite("ACL: ALC_GAIN_DAC",255);
  Dut.LatchWrite("ACL: ALC_REF_DAC",255);
  Dut.LatchWrite("ACL: POWER_CONTROL",23);
      }
      /// <summary>
      /// Names of the latches that are saved before the run and restored after it. The list covers
      /// every latch this class writes, so a write to any other latch would not be undone.
      /// </summary>
      static string[] latchList = new string[] {
            "ACL: CLEANUP_LOOP_CONFIG",
            "ACL: PLL_CONTROL",
            "ACL: VCO_PRETUNE_DAC_BW",
            "ACL: VCO_PRETUNE_DAC",
            "ACL: ALC_CONTROL",
            "ACL: ALC_PRETUNE",
            "ACL: ALC_PRETUNE_DAC",
            "ACL: ALC_REF_DAC",
            "ACL: ALC_GAIN_DAC",
            "ACL: POWER_CONTROL",
      };
      /// <summary>
      /// Sized from latchList so there is one slot per listed latch. Being static, it is shared by
      /// all instances of the class.
      /// </summary>
      static uint[] latchValues = new uint[latchList.Length];
#endregion "Private Member Functions"
   }
}
