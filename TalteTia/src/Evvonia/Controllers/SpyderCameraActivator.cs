/*
 * Takes a camera through setup over USB and through a cloud web API, and reports each step only as
 * a state event through global.setup.sendActivatorEvent. Each public entry point posts an
 * in-progress state and queues an underscore-prefixed worker on the thread pool. The worker builds
 * a command with regist, exchanges it with the camera through transfer.SendData, and passes the
 * reply to processCommand or processCommandReadjusting. Those two methods branch on the reply
 * type, which can lead to cloud requests, filling camera, rebuilding the shared Wi-Fi list or
 * sending more commands. settingType is chosen when an INTRODUCE_CHECK_COMPLETE reply is
 * authorized, and it steers the later Wi-Fi registration and the handling of authentication
 * replies.
 */
using System;
using System.Text;

using System.Threading;

using System.Net;
using System.Collections.Specialized;

using System.IO;
using System.Configuration;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

using System.Management;

namespace TalteTia
{
    /// <summary>
    /// Holds one camera's USB channel, command codec and learned identity. Its queued workers read
    /// and write these fields, and the Global singleton, from thread-pool threads.
    /// </summary>
    public class SpyderCameraActivator
    {
        /// <summary>
        /// Filled by foundWithModelID after a successful authorize request; serialNo is later used
        /// by findDeviceID and token by the activate request.
        /// </summary>
        public SpyderCameraInfo camera = new SpyderCameraInfo();
        /// <summary>
        /// USB channel; SendData(ref answer, request) sends the request bytes and returns the
        /// camera's reply through answer, with nonzero meaning failure.
        /// </summary>
        public WinUsbDataTransferCLI transfer;
        /// <summary>
        /// Builds outgoing command bytes and parses replies; it also keeps what it parsed (last
        /// command type, model ID, Wi-Fi list, page info, activation state) for the getters called
        /// after ProcessCommand.
        /// </summary>
        public WinDeviceRegistClientCLI regist;

        /// <summary>
        /// Process-wide singleton shared with the rest of the program: access_token, deviceid, form
        /// input, the ap list, last_error, the cloud response objects and the setup object that
        /// receives every event.
        /// </summary>
        Global global;

        // 認証のAccess_Token
        string authToken;

        /// <summary>
        /// NONE after initWithAuthToken and at the start of each authorize; otherwise ACTIVATE,
        /// SET_DEVICETOKEN or SET_WIFI, read by noticeActivationForCamera and
        /// _sendAuthCommandWithSSID.
        /// </summary>
        private ESPYDER_CAMERA_SETTING_TYPE settingType;

        /// <summary>
        /// path is handed to transfer.Init; on failure only INIT_ERROR is posted and no reset is
        /// sent, on success the reset runs on the pool and reports INITIALIZING then INITIALIZED or
        /// INIT_ERROR.
        /// </summary>
        public SpyderCameraActivator(string path)
        {
            // Asks for a cap of one worker thread and one I/O completion thread; the setting is
            // process-wide, so it applies to every work item queued anywhere in the process, not
            // just this class's workers.
            ThreadPool.SetMaxThreads(1, 1);

            global = Global.getInstance();
            // Registered before any event is posted, so receivers of the constructor's events can
            // already reach this instance through the singleton.
            global.activator = this;

            transfer = new WinUsbDataTransferCLI();
            if (transfer.Init(path) != 0)
            {
                // USBの初期化不調
                global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INIT_ERROR);
            }
            else
            {
                // リセットかけてあとはメソッドに任す。

                sendReset();
            }

            // Created after the reset is queued; _sendReset touches only transfer and global, so
            // the reset does not depend on regist.
            regist = new WinDeviceRegistClientCLI();
        }

        /// <summary>
        /// Resets settingType to NONE, so until an authorize reply arrives,
        /// noticeActivationForCamera does nothing and returns 0 and _sendAuthCommandWithSSID takes
        /// the UpdateWiFi branch; the returned string is always empty.
        /// </summary>
        public string initWithAuthToken(string authToken)
        {
            this.authToken = authToken;

            settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_NONE;
            return "";
        }

