/*
 * Defines numeric IDs for self-test groups and for the steps within each group, as nested enums.
 * Each group value in GroupsEnum is a multiple of 100. Every other enum builds its members from
 * one group's value plus a small offset, so an ID also identifies its group: dividing by 100 and
 * multiplying back gives the group value, e.g. 390 / 100 * 100 = 300. The enums hold no state and
 * need no call order; they only fix the numbers.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest
{

   /// <summary>
   /// Abstract and holding only nested types, so it is never instantiated. It serves as a
   /// container, and callers write names such as TBirdSelfTestEnums.GroupsEnum.DacBoard. Being
   /// internal, it is visible only inside its own assembly.
   /// </summary>
   internal abstract class TBirdSelfTestEnums
   {
      // refer to the file $/BenderTests/Docs/ModuleSupport/IDs.xlsx for listing of
      // group, module, and step IDs.

      #region Group Enums

      public enum GroupsEnum
      {
         /// <summary>
         /// Group values are spaced 100 apart, which leaves offsets 1 through 99 for each group's
         /// members. An offset of 100 or more would collide with the next group, e.g.
         /// PowerSupplyInterface + 100 equals InfrastructureBoard.
         /// </summary>
         PowerSupplyInterface = 100,
         InfrastructureBoard = 200,
         ReferenceMain = 300,
         ReferenceMezz = 400,
         DacBoard = 500,
         AgileCleanupLoop = 600,
         RfDeckInterface = 700,
         LowBandModule = 800,
         FrequencyMultiplier = 900,
         AgileModFilter = 1000,
         FrequencyDoubler = 1100,
         HighBandDetector = 1200,
         RearPanelBoard = 1300,
         ElectronicAtten = 1400,
         /// <summary>
         /// This is the highest group value. A new group fits the scheme only if it takes another
         /// unused multiple of 100.
         /// </summary>
         EthernetRearPanel = 1500

      } // GroupsEnum

      #endregion

      #region Module Enums 
      public enum PowerSupplyInterfaceEnum
      {
         /// <summary>
         /// The explicit (int) cast is needed because a member of one enum type cannot serve
         /// directly as the constant value of a member in another enum. Here the value works out to
         /// 100 + 1 = 101.
         /// </summary>
         Voltages = (int)GroupsEnum.PowerSupplyInterface + 1,
         Fpga = (int)GroupsEnum.PowerSupplyInterface + 2,
         SyncClock = (int)GroupsEnum.PowerSupplyInterface + 3,
         FanPower = (int)GroupsEnum.PowerSupplyInterface + 4
      }// PowerSupplyInterfaceEnum

      public enum InfrastructureBoardEnum
      {
         Voltages = (int)GroupsEnum.InfrastructureBoard + 1,
         Fpga = (int)GroupsEnum.InfrastructureBoard + 2,
         SyncClock = (int)GroupsEnum.InfrastructureBoard + 3,
         FanCheck = (int)GroupsEnum.InfrastructureBoard + 4
      }// InfrastructureBoardEnum

      public enum ReferenceMainEnum
      {
         Voltages = (int)GroupsEnum.ReferenceMain + 1,
         Fpga = (int)GroupsEnum.ReferenceMain + 2,
         MuatOvenTemp = (int)GroupsEnum.ReferenceMain + 3,
         MuatTank = (int)GroupsEnum.ReferenceMain + 4,
         MuatPhaseDetector = (int)GroupsEnum.ReferenceMain + 5,
         KvDigpot = (int)GroupsEnum.ReferenceMain + 6,
         MuatIntegrator = (int)GroupsEnum.ReferenceMain + 7,
         InternalOscillator = (int)GroupsEnum.ReferenceMain + 8,
         OutputAttenuation300MHz = (int)GroupsEnum.ReferenceMain + 9,
         MuatUnlockDetectors = (int)GroupsEnum.ReferenceMain + 10,
         /// <summary>
         /// These two members jump to offsets 90 and 91, giving 390 and 391. That leaves 311
         /// through 389 free for further ReferenceMain members without renumbering.
         /// </summary>
         SamplerLoopCheck = (int)GroupsEnum.ReferenceMain + 90,
         RefMainAndRefMezzLockCheck = (int)GroupsEnum.ReferenceMain + 91
      } // ReferenceMainEnum

      public enum ReferenceMezzEnum
      {
         Voltages = (int)GroupsEnum.ReferenceMezz + 1,
         Fpga = (int)GroupsEnum.ReferenceMezz + 2,
         Alc600MHz = (int)GroupsEnum.ReferenceMezz + 3,
         Detector2400MHz = (int)GroupsEnum.ReferenceMezz + 4,
         Dro4800MHz = (int)GroupsEnum.ReferenceMezz + 5,
         PfdDividers = (int)GroupsEnum.ReferenceMezz + 6,
         MixerPhaseDetector = (int)GroupsEnum.ReferenceMezz + 7,
         PllOolDetector2400MHz = (int)GroupsEnum.ReferenceMezz + 8
      } // ReferenceMezzEnum

      public enum DacBoardEnum
      {
         /// <summary>
         /// C# lets enum members share a value without any error. A repeated offset inside one enum
         /// would therefore compile and quietly make two names equal, so each new member needs an
         /// unused offset.
         /// </summary>
         Voltages = (int)GroupsEnum.DacBoard + 1,
         Fpga = (int)GroupsEnum.DacBoard + 2,
         SyncClock = (int)GroupsEnum.DacBoard + 3,
         Temperature = (int)GroupsEnum.DacBoard + 4,
         Sdram = (int)GroupsEnum.DacBoard + 5,
         AdcSpiBus = (int)GroupsEnum.DacBoard + 6,
         Griffin = (int)GroupsEnum.DacBoard + 7,
         VoltageRef = (int)GroupsEnum.DacBoard + 8
      } // DacBoardEnum

      public enum AgileCleanupLoopEnum
      {
         /// <summary>
         /// In this group Fpga takes offset 1 and Voltages offset 2, so 601 and 602. Code must not
         /// assume that a step name has the same offset in every group.
         /// </summary>
         Fpga = (int)GroupsEnum.AgileCleanupLoop + 1,
         Voltages = (int)GroupsEnum.AgileCleanupLoop + 2,
         FreqPretuneDac = (int)GroupsEnum.AgileCleanupLoop + 3,
         AmplPretuneRefDac = (int)GroupsEnum.AgileCleanupLoop + 4,
         VcoAmplPretune = (int)GroupsEnum.AgileCleanupLoop + 5,
         VcoAlc = (int)GroupsEnum.AgileCleanupLoop + 6,
         BypassSwitches = (int)GroupsEnum.AgileCleanupLoop + 7,
         Pfd = (int)GroupsEnum.AgileCleanupLoop + 8,
         RDivide = (int)GroupsEnum.AgileCleanupLoop + 9,
         VcoFilter = (int)GroupsEnum.AgileCleanupLoop + 10,
         MixerPhaseDetect = (int)GroupsEnum.AgileCleanupLoop + 11,
         PllLock = (int)GroupsEnum.AgileCleanupLoop + 12,
         VcoTuneVoltage = (int)GroupsEnum.AgileCleanupLoop + 13
      } // AgileCleanupLoopEnum

      public enum RfDeckInterfaceEnum
      {
         Voltages = (int)GroupsEnum.RfDeckInterface + 1,
         Fpga = (int)GroupsEnum.RfDeckInterface + 2,
         SyncClock = (int)GroupsEnum.RfDeckInterface + 3,
         AdcSpiBus = (int)GroupsEnum.RfDeckInterface + 4,
         LfOut = (int)GroupsEnum.RfDeckInterface + 5,
         ExtModInputs = (int)GroupsEnum.RfDeckInterface + 6
      }// RfDeckInterfaceEnum

      public enum LowBandOutputEnum
      {
         /// <summary>
         /// The values are built on GroupsEnum.LowBandModule, giving 801 through 811. They belong
         /// to that group even though this enum's name differs from the group's name.
         /// </summary>
         Voltages = (int)GroupsEnum.LowBandModule + 1,
         InputSwitch = (int)GroupsEnum.LowBandModule + 2,
         LowBandDetector = (int)GroupsEnum.LowBandModule + 3,
         VideoGain = (int)GroupsEnum.LowBandModule + 4,
         AttenA = (int)GroupsEnum.LowBandModule + 5,
         AttenB = (int)GroupsEnum.LowBandModule + 6,
         AttenC = (int)GroupsEnum.LowBandModule + 7,
         PulseMod = (int)GroupsEnum.LowBandModule + 8,
         PowerDetector = (int)GroupsEnum.LowBandModule + 9,
         FilterBand = (int)GroupsEnum.LowBandModule + 10,
         DirectDetect = (int)GroupsEnum.LowBandModule + 11
      }// LowBandOutputEnum

      public enum FrequencyMultiplierEnum
      {
         Voltages = (int)GroupsEnum.FrequencyMultiplier + 1,
         InputAtten = (int)GroupsEnum.FrequencyMultiplier + 2,
         BypassSwitches = (int)GroupsEnum.FrequencyMultiplier + 3,
         FirstDoublerFilters = (int)GroupsEnum.FrequencyMultiplier + 4,
         FirstDoublerOutAtten = (int)GroupsEnum.FrequencyMultiplier + 5,
         SecondDoublerFilters = (int)GroupsEnum.FrequencyMultiplier + 6,
         SecondDoublerOutAtten = (int)GroupsEnum.FrequencyMultiplier + 7,
         FirstLimitingAmp = (int)GroupsEnum.FrequencyMultiplier + 8,
         ThirdDoublerFilters = (int)GroupsEnum.FrequencyMultiplier + 9,
         ThirdDoublerOutAtten = (int)GroupsEnum.FrequencyMultiplier + 10,
         SecondLimitingAmp = (int)GroupsEnum.FrequencyMultiplier + 11,
         FourthDoublerFilters = (int)GroupsEnum.FrequencyMultiplier + 12,
         FourthDoublerOutAtten = (int)GroupsEnum.FrequencyMultiplier + 13,
         /// <summary>
         /// The highest offset here is 14, giving 914, which is well below the next group's 1000.
         /// </summary>
         MidBandOutAtten = (int)GroupsEnum.FrequencyMultiplier + 14
      }// FrequencyMultiplierEnum

      public enum AgileModFilterEnum
      {
         Voltages = (int)GroupsEnum.AgileModFilter + 1,
         HighBandDetector = (int)GroupsEnum.AgileModFilter + 2,
         MidBandSwitches = (int)GroupsEnum.AgileModFilter + 3,
         MidBandModulator = (int)GroupsEnum.AgileModFilter + 4,
         HighBandSwitch = (int)GroupsEnum.AgileModFilter + 5,
         HighBandModulator = (int)GroupsEnum.AgileModFilter + 6,
         /// <summary>
         /// Atten10_1 and Atten10_2 are distinct members with offsets 7 and 10, giving 1007 and
         /// 1010.
         /// </summary>
         Atten10_1 = (int)GroupsEnum.AgileModFilter + 7,
         Atten14 = (int)GroupsEnum.AgileModFilter + 8,
         PulseMod = (int)GroupsEnum.AgileModFilter + 9,
         Atten10_2 = (int)GroupsEnum.AgileModFilter + 10,
         FilterBand = (int)GroupsEnum.AgileModFilter + 11,
         LowBandPath = (int)GroupsEnum.AgileModFilter + 12
      }// AgileModFilterEnum

      public enum FrequencyDoublerEnum
      {
         /// <summary>
         /// This group has only two members, 1101 and 1102. Offsets 3 through 99 remain unused.
         /// </summary>
         BiasBoardVoltages = (int)GroupsEnum.FrequencyDoubler + 1,
         RFPaths = (int)GroupsEnum.FrequencyDoubler + 2
      } // FrequencyDoublerEnum

      public enum HighBandDetectorEnum
      {
         Voltages = (int)GroupsEnum.HighBandDetector + 1,
         HybVoltages = (int)GroupsEnum.HighBandDetector + 2,
         VideoGain = (int)GroupsEnum.HighBandDetector + 3
      }// HighBandDetectorEnum

      public enum RearPanelEnum
      {
         /// <summary>
         /// The values are built on GroupsEnum.RearPanelBoard, giving 1301 and 1302.
         /// </summary>
         Fpga = (int)GroupsEnum.RearPanelBoard + 1,
         Revision = (int)GroupsEnum.RearPanelBoard + 2
      }// RearPanelEnum

      public enum ElectronicAttenEnum
      {
         /// <summary>
         /// This group has a single member, 1401.
         /// </summary>
         Voltages = (int)GroupsEnum.ElectronicAtten + 1
      }// ElectronicAttenEnum

      public enum EthernetRearPanelEnum
      {
         /// <summary>
         /// The offsets run from 1 through 6, giving 1501 through 1506. This makes these the
         /// largest IDs defined here.
         /// </summary>
         Voltages = (int)GroupsEnum.EthernetRearPanel + 1,
         Fpga = (int)GroupsEnum.EthernetRearPanel + 2,
         SyncClock = (int)GroupsEnum.EthernetRearPanel + 3,
         Temperature = (int)GroupsEnum.EthernetRearPanel + 4,
         Revision = (int)GroupsEnum.EthernetRearPanel + 5,
         DataBus = (int)GroupsEnum.EthernetRearPanel + 6
      }// EthernetRearPanelEnum

      #endregion
   }
}
