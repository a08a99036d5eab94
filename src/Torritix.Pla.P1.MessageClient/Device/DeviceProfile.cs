/*
 * Settable hardware identity strings for a device, with operating-system details held in a nested
 * OsProfile object.
 */
namespace Torritix.Pla.P1.MessageClient
{
    public class DeviceProfile
    {
        public string SerialNumber { get; set; }
        public string ServiceTag { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public OsProfile OsProfile { get; set; }
    }
}
