// Cloud service stand-in: a plain replacement for the camera cloud service, its sign-in included: a small HTTP server on loopback
// with the four endpoints that SpyderCameraActivator calls. Any non-empty access_token is a user; it keeps the cameras it knows in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Stubs
{
	public class CloudService
	{
		private class Device
		{
			public string deviceid, serial, owner, token, name;
		}

		private readonly List<Device> devices = new List<Device>();

		public static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
			new CloudService().Start(prefix);
			Console.WriteLine("cloud service listening at " + prefix);
			Thread.Sleep(Timeout.Infinite);
		}

		public HttpListener Start(string prefix)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context = listener.GetContext();
					lock (this)
					{
						Handle(context);
					}
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		private void Handle(HttpListenerContext context)
		{
			Dictionary<string, string> form = Fields(context.Request.Url.Query.TrimStart('?') + "&" + new StreamReader(context.Request.InputStream).ReadToEnd());
			string user = Field(form, "access_token");
			int status = 200;
			object answer;
			if (user.Length == 0)
			{
				status = 401;
				answer = new { error = "invalid_token" };
			}
			else
			{
				answer = Answer(context.Request.Url.AbsolutePath, form, user, ref status);
			}
			Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);
			byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json";
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		private object Answer(string path, Dictionary<string, string> form, string user, ref int status)
		{
			switch (path)
			{
				case "/api/device/authorize":
					{
						// The camera's device information carries its serial as serial=...;
						string serial = Field(form, "device_param").Split(';').Select(part => part.Split('=')).Where(part => part[0] == "serial").Select(part => part[1]).FirstOrDefault() ?? "";
						Device device = devices.FirstOrDefault(d => d.serial == serial);
						if (device == null)
						{
							device = new Device { serial = serial };
							devices.Add(device);
						}
						bool owner = device.owner == user;
						bool giveToken = owner || Field(form, "force_generate_token") == "true";
						if (giveToken)
						{
							device.token = Guid.NewGuid().ToString("N");
						}
						byte[] key;
						using (SHA256 sha = SHA256.Create())
						{
							key = sha.ComputeHash(Encoding.UTF8.GetBytes(Field(form, "secret")));
						}
						return new
						{
							is_activated = (device.owner != null).ToString(),
							is_owner = owner.ToString(),
							can_device_setting = owner.ToString(),
							device_token = giveToken ? device.token : null,
							description = "Spyder camera " + Field(form, "modelid"),
							serial,
							key = Convert.ToBase64String(key)
						};
					}

				case "/api/device/activate":
					{
						Device device = devices.FirstOrDefault(d => d.token != null && d.token == Field(form, "device_token"));
						if (device == null)
						{
							status = 400;
							return new { error = "invalid_device_token" };
						}
						device.owner = user;
						device.deviceid = device.deviceid ?? "device-" + (devices.IndexOf(device) + 1);
						return new { device.deviceid };
					}

				case "/api/user/cameralist":
					return new { list = devices.Where(d => d.owner == user).Select(d => new { d.deviceid, d.serial, isconnected = "True" }) };

				case "/api/device/setting":
					{
						Device device = devices.FirstOrDefault(d => d.deviceid == Field(form, "deviceid"));
						if (device == null || device.owner != user)
						{
							status = 403;
							return new { error = "not_owner" };
						}
						if (Field(form, "name").Length == 0)
						{
							status = 400;
							return new { error = "invalid_name" };
						}
						device.name = Field(form, "name");
						return new { device.deviceid, device.name };
					}
			}
			status = 404;
			return new { error = "not_found" };
		}

		private static Dictionary<string, string> Fields(string text)
		{
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (string[] pair in text.Split('&').Select(pair => pair.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2))
			{
				fields[WebUtility.UrlDecode(pair[0])] = WebUtility.UrlDecode(pair[1]);
			}
			return fields;
		}

		private static string Field(Dictionary<string, string> form, string name)
		{
			string value;
			return form.TryGetValue(name, out value) ? value : "";
		}
	}
}
