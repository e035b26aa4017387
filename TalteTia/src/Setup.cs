using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalteTia
{
    // The main window: the setup pages in a WebBrowser, whose scripts reach it as window.external.
    // The activator reports each state here; the latest of each kind stays in Global.
    [ComVisible(true)]
    public class Setup : Form
    {
        private WebBrowser webBrowser1 = new WebBrowser();
        private Web_Base page;
        private Global global = Global.getInstance();

        public Setup()
        {
            Text = "Camera setup";
            ClientSize = new Size(480, 640);
            webBrowser1.Dock = DockStyle.Fill;
            // ObjectForScripting needs a COM-visible object, hence [ComVisible(true)]. The page's
            // window.external calls selectAP and the other public members.
            webBrowser1.ObjectForScripting = this;
            Controls.Add(webBrowser1);
        }

        public void OpenWifiSelection()
        {
            page = new Web_Wifi_Selection(ref webBrowser1);
            page.ChangeURL("index3-wifi1.html");
        }

        // The Wi-Fi selection page's choice: index is the access point's place in global.ap.
        public void selectAP(int index)
        {
            // An index outside global.ap throws ArgumentOutOfRangeException.
            global.selected_ap = global.ap[index];
            sendActivatorEvent(this, WIFI_STATE.SELECTED);
        }

        // Hands the state to the page on the window's thread, without waiting for it.
        public void sendActivatorEvent(object sender, WIFI_STATE state)
        {
            // Stored before the handle check, so a state that comes before the window or the page
            // exists is not lost. The page replays global.wifi_state when its document completes.
            global.wifi_state = state;
            if (page != null && IsHandleCreated)
            {
                // BeginInvoke throws while the window has no handle, hence the IsHandleCreated
                // check.
                BeginInvoke((Action)(() => page.Update(state)));
            }
        }

        /// <summary>
        /// The other kinds are only stored; no page is told of them.
        /// </summary>
        public void sendActivatorEvent(object sender, CAMERA_INIT_STATE state)
        {
            global.init_state = state;
        }

        public void sendActivatorEvent(object sender, CAMERA_ACTIVATE_STATE state)
        {
            global.activate_state = state;
        }

        public void sendActivatorEvent(object sender, WIFI_REGIST_STATE state)
        {
            global.regist_state = state;
        }

        public void sendActivatorEvent(object sender, CAMERA_DETECT_STATE state)
        {
            global.detect_state = state;
        }

        public void sendActivatorEvent(object sender, CAMERA_SETTING_STATE state)
        {
            global.setting_state = state;
        }

        public void sendActivatorEvent(object sender, CAMERA_SETUP_READJUSTING_STATE state)
        {
            global.readjusting_state = state;
        }
    }
}
