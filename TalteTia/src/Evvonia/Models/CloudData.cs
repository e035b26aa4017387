/*
 * Data-only classes whose public fields are filled by name from the service's JSON answers; Global
 * holds one field for each of the device setting, error, activation and authorization answers,
 * shared by the window and pages.
 */
using System.Collections.Generic;

// What the cloud service answers, read with Newtonsoft.Json. Its "True"/"False" fields stay strings.
namespace TalteTia
{
    public class DeviceSetting
    {
        public string deviceid;
        public string name;
    }

    public class Error
    {
        public string error;
    }

    public class CameraData
    {
        public string deviceid;
        public string serial;
        public string isconnected;
    }

    public class CameraDataList
    {
        /// <summary>
        /// Null when the answer has no list field.
        /// </summary>
        public List<CameraData> list;
    }

    public class DeviceActivate
    {
        public string deviceid;
    }

    public class DeviceAuthorize
    {
        public string is_activated;
        public string is_owner;
        public string can_device_setting;
        public string device_token;
        public string description;
        public string serial;
        public string key;
    }
}
