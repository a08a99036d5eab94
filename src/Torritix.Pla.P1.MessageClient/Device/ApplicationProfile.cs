/*
 * Holds an application's key, device-application Guid and version as plain settable values without
 * validation.
 */
using System;

namespace Torritix.Pla.P1.MessageClient
{
    public class ApplicationProfile
    {
        public string ApplicationKey { get; set; }

        public Guid DeviceApplicationId { get; set; }


        public string ApplicationVersion { get; set; }
    }
}
