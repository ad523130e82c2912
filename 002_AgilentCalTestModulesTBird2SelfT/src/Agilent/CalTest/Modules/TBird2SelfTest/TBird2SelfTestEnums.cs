namespace Agilent.CalTest.Modules.TBird2SelfTest
{
    /// <summary>
    /// Holds the identifier enumerations only and is never created as an object.
    /// </summary>
    internal abstract class TBird2SelfTestEnums
    {
        /// <summary>
        /// Contains the list of voltage limits structure for every board.
        /// </summary>
        public enum GroupsEnum
        {
            /// <summary>
            /// Each group takes a block of 100, so tests within a group are numbered base + 1
            /// upward and no two groups overlap unless a group grows past 99 entries.
            /// </summary>
            PowerSupplyRegulator = 100,
            BbgIfGenerator = 200,
            Motherboard = 300,
            FixedLoGenerator = 400,
            LinUpconModule1 = 500,
            LinUpconModule2 = 600,
            HighBandDetector = 700,
            HighFreqUpconverter = 800,
            VectorAgileModFilter = 900,
            LowBandModule = 1000,
            ElectronicAtten = 1100,
            /// <summary>
            /// The RearPanel block starts at 1200, which matches the 1201, 1203 and 1204
            /// identifiers used in the algorithm attributes.
            /// </summary>
            RearPanel = 1200
        }

        /// <summary>
        /// The identifier enumerations for the power supply regulator group.
        /// </summary>
        public enum PowerSupplyRegulatorEnum
        {
            /// <summary>
            /// The first member is the group base plus 1, and each later member counts up from it
            /// one at a time.
            /// </summary>
            Voltages = (int)GroupsEnum.PowerSupplyRegulator + 1,
            SyncClock,
        }

        /// <summary>
        /// The identifier enumerations for the Base Band IF generator.
        /// </summary>
        public enum BasebandIfGeneratorEnum
        {
            Voltages = (int)GroupsEnum.BbgIfGenerator + 1,
            Fpga,
            SyncClock,
            Temperature,
            ReferenceClock,
            SequencingSram,
            DramInit,
            WaveformSdram,
            Feldspar,
            DataBus,
            K7toV7Comms,
            ClockFanout,
            GriffinOutput,
            GriffinVref,
            JtagBus
        }

        /// <summary>
        /// The identifier enumerations for the Motherboard.
        /// </summary>
        public enum MotherboardEnum
        {
            Voltages = (int)GroupsEnum.Motherboard + 1,
            Fpga,
            SyncClock,
            AdcSpiBus,
            ExtModInput,
        }

        /// <summary>
        /// The identifier enumerations for the Fixed LO Generator.
        /// </summary>
        public enum FixedLOGeneratorEnum
        {
            Voltages = (int)GroupsEnum.FixedLoGenerator + 1,
            RefInput,
            Alum1J10Output,
            Alum2J11Output,
            IQModulator
        }

        /// <summary>
        /// The identifier enumerations for the Linear UpCon module 01.
        /// </summary>
        public enum LinearUpConModule1Enum
        {
            Voltages = (int)GroupsEnum.LinUpconModule1 + 1,
            LoInput,
            LoInputAtten,
            AT1Atten,
            AT2Atten,
            AT4Atten,
            Mixer1Filters,
            Lo1Spurs,
            RFOuputPath,
            Mixer2Filters,
        }

        /// <summary>
        /// The identifier enumerations for the Linear UpCon module 02.
        /// </summary>
        public enum LinearUpConModule2Enum
        {
            Voltages = (int)GroupsEnum.LinUpconModule2 + 1,
            LoInput,
            LoAttenuator,
            LoFilters,
            AT2Attenuator,
            Mixer1Filters,
            FixedLoRFPaths,
            TunableLoRFPaths,
        }

        /// <summary>
        /// The identifier enumerations for the High Band Detector.
        /// </summary>
        public enum HighBandDetectorEnum
        {
            Voltages = (int)GroupsEnum.HighBandDetector + 1,
            HybVoltages,
            Detector,
            VideoGain,
        }

        /// <summary>
        /// The identifier enumerations for the High Frequency UpConverter.
        /// </summary>
        public enum HighFreqUpconverterEnum
        {
            Voltages = (int)GroupsEnum.HighFreqUpconverter + 1,
            InputSwitch,
            LoDetector,
            FilterSwitches,
            RfPaths,
            Alc,
            PulseMod,
            OutputSwitch
        }

        /// <summary>
        /// The identifier enumerations for the Vector Modulation Filter Module.
        /// </summary>
        public enum VectorModFilterEnum
        {
            Voltages = (int)GroupsEnum.VectorAgileModFilter + 1,
            RfDetector,
            InputSwitch,
            InputAtten,
            FirstAtten,
            SecondAtten,
            LowBandPath,
            PulseMod,
            ThirdAtten,
            RfPathSwitches,
            RfPaths
        }

        /// <summary>
        /// The identifier enumerations for the Low Band Module.
        /// </summary>
        public enum LowBandModuleEnum
        {
            Voltages = (int)GroupsEnum.LowBandModule + 1,
            RfDetector,
            LbDetector,
            FilterSwitches,
            RfPaths,
            VideoGain,
            DirectDetect,
            OutputPath
        }

        /// <summary>
        /// The identifier enumerations for the Electronic Attenuator.
        /// </summary>
        public enum ElectronicAttenEnum
        {
            Voltages = (int)GroupsEnum.ElectronicAtten + 1
        }

        /// <summary>
        /// The identifier enumerations for the Rear Panel.
        /// </summary>
        public enum RearPanelEnum
        {
            /// <summary>
            /// Starting at 1201, the members run as Voltages 1201, Fpga 1202, RefSyncClk 1203 and
            /// SyncPwrDet 1204. Inserting a member shifts every value after it away from the
            /// numbers given in the attributes.
            /// </summary>
            Voltages = (int)GroupsEnum.RearPanel + 1,
            /// <summary>
            /// Fpga takes 1202, which no rear panel test class in RearPanelTests.cs uses.
            /// </summary>
            Fpga,
            RefSyncClk,
            SyncPwrDet
        }

    }

}
