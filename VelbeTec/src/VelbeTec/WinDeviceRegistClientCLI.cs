using System;

namespace TalteTia
{
	public enum CommandTypes
	{
		E_COMMAND_INTRODUCE = 1,
		E_COMMAND_WIFI_LIST = 2,
		E_COMMAND_REGISTERED = 3,
		E_COMMAND_WIFI_UPDATED = 4,
		E_COMMAND_WIFI_SETTING = 5,
		E_COMMAND_GET_NETWORK_SETTINGS = 6,
		E_COMMAND_SET_NETWORK_SETTING = 7,
		E_COMMAND_READJUST = 8,
		E_COMMAND_SET_ADJUST_FIN = 9,
		E_COMMAND_GET_FIRMWARE_VERSION = 10,
		E_COMMAND_UPDATE_FIRMWARE = 11,
		E_COMMAND_GET_UPDATE_FIRMWARE_STATUS = 12,
		E_COMMAND_ERROR = -1,
		E_COMMAND_NON = 0,
		// The camera's answers
		EVVONIA_CAMERA_COMMAND_INTRODUCE = 100,
		EVVONIA_CAMERA_COMMAND_INTRODUCE_CHECK_COMPLETE = 101,
		EVVONIA_CAMERA_COMMAND_SCAN_EVENT = 102,
		EVVONIA_CAMERA_COMMAND_AUTHENTICATION_EVENT = 103,
		EVVONIA_CAMERA_COMMAND_UPDATE_WIFI_COMPLETE = 104,
		EVVONIA_CAMERA_COMMAND_NETWORK_INFORMATION = 105,
		EVVONIA_CAMERA_COMMAND_AUTHENTICATE = 106,
		EVVONIA_CAMERA_COMMAND_FIRMWARE_VERSION_INFO = 107,
		EVVONIA_CAMERA_COMMAND_DOWNLOAD_FIRMWARE_PROGRESS = 108,
		EVVONIA_CAMERA_COMMAND_DOWNLOAD_FIRMWARE_INFO = 109,
		EVVONIA_CAMERA_COMMAND_VERIFY_FIRMWARE_PROGRESS = 110,
		EVVONIA_CAMERA_COMMAND_VERIFY_FIRMWARE_INFO = 111,
		EVVONIA_CAMERA_COMMAND_WRITE_FIRMWARE_PROGRESS = 112,
		EVVONIA_CAMERA_COMMAND_WRITE_FIRMWARE_INFO = 113,
		EVVONIA_CAMERA_COMMAND_UNDEFINED = 255
	}

	public enum CameraActivationState
	{
		E_CAMERA_ACTIVATION_INACTIVE = 0,
		E_CAMERA_ACTIVATION_ACTIVE = 1,
		E_CAMERA_ACTIVATION_UNKNOWN = 2,
		E_CAMERA_ACTIVATION_INVALID = 3
	}

	public partial class WinDeviceRegistClientCLI : IDisposable		//クラス定義
	{
		/// <summary>
		/// The block's size and the byte offsets the getters read. Each offset has to match where
		/// the spyder structs place the field that NativeMethods writes by name.
		/// </summary>
		private const uint NativeClientSize = 204;
		private const int SecretOffset = 4;
		private const int ModelIdOffset = 28;
		private const int SerialNoOffset = 52;
		private const int ActivationStateOffset = 92;
		private const int DeviceInfoOffset = 96;
		/// <summary>
		/// Two ints start here, read as the list's begin and end in bytes into wifiData.
		/// </summary>
		private const int WifiListOffset = 124;
		private const int WifiTotalPagesOffset = 136;
		private const int WifiCurrentPageOffset = 140;
		private const int LastCommandOffset = 196;
		private const int NeedUpdateOffset = 200;
		private const int WifiEntrySize = 40;

		private unsafe spyder.MacDeviceRegistClient* m_wClient;		//ドメインロジック

		public unsafe WinDeviceRegistClientCLI()		//コンストラクタ
		{
			spyder.MacDeviceRegistClient* memory = (spyder.MacDeviceRegistClient*)NativeMethods.New(NativeClientSize);
			bool constructed = false;
			spyder.MacDeviceRegistClient* created;
			try
			{
				// New zeroes the block, then Construct sets activation to UNKNOWN and lastCommand
				// to NON. If Construct throws, the finally frees the block.
				created = memory != null ? NativeMethods.ConstructMacDeviceRegistClient(memory) : null;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					NativeMethods.Delete(memory, NativeClientSize);
				}
			}
			m_wClient = created;
		}

		// ProcessCommand
		// Processing and updating received commands from camera device.
		// param [in] in : command received from camera device.
		// return Last processed command. Return E_COMMAND_NON if there is nothing to do now.
		public unsafe int ProcessCommand(byte[] @in)
		{
			// The native copy lives only for this call; the client keeps its own copies of any
			// text it reads.
			byte* buffer = NativeMethods.ToNativeBuffer(@in);
			int result = NativeMethods.ProcessCommand((spyder.DeviceRegistClient*)m_wClient, buffer, (uint)@in.Length);
			NativeMethods.FreeNativeBuffer(buffer);
			return result;
		}

