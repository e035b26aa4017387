/*
 * Each request method only encodes: Message turns the command's numeric code and fields into one
 * UTF-8 line, Request stores it in the caller's array, and each returns 0 without sending
 * anything. The remaining methods work on the native client at m_wClient: SetCameraInfo stores the
 * service's data, GetWifiAPInfo reads entries that ProcessCommand stored, and DestroyClient frees
 * the client.
 */
using System;
using System.Text;

namespace TalteTia
{
	// The requests to the camera: one line each, its E_COMMAND_* code, then its fields, separated by tabs.
	public partial class WinDeviceRegistClientCLI
	{
		private static string Message(CommandTypes command, params object[] fields)
		{
			StringBuilder message = new StringBuilder(((int)command).ToString());
			foreach (object field in fields)
			{
				// Fields are written with their ToString and must not contain a tab or newline,
				// which delimit fields and requests.
				message.Append('\t').Append(field);
			}
			return message.Append('\n').ToString();
		}

		private static int Request(ref byte[] bytes, CommandTypes command, params object[] fields)
		{
			bytes = Encoding.UTF8.GetBytes(Message(command, fields));
			return 0;
		}

		public int Hello(ref string cameraInfo)
		{
			// Returned as a string rather than bytes; it has no fields.
			cameraInfo = Message(CommandTypes.E_COMMAND_INTRODUCE);
			return 0;
		}

		public int RequestWiFiList(ref byte[] bytes, int page)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_WIFI_LIST, page);
		}

		public int Authenticate(string ssid, string password, string token, ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_REGISTERED, ssid, password, token);
		}

		public int UpdateWiFi(string ssid, string password, ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_WIFI_UPDATED, ssid, password);
		}

		public int GetWiFiSetting(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_WIFI_SETTING);
		}

		public int GetNetworkSettings(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_GET_NETWORK_SETTINGS);
		}

		public int SetNetworkSetting(string ssid, string password, ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_SET_NETWORK_SETTING, ssid, password);
		}

		public int Readjust(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_READJUST);
		}

		public int SetAdjustFin(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_SET_ADJUST_FIN);
		}

		public int GetFirmwareVersion(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_GET_FIRMWARE_VERSION);
		}

		public int UpdateFirmware(ref byte[] bytes)
		{
			return Request(ref bytes, CommandTypes.E_COMMAND_UPDATE_FIRMWARE);
		}

		// Keeps what the service told of the camera.
		public unsafe void SetCameraInfo(string modelID, string serialNo, byte[] key)
		{
			NativeMethods.SetCameraInfo(m_wClient, modelID, serialNo, key);
		}

		// Reads one entry of the Wi-Fi list; securityList is empty for an open network.
		public unsafe void GetWifiAPInfo(uint index, ref string ssid, ref int signal, ref string[] securityList)
		{
			spyder.DeviceRegistClient* client = &m_wClient->client;
			// Entries are 40 bytes each from wifiBegin, so index counts entries and must be below
			// (wifiEnd - wifiBegin) / 40.
			spyder.WifiAPInfo* entry = (spyder.WifiAPInfo*)(client->wifiData + client->wifiBegin) + index;
			ssid = ReadNativeString((byte*)&entry->ssid);
			signal = entry->signal;
			// For example, security text WPA WPA2 gives two names, and doubled spaces add no empty
			// ones.
			securityList = new string(entry->security).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public unsafe void DestroyClient()
		{
			// m_wClient is set to null, so a second DestroyClient call does nothing.
			if (m_wClient != null)
			{
				NativeMethods.DestructMacDeviceRegistClient(m_wClient);
				NativeMethods.Delete(m_wClient, NativeClientSize);
				m_wClient = null;
			}
		}
	}
}
