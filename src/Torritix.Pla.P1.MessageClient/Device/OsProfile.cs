/*
 * Holds a device's operating-system details as plain settable strings, with no parsing or checks.
 */
namespace Torritix.Pla.P1.MessageClient
{
    public class OsProfile
    {

        public string GeoId { get; set; }
        public string OsVersion { get; set; }
        public string OSSKU { get; set; }
        public string OsLanguage { get; set; }
        public string OobeDate { get; set; }

    }
}