		public unsafe int ProcessCommandReadjusting(byte[] @in)
		{
			byte* buffer = NativeMethods.ToNativeBuffer(@in);
			int result = NativeMethods.ProcessCommandReadjusting((spyder.DeviceRegistClient*)m_wClient, buffer, (uint)@in.Length);
			NativeMethods.FreeNativeBuffer(buffer);
			return result;
		}

		// GetLastProcessedCommand
		// Return command which is processed in ProcessCommand
		// return Last processed command. return E_COMMAND_NON when not processed yet.
		public unsafe CommandTypes GetLastProcessedCommand()
		{
			// A code with no CommandTypes name comes back as a bare number cast to the enum.
			return (CommandTypes)(*(int*)((byte*)m_wClient + LastCommandOffset));
		}

		// Get secret.
		// Secret is got from camera.
		// return secret string, or empty string when failed.
		public unsafe string GetSecret()
		{
			return ReadNativeString((byte*)m_wClient + SecretOffset);
		}

		// Get ModelID
		// Model ID is got from camera.
		// return Device model ID string, or empty string when failed.
		public unsafe string GetModelID()
		{
			return ReadNativeString((byte*)m_wClient + ModelIdOffset);
		}

		// Get SerialNo
		// SerialNo is got from camera.
		// return Device serial number string, or empty string when failed.
		public unsafe string GetSerialNo()
		{
			return ReadNativeString((byte*)m_wClient + SerialNoOffset);
		}

		// Get DeviceInfo
		// DeviceInfo is got from camera.
		// return Camera device information string, or empty string when failed.
		public unsafe string GetDeviceInfo()
		{
			return ReadNativeString((byte*)m_wClient + DeviceInfoOffset);
		}

		// Get camera activation state
		// return E_CAMERA_ACTIVATION_INACTIVE camera is inactive
		// return E_CAMERA_ACTIVATION_ACTIVE camera is active
		// return E_CAMERA_ACTIVATION_UNKNOWN camera active state is not be checked yet.
		// return E_CAMERA_ACTIVATION_INVALID failed to get activation state from camera.
		public unsafe CameraActivationState GetCameraActivationState()
		{
			// UNKNOWN until an INTRODUCE_CHECK_COMPLETE answer arrives. After that it holds
			// whatever number the camera sent, which may lie outside the enum.
			return (CameraActivationState)(*(int*)((byte*)m_wClient + ActivationStateOffset));
		}

		// Clear WiFi AP information list.
		public unsafe void ClearWiFiList()
		{
			NativeMethods.ClearVector((byte*)m_wClient + WifiListOffset);
		}

		// Get number of WiFi AP information list.
		// return number of WiFi AP information list.
		public unsafe int GetNumWifiAPs()
		{
			byte* list = (byte*)m_wClient + WifiListOffset;
			// The bytes between begin and end, divided by 40. E.g. begin 0 and end 120 give 3.
			return (*(int*)(list + 4) - *(int*)list) / WifiEntrySize;
		}

		// Get wifi AP page information
		// get camera wifi page information of current page. page 0 start.
		// when numTotalPages is greater than 1, call wifi list command which send next page index.
		// param [out] currPage Current WiFi page. 0 start.
		// param [out] numTotalPages Number of total pages of AP.
		public unsafe void GetWifiAPPageInfo(ref int currPage, ref int numTotalPages)
		{
			byte* native = (byte*)m_wClient;
			currPage = *(int*)(native + WifiCurrentPageOffset);
			numTotalPages = *(int*)(native + WifiTotalPagesOffset);
		}

		//Get camera Wi-Fi SSID.
		//Camera Wi-Fi SSID. 
		public unsafe string GetCameraWiFiSSID()
		{
			// Null until a NETWORK_INFORMATION answer arrives; new string gives "" for a null
			// pointer.
			return new string(NativeMethods.GetCameraWiFiSSID(m_wClient));
		}

		//Get camera network address.
		//Camera network address. 
		public unsafe string GetCameraNetworkAddress()
		{
			return new string(NativeMethods.GetCameraNetworkAddress(m_wClient));
		}

		//Checking for Camera's Firmware Update..
		//true: Need to Update the Firmware. false: No Need to Update, or not be Checked Update.
		public unsafe bool IsNeedUpdate()
		{
			// The byte parsed from field 2 of FIRMWARE_VERSION_INFO; any nonzero value counts.
			return *((byte*)m_wClient + NeedUpdateOffset) != 0;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only with disposing true is the native block freed.
			if (disposing)
			{
				DestroyClient();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private static unsafe string ReadNativeString(byte* value)
		{
			// The uint at offset 20 is the capacity Assign keeps. Below 16 the text is inline at
			// value; otherwise value starts with a pointer to it.
			sbyte* text = *(uint*)(value + 20) < 16u ? (sbyte*)value : *(sbyte**)value;
			return new string(text);
		}
	}
}
