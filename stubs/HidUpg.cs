// Stand-in for the rig's USB HID library (hidupglib): the device is not rebuilt here. It holds only
// the members the program reads and always reports that no device is connected.
namespace hidupglib
{
    public static class HidUpg
    {
        /// <summary>The connection state in words, as shown on the chart's USB line.</summary>
        public static string status = "USB: устройство отключено";

        /// <summary>The device's vendor id; 0 with no device.</summary>
        public static int VID = 0;

        /// <summary>The device's product id; 0 with no device.</summary>
        public static int PID = 0;
    }
}
