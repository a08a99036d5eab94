using System.IO;
using System.Linq;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    internal static class ServicePolicyHelper
    {
        internal static ShutdownPolicy _shutdownPolicy;

        /// <summary>
        /// Loads the shutdown policy saved in the folder (the one that lasts longest), or null when there is none.
        /// </summary>
        internal static void LoadShutdownPolicy(string folderPath)
        {
            _shutdownPolicy = !Directory.Exists(folderPath) ? null
                : Directory.GetFiles(folderPath, "*" + FileHelper.Error_Profile_Extension)
                           .Select(FileHelper.ReadJsonFile<ShutdownPolicy>)
                           .Where(policy => policy != null)
                           .OrderByDescending(policy => policy.ExpiresUtc)
                           .FirstOrDefault();
        }
    }
}
