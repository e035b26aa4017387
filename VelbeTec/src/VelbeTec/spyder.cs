using System.Runtime.InteropServices;

// The native spyder classes that the CLI wrappers point to, as blocks of memory that NativeMethods allocates and fills.
// DeviceRegistClient is laid out at the offsets that WinDeviceRegistClientCLI reads, on 32-bit and 64-bit runtimes alike.
namespace spyder
{
	[StructLayout(LayoutKind.Sequential, Size = 16)]
	internal struct WinUsbDataTransfer
	{
	}

	// std::string as the CLI reads it: text shorter than 16 bytes inside, longer text through a pointer in its place.
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal unsafe struct NativeString
	{
		/// <summary>
		/// The size and capacity words follow the 16 text bytes, which gives 24 bytes in all.
		/// </summary>
		public fixed byte text[16];
		public uint size;
		public uint capacity;
	}

	// One entry of the Wi-Fi list; security holds the AP's security names separated by spaces, empty for an open network.
	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal unsafe struct WifiAPInfo
	{
		/// <summary>
		/// Signal ends at 28. Offsets 28 to 31 are padding, so the pointer starts at an offset that
		/// is a multiple of 8.
		/// </summary>
		[FieldOffset(0)] public NativeString ssid;
		[FieldOffset(24)] public int signal;
		[FieldOffset(32)] public sbyte* security;
	}

	[StructLayout(LayoutKind.Explicit, Size = 204)]
	internal unsafe struct DeviceRegistClient
	{
		[FieldOffset(4)] public NativeString secret;
		[FieldOffset(28)] public NativeString modelId;
		[FieldOffset(52)] public NativeString serialNo;
		/// <summary>
		/// Pointers sit in 8-byte slots at offsets that are multiples of 8, so a 64-bit pointer
		/// fits. A 32-bit pointer uses the first 4 bytes of its slot.
		/// </summary>
		[FieldOffset(76)] public byte* key;
		[FieldOffset(84)] public int keyLength;
		[FieldOffset(92)] public int activationState;
		[FieldOffset(96)] public NativeString deviceInfo;
		// The Wi-Fi list as a vector: begin and end are byte offsets into wifiData, capacity its size in bytes.
		[FieldOffset(124)] public int wifiBegin;
		/// <summary>
		/// Entries are 40-byte WifiAPInfo, so the count is (wifiEnd - wifiBegin) / 40. For example,
		/// 120 bytes hold 3 entries.
		/// </summary>
		[FieldOffset(128)] public int wifiEnd;
		[FieldOffset(132)] public int wifiCapacity;
		[FieldOffset(136)] public int wifiTotalPages;
		[FieldOffset(140)] public int wifiCurrentPage;
		[FieldOffset(144)] public byte* wifiData;
		[FieldOffset(152)] public sbyte* cameraSsid;
		[FieldOffset(160)] public sbyte* networkAddress;
		[FieldOffset(196)] public int lastCommand;
		/// <summary>
		/// The size of 204 ends right after this byte's 4-byte slot at 200.
		/// </summary>
		[FieldOffset(200)] public byte needUpdate;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct MacDeviceRegistClient
	{
		public DeviceRegistClient client;
	}
}
