/*
 * Declares the state enums for camera detection, activation, initialization, setting, Wi-Fi
 * search, Wi-Fi registration and setup readjustment, plus a setting-type enum and a
 * signal-strength enum. Members get default values from zero in the order listed, and every
 * *_STATE enum lists NONE first, so a new field of that type starts at NONE.
 */
namespace TalteTia
{
#region Enums

    public enum CAMERA_DETECT_STATE
    {
        NONE,
        DETECTING,
        DETECT_ERROR,
        DETECTED
    }

    public enum CAMERA_ACTIVATE_STATE
    {
        NONE,
        ACTIVATING,
        ACTIVATE_ERROR,
        ACTIVATE_ERROR_NO_OWNER,
        ACTIVATED
    }

    public enum CAMERA_INIT_STATE
    {
        NONE,
        INITIALIZING,
        INIT_ERROR,
        INITIALIZED,
        SET_ADJUST_FIN_FINISHED,
        MOUNTED
    }

    public enum CAMERA_SETTING_STATE
    {
        NONE,
        SETTING,
        SETTING_ERROR,
        SETTED
    }

    /// <summary>
    /// Web_Wifi_Selection requests a search only from NONE, draws the list on SEARCHED, resets
    /// SEARCHED or SEARCH_ERROR to NONE on rescan, and leaves the page on SELECTED.
    /// </summary>
    public enum WIFI_STATE
    {
        NONE,
        SEARCHING,
        SEARCH_ERROR,
        SEARCHED,
        SELECTED
    }

    public enum WIFI_REGIST_STATE
    {
        NONE,
        REGISTING,
        REGIST_ERROR,
        REGISTED
    }

    public enum ESPYDER_CAMERA_SETTING_TYPE
    {
        ESPYDER_CAMERA_NONE,
        ESPYDER_CAMERA_ACTIVATE,
        ESPYDER_CAMERA_SET_WIFI,
        ESPYDER_CAMERA_SET_DEVICETOKEN,
        ESPYDER_CAMERA_NOT_SUPPORTED
    }

    /// <summary>
    /// Values come from position, so inserting a member in the middle renumbers every member after
    /// it.
    /// </summary>
    public enum CAMERA_SETUP_READJUSTING_STATE
    {
        NONE,
        MOUNTED,
        INITIALIZING,
        COMMAND_OK,
        COMMAND_NG,
        UPDATING_NOT_NEEDED,
        MOUNTING,
        NETWORK_SETTING,
        NETWORK_SETTING_ERROR,
        START_UPDATING,
        UPDATING,
        UPDATING_ERROR,
        DOWNLOAD_FAIL,
        FINALIZING,
        FINALIZING_ERROR,
        WAIT_REBOOTING,
        COMPLETED,
        ERROR,
        MOUNT_ERROR,
    }

    /// <summary>
    /// Listed from weakest to strongest, so the default values run 0 for BAD to 4 for EXCELLENT.
    /// </summary>
    public enum ESPYDER_WIFI_AP_SIGNAL_STRENGTH
    {
        ESPYDER_WIFI_AP_SIGNAL_BAD,
        ESPYDER_WIFI_AP_SIGNAL_POOR,
        ESPYDER_WIFI_AP_SIGNAL_FAIR,
        ESPYDER_WIFI_AP_SIGNAL_GOOD,
        ESPYDER_WIFI_AP_SIGNAL_EXCELLENT
    }

#endregion
}
