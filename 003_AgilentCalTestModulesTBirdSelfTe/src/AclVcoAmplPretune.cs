/*
 * Steps ACL latch ALC_PRETUNE_DAC through 0, 64, 128, 192 and 255 and reads node VCO_VC, and in
 * the High BW block also VCO_DET_OUT, across sixteen cases under ALC_PRETUNE settings 3, 0 and 2.
 * UserRun saves the listed latches, then runs passes of InitialSetup plus the cases in order until
 * no case asks for a repeat. It then restores the latches and returns the last pass's outcome.
 * Between cases, nothing resets the hardware. Each reading depends on the writes of the cases
 * before it, so cases cannot be reordered or dropped without changing what later ones measure.
 */
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
   /// <summary>
   /// Each run writes latches on the DUT and puts the listed ones back afterwards through the
   /// SaveLatches and RecallLatches pair around the whole test.
   /// </summary>
   [DesignerCategory("Code"), CalTestAlgorithmAttribute(   605, 
                                                           "VCO Amplitude Pretune Test",
                                                           OperationTypeEnum.SYSTEM, 
                                                           OperationRecoverTypeEnum.N_A)]
   internal class AclVcoAmplPretune : TBirdSelfTestBase
   {
      #region "Public Member Functions"

      /// <summary>
      /// Both constructors only forward to TBirdSelfTestBase; the class keeps no instance fields,
      /// and its latch arrays are static.
      /// </summary>
      public AclVcoAmplPretune(System.ComponentModel.IContainer container)
			: base(container) { }

      public AclVcoAmplPretune()
         : base() { }

      /// <summary>
      /// Returns Pass unless a case in the final pass reads outside its limits. CheckFlagsAndPause
      /// drives the flow: _ignoreFlag reruns the current case, and repeatFlag skips the remaining
      /// cases and restarts the pass from InitialSetup. AbortRequested skips the remaining cases
      /// and ends the run with the latches still restored.
      /// </summary>
      public override TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
      {   // Initialize internal collection of self-test limit objects
			 InitSelfTestUtils();

			bool repeatFlag = false;
			bool retryFlag = false;

			// The latch save that follows runs once, ahead of the first InitialSetup write, so the
			// final recall restores the pre-test values and not this test's own settings.
			bool _ignoreFlag = false;

			// Save
			SelfTestUtils.SaveLatches(latchList, latchValues);

			string datum_title;
			double datum;
			int case_idx;
			TMFramework.ComponentModel.PrimaryOutcome stepOutcome;

			// stepOutcome and repeatFlag are reset at the top of each pass, so an earlier pass's
			// Fail does not carry over. For example, a repeat asked for at case 5 skips cases 6 to
			// 15, and the next pass runs all sixteen cases again from InitialSetup.
			do
			{
			 Dut.CheckInstErrors();
			 // Set overall test status status
			 stepOutcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
			  
			 //
			 // loop: Repeat all test cases for a single measurement
			 //
			 repeatFlag = false;
			// InitialSetup leaves ALC_PRETUNE_DAC at 128, and case 0 then overwrites it with 0, so
			// each pass's first reading starts from the same sequence of writes.
			InitialSetup();
	
			case_idx = 0;
			// After a repeat request or an abort, no later case in the pass writes or reads; all
			// sixteen cases share this guard.
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			// The writes and read are redone while _ignoreFlag comes back true, and AddTestResult
			// afterwards records only the final datum.
			do
			{
				datum_title = "VCO Bias Min, High BW";
// VCO Bias Min, High BW
  Dut.LatchWrite("ACL: ALC_PRETUNE",3);
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",0);
  // The High BW reads pass 10 as the last AbusRead argument; the Mid and Low LLF BW reads pass
  // 100.
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 10);
				// A Fail only marks stepOutcome; the pass continues through the remaining cases.
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				// Called after the limit check. Its out values are rewritten on every call, and
				// the repeatFlag it returns is what the guards of the later cases test.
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
				// This case has no write of its own, so it reads the detector at the DAC value 0
				// left by case 0. Each odd case up to 9 pairs with the bias case before it in this
				// way, and rerunning it through _ignoreFlag only reads again.
				datum_title = "VCO Detected Power Min, High BW";
// VCO Detected Power Min, High BW
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 10);
  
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
				datum_title = "VCO Bias 1/4 Max, High BW";
// VCO Bias 1/4 Max, High BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",64);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 10);
  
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
				// Reads the detector at the DAC value 64 that case 2 left in place.
				datum_title = "VCO Detected Power 1/4 Max, High BW";
// VCO Detected Power 1/4 Max, High BW
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 10);
  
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
				datum_title = "VCO Bias 1/2 Max, High BW";
// VCO Bias 1/2 Max, High BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 10);
  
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
				// Reads the detector at the DAC value 128 that case 4 wrote.
				datum_title = "VCO Detected Power 1/2 Max, High BW";
// VCO Detected Power 1/2 Max, High BW
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 10);
  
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
				datum_title = "VCO Bias 3/4 Max, High BW";
