/*
 * Pairs a DeviceProfile with its last-saved time, which is kept as text.
 */
namespace Torritix.Pla.P1.MessageClient
{

    public class Profile  
    {
        public string lastSavedDateTime;

        public DeviceProfile Device;

    }
}
