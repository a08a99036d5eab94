/*
 * Creates a missing directory readable only by the current user: on Windows with an access list
 * holding just that user, elsewhere by libc chmod to owner-only mode.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Torritix.Pla.P1.MessageClient
{
    internal static class SecureFileHelper
    {
        private const int OwnerOnlyMode = 0x1C0; // rwx------

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        /// <summary>
        /// Creates the directory, limited to the current user where the platform lets it.
        /// </summary>
        internal static void CreateSecureDirectory(string path)
        {
            // An existing directory is returned as is, its permissions unchanged.
            if (Directory.Exists(path))
            {
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var security = new DirectorySecurity();
                // Drops rules inherited from the parent, so the single rule added next is the
                // whole access list and passes to its files and subfolders.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.CreateDirectory(path, security);
            }
            else
            {
                Directory.CreateDirectory(path);
                chmod(path, OwnerOnlyMode);
            }
        }
    }
}