        /// <summary>
        /// Posts access_token, deviceid and the form's camera_name to /api/device/setting, so
        /// global.deviceid must already hold the device's ID (from the activate response or
        /// findDeviceID); success stores DeviceSetting and posts SETTED.
        /// </summary>
        public void _setCameraNameWithDeviceid(object state)
        {
            string url = string.Format("{0}/api/device/setting", ConfigurationManager.AppSettings["CloudService"]);

            WebClient wc = new WebClient();
            wc.Encoding = System.Text.Encoding.UTF8;

            NameValueCollection newColl = new System.Collections.Specialized.NameValueCollection();

            newColl.Add("access_token", global.access_token);
            newColl.Add("deviceid", global.deviceid);
            newColl.Add("name", global.form.camera_name);

            try
            {
                byte[] resBytes = wc.UploadValues(new Uri(url), newColl);
                string resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                global.device_setting = JsonConvert.DeserializeObject<DeviceSetting>(resStr);

                global.setup.sendActivatorEvent(this, CAMERA_SETTING_STATE.SETTED);
                // Returning here keeps the SETTING_ERROR post at the end for the paths that fell
                // out of the try.
                return;
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP reply arrived (for example a connection failure),
                // and then last_error keeps its previous value while SETTING_ERROR is still
                // posted.
                HttpWebResponse errRes = (HttpWebResponse)ex.Response;
                if (errRes != null)
                {
                    StreamReader sr = new StreamReader(errRes.GetResponseStream());
                    string result = sr.ReadToEnd();

                    global.last_error = JsonConvert.DeserializeObject<Error>(result);
                }
            }

            global.setup.sendActivatorEvent(this, CAMERA_SETTING_STATE.SETTING_ERROR);
        }

        /// <summary>
        /// Posts SETTING first so the receiver sees the in-progress state before the worker can
        /// post SETTED or SETTING_ERROR.
        /// </summary>
        public void setCameraNameWithDeviceid()
        {
            global.setup.sendActivatorEvent(this, CAMERA_SETTING_STATE.SETTING);

            ThreadPool.QueueUserWorkItem(_setCameraNameWithDeviceid);
        }

        /// <summary>
        /// Sends a reset to the camera over USB and reports INITIALIZED when SendReset returns 0,
        /// INIT_ERROR otherwise.
        /// </summary>
        public void _sendReset(object state)
        {
            if (transfer.SendReset() != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INIT_ERROR);
                return;
            }

