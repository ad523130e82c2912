// Stand-in for the vendor instrument-driver framework's direct I/O interface (Agilent.Etms.Drivers.Interfaces):
// the raw channel to an instrument that the driver bases write and read SCPI through.
namespace Agilent.Etms.Drivers.Interfaces
{
    public interface IDirectIO
    {
        /// <summary>Sends one SCPI command or query (a newline ends it).</summary>
        void WriteDevice(string command);
        /// <summary>Reads one reply line, without its newline.</summary>
        string ReadDevice();
        void WriteBytes(byte[] buffer, int offset, int count);
        /// <summary>Reads exactly count bytes.</summary>
        byte[] ReadBytes(int count);
        int TimeOut_ms { get; set; }
    }
}