// VCO Bias 3/4 Max, High BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",192);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 10);
  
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
				// Reads the detector at the DAC value 192 that case 6 wrote.
				datum_title = "VCO Detected Power 3/4 Max, High BW";
// VCO Detected Power 3/4 Max, High BW
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 10);
  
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
				datum_title = "VCO Bias Max, High BW";
// VCO Bias Max, High BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",255);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 10);
  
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
				// Reads the detector at the DAC value 255 that case 8 wrote; this is the last
				// VCO_DET_OUT reading in the test.
				datum_title = "VCO Detected Power Max, High BW";
// VCO Detected Power Max, High BW
  datum = Dut.AbusRead("ACL: VCO_DET_OUT", 256, 20, 10);
  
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
				datum_title = "VCO Bias Min, Mid LLF BW";
// VCO Bias Min, Mid LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE",0);
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",0);
  // From here on the reads use 100 as the last argument, and only VCO_VC is read.
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 11;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO Bias Mid, Mid LLF BW";
// VCO Bias Mid, Mid LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 12;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO Bias Max, Mid LLF BW";
// VCO Bias Max, Mid LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",255);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 13;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO Bias Min, Low LLF BW";
// VCO Bias Min, Low LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE",2);
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",0);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 14;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO Bias Mid, Low LLF BW";
// VCO Bias Mid, Low LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",128);
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
				if(this.CompareDatumToLimits(case_idx, datum, datum_title) == false)
					stepOutcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;
				CheckFlagsAndPause(case_idx, datum, datum_title, out _ignoreFlag, out repeatFlag, out retryFlag);
			} while (_ignoreFlag);

			// Process and print status, statistics and values
			AddTestResult(case_idx, datum, datum_title);
			}
			case_idx = 15;
			if((repeatFlag==false)&&(base.AbortRequested==false))
			{
			do
			{
				datum_title = "VCO Bias Max, Low LLF BW";
// VCO Bias Max, Low LLF BW
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",255);
  // The run ends with ALC_PRETUNE 2 and DAC 255 in place until the recall after the pass loop.
  datum = Dut.AbusRead("ACL: VCO_VC", 256, 20, 100);
  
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
			// after an abort.
			return stepOutcome;
		}


     
      #endregion "Public Member Functions"

      #region "Private Member Functions"
      /// <summary>
      /// Unlike the ALC test's setup, this one also writes ALC_LOOP_BW, sets ALC_REF_DAC to 0 and
      /// does not write ALC_CONTROL. Every latch written here is in latchList, so all of them are
      /// put back at the end.
      /// </summary>
      void InitialSetup()
      {
//Initial_Setup
  Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG",8);
  Dut.LatchWrite("ACL: PLL_CONTROL",176);
  Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW",14);
  Dut.LatchWrite("ACL: VCO_PRETUNE_DAC",8192);
  Dut.LatchWrite("ACL: ALC_PRETUNE",3);
  Dut.LatchWrite("ACL: ALC_LOOP_BW",3);
  Dut.LatchWrite("ACL: ALC_PRETUNE_DAC",128);
  
  Dut.LatchWrite("ACL: ALC_REF_DAC",0);
  Dut.LatchWrite("ACL: POWER_CONTROL",23);
      }
      /// <summary>
      /// Names of the latches that are saved before the run and restored after it. Every latch this
      /// class writes appears here; ALC_CONTROL is also listed, although no code in this class
      /// writes it.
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
            "ACL: POWER_CONTROL",
            "ACL: ALC_LOOP_BW",
      };
      /// <summary>
      /// Sized from latchList so there is one slot per listed latch. Being static, it is shared by
      /// every instance of this class.
      /// </summary>
      static uint[] latchValues = new uint[latchList.Length];
        #endregion "Private Member Functions"
   }
}
