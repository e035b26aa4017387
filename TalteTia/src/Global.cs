using System.Collections.Generic;

namespace TalteTia
{
    // What the window, the pages and the activator share.
    public class Global
    {
        /// <summary>
        /// Built once, when the class is first used. Every getInstance call returns this same
        /// object, so the window, the pages and the activator share one state.
        /// </summary>
        private static readonly Global instance = new Global();

        public static Global getInstance()
        {
            return instance;
        }

        public SpyderCameraActivator activator;
        public Setup setup;
        public string access_token;
        public string deviceid;
        public SetupForm form = new SetupForm();
        public DeviceSetting device_setting;
        public Error last_error;
        public DeviceActivate device_activate;
        public DeviceAuthorize device_authorize;
        /// <summary>
        /// Setup.selectAP indexes this list with the position the page showed, so its order must
        /// not change while the list is on screen.
        /// </summary>
        public List<SpyderWiFiAccessPoint> ap = new List<SpyderWiFiAccessPoint>();
        public SpyderWiFiAccessPoint selected_ap;

        // The latest state of each kind that the activator sent
        public CAMERA_INIT_STATE init_state;
        public CAMERA_ACTIVATE_STATE activate_state;
        public WIFI_STATE wifi_state;
        public WIFI_REGIST_STATE regist_state;
        public CAMERA_DETECT_STATE detect_state;
        public CAMERA_SETTING_STATE setting_state;
        public CAMERA_SETUP_READJUSTING_STATE readjusting_state;
    }

    // What the user enters in the setup pages
    public class SetupForm
    {
        public string camera_name;
        public string ssid;
        public string ssid_password;
    }
}
