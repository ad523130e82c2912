/*
 * Operation 801 reads fourteen upconverter voltages over the ABUS and derives twelve currents from
 * voltage drops across fixed resistors, checking each result against limits and recording it.
 * Conditions run in table order: entries 0–13 read voltages, and entries 14–25 compute currents
 * from values already stored by earlier entries, so reordering the table changes the arithmetic.
 * Interactive flags can repeat one condition or restart the whole pass, and an abort skips the
 * remaining conditions. Latch state is saved before the run and recalled after it.
 */
using System;
using Agilent.TMFramework.InstrumentFramework;
using Agilent.TMFramework.MeasurementFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements {
   [CalTestAlgorithm(801, "Upconverter Voltages Test")]
   internal class UpconverterVoltages : TBird2SelfTestBase {

      /// <summary>
      /// Empty, so latchValues has length zero and the save and recall calls work on empty arrays;
      /// both arrays are static and shared by every instance.
      /// </summary>
      static string[] latchList = new string[] { };				// names of latches that must be saved
		static uint[] latchValues = new uint[latchList.Length];	// values of latches to be saved

      /// <summary>
      /// Pairs the datapoint name used for limits and results with the ABUS node to read; derived
      /// currents use "NA" because they are never read from the ABUS.
      /// </summary>
      public struct testParams {
         public string testConditionName;
         public string abusName;
         public testParams(string condName, string abusNode) {
            testConditionName = condName;
            abusName = abusNode;
         }
      }

		public UpconverterVoltages(System.ComponentModel.IContainer container) : base(container) { }
      public UpconverterVoltages()  : base() {}

      # region UserRun Function
		override public PrimaryOutcome UserRun(object[] passParameters) {

			InitSelfTestUtils();

			// variables used when looping 
			bool repeatFlag;										// clear flag before starting

			// current variables
			double diff = -99999;				// measured or calculated value
			// Each current uses one divisor: resistor2A_4 for condition 14, resistor1A_4 for 15
			// and 16, resistor1A_3 for 17 to 21, and resistor1Am_4 for 22 to 25.
			double currentDiv = 0;				// 1A mOhm resistor for 2A supplies, 2A mOhm for 1A supplies
			// Pull values from the Agilent 34970A, Ch103-111
			double resistor2A_4=1.1;
			double resistor1A_4=20.633333333333333;		// 632.0 for 10mA, and 20.633 for 300mA
			double resistor1A_3=1.508625;
			double resistor1Am_4=1.65;
			// One slot per test condition, indexed like testCondition; current entries read the
			// voltage slots filled earlier in the same pass.
			double[] value = new double[26];
			int index = 0;

         // add up stop testing booleans
         bool parametersActive = false;
         bool parametersRunning = false;

			// progress bar settings

         SetProgressBarTotalSteps(26);

			// save latch state
			SelfTestUtils.SaveLatches(latchList, latchValues);

         #region variable used for limit comparison
         string tempStr;
         PrimaryOutcome outcome;
         #endregion

         #region Function Parameters
         // These indices are hard-wired into the switch below, so entries 14–25 must stay in place
         // and the voltage entries they subtract must come before them.
         testParams[] testCondition = new testParams[26] {
            new testParams("+6.5Vsw Voltage", "UPC: +12Vsw"),	//0
				new testParams("+5.2Vsw Voltage", "UPC: +8Vsw"),	//1
				new testParams("VD11 Voltage", "UPC: VD11"),		//2
				new testParams("VD4 Voltage", "UPC: VD4"),			//3
				new testParams("VD6 Voltage", "UPC: VD6"),			//4
				new testParams("VD20 Voltage", "UPC: VD20"),		//5
				new testParams("VD7 Voltage", "UPC: VD7"),			//6
				new testParams("VD8 Voltage", "UPC: VD8"),			//7
				new testParams("VD9 Voltage", "UPC: VD9"),			//8
				new testParams("VD10 Voltage", "UPC: VD10"),		//9
				new testParams("VD16 Voltage", "UPC: VD16"),		//10
				new testParams("VD17 Voltage", "UPC: VD17"),		//11
				new testParams("VD18 Voltage", "UPC: VD18"),		//12
				new testParams("VD19 Voltage", "UPC: VD19"),		//13
            new testParams("TC900_VD4 Current", "NA"),		   //14
            new testParams("TC900_VD6 Current", "NA"),	      //15
            new testParams("TC900_VD20 Current", "NA"),			//16
            new testParams("TC902_VD7 Current", "NA"),			//17
            new testParams("TC902_VD8 Current", "NA"),      	//18
            new testParams("TC902_VD9 Current", "NA"),		   //19
            new testParams("TC902_VD10 Current", "NA"),			//20
            new testParams("TC902_VD11 Current", "NA"),			//21
            new testParams("TC906_VD16 Current", "NA"),			//22
            new testParams("TC906_VD17 Current", "NA"),			//23
            new testParams("TC906_VD18 Current", "NA"),      	//24
            new testParams("TC906_VD19 Current", "NA"),			//25
         };
         #endregion

			// Each pass resets the outcome to Pass and clears repeatFlag; the pass is rerun from
			// condition 0 whenever a flag handler sets repeatFlag.
			do {	// SRQ Handler

            ((TBirdDutBase)Dut).CheckInstErrors();
				outcome = PrimaryOutcome.Pass;
				// get ready to run
				repeatFlag = false;

				#region Run the test
				for (int iter_num = 0; iter_num < testCondition.Length; ++iter_num) {
					// Once repeatFlag is set or an abort is requested, the remaining conditions
					// are skipped without results, and the outer loop then either restarts or
					// ends.
					if ((false == repeatFlag) && (false == AbortRequested)) {
					index = iter_num;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, Environment.NewLine);
					// ******** Selftest of this Power Supply ***********************
					#region Print out the test points
                  // Print out the next few lines before starting a Selftest
                  tempStr = string.Format("Test Condition: {0}", testCondition[iter_num].testConditionName);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbose, tempStr);
                  tempStr = string.Format("  ABUS Node: {0}", testCondition[iter_num].abusName);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbose, tempStr);

                  // Repeats this single condition while CheckFlagsAndPause reports through
                  // parametersRunning that parameters are still running.
                  do {

                     // ***** Read the current from the TBird **********
                     #region do {} while (IsFlagSet(testCondition[iter_num].testConditionName, PromptType.RepeatOrPause));
                     if (testCondition[iter_num].testConditionName.Contains("Current")) {
                        // set divider as appropriate
                        switch (index) {
                           // Current in mA is the drop between a supply voltage and a node
                           // voltage, divided by the resistor and multiplied by 1000; e.g. with
                           // value[1] at 5.2 and value[3] at 5.0, condition 14 gives 0.2 / 1.1 ×
                           // 1000 ≈ 181.82.
                           case 14:
                              currentDiv = resistor2A_4;
                              value[index] = (value[1] - value[3]) / currentDiv * 1000;
                              break;
                           // With value[0] at 6.5 and value[4] at 6.3, this gives 0.2 / 20.6333 ×
                           // 1000 ≈ 9.69.
                           case 15:
                              currentDiv = resistor1A_4;
                              value[index] = (value[0] - value[4]) / currentDiv * 1000;
                              break;
                           case 16:
                              currentDiv = resistor1A_4;
                              value[index] = (value[0] - value[5]) / currentDiv * 1000;
                              break;
                           // Conditions 17 to 21 share resistor1A_3 and subtract from value[0],
                           // but 21 uses VD11 from slot 2 rather than the next slot in sequence.
                           case 17:
                              currentDiv = resistor1A_3;
                              value[index] = (value[0] - value[6]) / currentDiv * 1000;
                              break;
                           case 18:
                              currentDiv = resistor1A_3;
                              value[index] = (value[0] - value[7]) / currentDiv * 1000;
                              break;
                           case 19:
                              currentDiv = resistor1A_3;
                              value[index] = (value[0] - value[8]) / currentDiv * 1000;
                              break;
                           case 20:
                              currentDiv = resistor1A_3;
                              value[index] = (value[0] - value[9]) / currentDiv * 1000;
                              break;
                           case 21:
                              currentDiv = resistor1A_3;
                              value[index] = (value[0] - value[2]) / currentDiv * 1000;
                              break;
                           // Conditions 22 to 25 subtract VD16 to VD19 from value[1] instead of
                           // value[0].
                           case 22:
                              currentDiv = resistor1Am_4;
                              value[index] = (value[1] - value[10]) / currentDiv * 1000;
                              break;
                           case 23:
                              currentDiv = resistor1Am_4;
                              value[index] = (value[1] - value[11]) / currentDiv * 1000;
                              break;
                           case 24:
                              currentDiv = resistor1Am_4;
                              value[index] = (value[1] - value[12]) / currentDiv * 1000;
                              break;
                           case 25:
                              currentDiv = resistor1Am_4;
                              value[index] = (value[1] - value[13]) / currentDiv * 1000;
                              break;
                        }
                     }
                     #endregion

                     else {	// case for "Voltage"
                        // Only voltage conditions touch the hardware; the ABUS node name comes
                        // from the table entry.
                        value[index] = ((EsgCompatibleDutBase)Dut).AbusRead(testCondition[iter_num].abusName, 1024, 20, 0);
                        tempStr = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.00}", value[index]));
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbose, tempStr);
                        diff = value[index];

                     }
                     tempStr = string.Format("  ** Raw Calculated Value: {0} mA", string.Format("{0:0.00}", value[index]));
                     LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVerbose, tempStr);
                     diff = value[index];

                     // limit check
                     if (!CompareDatumToLimits(index, ref diff, 0, testCondition[iter_num].testConditionName))
                        outcome = PrimaryOutcome.Fail;
                     // diff may have been changed by CompareDatumToLimits through ref before it is
                     // passed here and later recorded.
                     CheckFlagsAndPause(index, diff, testCondition[iter_num].testConditionName, out parametersRunning, out repeatFlag, out parametersActive);
                  } while (parametersRunning);
                  #endregion

                  // Only the value from the last repetition of the inner loop is recorded, once
                  // per condition.
                  AddTestResult(index, diff, testCondition[iter_num].testConditionName);
                  
                  IncrementProgress();
					}		// if not repeating or aborted
            }		// for each
				#endregion
				// An abort overrides any Pass or Fail from the conditions already run.
				if ( AbortRequested ) outcome = PrimaryOutcome.Aborted;

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, Environment.NewLine);

            ((TBirdDutBase)Dut).CheckInstErrors();

			} while ( repeatFlag );
			#endregion

			// restore latch state
			SelfTestUtils.RecallLatches(latchList, latchValues);
			// The outcome is that of the final pass only, since each pass starts again from Pass.
			return outcome;
		}		// End Function UserRun
   }	// End Class
}	// End Namespace