            global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INITIALIZED);
        }

        public void sendReset()
        {
            global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INITIALIZING);

            ThreadPool.QueueUserWorkItem(_sendReset);
        }

        /// <summary>
        /// Gets introduction text from regist.Hello, sends it to the camera and runs the reply
        /// through processCommand. Failure inside processCommand (a parse error, a refused
        /// authorize, or a failed cloud request) is reported as ACTIVATE_ERROR_NO_OWNER, whereas
        /// failures of Hello or the USB exchange are reported as ACTIVATE_ERROR.
        /// </summary>
        public void _activateCamera(object state)
        {
            string cameraInfo = "";
            if (regist.Hello(ref cameraInfo) != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_ACTIVATE_STATE.ACTIVATE_ERROR);
                return;
            }

            byte[] cmdByte = null;
            // ASCII encoding turns any non-ASCII character in cameraInfo into '?', so the camera
            // only ever receives 7-bit bytes.
            byte[] introduceBytes = System.Text.Encoding.ASCII.GetBytes(cameraInfo);
            if (transfer.SendData(ref cmdByte, introduceBytes) != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_ACTIVATE_STATE.ACTIVATE_ERROR);
                return;
            }

            // An INTRODUCE_CHECK_COMPLETE reply here triggers the cloud authorize request, which
            // sets settingType and fills camera.
            if (processCommand(cmdByte, ref camera) != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_ACTIVATE_STATE.ACTIVATE_ERROR_NO_OWNER);
                return;
            }

            global.setup.sendActivatorEvent(this, CAMERA_ACTIVATE_STATE.ACTIVATED);
        }

        /// <summary>
        /// The field is stored, but the cloud requests in this class put global.access_token in the
        /// request, not this field.
        /// </summary>
        public void activateCamera(string authToken)
        {
            this.authToken = authToken;

            global.setup.sendActivatorEvent(this, CAMERA_ACTIVATE_STATE.ACTIVATING);

            ThreadPool.QueueUserWorkItem(_activateCamera);
        }

        /// <summary>
        /// Polls the cloud camera list up to 30 times until the entry with global.deviceid reports
        /// isconnected exactly "True", then posts DETECTED. A fetch without a match waits 3 s, so
        /// about 90 s of waiting in all. A WebException retries at once with no wait, and after 30
        /// attempts DETECT_ERROR is posted.
        /// </summary>
        private void _detectCameraWithDeviceid(object state)
        {
            // The access token travels in the query string of a GET rather than in a form body as
            // in the POST requests.
            string url = string.Format("{0}/api/user/cameralist?access_token={1}", ConfigurationManager.AppSettings["CloudService"], global.access_token);

            WebClient wc = new WebClient();
            wc.Encoding = System.Text.Encoding.UTF8;

            for (int i = 0; i < 30; i++)
            {
                try
                {
                    byte[] resBytes = wc.DownloadData(new Uri(url));
                    string resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                    CameraDataList cameraDataList = JsonConvert.DeserializeObject<CameraDataList>(resStr);
                    foreach (CameraData cameraData in cameraDataList.list)
                    {
                        if (cameraData.deviceid == global.deviceid)
                        {
                            // Plain string comparison: only the exact text "True" counts, so
                            // "true" or a missing value means not yet connected.
                            if (cameraData.isconnected == "True")
                            {
                                global.setup.sendActivatorEvent(this, CAMERA_DETECT_STATE.DETECTED);
                                return;
                            }
                        }
                    }

                    // Reached only after a successful fetch with no connected match; the catch
                    // path below skips this wait.
                    Thread.Sleep(3000);
                }
                catch (WebException ex)
                {
                    HttpWebResponse errRes = (HttpWebResponse)ex.Response;
                    if (errRes != null)
                    {
                        StreamReader sr = new StreamReader(errRes.GetResponseStream());
                        string result = sr.ReadToEnd();

                        global.last_error = JsonConvert.DeserializeObject<Error>(result);
                    }
                }
            }

            global.setup.sendActivatorEvent(this, CAMERA_DETECT_STATE.DETECT_ERROR);
        }

        /// <summary>
        /// One GET of the owner's camera list, returning the deviceid of the first entry whose
        /// serial equals the argument; null when no entry matches or a WebException occurs.
        /// </summary>
        private string findDeviceID(string serial)
        {
            // 本来はSerial情報からDeviceIDを取ってきたいが、serial情報が取得できないので、オーナー権限で取得できる
            // cameralistから取得する。

            string url = string.Format("{0}/api/user/cameralist?access_token={1}", ConfigurationManager.AppSettings["CloudService"], global.access_token);

            WebClient wc = new WebClient();
            wc.Encoding = System.Text.Encoding.UTF8;

            try
            {
                byte[] resBytes = wc.DownloadData(new Uri(url));
                string resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                CameraDataList cameraDataList = JsonConvert.DeserializeObject<CameraDataList>(resStr);
                foreach (CameraData cameraData in cameraDataList.list)
                {
                    if (cameraData.serial == serial)
                    {
                        return cameraData.deviceid;
                    }
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse errRes = (HttpWebResponse)ex.Response;
                if (errRes != null)
                {
                    StreamReader sr = new StreamReader(errRes.GetResponseStream());
                    string result = sr.ReadToEnd();

                    global.last_error = JsonConvert.DeserializeObject<Error>(result);
                }
            }

            return null;
        }

        public void detectCameraWithDeviceid()
        {
            global.setup.sendActivatorEvent(this, CAMERA_DETECT_STATE.DETECTING);

            ThreadPool.QueueUserWorkItem(_detectCameraWithDeviceid);
        }

        /// <summary>
        /// Refreshes global.deviceid, then asks the camera for its Wi-Fi settings and processes the
        /// reply, whose NETWORK_INFORMATION type leads to checkWifiSetting; returns the first
        /// nonzero code or 0.
        /// </summary>
        private int sendWifiSettingCommandToCamera()
        {
            // Overwrites any earlier deviceid, including with null when no listed camera has this
            // serial or the list request fails.
            global.deviceid = findDeviceID(camera.serialNo);

            int err = 0;
            byte[] getWifiSettingBytes = null;
            byte[] answerBytes = null;

            err = regist.GetWiFiSetting(ref getWifiSettingBytes);
            if (err != 0)
            {
                return err;
            }

            err = transfer.SendData(ref answerBytes, getWifiSettingBytes);
            if (err != 0)
            {
                return err;
            }

            err = processCommand(answerBytes, ref camera);
            if (err != 0)
            {
                return err;
            }

            return 0;
        }

        private int checkWifiSetting()
        {
            regist.GetCameraWiFiSSID();

            string networkAddress = regist.GetCameraNetworkAddress();
            if (networkAddress != "0.0.0.0")
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Acts on settingType when the camera reports authentication or a finished Wi-Fi update.
        /// ACTIVATE posts camera.token to /api/device/activate and takes deviceid from the
        /// response. SET_WIFI polls the camera's network settings up to 30 times, 1 s apart,
        /// through a nested processCommand call. SET_DEVICETOKEN and NONE return 0 at once. Every
        /// path except a failed activate request ends in 0, including SET_WIFI after 30 failed
        /// tries.
        /// </summary>
        public int noticeActivationForCamera()
        {
            switch (settingType)
            {
                case ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE:
                    {
                        string url = string.Format("{0}/api/device/activate", ConfigurationManager.AppSettings["CloudService"]);

                        WebClient wc = new WebClient();
                        wc.Encoding = System.Text.Encoding.UTF8;

                        regist.GetSecret();

                        NameValueCollection newColl = new System.Collections.Specialized.NameValueCollection();

                        newColl.Add("access_token", global.access_token);
                        newColl.Add("device_token", camera.token);

                        try
                        {
                            byte[] resBytes = wc.UploadValues(new Uri(url), newColl);
                            string resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                            global.device_activate = JsonConvert.DeserializeObject<DeviceActivate>(resStr);
                            // From here on, requests that send global.deviceid use the ID the
                            // cloud assigned in this activation.
                            global.deviceid = global.device_activate.deviceid;
                        }
                        catch (WebException ex)
                        {
                            HttpWebResponse errRes = (HttpWebResponse)ex.Response;
                            if (errRes != null)
                            {
                                StreamReader sr = new StreamReader(errRes.GetResponseStream());
                                string result = sr.ReadToEnd();

                                global.last_error = JsonConvert.DeserializeObject<Error>(result);
                            }
                            // Only a WebException gives -1 here; the caller then reports its own
                            // error state.
                            return -1;
                        }
                    }
                    break;

                case ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_SET_DEVICETOKEN:
                    {
                        return 0;
                    }

                case ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_SET_WIFI:
                    {
                        // At most 30 tries, so roughly 30 s of sleeps when the camera never
                        // reports a usable address.
                        for (int i = 0; i < 30; i++)
                        {
                            if (sendWifiSettingCommandToCamera() == 0)
                            {
                                return 0;
                            }

                            Thread.Sleep(1000);
                        }
                    }
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Requests one page of the camera's access-point scan and processes the reply. A
        /// SCAN_EVENT reply leads processCommand to rebuild global.ap and request the next page, so
        /// one call can walk all remaining pages. Each failure posts SEARCH_ERROR and returns the
        /// code.
        /// </summary>
        public int _requestWifiAPListToCameraPage(int page)
        {
            int err = 0;
            byte[] wifiListBytes = null;
            byte[] answerBytes = null;

            err = regist.RequestWiFiList(ref wifiListBytes, page);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, WIFI_STATE.SEARCH_ERROR);
                return err;
            }

            err = transfer.SendData(ref answerBytes, wifiListBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, WIFI_STATE.SEARCH_ERROR);
                return err;
            }

            err = processCommand(answerBytes, ref camera);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, WIFI_STATE.SEARCH_ERROR);
                return err;
            }

            return err;
        }

        public void _requestWifiAPListToCamera(object state)
        {
            // カメラのWifiリストを初期化
            regist.ClearWiFiList();

            // アプリ側のWifiリストを初期化
            global.ap.Clear();

            // Wifiのアクセスポイントスキャンを要求
            _requestWifiAPListToCameraPage(0);

            // Posted after the page walk returns, whatever its result, so receivers can see
            // SEARCH_ERROR followed by SEARCHED.
            global.setup.sendActivatorEvent(this, WIFI_STATE.SEARCHED);
        }

        /// <summary>
        /// Posts SEARCHING before queueing; AddAP also calls this when the camera reports no access
        /// points, which starts the whole scan again.
        /// </summary>
        public void requestWifiAPListToCamera()
        {
            global.setup.sendActivatorEvent(this, WIFI_STATE.SEARCHING);

            ThreadPool.QueueUserWorkItem(_requestWifiAPListToCamera);
        }

        /// <summary>
        /// Unlike the other entry points, no in-progress event is posted before the worker is
        /// queued.
        /// </summary>
        public void SetAdjustFinIfNeeded()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_SetAdjustFinIfNeeded));
        }

        public void _SetAdjustFinIfNeeded(object state)
        {
            _SetAdjustFinIfNeededSub();
        }

        /// <summary>
        /// Sends the adjust-finished command. Build or send failures post INIT_ERROR and return the
        /// code. Otherwise SET_ADJUST_FIN_FINISHED is posted and 0 returned, whatever
        /// processCommandReadjusting made of the reply.
        /// </summary>
        public int _SetAdjustFinIfNeededSub()
        {
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.SetAdjustFin(ref sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INIT_ERROR);
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.INIT_ERROR);
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);

            global.setup.sendActivatorEvent(this, CAMERA_INIT_STATE.SET_ADJUST_FIN_FINISHED);

            return 0;
        }

        /// <summary>
        /// The worker reports its own failure states, so this entry point posts nothing up front.
        /// </summary>
        public void SetupReadjusting()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_SetupReadjusting));
        }

        /// <summary>
        /// COMMAND_OK is posted only on 0; the nonzero paths already posted ERROR or COMMAND_NG
        /// inside the Sub, so each run yields one event.
        /// </summary>
        public void _SetupReadjusting(object state)
        {
            if (_SetupReadjustingSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.COMMAND_OK);
            }
        }

        /// <summary>
        /// Build or USB failure posts ERROR; a reply that processCommandReadjusting rejects (an
        /// unlisted type, or a version reply that still needs an update) posts COMMAND_NG.
        /// </summary>
        public int _SetupReadjustingSub()
        {
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.Readjust(ref sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.ERROR);
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.ERROR);
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.COMMAND_NG);
                return err;
            }

            return err;
        }

        public void IsNeedUpdating()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_IsNeedUpdating));
        }

        /// <summary>
        /// Any nonzero result maps to NETWORK_SETTING, so a failed build or USB exchange is
        /// reported the same way as a camera that needs a firmware update.
        /// </summary>
        public void _IsNeedUpdating(object state)
        {
            if (_IsNeedUpdatingSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.UPDATING_NOT_NEEDED);
            }
            else
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.NETWORK_SETTING);
            }
        }

        /// <summary>
        /// Asks for the firmware version; a FIRMWARE_VERSION_INFO reply returns 0 when
        /// regist.IsNeedUpdate is false and -1 when an update is needed.
        /// </summary>
        public int _IsNeedUpdatingSub()
        {
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.GetFirmwareVersion(ref sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);
            if (err != 0)
            {
                return err;
            }

            return err;
        }

        public void SetNetworkSettings()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_SetNetworkSettings));
        }

        /// <summary>
        /// 0 posts START_UPDATING; any failure, including the poll below running out, posts
        /// NETWORK_SETTING_ERROR.
        /// </summary>
        public void _SetNetworkSettings(object state)
        {
            if (_SetNetworkSettingsSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.START_UPDATING);
            }
            else
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.NETWORK_SETTING_ERROR);
            }
        }

        /// <summary>
        /// Sends the SSID and password from global.form, then polls the camera's network settings.
        /// A build or USB failure ends at once with its code, while a rejected reply waits 5 s and
        /// tries again. After five rejected polls (25 s of waiting) the result is -1.
        /// </summary>
        public int _SetNetworkSettingsSub()
        {
            // ネットワーク設定を送る
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.SetNetworkSetting(global.form.ssid, global.form.ssid_password, ref sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);
            if (err != 0)
            {
                return err;
            }

            // ネットワーク設定のゲットを送る 
            for (int i = 0; i != 5; i++)
            {
                // sendBytes is reused; regist fills it with a fresh request on each pass.
                err = regist.GetNetworkSettings(ref sendBytes);
                if (err != 0)
                {
                    return err;
                }

                err = transfer.SendData(ref answerBytes, sendBytes);
                if (err != 0)
                {
                    return err;
                }

                err = processCommandReadjusting(answerBytes, ref camera);
                if (err != 0)
                {
                    Thread.Sleep(5000);
                }
                else
                {
                    return err;
                }
            }

            return -1;
        }

        public void UpdateFirmware()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_UpdateFirmware));
        }

        /// <summary>
        /// 0 posts UPDATING and any nonzero result posts UPDATING_ERROR.
        /// </summary>
        public void _UpdateFirmware(object state)
        {
            if (_UpdateFirmwareSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.UPDATING);
            }
            else
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.UPDATING_ERROR);
            }
        }

        /// <summary>
        /// Sends the start-update command and returns the reply's parse result; progress and info
        /// reply types count as success.
        /// </summary>
        public int _UpdateFirmwareSub()
        {
            // ファームウェアアップデート開始を送る
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.UpdateFirmware(ref sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);

            return err;
        }

        public void ConfirmFirmwareVersion()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_ConfirmFirmwareVersion));
        }

        /// <summary>
        /// FINALIZING follows only a 0 from the Sub; a failed exchange and a camera that still
        /// needs an update both lead to UPDATING_ERROR.
        /// </summary>
        public void _ConfirmFirmwareVersion(object state)
        {
            if (_ConfirmFirmwareVersionSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.FINALIZING);
            }
            else
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.UPDATING_ERROR);
            }
        }

        /// <summary>
        /// Same exchange as _IsNeedUpdatingSub: it returns 0 only when the version reply says no
        /// update is needed, which is what lets the firmware check pass after updating.
        /// </summary>
        public int _ConfirmFirmwareVersionSub()
        {
            // ファームウェアバージョンを取得
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.GetFirmwareVersion(ref sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);

            return err;
        }

        public void SetAdjustFin()
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(_SetAdjustFin));
        }

        /// <summary>
        /// COMPLETED on 0; on failure the Sub has already posted FINALIZING_ERROR, so this posts it
        /// a second time.
        /// </summary>
        public void _SetAdjustFin(object state)
        {
            if (_SetAdjustFinSub() == 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.COMPLETED);
            }
            else
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.FINALIZING_ERROR);
            }
        }

        /// <summary>
        /// Sends the adjust-finished command and requires the reply to be accepted by
        /// processCommandReadjusting, posting FINALIZING_ERROR at whichever step fails.
        /// </summary>
        public int _SetAdjustFinSub()
        {
            // ファームウェアアップデート完了を送る
            int err = 0;
            byte[] sendBytes = null;
            byte[] answerBytes = null;

            err = regist.SetAdjustFin(ref sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.FINALIZING_ERROR);
                return err;
            }

            err = transfer.SendData(ref answerBytes, sendBytes);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.FINALIZING_ERROR);
                return err;
            }

            err = processCommandReadjusting(answerBytes, ref camera);
            if (err != 0)
            {
                global.setup.sendActivatorEvent(this, CAMERA_SETUP_READJUSTING_STATE.FINALIZING_ERROR);
                return err;
            }

            return 0;
        }

        /// <summary>
        /// Copies the authorized identity into camera and gives regist the model ID, serial and
        /// decoded key; Convert.FromBase64String throws if key is null or not valid Base64.
        /// </summary>
        private void foundWithModelID(string modelID, string model, string serialNo, string key, string deviceToken)
        {
            camera.modelID = modelID;
            camera.model = model;
            camera.serialNo = serialNo;
            camera.token = deviceToken;

            byte[] cameraKey = Convert.FromBase64String(key);

            regist.SetCameraInfo(modelID, serialNo, cameraKey);
        }

        /// <summary>
        /// state is the three-element array built by sendAuthCommandWithSSID: SSID, password,
        /// token. ACTIVATE and SET_DEVICETOKEN send Authenticate, which includes the token. Any
        /// other settingType, including NONE, sends UpdateWiFi without it. The reply is processed,
        /// which can call noticeActivationForCamera. Then the camera's network settings are polled
        /// until it reports an address.
        /// </summary>
        public void _sendAuthCommandWithSSID(object state)
        {
            string[] strs = (string[])state;

            string ssid = strs[0];
            string password = strs[1];
            string token = strs[2];

            byte[] sendBytes = null;
            byte[] answerBytes = null;

            // Camera側で初の回線接続要求
            if (settingType == ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE || 
                settingType == ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_SET_DEVICETOKEN)
            {
                // settingType was chosen by the last authorize reply; without one it is NONE and
                // this branch is skipped.
                if (regist.Authenticate(ssid, password, token, ref sendBytes) != 0)
                {
                    global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGIST_ERROR);
                    return;
                }
            }
            else
            {
                // 2回目以降はWifiの変更を行う
                System.Console.WriteLine("Wifi Setting");
                if (regist.UpdateWiFi(ssid, password, ref sendBytes) != 0)
                {
                    global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGIST_ERROR);
                    return;
                }
            }

            if (transfer.SendData(ref answerBytes, sendBytes) != 0)
            {
                global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGIST_ERROR);
                return;
            }

            // The reply is expected to be AUTHENTICATION_EVENT or UPDATE_WIFI_COMPLETE, both of
            // which run noticeActivationForCamera; with SET_WIFI that already includes up to 30
            // polls before the loop below adds up to 30 more.
            if (processCommand(answerBytes, ref camera) != 0)
            {
                global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGIST_ERROR);
                return;
            }

            for (int i = 0; i < 30; i++)
            {
                if (sendWifiSettingCommandToCamera() == 0)
                {
                    global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGISTED);
                    return;
                }

                Thread.Sleep(1000);
            }

            global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGIST_ERROR);
        }

        /// <summary>
        /// The three strings travel as one array because a WaitCallback takes a single object.
        /// </summary>
        public void sendAuthCommandWithSSID(string ssid, string password, string token)
        {
            global.setup.sendActivatorEvent(this, WIFI_REGIST_STATE.REGISTING);

            string[] strs = new string[3];
            strs[0] = ssid;
            strs[1] = password;
            strs[2] = token;

            ThreadPool.QueueUserWorkItem(_sendAuthCommandWithSSID, strs);
        }

        /// <summary>
        /// Posts the camera's model ID, device info and regist's secret to /api/device/authorize.
        /// From the camera's activation state and the reply's flags it picks settingType, then
        /// fills camera through foundWithModelID. Returns -1 on a WebException or when the camera
        /// is active and this user may not change its settings.
        /// </summary>
        private int processIntroduceCommandWithModelID(string modelID, string info, ref SpyderCameraInfo camera)
        {
            // access_tokenがついている間以下を実行する。
            // ModelIDからカメラ記述子を取り出す

            string url = string.Format("{0}/api/device/authorize", ConfigurationManager.AppSettings["CloudService"]);

            WebClient wc = new WebClient();
            wc.Encoding = System.Text.Encoding.UTF8;

            string secret = regist.GetSecret();

            NameValueCollection newColl = new System.Collections.Specialized.NameValueCollection();
            newColl.Add("access_token", global.access_token);
            newColl.Add("modelid", modelID);
            newColl.Add("device_param", info);
            newColl.Add("secret", secret);

            try
            {
                byte[] resBytes = wc.UploadValues(new Uri(url), newColl);
                string resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                global.device_authorize = JsonConvert.DeserializeObject<DeviceAuthorize>(resStr);
                // Reset before the decision so the refusal path below leaves settingType at NONE.
                settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_NONE;

                CameraActivationState activationState = regist.GetCameraActivationState();
                // Inactive camera: SET_DEVICETOKEN only when the cloud says it is activated and
                // the user is owner or may change device settings; every other combination falls
                // to ACTIVATE.
                if (activationState == CameraActivationState.E_CAMERA_ACTIVATION_INACTIVE)
                {
                    // まだアクティベートされていないカメラ
                    if (global.device_authorize.is_activated == "True")
                    {
                        // 既に同マシンでアクティベートされたカメラ
                        if (global.device_authorize.is_owner == "True" || global.device_authorize.can_device_setting == "True")
                        {
                            // 同マシンアクティベートカメラなので、オーナーもしくはデバイス設定可能ユーザーなら
                            // デバイス返しが可能
                            settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_SET_DEVICETOKEN;
                        }
                        else
                        {
                            // デバイストークン
                            settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE;
                        }
                    }
                    else
                    {
                        // デバイストークン
                        settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE;
                    }
                }
                else
                {
                    // 他人にアクティベートされている場合
                    if (global.device_authorize.is_activated == "True")
                    {
                        // オーナー...ならWifi接続情報の再設定可能
                        // デバイス設定可能ユーザーなら、Wifi接続情報の再設定のみ可能
                        if (global.device_authorize.is_owner != "False" || global.device_authorize.can_device_setting == "True")
                        {
                            // SET_WIFI makes later Wi-Fi registration use UpdateWiFi and makes an
                            // authentication reply poll the camera's network settings.
                            settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_SET_WIFI;
                        }
                        else
                        {
                            // 不可能ならエラー
                            return -1;
                        }
                    }
                    else
                    {
                        // 他人にアクティベートされているのはセキュリティ上ありえないので、
                        // 再度アクティベートして鍵をもらう
                        settingType = ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE;
                    }
                }

                // デバイストークンを取るのに必要な情報が足りない場合、追加で情報を取る（２回やることになる）
                if (settingType == ESPYDER_CAMERA_SETTING_TYPE.ESPYDER_CAMERA_ACTIVATE &&
                    global.device_authorize.device_token == null)
                {
                    newColl = new System.Collections.Specialized.NameValueCollection();
                    newColl.Add("access_token", global.access_token);
                    newColl.Add("modelid", modelID);
                    newColl.Add("device_param", info);
                    newColl.Add("secret", secret);
                    newColl.Add("force_generate_token", "true");

                    resBytes = wc.UploadValues(new Uri(url), newColl);
                    resStr = System.Text.Encoding.UTF8.GetString(resBytes);

                    global.device_authorize = JsonConvert.DeserializeObject<DeviceAuthorize>(resStr);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse errRes = (HttpWebResponse)ex.Response;
                if (errRes != null)
                {
                    StreamReader sr = new StreamReader(errRes.GetResponseStream());
                    string result = sr.ReadToEnd();

                    global.last_error = JsonConvert.DeserializeObject<Error>(result);
                }
                // camera is left untouched on any failed request, including a failure of the
                // second, forced-token request.
                return -1;
            }

            // model comes from the response's description; all five values come from whichever
            // authorize response was stored last.
            foundWithModelID(modelID, global.device_authorize.description, global.device_authorize.serial, global.device_authorize.key, global.device_authorize.device_token);
            return 0;
        }

        /// <summary>
        /// Has regist parse the camera's reply and returns its nonzero code unchanged. Otherwise
        /// dispatches on the parsed command type. INTRODUCE is accepted with no action, while
        /// UNDEFINED and every type not listed give -1.
        /// </summary>
        private int processCommand(byte[] data, ref SpyderCameraInfo camera)
        {
            int err = regist.ProcessCommand(data);
            if (err != 0)
            {
                return err;
            }

            CommandTypes type = regist.GetLastProcessedCommand();
            switch (type)
            {
                case CommandTypes.EVVONIA_CAMERA_COMMAND_INTRODUCE_CHECK_COMPLETE:
                    {
                        string modelID = regist.GetModelID();
                        string info = regist.GetDeviceInfo();
                        return processIntroduceCommandWithModelID(modelID, info, ref camera);
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_SCAN_EVENT:
                    {
                        AddAP();

                        int current_page = 0;
                        int total_pages = 0;
                        // Example: a reply reporting current 0 of total 2 requests page 1, the
                        // reply for page 1 requests page 2, and a reply reporting page 2 of 2
                        // stops the walk.
                        regist.GetWifiAPPageInfo(ref current_page, ref total_pages);
                        if (current_page < total_pages)
                        {
                            // the nested call walks the pages after this one
                            current_page++;
                            _requestWifiAPListToCameraPage(current_page);
                        }

                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_AUTHENTICATION_EVENT:
                    {
                        return noticeActivationForCamera();
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_NETWORK_INFORMATION:
                    {
                        return checkWifiSetting();
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_UPDATE_WIFI_COMPLETE:
                    {
                        return noticeActivationForCamera();
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_INTRODUCE:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_UNDEFINED:
                    {
                        return -1;
                    }
            }

            return -1;
        }

        /// <summary>
        /// Reply handling for the readjusting and firmware commands. Progress and info replies for
        /// download, verify and write, and AUTHENTICATE, return 0. A version reply returns 0 only
        /// when no update is needed. UNDEFINED and unlisted types give -1.
        /// </summary>
        private int processCommandReadjusting(byte[] data, ref SpyderCameraInfo camera)
        {
            int err = regist.ProcessCommandReadjusting(data);
            if (err != 0)
            {
                return err;
            }

            CommandTypes type = regist.GetLastProcessedCommand();
            switch (type)
            {
                case CommandTypes.EVVONIA_CAMERA_COMMAND_UNDEFINED:
                    {
                        return -1;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_DOWNLOAD_FIRMWARE_PROGRESS:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_DOWNLOAD_FIRMWARE_INFO:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_VERIFY_FIRMWARE_PROGRESS:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_VERIFY_FIRMWARE_INFO:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_WRITE_FIRMWARE_PROGRESS:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_WRITE_FIRMWARE_INFO:
                    {
                        return 0;
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_FIRMWARE_VERSION_INFO:
                    {
                        // -1 here is a verdict, not a fault: callers treat it as "update needed"
                        // (_IsNeedUpdating) or "update not done" (_ConfirmFirmwareVersion).
                        if (!regist.IsNeedUpdate())
                        {
                            return 0;
                        }
                        else
                        {
                            return -1;
                        }
                    }

                case CommandTypes.EVVONIA_CAMERA_COMMAND_AUTHENTICATE:
                    {
                        return 0;
                    }
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds global.ap from regist's current access-point list and sorts it; when regist
        /// reports none, it restarts the whole scan instead of leaving the list empty.
        /// </summary>
        private void AddAP()
        {
            long num_ap = regist.GetNumWifiAPs();

            if (num_ap <= 0)
            {
                requestWifiAPListToCamera();
            }
            else
            {
                // Cleared on every scan page, so the list always mirrors regist's whole list after
                // the latest page rather than appending to it.
                global.ap.Clear();
                for (uint i = 0; i < num_ap; i++)
                {
                    var wifiap = new SpyderWiFiAccessPoint();

                    int signal = 0;
                    // ssid and securityList are passed by ref straight into the new object, which
                    // the language allows only because they are fields, not properties.
                    regist.GetWifiAPInfo(i, ref wifiap.ssid, ref signal, ref wifiap.securityList);
                    wifiap.setSignal(signal);

                    global.ap.Add(wifiap);
                }

                // Sorted once after all entries are added, using the comparison that
                // SpyderWiFiAccessPoint supplies.
                global.ap.Sort(SpyderWiFiAccessPoint.compare);
            }
        }
    }
}
