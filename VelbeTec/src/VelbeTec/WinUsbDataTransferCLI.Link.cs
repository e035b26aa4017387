using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace TalteTia
{
	// The link to the camera: a byte stream carrying one message a line. WinUSB is not here, so the path names the camera's endpoint, host:port.
	public partial class WinUsbDataTransferCLI
	{
		private TcpClient link;
		private StreamReader answers;

		public int Init(string path)
		{
			try
			{
				// The last colon splits host from port, so a host holding colons stays whole. With
				// no colon, Substring(0, -1) throws an ArgumentException and Init returns -1.
				int colon = path.LastIndexOf(':');
				link = new TcpClient(path.Substring(0, colon), int.Parse(path.Substring(colon + 1)));
				answers = new StreamReader(link.GetStream(), Encoding.UTF8);
				return 0;
			}
			catch (Exception e) when (e is SocketException || e is FormatException || e is ArgumentException)
			{
				return -1;
			}
		}

		public int SendReset()
		{
			byte[] answer = null;
			if (SendData(ref answer, Encoding.ASCII.GetBytes("RESET\n")) != 0 || Encoding.ASCII.GetString(answer) != "ACK")
			{
				return -1;
			}
			return 0;
		}

		// Sends one message and reads the camera's answer to it.
		public int SendData(ref byte[] answer, byte[] data)
		{
			if (link == null)
			{
				return -1;
			}
			// Holds the write and the read of its answer together, so two threads never take each
			// other's answer.
			lock (link)
			{
				try
				{
					link.GetStream().Write(data, 0, data.Length);
					string line = answers.ReadLine();
					// Null means the camera closed the stream before answering.
					if (line == null)
					{
						return -1;
					}
					answer = Encoding.UTF8.GetBytes(line);
					return 0;
				}
				catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return -1;
				}
			}
		}

		public unsafe void DestroyTransfer()
		{
			if (link != null)
			{
				link.Close();
			}
			if (m_wUsb != null)
			{
				// Cleared after deletion, so a second DestroyTransfer does not delete the block
				// again.
				NativeMethods.Delete(m_wUsb, NativeTransferSize);
				m_wUsb = null;
			}
		}
	}
}
