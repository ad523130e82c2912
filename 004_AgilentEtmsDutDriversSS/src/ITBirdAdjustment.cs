using System.Collections.Generic;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>
    /// What the adjustments (calibrations) of both TBird families use of the DUT driver.
    /// </summary>
    public interface ITBirdBaseAdjustment
    {
        string FWRev { get; }
        string Options { get; }
        string GetOptionString();
        double FrequencyMax_MHz { get; }
        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        bool RFState { get; set; }

        void AdjustmentPreset();
        void WriteDevice(string command);
        string QueryDevice(string query);
        double LatchRead(string latchName);
        void LatchWrite(string latchName, double value);
        double AbusRead(string abusName, int numSamples, double period_Usec, double delay_ms);

        List<double> CalArrayRead(string calArrayName);
        void CalArrayWrite(string calArrayName, List<double> calArray);
        void CalRefresh();
        void GetCalArrayNamesMatchingExpression(string arrayExpression, out List<string> arrayNames);

        double ModScaleNominal(int hwc);
        double ModScaleGet();
        void FreqModeSet(string freqMode);
        void HardWareConfigSet(int HwConfigNumber);
        void ElectronicAttenValueSet(int attValue);
    }

    /// <summary>
    /// The first TBird family's DUT driver as its self-test module uses it.
    /// </summary>
    public interface ITBirdAdjustment : ITBirdBaseAdjustment
    {
        void DisplayInstrumentInfo();
    }
}
