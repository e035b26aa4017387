/*
 * A camera's identity and token as plain strings, with no logic.
 */
namespace TalteTia
{
    public class SpyderCameraInfo
    {
        public string modelID;
        public string model;
        public string serialNo;
        public string token;
    }
}
