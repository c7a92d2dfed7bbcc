/*
 * Lists the three kinds of device that sessions and PTZ calls branch on.
 */
namespace GarvaNia.DriverFramework {
    public enum Device {
        Video,
        Audio,
        Gps
    }
}
