using System;
using System.Windows.Forms;

namespace TalteTia
{
    public static class Program
    {
        // TalteTia.exe <camera's device path> <access token>: the sign-in pages are not part of this program.
        [STAThread]
        static void Main(string[] args)
        {
            // Without exactly two arguments it prints the usage and exits before any window or
            // activator exists.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: TalteTia.exe <camera's device path> <access token>");
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(Start(args[0], args[1]));
        }

        // Creates the window and the activator on the camera at path, and opens the Wi-Fi selection page.
        public static Setup Start(string path, string accessToken)
        {
            Global global = Global.getInstance();
            // global.setup is filled before the activator is created, so it is not null once
            // initWithAuthToken runs.
            global.setup = new Setup();
            global.access_token = accessToken;
            new SpyderCameraActivator(path).initWithAuthToken(accessToken);
            global.setup.OpenWifiSelection();
            return global.setup;
        }
    }
}
