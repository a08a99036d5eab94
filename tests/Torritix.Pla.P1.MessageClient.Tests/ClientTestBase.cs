/*
 * Gives each test a fresh environment: a data folder named by a new GUID, a WMI JSON file that
 * System.Management reads through WMI_STANDIN_FILE, and a StandInServer on free ports that is
 * configured but not started. Tests call Configuration and Connect to get a QueueMessageClient
 * whose ExceptionEvent feeds Raised, then poll with WaitUntil, Received, WaitRaised and
 * QueuedFiles. The environment variable belongs to the whole process and each constructor
 * overwrites it, which is why the assembly attribute below turns off parallel tests. Dispose tears
 * down the client, then the server, then the folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandInService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// Each test gets its own data folder, WMI file and stand-in service on free ports; QueueMessageClient is disposed after it.
    /// </summary>
    public abstract class ClientTestBase : IDisposable
    {
        /// <summary>
        /// Written into wmi.json below, so tests can compare what the client read from WMI against
        /// this constant.
        /// </summary>
        protected const string Manufacturer = "Test Maker";
        protected const string NotLoopbackUrl = "http://telemetry.invalid/"; // the framework never sends a loopback address through a proxy
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance works in its
        /// own folder and no queued file carries over to another test.
        /// </summary>
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "mc-tests", Guid.NewGuid().ToString("N"));
        protected readonly StandInServer Server;
        /// <summary>
        /// A blocking collection, so WaitRaised can block until an ExceptionEvent handler on
        /// another thread adds the exception.
        /// </summary>
        protected readonly BlockingCollection<Exception> Raised = new BlockingCollection<Exception>();
        /// <summary>
        /// Holds only the most recently connected client, and Dispose disposes only that one; tests
        /// that connect twice dispose the first client themselves.
        /// </summary>
        protected QueueMessageClient Client;

        protected ClientTestBase()
        {
            Directory.CreateDirectory(DataFolder);
            string wmiFile = Path.Combine(DataFolder, "wmi.json");
            // Four WMI classes with one object each; OperatingSystemSKU is a JSON number, so the
            // ManagementObject indexer returns it as a long rather than a string.
            File.WriteAllText(wmiFile, "{\"Win32_ComputerSystem\":{\"Manufacturer\":\"" + Manufacturer + "\",\"Model\":\"T-1000\"},"
                + "\"Win32_BIOS\":{\"SerialNumber\":\"SN-42\"},\"Win32_ComputerSystemProduct\":{\"IdentifyingNumber\":\"TAG-7\"},"
                + "\"Win32_OperatingSystem\":{\"Version\":\"10.0.19045\",\"OperatingSystemSKU\":48}}");
            // System.Management reads this variable at each query, so every WMI lookup the client
            // makes during the test reads the file written just above.
            Environment.SetEnvironmentVariable("WMI_STANDIN_FILE", wmiFile);

            // Not started here: tests that check offline queueing connect first and call
            // Server.Start later.
            Server = new StandInServer
            {
                HttpUrl = $"http://127.0.0.1:{StandInServer.FreePort()}/",
                AmqpPort = StandInServer.FreePort(),
                ApiKey = "test-api-key",
                SecretKey = "test-secret-key"
            };
        }

        /// <summary>
        /// Per-key folder under the data folder, where queued events, Settings.xml and
        /// EventHubProfile.json are kept.
        /// </summary>
        protected string KeyFolder => Path.Combine(DataFolder, Server.ApiKey);

        /// <summary>
        /// The folder argument lets a test point FolderPath at a file or at another folder; any
        /// other value is changed on the returned object before it is used.
        /// </summary>
        protected MessageClientConfiguration Configuration(string folder = null) => new MessageClientConfiguration
        {
            WebSvcEndPoint = Server.HttpUrl,
            ApiKey = Server.ApiKey,
            SecretKey = Server.SecretKey,
            FolderPath = folder ?? DataFolder,
            ApplicationVersion = "2.1.0",
            Timeout = 5
        };

        protected QueueMessageClient Connect(MessageClientConfiguration configuration = null)
        {
            // Decrypt is handed to the client as its decryption callback, so values that tests
            // pass through Encrypt come back as plain text.
            Client = QueueMessageClient.GetInstance(configuration ?? Configuration(), Decrypt);
            Client.ExceptionEvent += (sender, e) => Raised.Add(e.Exception);
            return Client;
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes, the reverse of Decrypt; "12" becomes "MTI=".
        /// </summary>
        protected static string Encrypt(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        private static string Decrypt(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        /// <summary>
        /// Returns an empty array before the key folder exists; the recursive search also counts
        /// files in the date subfolders and in the "queue" working folder.
        /// </summary>
        protected string[] QueuedFiles() => Directory.Exists(KeyFolder) ? Directory.GetFiles(KeyFolder, "*.txt", SearchOption.AllDirectories) : new string[0];

        protected Exception WaitRaised()
        {
            Exception raised;
            // TryTake removes what it returns, so each call consumes one raised exception and two
            // calls in a row expect two raisings.
            Assert.True(Raised.TryTake(out raised, TimeSpan.FromSeconds(30)), "ExceptionEvent was not raised");
            return raised;
        }

        /// <summary>
        /// The event with this EUID as the stand-in service received it, and how it came.
        /// </summary>
        protected JObject Received(string euid, out string channel)
        {
            ReceivedEvent found = null;
            // found is assigned inside the lambda, so the entry matched on the successful poll is
            // the one used below; every poll parses each received event's JSON again.
            WaitUntil(() => (found = Server.Received.FirstOrDefault(e => (string)JObject.Parse(e.Json)["EUID"] == euid)) != null);
            channel = found.Channel;
            return JObject.Parse(found.Json);
        }

        protected JObject Received(string euid)
        {
            string channel;
            return Received(euid, out channel);
        }

        protected static void SleepUntil(DateTime utc)
        {
            // Converts to UTC, then adds a 300 ms margin so the clock is surely past the given
            // time; for an expiry of 12:00:00.000 with the time now 11:59:59.500 it sleeps 800 ms.
            TimeSpan left = utc.ToUniversalTime().AddMilliseconds(300) - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
            {
                Thread.Sleep(left);
            }
        }

        protected static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the first sleep, so a condition that is already true
            // returns at once; otherwise it is polled every 100 ms until the deadline fails the
            // test.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A proxy on a free port that answers every request with 407.
        /// </summary>
        protected static TcpListener StartProxyAskingForAuthentication()
        {
            // Port 0 lets the system pick a free port, which callers read back from LocalEndpoint.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            // The accept loop runs on the thread pool, so this returns as soon as the listener is
            // listening.
            Task.Run(() => AnswerProxyAuthenticationRequired(proxy));
            return proxy;
        }

        private static void AnswerProxyAuthenticationRequired(TcpListener proxy)
        {
            try
            {
                while (true)
                {
                    using (TcpClient connection = proxy.AcceptTcpClient())
                    using (NetworkStream stream = connection.GetStream())
                    {
                        var request = new StringBuilder();
                        var buffer = new byte[4096];
                        int read;
                        // Reads until the blank line that ends the headers, or until the peer
                        // closes; any request body is ignored.
                        while (!request.ToString().Contains("\r\n\r\n") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        }
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                        // Half-closing the send side ends the response, and draining what the
                        // client still sends before the socket is closed keeps unread data from
                        // turning the close into a reset that could cut off the 407.
                        connection.Client.Shutdown(SocketShutdown.Send);
                        stream.ReadTimeout = 2000;
                        while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public virtual void Dispose()
        {
            Client?.Dispose();
            Server.Dispose();
            // An IOException while deleting the folder is ignored, so a file that is still held
            // open does not fail a test that has already passed.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
