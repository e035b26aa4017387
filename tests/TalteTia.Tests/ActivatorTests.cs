/*
 * Drives the activator end to end. Each test starts a camera listener on a port the OS picks,
 * hands its endpoint and an access token to Program.Start, then makes one activator call. It then
 * polls a state field on the shared Global instance until that field leaves its in-progress value.
 * Steps must run in order: activation supplies the camera token, and registration both needs that
 * token and fills global.deviceid, which detection and naming then use.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using TalteTia;
using Xunit;

// Each job as Program joins it: Global, the setup window and the activator, on the camera and cloud service stand-ins.
public class ActivatorTests
{
    /// <summary>
    /// Static, so it is built once when the class is first used and shared by every test. The
    /// trailing slash is added because HttpListener prefixes must end in "/".
    /// </summary>
    private static readonly HttpListener service = new CloudService().Start(ConfigurationManager.AppSettings["CloudService"] + "/");
    /// <summary>
    /// Global is one shared instance, so each wait only checks that a state left its in-progress
    /// value, not that the state was freshly set.
    /// </summary>
    private readonly Global global = Global.getInstance();

    // Starts the program on a new camera stand-in for the user with this access token.
    private SpyderCameraActivator Start(string accessToken)
    {
        // Port 0 lets the OS choose a free port, and LocalEndpoint then reports the port that was
        // actually bound.
        TcpListener camera = new Camera(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera.txt")).Start(0);
        Program.Start(camera.LocalEndpoint.ToString(), accessToken);
        Assert.Equal(CAMERA_INIT_STATE.INITIALIZED, Await(() => global.init_state, CAMERA_INIT_STATE.INITIALIZING));
        return global.activator;
    }

    // Waits while the state is one of passing, and returns the state that follows.
    private static T Await<T>(Func<T> state, params T[] passing)
    {
        // 600 polls of 100 ms cap the wait near 60 s. On timeout the still-passing state is
        // returned, so the caller's assertion fails and shows it.
        for (int i = 0; i < 600 && passing.Contains(state()); i++)
        {
            Thread.Sleep(100);
        }
        return state();
    }

    private SpyderCameraActivator Activate(string accessToken)
    {
        SpyderCameraActivator activator = Start(accessToken);
        activator.activateCamera(accessToken);
        Assert.Equal(CAMERA_ACTIVATE_STATE.ACTIVATED, Await(() => global.activate_state, CAMERA_ACTIVATE_STATE.ACTIVATING));
        return activator;
    }

    private void Register(SpyderCameraActivator activator)
    {
        // Cleared first so that NotNull proves this registration set the id, not an earlier one.
        global.deviceid = null;
        // Uses the token filled in by activateCamera, so Register must follow a successful
        // Activate.
        activator.sendAuthCommandWithSSID("Home Network", "secret-pass", activator.camera.token);
        Assert.Equal(WIFI_REGIST_STATE.REGISTED, Await(() => global.regist_state, WIFI_REGIST_STATE.REGISTING));
        Assert.NotNull(global.deviceid);
    }

    [Fact]
    public void Start_BringsTheCameraLinkUp_OrReportsInitError()
    {
        Start("user-start");

        // Starting and stopping the listener yields a port number with nothing listening on it, so
        // connecting fails and init should end in INIT_ERROR.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        Program.Start(closed.LocalEndpoint.ToString(), "user-start");
        Assert.Equal(CAMERA_INIT_STATE.INIT_ERROR, Await(() => global.init_state, CAMERA_INIT_STATE.INITIALIZING));
    }

    [Fact]
    public void ActivateCamera_GetsTheCameraFromTheService_ButNotAnotherUsersCamera()
    {
        SpyderCameraActivator activator = Activate("user-owner");
        Assert.Equal("SPX-200", activator.camera.modelID);
        Assert.Equal("Spyder camera SPX-200", activator.camera.model);
        Assert.Equal("SPX2000001", activator.camera.serialNo);
        Assert.NotNull(activator.camera.token);

        Register(activator);
        // The camera is now registered to user-owner, so activating it under another user's token
        // is expected to end in ACTIVATE_ERROR_NO_OWNER.
        global.access_token = "user-other";
        activator.activateCamera("user-other");
        Assert.Equal(CAMERA_ACTIVATE_STATE.ACTIVATE_ERROR_NO_OWNER, Await(() => global.activate_state, CAMERA_ACTIVATE_STATE.ACTIVATING));
    }

    [Fact]
    public void RequestWifiAPList_ListsEveryAccessPointOnce_StrongestFirst()
    {
        SpyderCameraActivator activator = Start("user-wifi");
        activator.requestWifiAPListToCamera();

        Assert.Equal(WIFI_STATE.SEARCHED, Await(() => global.wifi_state, WIFI_STATE.SEARCHING));
        // Nine distinct SSIDs and nine entries together mean no SSID appears twice.
        Assert.Equal(9, global.ap.Select(ap => ap.ssid).Distinct().Count());
        Assert.Equal(9, global.ap.Count);
        // The list equals its own descending sort only when signal strengths never rise, so the
        // order must already be strongest first.
        Assert.Equal(global.ap.OrderByDescending(ap => ap.signalStrength).Select(ap => ap.signalStrength), global.ap.Select(ap => ap.signalStrength));
        // Single also fails unless exactly one entry has this SSID.
        Assert.Empty(global.ap.Single(ap => ap.ssid == "Cafe Free").securityList);
    }

    [Fact]
    public void SendAuthCommand_RegistersANewCamera_AndChangesTheWifiOfOneSetUp()
    {
        SpyderCameraActivator activator = Activate("user-regist");
        Register(activator);

        // Re-activating a camera the same user already registered must still succeed, so that the
        // second Register takes the Wi-Fi change path.
        activator.activateCamera("user-regist");
        Assert.Equal(CAMERA_ACTIVATE_STATE.ACTIVATED, Await(() => global.activate_state, CAMERA_ACTIVATE_STATE.ACTIVATING));
        Register(activator);
    }

    [Fact]
    public void DetectCamera_FindsTheRegisteredCameraConnected()
    {
        SpyderCameraActivator activator = Activate("user-detect");
        Register(activator);

        activator.detectCameraWithDeviceid();
        Assert.Equal(CAMERA_DETECT_STATE.DETECTED, Await(() => global.detect_state, CAMERA_DETECT_STATE.DETECTING));
    }

    [Fact]
    public void SetCameraName_NamesTheCamera_OrKeepsTheServicesError()
    {
        SpyderCameraActivator activator = Activate("user-name");
        Register(activator);

        global.form.camera_name = "Porch";
        activator.setCameraNameWithDeviceid();
        Assert.Equal(CAMERA_SETTING_STATE.SETTED, Await(() => global.setting_state, CAMERA_SETTING_STATE.SETTING));
        Assert.Equal("Porch", global.device_setting.name);

        // A non-ASCII name checks that the text survives the round trip unchanged.
        global.form.camera_name = "玄関カメラ";
        activator.setCameraNameWithDeviceid();
        Assert.Equal(CAMERA_SETTING_STATE.SETTED, Await(() => global.setting_state, CAMERA_SETTING_STATE.SETTING));
        Assert.Equal("玄関カメラ", global.device_setting.name);

        // An empty name must come back as SETTING_ERROR, with the service's error code kept in
        // last_error.
        global.form.camera_name = "";
        activator.setCameraNameWithDeviceid();
        Assert.Equal(CAMERA_SETTING_STATE.SETTING_ERROR, Await(() => global.setting_state, CAMERA_SETTING_STATE.SETTING));
        Assert.Equal("invalid_name", global.last_error.error);
    }

    [Fact]
    public void SetAdjustFinIfNeeded_Finishes()
    {
        Start("user-adjust").SetAdjustFinIfNeeded();
        // Start left init_state at INITIALIZED, so that is the value to wait past.
        Assert.Equal(CAMERA_INIT_STATE.SET_ADJUST_FIN_FINISHED, Await(() => global.init_state, CAMERA_INIT_STATE.INITIALIZED));
    }

    [Fact]
    public void Readjusting_UpdatesTheFirmware_UntilNoUpdateIsNeeded()
    {
        SpyderCameraActivator activator = Start("user-readjust");
        global.form.ssid = "Home Network";
        global.form.ssid_password = "secret-pass";

        // Each step expects the state that leads to the next step. The final IsNeedUpdating, run
        // after SetAdjustFin, must report that no update is needed.
        Readjust(activator.SetupReadjusting, CAMERA_SETUP_READJUSTING_STATE.COMMAND_OK);
        Readjust(activator.IsNeedUpdating, CAMERA_SETUP_READJUSTING_STATE.NETWORK_SETTING);
        Readjust(activator.SetNetworkSettings, CAMERA_SETUP_READJUSTING_STATE.START_UPDATING);
        Readjust(activator.UpdateFirmware, CAMERA_SETUP_READJUSTING_STATE.UPDATING);
        Readjust(activator.ConfirmFirmwareVersion, CAMERA_SETUP_READJUSTING_STATE.FINALIZING);
        Readjust(activator.SetAdjustFin, CAMERA_SETUP_READJUSTING_STATE.COMPLETED);
        Readjust(activator.IsNeedUpdating, CAMERA_SETUP_READJUSTING_STATE.UPDATING_NOT_NEEDED);
    }

    private void Readjust(Action job, CAMERA_SETUP_READJUSTING_STATE expected)
    {
        // Resetting to NONE before every job lets Await tell this job's result apart from the
        // previous step's.
        global.readjusting_state = CAMERA_SETUP_READJUSTING_STATE.NONE;
        job();
        Assert.Equal(expected, Await(() => global.readjusting_state, CAMERA_SETUP_READJUSTING_STATE.NONE));
    }
}
