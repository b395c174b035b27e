/*
 * Two enumerations: availability as true or false, and read-only state with server-installed and
 * service-running cases.
 */
namespace PNConfiguration
{
    public enum EAvailability
    {
        True = 0,
        False = 1
    }
    public enum EReadOnly
    {
        True = 0,
        False = 1,
        ServerInstalled = 2,
        ServiceRunning = 3
    }
}
