/*
 * Holds one access point from a camera scan, with its signal reduced to five bands: setSignal
 * buckets a dBm reading, and compare, usable as a Comparison for sorting, orders points by band
 * alone.
 */
namespace TalteTia
{
    public class SpyderWiFiAccessPoint
    {
        public string ssid;
        public string[] securityList;
        public ESPYDER_WIFI_AP_SIGNAL_STRENGTH signalStrength;

        // signal: the access point's signal level in dBm, as the camera reports it
        public void setSignal(int signal)
        {
            // Each bound is inclusive: -50 is excellent, -60 good, -80 poor, and -81 or below bad.
            if (signal >= -50)
            {
                signalStrength = ESPYDER_WIFI_AP_SIGNAL_STRENGTH.ESPYDER_WIFI_AP_SIGNAL_EXCELLENT;
            }
            else if (signal >= -60)
            {
                signalStrength = ESPYDER_WIFI_AP_SIGNAL_STRENGTH.ESPYDER_WIFI_AP_SIGNAL_GOOD;
            }
            else if (signal >= -70)
            {
                signalStrength = ESPYDER_WIFI_AP_SIGNAL_STRENGTH.ESPYDER_WIFI_AP_SIGNAL_FAIR;
            }
            else if (signal >= -80)
            {
                signalStrength = ESPYDER_WIFI_AP_SIGNAL_STRENGTH.ESPYDER_WIFI_AP_SIGNAL_POOR;
            }
            else
            {
                signalStrength = ESPYDER_WIFI_AP_SIGNAL_STRENGTH.ESPYDER_WIFI_AP_SIGNAL_BAD;
            }
        }

        // The strongest first
        public static int compare(SpyderWiFiAccessPoint a, SpyderWiFiAccessPoint b)
        {
            // Putting b before a reverses the enum's own order; two points in the same band
            // compare as 0.
            return b.signalStrength.CompareTo(a.signalStrength);
        }
    }
}
