// Camera stand-in: a plain replacement for the spyder camera at the other end of the USB link, a console program listening on loopback.
// It answers each request of WinDeviceRegistClientCLI, one line each way, with the answer that SpyderCameraActivator expects for it.
// Its model id, serial, firmware versions and the access points it sees come from the text file named on its command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TalteTia;

namespace Stubs
{
	public class Camera
	{
		private const int PageSize = 4;
		private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
		private readonly List<string> accessPoints = new List<string>();
		private readonly string secret = Guid.NewGuid().ToString("N");
		private string firmware, ssid = "", networkAddress = "0.0.0.0";
		private CameraActivationState activation = CameraActivationState.E_CAMERA_ACTIVATION_INACTIVE;

		// Lines key=value: model, serial, firmware (the version it runs), newest, and ap=signal,security names separated by spaces,ssid for each access point.
		public Camera(string file)
		{
			foreach (string[] setting in File.ReadAllLines(file).Select(line => line.Split(new[] { '=' }, 2)).Where(setting => setting.Length == 2))
			{
				if (setting[0] == "ap")
				{
					string[] ap = setting[1].Split(new[] { ',' }, 3);
					accessPoints.Add(string.Join("\t", ap[2], ap[0], ap[1]));
				}
				else
				{
					settings[setting[0]] = setting[1];
				}
			}
			firmware = settings["firmware"];
		}

		public static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Camera.exe camera.txt [port]");
				return;
			}
			TcpListener listener = new Camera(args[0]).Start(args.Length > 1 ? int.Parse(args[1]) : 0);
			Console.WriteLine("camera listening at {0}", listener.LocalEndpoint);
			Thread.Sleep(Timeout.Infinite);
		}

		public TcpListener Start(int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Run(() =>
			{
				while (true)
				{
					TcpClient link = listener.AcceptTcpClient();
					Run(() => Serve(link));
				}
			});
			return listener;
		}

		private static void Run(Action action)
		{
			new Thread(() =>
			{
				try
				{
					action();
				}
				catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
				{
				}
			}) { IsBackground = true }.Start();
		}

		private void Serve(TcpClient link)
		{
			using (link)
			{
				StreamReader reader = new StreamReader(link.GetStream());
				StreamWriter writer = new StreamWriter(link.GetStream()) { AutoFlush = true, NewLine = "\n" };
				string address = ((IPEndPoint)link.Client.LocalEndPoint).Address.ToString();
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					Console.WriteLine("< " + line);
					string answer;
					lock (this)
					{
						answer = Answer(line.Split('\t'), address);
					}
					Console.WriteLine("> " + answer);
					writer.WriteLine(answer);
				}
			}
		}

		private string Answer(string[] request, string address)
		{
			if (request[0] == "RESET")
			{
				return "ACK";
			}
			int code;
			int.TryParse(request[0], out code);
			switch ((CommandTypes)code)
			{
				case CommandTypes.E_COMMAND_INTRODUCE:
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_INTRODUCE_CHECK_COMPLETE, settings["model"], settings["serial"], secret,
						"serial=" + settings["serial"] + ";firmware=" + firmware, (int)activation);

				case CommandTypes.E_COMMAND_WIFI_LIST:
					int page = int.Parse(request[1]);
					int pages = Math.Max(1, (accessPoints.Count + PageSize - 1) / PageSize);
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_SCAN_EVENT, new object[] { page, pages }.Concat(accessPoints.Skip(page * PageSize).Take(PageSize)).ToArray());

				case CommandTypes.E_COMMAND_REGISTERED:
					ssid = request[1];
					networkAddress = address;
					if (request[3].Length > 0)
					{
						activation = CameraActivationState.E_CAMERA_ACTIVATION_ACTIVE;
					}
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_AUTHENTICATION_EVENT);

				case CommandTypes.E_COMMAND_WIFI_UPDATED:
					ssid = request[1];
					networkAddress = address;
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_UPDATE_WIFI_COMPLETE);

				case CommandTypes.E_COMMAND_WIFI_SETTING:
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_NETWORK_INFORMATION, ssid, networkAddress);

				case CommandTypes.E_COMMAND_SET_NETWORK_SETTING:
					ssid = request[1];
					networkAddress = address;
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_AUTHENTICATE);

				case CommandTypes.E_COMMAND_GET_NETWORK_SETTINGS:
				case CommandTypes.E_COMMAND_READJUST:
				case CommandTypes.E_COMMAND_SET_ADJUST_FIN:
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_AUTHENTICATE);

				case CommandTypes.E_COMMAND_GET_FIRMWARE_VERSION:
					bool needUpdate = new Version(firmware) < new Version(settings["newest"]);
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_FIRMWARE_VERSION_INFO, firmware, needUpdate ? 1 : 0);

				case CommandTypes.E_COMMAND_UPDATE_FIRMWARE:
					firmware = settings["newest"];
					return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_WRITE_FIRMWARE_INFO, firmware);
			}
			return Join(CommandTypes.EVVONIA_CAMERA_COMMAND_UNDEFINED);
		}

		private static string Join(CommandTypes answer, params object[] fields)
		{
			return string.Join("\t", new object[] { (int)answer }.Concat(fields));
		}
	}
}
