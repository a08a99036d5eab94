using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Torritix.Pla.P1.Common.Dto;

namespace Torritix.Pla.P1.MessageClient
{
    /// <summary>
    /// The files under an API key's folder: the device profile (Settings.xml), the cached endpoint, the device application id,
    /// the shutdown policy, and the offline queue: one DPAPI-protected file per event in a date folder.
    /// </summary>
    internal static class FileHelper
    {
        internal const string Date_Folder_Format = "yyyyMMdd";
        internal const string Error_Profile_Extension = ".policy";
        private const string Queued_File_Pattern = "*.txt";

        internal static bool FileExists(string path) => File.Exists(path);

        internal static bool DirectoryExists(string path) => Directory.Exists(path);

        internal static void SaveSettings(Profile profile, string path)
        {
            using (var writer = new CustomStringWriter())
            {
                new XmlSerializer(typeof(Profile)).Serialize(writer, profile);
                WriteFile(path, Encoding.UTF8.GetBytes(writer.ToString()));
            }
        }

        /// <summary>
        /// The saved device profile, or null when the file is missing or unreadable.
        /// </summary>
        internal static Profile GetDeviceProfileFromFile(string path)
        {
            try
            {
                using (var reader = XmlReader.Create(path))
                {
                    return (Profile)new XmlSerializer(typeof(Profile)).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Reading the device profile file", ex);
                return null;
            }
        }

        internal static void SaveEndPointDataFile(string path, EndPointInfo endPointInfo)
        {
            WriteFile(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(endPointInfo)));
        }

        internal static EndPointInfo GetEndPointInfoFromFile(string path)
        {
            return ReadJsonFile<EndPointInfo>(path);
        }

        /// <summary>
        /// The device application id stored in the file; the first time, a new one is created and saved.
        /// </summary>
        internal static Guid GetDeviceApplicationIdFromFile(string path)
        {
            Guid id;
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out id))
            {
                return id;
            }
            id = Guid.NewGuid();
            WriteFile(path, Encoding.UTF8.GetBytes(id.ToString()));
            return id;
        }

        /// <summary>
        /// Saves the event protected for the current user, first dropping the oldest queued events so that at most maxStoredMessages stay.
        /// </summary>
        internal static void VerifyAndSaveFile(string folderPath, int maxStoredMessages, string filePath, string eventJson)
        {
            List<FileInfo> queued = QueuedFiles(folderPath).ToList();

            foreach (FileInfo oldest in queued.Take(queued.Count - maxStoredMessages + 1))
            {
                oldest.Delete();
            }
            WriteFile(filePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(eventJson), null, DataProtectionScope.CurrentUser));
        }

        internal static SecureString GetEncryptedMessageFromFile(string path)
        {
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            char[] chars = Encoding.UTF8.GetChars(bytes);
            var message = new SecureString();

            foreach (char c in chars)
            {
                message.AppendChar(c);
            }
            Array.Clear(bytes, 0, bytes.Length);
            Array.Clear(chars, 0, chars.Length);
            message.MakeReadOnly();
            return message;
        }

        /// <summary>
        /// Up to count of the oldest queued files, as paths relative to the folder (date folder and name).
        /// </summary>
        internal static List<string> GetNextEventFileDetails(int count, string folderPath)
        {
            return QueuedFiles(folderPath).Take(count).Select(file => file.Directory.Name + Path.DirectorySeparatorChar + file.Name).ToList();
        }

        internal static bool IsMessagesAvailableToSend(string folderPath, int thresholdInSeconds)
        {
            DateTime before = DateTime.UtcNow.AddSeconds(-thresholdInSeconds);
            return QueuedFiles(folderPath).Any(file => file.LastWriteTimeUtc <= before);
        }

        /// <summary>
        /// Moves every file under the source folder to the destination folder, keeping its relative path.
        /// </summary>
        internal static void MoveFiles(string sourceFolderPath, string destinationFolderPath)
        {
            if (!Directory.Exists(sourceFolderPath))
            {
                return;
            }
            string source = Path.GetFullPath(sourceFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(destinationFolderPath, file.Substring(source.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Delete(destination);
                File.Move(file, destination);
            }
        }

        internal static void DeleteFiles(string folderPath, List<string> files)
        {
            foreach (string file in files)
            {
                File.Delete(Path.Combine(folderPath, file));
            }
        }

        /// <summary>
        /// Deletes the empty folders below the folder.
        /// </summary>
        internal static void DeleteEmptyDirectory(string folderPath)
        {
            foreach (string directory in Directory.GetDirectories(folderPath))
            {
                DeleteEmptyDirectory(directory);

                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
        }

        /// <summary>
        /// GZip bytes of a well-formed XML file; null when the file is missing or empty.
        /// </summary>
        internal static byte[] GetCompressedXmlFile(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
            {
                return null;
            }
            new XmlDocument().Load(path);

            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                using (var input = File.OpenRead(path))
                {
                    input.CopyTo(gzip);
                }
                return output.ToArray();
            }
        }

        internal static void SaveErrorProfile(string folderPath, string apiKey, ShutdownPolicy policy)
        {
            WriteFile(ErrorProfilePath(folderPath, apiKey), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(policy)));
        }

        internal static void RemoveErrorProfile(string folderPath, string apiKey)
        {
            File.Delete(ErrorProfilePath(folderPath, apiKey));
        }

        internal static T ReadJsonFile<T>(string path) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Reading " + Path.GetFileName(path), ex);
                return null;
            }
        }

        private static string ErrorProfilePath(string folderPath, string apiKey)
        {
            return Path.Combine(folderPath, SettingHelper.GetSubFolderName(apiKey) + Error_Profile_Extension);
        }

        /// <summary>
        /// The queued event files, oldest first: those in the date folders, never in the working folder.
        /// </summary>
        private static IEnumerable<FileInfo> QueuedFiles(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                return Enumerable.Empty<FileInfo>();
            }
            return new DirectoryInfo(folderPath).GetDirectories()
                .Where(directory => directory.Name != SettingHelper.GetWorkingFolderName())
                .SelectMany(directory => directory.GetFiles(Queued_File_Pattern))
                .OrderBy(file => file.LastWriteTimeUtc)
                .ThenBy(file => file.Name);
        }

        private static void WriteFile(string path, byte[] content)
        {
            SecureFileHelper.CreateSecureDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }
    }
}
