using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.SS.Host.Compact.RpcServices;

namespace RpcDrivers
{
    /// <summary>
    /// The DUT's SCPI channel over the instrument's CalTestSupport service: commands (text and
    /// binary blocks) go out through WriteSCPI, replies come back through ReadSCPI and are buffered
    /// so that a line or an exact number of bytes can be taken from them.
    /// </summary>
    public class RpcDirectIO : IDirectIO
    {
        const int ChunkSize = 4096;
        readonly List<byte> mPending = new List<byte>();

        public RpcDirectIO(CalTestSupportRpcClient testSupportRpc) { TestSupportRpc = testSupportRpc; }

        /// <summary>The CalTestSupport client the SCPI goes through, for the direct support calls.</summary>
        public CalTestSupportRpcClient TestSupportRpc { get; }

        public int TimeOut_ms { get; set; } = 10000;

        public void WriteDevice(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\n");
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            byte[] bytes = buffer;
            if (offset != 0 || count != buffer.Length)
            {
                bytes = new byte[count];
                Buffer.BlockCopy(buffer, offset, bytes, 0, count);
            }
            bool success;
            if (!TestSupportRpc.WriteSCPI(bytes, count, out success) || !success)
                throw new IOException("WriteSCPI failed");
        }

        public string ReadDevice()
        {
            Fill(() => mPending.IndexOf((byte)'\n') >= 0);
            int end = mPending.IndexOf((byte)'\n');
            string line = Encoding.ASCII.GetString(Take(end + 1), 0, end);
            return line.TrimEnd('\r');
        }

        public byte[] ReadBytes(int count)
        {
            Fill(() => mPending.Count >= count);
            return Take(count);
        }

        byte[] Take(int count)
        {
            byte[] bytes = mPending.GetRange(0, count).ToArray();
            mPending.RemoveRange(0, count);
            return bytes;
        }

        /// <summary>Reads replies until done() holds; throws TimeoutException after TimeOut_ms.</summary>
        void Fill(Func<bool> done)
        {
            byte[] chunk = new byte[ChunkSize];
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                int n;
                if (!TestSupportRpc.ReadSCPI(ChunkSize, chunk, out n))
                    throw new IOException("ReadSCPI failed");
                for (int i = 0; i < n; i++) mPending.Add(chunk[i]);
                if (n == 0)
                {
                    if (watch.ElapsedMilliseconds > TimeOut_ms) throw new TimeoutException("No reply from the instrument within " + TimeOut_ms + " ms");
                    Thread.Sleep(5);
                }
            }
        }
    }
}
