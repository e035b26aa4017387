/*
 * Wraps a native transfer object: the constructor allocates and constructs it, and Dispose
 * releases it through DestroyTransfer.
 */
using System;

namespace TalteTia
{
	public partial class WinUsbDataTransferCLI : IDisposable
	{
		private const uint NativeTransferSize = 16;

		private unsafe spyder.WinUsbDataTransfer* m_wUsb;		//ドメインロジック

		public unsafe WinUsbDataTransferCLI()
		{
			spyder.WinUsbDataTransfer* memory = (spyder.WinUsbDataTransfer*)NativeMethods.New(NativeTransferSize);
			bool constructed = false;
			spyder.WinUsbDataTransfer* created;
			try
			{
				// A null allocation skips construction and leaves m_wUsb null.
				created = memory != null ? NativeMethods.ConstructWinUsbDataTransfer(memory) : null;
				constructed = true;
			}
			finally
			{
				// Frees the raw allocation only when construction threw; on success the object is
				// kept in m_wUsb.
				if (!constructed)
				{
					NativeMethods.Delete(memory, NativeTransferSize);
				}
			}
			m_wUsb = created;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				DestroyTransfer();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
