/*
 * Tests the client's public jobs end to end through QueueMessageClient: creation, real-time pings
 * and heartbeats, custom, complex and hardware events, store-and-forward, profile refresh, the
 * shutdown policy, proxy and signing failures, and logging. Each test uses the fixture from
 * ClientTestBase and starts the StandInServer when it needs it. Tests then check what the server
 * received, looked up by EUID, together with the files left in the queue and the exceptions raised
 * through ExceptionEvent. Some tests build a second client after disposing the first, to check
 * that state carries over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// One test a job, through QueueMessageClient as an application uses it.
    /// </summary>
    public class JobTests : ClientTestBase
    {
        [Fact]
        public void CreateAndConfigure()
        {
            var client = Connect();
            // A second GetInstance with a fresh configuration and no decryptor is expected to
            // return the live instance.
            Assert.Same(client, QueueMessageClient.GetInstance(Configuration(), null));

            // Once the instance is disposed, GetInstance checks its configuration again, so a
            // missing ApiKey is expected to throw ArgumentException.
            client.Dispose();
            var withoutKey = Configuration();
            withoutKey.ApiKey = null;
            Assert.Throws<ArgumentException>(() => QueueMessageClient.GetInstance(withoutKey, null));

            // A FolderPath that names an existing file rather than a folder is expected to throw
            // FolderPathException.
            string file = Path.Combine(DataFolder, "a-file");
            File.WriteAllText(file, "not a folder");
            Assert.Throws<FolderPathException>(() => QueueMessageClient.GetInstance(Configuration(file), null));
        }

        [Fact]
        public void PingAndHeartbeatInRealTime()
        {
            Server.Start();
            Connect();

            // The server is already running, so both events are expected to be sent at once rather
            // than queued.
            EventResult ping = Client.OneTimePing();
            EventResult heartbeat = Client.Heartbeat();

            Assert.True(ping.Success && heartbeat.Success);
            JObject pingEvent = Received(ping.EUID);
            JObject heartbeatEvent = Received(heartbeat.EUID);
            Assert.Equal("OTP", (string)pingEvent["ET"]);
            Assert.Equal("HB", (string)heartbeatEvent["ET"]);
            // These four come from wmi.json in the fixture: ComputerSystem Manufacturer and Model,
            // the BIOS SerialNumber and the ComputerSystemProduct IdentifyingNumber.
            Assert.Equal(Manufacturer, (string)pingEvent["MFR"]);
            Assert.Equal("T-1000", (string)pingEvent["PN"]);
            Assert.Equal("SN-42", (string)pingEvent["SN"]);
            Assert.Equal("TAG-7", (string)pingEvent["ST"]);
            Assert.Equal(Server.ApiKey, (string)pingEvent["AppKey"]);
            Assert.Equal("2.1.0", (string)pingEvent["AppVersion"]);
            // The device application ID is expected to be the same on every event from one client.
            Assert.Equal((string)pingEvent["DAID"], (string)heartbeatEvent["DAID"]);
            Assert.NotEmpty((string)pingEvent["DAID"]);

            Client.Dispose();
            // After the first client is disposed, a new client is expected to report the same
            // DAID, so the ID outlives the instance.
            Assert.Equal((string)pingEvent["DAID"], (string)Received(Connect().OneTimePing().EUID)["DAID"]);
        }

        [Fact]
        public async Task CustomEvents()
        {
            Server.Start();
            Connect();

            // The four overloads give a counter with no value, a boolean, a double and a string
            // value.
            EventResult counter = Client.LogEvent("Opened");
            EventResult state = Client.LogEvent("DarkMode", true);
            EventResult metric = Client.LogEvent("LoadTime", 1.25);
            // The value goes in Base64 encoded, and the client's Decrypt callback is expected to
            // turn it back into "EMEA" before it is sent.
            EventResult secret = Client.LogEvent("Region", Encrypt("EMEA"));

            Assert.Equal("Opened", (string)Received(counter.EUID)["ET"]);
            // A counter event is expected to carry no EV at all.
            Assert.Null(Received(counter.EUID)["EV"]);
            // The boolean arrives as .NET formats it, "True".
            Assert.Equal("True", (string)Received(state.EUID)["EV"]);
            Assert.Equal("1.25", (string)Received(metric.EUID)["EV"]);
            Assert.Equal("EMEA", (string)Received(secret.EUID)["EV"]);

            // The synchronous call throws on an empty name, while the async call reports the same
            // error inside its result.
            Assert.Throws<ArgumentException>(() => Client.LogEvent(""));
            EventResult failed = await Client.LogEventAsync("", 2.0);
            Assert.False(failed.Success);
            Assert.IsType<ArgumentException>(failed.Exception);
        }

        [Fact]
        public void ComplexEvent()
        {
            Server.Start();
            Connect();

            // Each value is encoded with Encrypt, so the client has to decode it before building
            // the EV object.
            EventResult result = Client.LogEvent("Settings", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Theme", Encrypt("Dark \"blue\"")),
                new KeyValuePair<string, string>("Size", Encrypt("12"))
            });

            var value = (JObject)Received(result.EUID)["EV"];
            // The quotes in the decoded value are expected to be escaped, so the value keeps them
            // once it is parsed.
            Assert.Equal("Dark \"blue\"", (string)value["Theme"]);
            Assert.Equal("12", (string)value["Size"]);
            // An empty list of pairs is expected to be rejected.
            Assert.Throws<ArgumentException>(() => Client.LogEvent("Settings", new List<KeyValuePair<string, string>>()));
        }

        /// <summary>
        /// The protocol the server offers, paired with the channel label under which the server
        /// records how the event came.
        /// </summary>
        [Theory]
        [InlineData("HTTPS", "HTTP-BATCH")]
        [InlineData("AMQP", "AMQP")]
        public void StoreAndForward(string protocol, string expectedChannel)
        {
            Server.Protocol = protocol;
            Connect();

            // The server is not running yet, so both events fail and each one is expected to be
            // queued as one .txt file.
            EventResult[] offline = { Client.OneTimePing(), Client.LogEvent("Queued", 7.5) };
            Assert.All(offline, result => Assert.False(result.Success));
            Assert.Equal(2, QueuedFiles().Length);

            Server.Start();
            // The scheduled jobs are expected to pick up the queued files and send them over the
            // channel that matches the protocol.
            Client.ScheduleStart();
            foreach (EventResult result in offline)
            {
                string channel;
                Assert.Equal(result.EUID, (string)Received(result.EUID, out channel)["EUID"]);
                Assert.Equal(expectedChannel, channel);
            }
            // The queue is expected to be emptied once the files are sent, which can come a little
            // after the server has received them.
            WaitUntil(() => QueuedFiles().Length == 0);
            Client.ScheduleStop();
        }

        [Fact]
        public void DeviceProfileRefresh()
        {
            string settingsPath = Path.Combine(KeyFolder, "Settings.xml");
            // A profile saved two hours ago is expected to be replaced by the scheduled job with
            // values read from WMI.
            SaveProfile(settingsPath, "Old Maker", DateTime.UtcNow.AddHours(-2));
            Server.Start();
            Connect();

            Client.ScheduleStart();
            WaitUntil(() => FileHelper.GetDeviceProfileFromFile(settingsPath)?.Device.Manufacturer == Manufacturer);

            // A profile saved five minutes ago is expected to be kept by RefreshDeviceProfile, so
            // "Fresh Maker" survives.
            SaveProfile(settingsPath, "Fresh Maker", DateTime.UtcNow.AddMinutes(-5));
            MessageHelper.RefreshDeviceProfile(DataFolder, Server.ApiKey);
            Assert.Equal("Fresh Maker", FileHelper.GetDeviceProfileFromFile(settingsPath).Device.Manufacturer);
        }

        private static void SaveProfile(string path, string manufacturer, DateTime saved)
        {
            FileHelper.SaveSettings(new Profile
            {
                lastSavedDateTime = saved.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                Device = new DeviceProfile { Manufacturer = manufacturer, OsProfile = new OsProfile() }
            }, path);
        }

        [Fact]
        public void ShutdownPolicy()
        {
            // The server answers the endpoint request with the active shutdown code.
            Server.ShutdownCode = ((int)ServicePolicyCode.ShutdownActive).ToString();
            // The value is in days: 8.0 / 86400 days is 8 seconds.
            Server.ShutdownDays = 8.0 / 86400;
            Server.Start();
            Connect();

            // Each call is expected both to return the exception in its result and to raise it
            // through ExceptionEvent.
            Assert.IsType<ServiceDisabledException>(Client.OneTimePing().Exception);
            Assert.IsType<ServiceDisabledException>(WaitRaised());
            Assert.IsType<ServiceDisabledException>(Client.Heartbeat().Exception);
            Assert.IsType<ServiceDisabledException>(WaitRaised());
            // Only one endpoint request is expected, so the heartbeat relies on the policy kept
            // from the ping and does not ask the server again.
            Assert.Equal(1, Server.EndpointRequests);

            Client.ScheduleStart();
            // From the scheduled job, the raised exception is expected to wrap the
            // ServiceDisabledException.
            Assert.IsType<ServiceDisabledException>(WaitRaised().InnerException);
            Client.ScheduleStop();

            Server.ShutdownCode = null;
            // With the code cleared, the test waits until the saved policy file "<ApiKey>.policy"
            // has expired, and the next heartbeat is expected to succeed.
            SleepUntil(FileHelper.ReadJsonFile<Common.Dto.ShutdownPolicy>(Path.Combine(DataFolder, Server.ApiKey + ".policy")).ExpiresUtc);
            Assert.True(Client.Heartbeat().Success);
        }

        [Fact]
        public void ProxyAskingForAuthentication()
        {
            TcpListener proxy = StartProxyAskingForAuthentication();
            var configuration = Configuration();
            // The client's proxy is the local listener, which answers every request with 407.
            configuration.UserProxy = new ProxySettings { Proxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port) };
            configuration.WebSvcEndPoint = NotLoopbackUrl;
            Connect(configuration);
            // Connect has already added one handler, so each exception now lands twice in Raised,
            // which is why WaitRaised is called twice below.
            Client.ExceptionEvent += (sender, e) => Raised.Add(e.Exception);

            Assert.IsType<ProxySettingException>(Client.OneTimePing().Exception);
            Assert.IsType<ProxySettingException>(WaitRaised());
            Assert.IsType<ProxySettingException>(WaitRaised());
            // The refused ping is expected to stay queued as a single file.
            Assert.Single(QueuedFiles());
            // Stopping the listener ends the proxy's accept loop.
            proxy.Stop();
        }

        [Fact]
        public void DdvHardwareEvents()
        {
            string xmlFile = Path.Combine(DataFolder, "ddv.xml");
            File.WriteAllText(xmlFile, "<Ddv><Alert code=\"17\">Fan</Alert></Ddv>");
            Server.Start();
            Connect();

            EventResult alert = Client.LogEventDdvAlert(xmlFile);

            JObject received = Received(alert.EUID);
            Assert.Equal("DdvAlert", (string)received["ET"]);
            // EV is expected to be the Base64 of the gzip-compressed file content, so
            // decompressing it must give back the XML unchanged.
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)received["EV"])), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                Assert.Equal(File.ReadAllText(xmlFile), reader.ReadToEnd());
            }
            // A file that does not exist is expected to give a failed result with this message,
            // not an exception.
            EventResult missing = Client.LogEventDdvSummary(Path.Combine(DataFolder, "missing.xml"));
            Assert.False(missing.Success);
            Assert.Equal("file content is null", missing.Message);
        }

        [Fact]
        public void Logging()
        {
            Server.Start();
            var configuration = Configuration();
            configuration.SDKLogConfig = new SDKLogConfiguration { LogLevel = SDKLogLevel.Information };
            // At the Information level, the sent event is expected to be written to the log with
            // its EUID.
            string sent = Connect(configuration).OneTimePing().EUID;
            Client.Dispose();
            configuration.SDKLogConfig.LogLevel = SDKLogLevel.Error;
            // A second client at the Error level is expected to log nothing about its ping.
            string notLogged = Connect(configuration).OneTimePing().EUID;
            Client.Dispose();

            // Both clients are expected to write to one log file in the Logs folder.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(DataFolder, "Logs")).Single());
            Assert.Contains("EUID=" + sent + "] Event sent", log);
            Assert.DoesNotContain(notLogged, log);

            // The folder lies under the user's profile, so the error message below is expected to
            // mask that part of the path.
            string homeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mc-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                Connect(Configuration(homeFolder));
                // The folder is replaced by a file while the client is connected, so the next ping
                // is expected to fail on its folder path.
                Directory.Delete(homeFolder, true);
                File.WriteAllText(homeFolder, "no longer a folder");

                Exception exception = Client.OneTimePing().Exception;
                Assert.IsType<FolderPathException>(exception);
                // The expected message hides the user name and shows "<home>" in place of the
                // profile path.
                Assert.DoesNotContain(Environment.UserName, exception.Message);
                Assert.Contains("<home>", exception.Message);
            }
            finally
            {
                // File.Delete raises no error when the file is already gone.
                File.Delete(homeFolder);
            }
        }

        [Fact]
        public void SignedEndpointRequestWithWrongSecretKey()
        {
            Server.Start();
            var configuration = Configuration();
            // A wrong secret key is expected to make the server reject the signed endpoint
            // request, so the ping fails with a WebException after one request and stays queued.
            configuration.SecretKey = "wrong-secret-key";
            Connect(configuration);

            EventResult result = Client.OneTimePing();

            Assert.False(result.Success);
            Assert.IsType<WebException>(result.Exception);
            Assert.Equal(1, Server.EndpointRequests);
            Assert.Single(QueuedFiles());
        }
    }
}
