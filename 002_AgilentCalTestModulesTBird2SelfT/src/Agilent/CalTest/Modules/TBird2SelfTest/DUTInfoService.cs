using System;
using System.ComponentModel;
using System.Text;
using Agilent.CalTest.ModuleCommon;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.TBird2SelfTest
{
    /// <summary>
    /// Implements IDUTInfoService.  Used for reading basic device info and tests for the presence of modules.
    /// </summary>
    [DesignerCategory("Code")]
    public class DUTInfoService : CalTestService, IDUTInfoService
    {

        /// <summary>
        /// Stays null when the equipment service has no "DUT" device; every RPC member except
        /// DevicePresent then dereferences it without a check.
        /// </summary>
        private RpcDrivers.RpcDirectIO mDirectIO;

        /// <summary>
        /// Constructor for initializing driver and module attributes.
        /// </summary>
        /// <param name="loadedModule">loaded cal test module</param>
        public DUTInfoService(CalTestModule loadedModule)
        {
            mModelNumber = "";
            mFwRevision = "";
            mSerialNumber = "";

            // The cast fails if the device returned is not an RpcDirectIO, so the constructor
            // throws instead of leaving the link null.
            IEquipmentService equipmentService = (IEquipmentService)loadedModule.GetService(typeof(IEquipmentService));
            mDirectIO = (RpcDrivers.RpcDirectIO)equipmentService.GetDevice("DUT", typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));

            mModelNumber = "";
            byte[] m;
            Int32 nonzero;

            if (mDirectIO != null)
            {

                // One 4096-byte buffer is reused for both replies; each decode reads only the
                // first nonzero bytes, so leftover bytes from the model number never leak into the
                // revision.
                m = new byte[4096];
                mDirectIO.TestSupportRpc.GetModelNumber(m.Length, m, out nonzero);
                // The RPC reports the used length in nonzero; a zero length yields an empty
                // string.
                mModelNumber = Encoding.UTF8.GetString(m, 0, nonzero);

                mDirectIO.TestSupportRpc.GetFwRevision(m.Length, m, out nonzero);
                mFwRevision = Encoding.UTF8.GetString(m, 0, nonzero);

        
            }                


        }
        private string mModelNumber;
        private string mFwRevision;
        private string mSerialNumber;

        #region IDUTInfoService Members

        /// <summary>
        /// this method checks if the device is present
        /// </summary>
        /// <param name="deviceName">name of device</param>
        /// <returns>true if device present, false if not</returns>
        public virtual bool DevicePresent(string deviceName)
        {

            // Reports only whether the remote link was obtained; deviceName is not consulted.
            if (mDirectIO == null) return false;
            return true;

        }


        /// <summary>
        /// this method checks if the device has the option
        /// </summary>
        /// <param name="optionString">option string</param>
        /// <returns>true if present, false if not</returns>
        public virtual bool OptionPresent(string optionString)
        {
            byte[] m;
            Boolean nonzero;

            // The option name is sent as UTF-8 bytes with an explicit byte count, not a terminated
            // string.
            m = Encoding.UTF8.GetBytes(optionString);

            mDirectIO.TestSupportRpc.IsOptionPresent(m, m.Length, out nonzero);

            if (nonzero) 
                return true;
            else
                return false;
        }

        /// <summary>
        /// Gets the Model Number of the instrument under test.
        /// </summary>
        public virtual string ModelNumber { get { return mModelNumber; } }
        /// <summary>
        /// Gets the FW Revision of the instrument under test.
        /// </summary>
        public virtual string FWRevision { get { return mFwRevision; } }
        /// <summary>
        /// Gets the Serial Number of the instrument under test.
        /// </summary>
        public virtual string SerialNumber { get { return mSerialNumber; } }

        /// <summary>
        /// this method checks if the given version of a device is present
        /// </summary>
        /// <param name="moduleName">name of device</param>
        /// <param name="version">version to look for</param>
        /// <returns>true if present, false if not</returns>
        public bool IsVersionOfDevicePresent (string moduleName, string version)
        {
            Boolean nonzero;

            byte[] m = Encoding.UTF8.GetBytes(moduleName);
            byte[] n = Encoding.UTF8.GetBytes(version);

            mDirectIO.TestSupportRpc.IsVersionOfDevicePresent(m, m.Length, n, n.Length, out nonzero);

            if (nonzero)
                return true;
            else
                return false;
        }

        /// <summary>
        /// this method returns the hardware id for a module
        /// </summary>
        /// <param name="moduleName">name of the module</param>
        /// <returns>hardware id</returns>
        public string ModuleHWID(string moduleName)
        {
            string partNum, serialNum, picMatlHwRev, ofRev, hwid;

            GetDeviceInfo (moduleName, out partNum, out serialNum, out picMatlHwRev, out ofRev, out hwid);

            return hwid;
        }

        /// <summary>
        /// this method returns the part number for a module
        /// </summary>
        /// <param name="moduleName">name of the module</param>
        /// <returns>part number</returns>
        public string ModuleName(string moduleName)
        {
            string partNum, serialNum, picMatlHwRev, ofRev, hwid;

            GetDeviceInfo(moduleName, out partNum, out serialNum, out picMatlHwRev, out ofRev, out hwid);

            return partNum;
        }


        #endregion

        /// <summary>
        /// Buffer sizes cap each field: 30 bytes for part and serial number, 3 for the hardware
        /// revision, 2 for ofRev, 5 for hwid. Each string is decoded only up to the length the RPC
        /// returns.
        /// </summary>
        private void GetDeviceInfo(string moduleName, out string partNum, out string serialNum, out string picMatlHwRev, out string ofRev, out string hwid)
        {
            byte[] m = Encoding.UTF8.GetBytes(moduleName);
            byte[] d1 = new byte[30];
            byte[] d2 = new byte[30];
            byte[] d3 = new byte[3];
            byte[] d4 = new byte[2];
            byte[] d5 = new byte[5];
            Int32 n1, n2, n3, n4, n5; // nonzero

            mDirectIO.TestSupportRpc.GetDeviceInfo(m, m.Length, d1.Length, d2.Length, d3.Length, d4.Length, d5.Length, d1, out n1, d2, out n2, d3, out n3, d4, out n4, d5, out n5);

            partNum = Encoding.UTF8.GetString(d1, 0, n1);
            serialNum = Encoding.UTF8.GetString(d2, 0, n2);
            picMatlHwRev = Encoding.UTF8.GetString(d3, 0, n3);
            ofRev = Encoding.UTF8.GetString(d4, 0, n4);
            hwid = Encoding.UTF8.GetString(d5, 0, n5);

            
        }
    }
}
