using System;
using System.ComponentModel;
using System.Text;

using Agilent.CalTest.ModuleCommon;
using RpcDrivers;

namespace Agilent.CalTest.Modules.TBirdSelfTest
{
	[DesignerCategory("Code")]
	public class DUTInfoService : Agilent.CalTest.ModuleCommon.CalTestService, IDUTInfoService
	{
		RpcDirectIO mDirectIO;

		public DUTInfoService(CalTestModule loadedModule) : base(loadedModule) 
		{
			// Each of these three strings starts empty, so a property never returns null even when
			// the DUT device lookup fails.
			mModelNumber = "";
			mFwRevision = "";
			mSerialNumber = "";

			IEquipmentService service
				= loadedModule.GetService(typeof(IEquipmentService)) as IEquipmentService;

			// This cast yields null when the registered device is not an RpcDirectIO; every later
			// RPC call depends on this field.
			mDirectIO
				= service.GetDevice("DUT", typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO)) as RpcDirectIO;
			// Only this constructor check tests for null. OptionPresent, IsVersionOfDevicePresent
			// and GetDeviceInfo dereference mDirectIO directly, so they throw when it is null.
			if (mDirectIO != null)
			{
				// Get the model number
				byte[] BIResponse = new byte[4096];
				int bytesRead = 0;
				// One 4096-byte buffer is reused for both queries; bytesRead bounds each decode,
				// so stale bytes from the first reply are never read.
				mDirectIO.TestSupportRpc.GetModelNumber(BIResponse.Length, BIResponse, out bytesRead);
				mModelNumber = Encoding.UTF8.GetString(BIResponse, 0, bytesRead);

				// Get the FW Revision
				mDirectIO.TestSupportRpc.GetFwRevision(BIResponse.Length, BIResponse, out bytesRead);
				mFwRevision = Encoding.UTF8.GetString(BIResponse, 0, bytesRead);
			}
		}

		private string mModelNumber;
		private string mFwRevision;
		/// <summary>
		/// Nothing shown ever assigns a non-empty value, so SerialNumber returns an empty string.
		/// </summary>
		private string mSerialNumber;

		#region IDUTInfoService Members

		/// <summary>
		/// The deviceName argument is ignored. The result depends only on whether the DirectIO
		/// connection was obtained.
		/// </summary>
		public virtual bool DevicePresent(string deviceName)
		{
			if (mDirectIO == null)  // If DirectIO no good, no modules can be present
				return false;

			return true;
		}

		public virtual bool OptionPresent(string optionString)
		{
			// Convert to byte array
			byte[] BIRequest = Encoding.UTF8.GetBytes(optionString);
			bool boolResponse = false;

			// Perform query
			mDirectIO.TestSupportRpc.IsOptionPresent(BIRequest, BIRequest.Length, out boolResponse);

			// Return Scaler result
			return boolResponse;
		}


		public virtual string ModelNumber
		{
			get { return mModelNumber; }
		}

		public virtual string FWRevision
		{
			get { return mFwRevision; }
		}

		public virtual string SerialNumber
		{
			get { return mSerialNumber; }
		}
		#endregion
		#region Additional Methods
		/// <summary>
		/// Is the device present and is it the selected version?
		/// </summary>
		/// <param name="moduleName">String containing: SGD, OLM, ADC, QLS, ALC</param>
		/// <param name="version">string containing: OPTxx or HWxx</param>
		/// <returns></returns>
		public bool IsVersionOfDevicePresent(string moduleName, string version)
		{
			bool present = false;

			byte[] BIRequest1 = System.Text.Encoding.UTF8.GetBytes(moduleName);
			byte[] BIRequest2 = System.Text.Encoding.UTF8.GetBytes(version);

			mDirectIO.TestSupportRpc.IsVersionOfDevicePresent(BIRequest1, BIRequest1.Length, BIRequest2, BIRequest2.Length, out present);

			return present;
		}

		/// <summary>
		/// Gets the module Hardware ID, moduleName = "ACL", "SGD", "OLM", etc.
		/// </summary>
		/// <param name="moduleName">"ACL", "SGD", "OLM", "ADC", "QLS"</param>
		/// <returns></returns>
		public string ModuleHWID(string moduleName)
		{
			string partNum;
			string serialNum;
			string picMatlHwRev;
			string ofRev;
			string hwid;

			// Lookup the module by part number
			GetDeviceInfo(moduleName, out partNum, out serialNum, out picMatlHwRev, out ofRev, out hwid);

			return hwid;
		}

		/// <summary>
		/// Gets the module part number, moduleName = "ACL", "SGD", "OLM", etc.
		/// </summary>
		/// <param name="moduleName">"ACL", "SGD", "OLM", "ADC", "QLS"</param>
		/// <returns></returns>
		public string ModuleName(string moduleName)
		{
			string partNum;
			string serialNum;
			string picMatlHwRev;
			string ofRev;
			string hwid;

			// Lookup the module by part number
			GetDeviceInfo(moduleName, out partNum, out serialNum, out picMatlHwRev, out ofRev, out hwid);

			return partNum;
		}

		/// <summary>
		/// This is a single RPC returning five fixed-size fields. The buffer lengths are passed so
		/// the device can bound each field, and each size comes back as an out value.
		/// </summary>
		private void GetDeviceInfo(string moduleName, out string partNum, out string serialNum,
		                           out string picMatlHwRev, out string ofRev, out string hwid)
		{
			byte[] response1;
			byte[] response2;
			byte[] response3;
			byte[] response4;
			byte[] response5;

			int psize = 0;
			int ssize = 0;
			int hsize = 0;
			int osize = 0;
			int wsize = 0;

			byte[] BIRequest = Encoding.UTF8.GetBytes(moduleName);

			//Make Response Vectors.
			response1 = new byte[30];
			// Capacities are 30, 30, 3, 2 and 5 bytes, so a hardware ID is at most 5 bytes; longer
			// data is limited to whatever the device fits in these buffers.
			response2 = new byte[30];
			response3 = new byte[3];
			response4 = new byte[2];
			response5 = new byte[5];

			mDirectIO.TestSupportRpc.GetDeviceInfo(BIRequest, BIRequest.Length, response1.Length,
			                                       response2.Length, response3.Length, response4.Length,
			                                       response5.Length, response1, out psize, response2, out ssize,
			                                       response3, out hsize, response4, out osize, response5, out wsize);

			//Response 1, part num string.
			partNum = Encoding.UTF8.GetString(response1, 0, psize);

			//Response 2, serial num string.
			serialNum = Encoding.UTF8.GetString(response2, 0, ssize);

			//Response 3, PMH.
			picMatlHwRev = Encoding.UTF8.GetString(response3, 0, hsize);

			//Response 4, options.
			ofRev = Encoding.UTF8.GetString(response4, 0, osize);

			//Response 5, hardware ID.
			hwid = Encoding.UTF8.GetString(response5, 0, wsize);
		}

		#endregion
	}
}
