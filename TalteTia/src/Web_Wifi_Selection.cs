/*
 * Drives the Wi-Fi selection page hosted in a WebBrowser. It asks the activator for an access
 * point list, passes the results to page script, and moves to the next page once an access point
 * is chosen. Search progress is shared through global.wifi_state. A request goes out only while
 * that state is NONE, and a rescan click sets SEARCHED or SEARCH_ERROR back to NONE first. Each
 * finished document load runs the request check and then OnUpdate with the current state, so a
 * page loaded after the search ended still shows the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TalteTia
{
    class Web_Wifi_Selection : Web_Base
    {
        public Web_Wifi_Selection(ref WebBrowser web)
            : base(ref web)
        {
            MyTitle = "Wifi_Selection";
        }

        /// <summary>
        /// Clears the old selection before asking, so selected_ap stays null until a new pick. In
        /// any other state nothing happens, so a running search is not requested again.
        /// </summary>
        private void UpdateWifiList()
        {
            if (global.wifi_state == WIFI_STATE.NONE)
            {
                //->検索待ち状態の時は次の検索を開始
                {
                    global.selected_ap = null;
                    global.activator.requestWifiAPListToCamera();
                }
            }

        }
        protected override void OnUpdate(WIFI_STATE state)
        {
            base.OnUpdate(state);

            UpdateWifiList();

            // The indicator is shown on every update and hidden only after a non-empty list is
            // drawn, so an empty result leaves it showing.
            webBrowser1.Document.InvokeScript("show_indicator", new Object[] { true });
                               
            if (state == WIFI_STATE.SEARCHED)
            {
                if (global.ap.Count > 0)
                {
                    //=== APのリストを表示 ================
                    List<string> s = new List<string>();
                    foreach (SpyderWiFiAccessPoint ap in global.ap)
                    {
                        // A non-empty securityList marks the access point as secured, the same
                        // test that picks the password page below.
                        bool b = (ap.securityList.Length != 0);
                        string item = String.Format("[{0}, {1}, {2}]",
                            ToJsString(ap.ssid), b.ToString().ToLower(), (int)ap.signalStrength);
                        s.Add(item);
                    }

                    string pre = "show_wifilist([";
                    string post = "]);";
                    string naka = String.Join(",", s.ToArray());
                    object[] o = { pre + naka + post };
                    webBrowser1.Document.InvokeScript("eval", o);
                    webBrowser1.Document.InvokeScript("show_indicator", new Object[] { false });
                    //=== APのリストを表示 ここまで ================
                }
            }
            else if (state == WIFI_STATE.SELECTED)
            {
                // selected_ap is used without a null check, so it must be set whenever the state
                // is SELECTED.
                global.form.ssid = global.selected_ap.ssid;

                if (global.selected_ap.securityList.Length != 0)
                {
                    //パスワード入力プロンプトを表示
                    ChangeURL("index3-wifi2.html");
                }
                else //=== セキュリティ未設定の場合 ===
                {
                    ChangeURL("index4-camera2_2.html");
                }
            }
        }

        private static string ToJsString(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value ?? string.Empty)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ' ')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        protected override void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            base.OnDocumentCompleted(sender, e);
            UpdateWifiList();
            OnUpdate(global.wifi_state);
        }

        protected override void OnLinkClicked(object sender, EventArgs e)
        {
            base.OnLinkClicked(sender, e);

            string title = ((HtmlElement)sender).GetAttribute("title");
            if (title == "rescan") //再検索する
            {
                //最後の検索結果に関わらず、再検索を開始する
                if (global.wifi_state == WIFI_STATE.SEARCHED || global.wifi_state == WIFI_STATE.SEARCH_ERROR)
                {
                    global.wifi_state = WIFI_STATE.NONE;
                    UpdateWifiList();
                }
            }
            else if (title == "otherwifi") // otherwifi
            {
                //その他のネットワークを使用する（＝SSID等を直接指定）
                ChangeURL("index3-wifi2.html");
            }
        }
    }
}
