/*
 * Clients live in unmanaged blocks laid out like the spyder structs: New hands out zeroed memory,
 * ConstructMacDeviceRegistClient prepares it, ProcessCommand writes each parsed answer into it,
 * and DestructMacDeviceRegistClient frees what it points to before Delete. Text sits in
 * NativeString slots or in NUL-terminated heap copies made by Replace, and the Wi-Fi list is a
 * vector of 40-byte entries that grows by doubling.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using spyder;

namespace TalteTia
{
	// The spyder client logic (ドメインロジック) behind the CLI classes: it keeps the client's state in the native block
	// and reads the camera's answers into it. An answer is one line: its EVVONIA_CAMERA_COMMAND_* code, then its fields, separated by tabs.
	internal static unsafe class NativeMethods
	{
		private const int WifiEntrySize = 40;

		/// <summary>
		/// Zeroed by copying a fresh array, so structs built here start with empty inline strings,
		/// null pointers and an empty Wi-Fi vector.
		/// </summary>
		public static void* New(uint size)
		{
			IntPtr memory = Marshal.AllocHGlobal((int)size);
			Marshal.Copy(new byte[size], 0, memory, (int)size);
			return (void*)memory;
		}

		public static void Delete(void* memory, uint size)
		{
			Marshal.FreeHGlobal((IntPtr)memory);
		}

		public static WinUsbDataTransfer* ConstructWinUsbDataTransfer(WinUsbDataTransfer* memory)
		{
			return memory;
		}

		public static MacDeviceRegistClient* ConstructMacDeviceRegistClient(MacDeviceRegistClient* memory)
		{
			memory->client.activationState = (int)CameraActivationState.E_CAMERA_ACTIVATION_UNKNOWN;
			memory->client.lastCommand = (int)CommandTypes.E_COMMAND_NON;
			return memory;
		}

		public static void DestructMacDeviceRegistClient(MacDeviceRegistClient* memory)
		{
			DeviceRegistClient* client = &memory->client;
			Assign(&client->secret, "");
			Assign(&client->modelId, "");
			Assign(&client->serialNo, "");
			Assign(&client->deviceInfo, "");
			// Walks the whole capacity, not just begin to end, since entries emptied by
			// ClearVector still hold text; entries never written are zero and free nothing.
			for (int entry = 0; entry < client->wifiCapacity; entry += WifiEntrySize)
			{
				FreeEntry((WifiAPInfo*)(client->wifiData + entry));
			}
			// FreeHGlobal ignores a null pointer, so fields never filled are released without
			// checks.
			Marshal.FreeHGlobal((IntPtr)client->wifiData);
			Marshal.FreeHGlobal((IntPtr)client->key);
			Marshal.FreeHGlobal((IntPtr)client->cameraSsid);
			Marshal.FreeHGlobal((IntPtr)client->networkAddress);
		}

		public static byte* ToNativeBuffer(byte[] data)
		{
			IntPtr buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
			Marshal.Copy(data, 0, buffer, data.Length);
			return (byte*)buffer;
		}

		public static void FreeNativeBuffer(byte* buffer)
		{
			Marshal.FreeHGlobal((IntPtr)buffer);
		}

		// Reads one answer of the camera into the client. Returns E_COMMAND_NON once it is processed, E_COMMAND_ERROR for an answer it can't read.
		public static int ProcessCommand(DeviceRegistClient* client, byte* data, uint length)
		{
			// Trimming CR/LF lets the last field parse; an empty answer splits to one empty field
			// and gives E_COMMAND_ERROR.
			string[] fields = Encoding.UTF8.GetString(data, (int)length).TrimEnd('\r', '\n').Split('\t');
			try
			{
				CommandTypes command = (CommandTypes)int.Parse(fields[0]);
				switch (command)
				{
					case CommandTypes.EVVONIA_CAMERA_COMMAND_INTRODUCE_CHECK_COMPLETE:
						// Parsed before any Assign, so a bad or missing state leaves the stored
						// strings untouched.
						int activationState = int.Parse(fields[5]);
						Assign(&client->modelId, fields[1]);
						Assign(&client->serialNo, fields[2]);
						Assign(&client->secret, fields[3]);
						Assign(&client->deviceInfo, fields[4]);
						client->activationState = activationState;
						break;

					case CommandTypes.EVVONIA_CAMERA_COMMAND_SCAN_EVENT:
						// Code, current page and total pages, then one ssid/signal/security triple
						// per access point: one point gives 6 fields, two give 9; any other count
						// is rejected before anything changes.
						if (fields.Length % 3 != 0)
						{
							return (int)CommandTypes.E_COMMAND_ERROR;
						}
						client->wifiCurrentPage = int.Parse(fields[1]);
						client->wifiTotalPages = int.Parse(fields[2]);
						// Appended after entries from earlier pages; a bad signal midway keeps the
						// entries before it.
						for (int i = 3; i < fields.Length; i += 3)
						{
							AddWifiAP(client, fields[i], int.Parse(fields[i + 1]), fields[i + 2]);
						}
						break;

					case CommandTypes.EVVONIA_CAMERA_COMMAND_NETWORK_INFORMATION:
						client->cameraSsid = Replace(client->cameraSsid, fields[1]);
						client->networkAddress = Replace(client->networkAddress, fields[2]);
						break;

					case CommandTypes.EVVONIA_CAMERA_COMMAND_FIRMWARE_VERSION_INFO:
						// Only the flag in field 2 is kept; a value above 255 overflows into
						// E_COMMAND_ERROR.
						client->needUpdate = byte.Parse(fields[2]);
						break;
				}
				// Reached only when parsing succeeded; codes without a case above are just
				// recorded.
				client->lastCommand = (int)command;
				return (int)CommandTypes.E_COMMAND_NON;
			}
			catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
			{
				return (int)CommandTypes.E_COMMAND_ERROR;
			}
		}

		public static int ProcessCommandReadjusting(DeviceRegistClient* client, byte* data, uint length)
		{
			return ProcessCommand(client, data, length);
		}

		// Empties the Wi-Fi list; the entries' text is freed when their place is taken again.
		public static void ClearVector(byte* vector)
		{
			*(int*)(vector + 4) = *(int*)vector;
		}

		/// <summary>
		/// Owned by the client: null until a NETWORK_INFORMATION answer, freed by the next one or
		/// by DestructMacDeviceRegistClient.
		/// </summary>
		public static sbyte* GetCameraWiFiSSID(MacDeviceRegistClient* memory)
		{
			return memory->client.cameraSsid;
		}

		public static sbyte* GetCameraNetworkAddress(MacDeviceRegistClient* memory)
		{
			return memory->client.networkAddress;
		}

		public static void SetCameraInfo(MacDeviceRegistClient* memory, string modelID, string serialNo, byte[] key)
		{
			DeviceRegistClient* client = &memory->client;
			Assign(&client->modelId, modelID);
			Assign(&client->serialNo, serialNo);
			Marshal.FreeHGlobal((IntPtr)client->key);
			client->key = ToNativeBuffer(key);
			client->keyLength = key.Length;
		}

		private static void AddWifiAP(DeviceRegistClient* client, string ssid, int signal, string security)
		{
			// Capacity doubles, with at least 8 entries: 0 becomes 320 bytes, then 640; old
			// entries move as raw bytes, heap text pointers included.
			if (client->wifiEnd + WifiEntrySize > client->wifiCapacity)
			{
				int capacity = Math.Max(client->wifiCapacity * 2, WifiEntrySize * 8);
				byte* data = ToNativeBuffer(new byte[capacity]);
				Buffer.MemoryCopy(client->wifiData, data, capacity, client->wifiCapacity);
				Marshal.FreeHGlobal((IntPtr)client->wifiData);
				client->wifiData = data;
				client->wifiCapacity = capacity;
			}
			WifiAPInfo* entry = (WifiAPInfo*)(client->wifiData + client->wifiEnd);
			FreeEntry(entry);
			Assign(&entry->ssid, ssid);
			entry->signal = signal;
			entry->security = Replace(null, security);
			client->wifiEnd += WifiEntrySize;
		}

		private static void FreeEntry(WifiAPInfo* entry)
		{
			Assign(&entry->ssid, "");
			entry->security = Replace(entry->security, null);
		}

		// Keeps text where ReadNativeString finds it.
		private static void Assign(NativeString* value, string text)
		{
			// A capacity of 16 or more means a heap pointer sits in place of the text; a zeroed
			// slot counts as inline.
			if (value->capacity >= 16)
			{
				Marshal.FreeHGlobal(*(IntPtr*)value);
			}
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			byte* target = value->text;
			value->capacity = 15;
			// Counted in UTF-8 bytes: up to 15 stay inline with the NUL after them; 16 or more go
			// to the heap, e.g. a 20-byte SSID gets a 21-byte buffer and capacity 20.
			if (bytes.Length >= 16)
			{
				target = ToNativeBuffer(new byte[bytes.Length + 1]);
				*(byte**)value = target;
				value->capacity = (uint)bytes.Length;
			}
			Marshal.Copy(bytes, 0, (IntPtr)target, bytes.Length);
			target[bytes.Length] = 0;
			value->size = (uint)bytes.Length;
		}

		// Frees old text and returns a NUL-terminated copy of text, or null for null.
		private static sbyte* Replace(sbyte* old, string text)
		{
			Marshal.FreeHGlobal((IntPtr)old);
			return text == null ? null : (sbyte*)ToNativeBuffer(Encoding.UTF8.GetBytes(text + "\0"));
		}
	}
}
