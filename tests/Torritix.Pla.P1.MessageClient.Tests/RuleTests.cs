/*
 * Tests the helpers that the client's jobs rest on, calling them directly without a
 * QueueMessageClient. MessageTransformer edits a message as an ordered list of fields, FileHelper
 * keeps the per-key queue under a cap and hands out files oldest first, and MessageHelper sends
 * the queue in batches and puts files back when a send fails. Several tests write queued events
 * and an EventHubProfile.json themselves and then call SendBatchEvents with the fixture's data
 * folder. The last tests check that cached endpoints are reused until they expire, and that built
 * messages pass the minimal schema under a culture whose calendar is not Gregorian.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandInService;
using Torritix.Pla.P1.Common;
using Torritix.Pla.P1.Common.Dto;
using Torritix.Pla.P1.MessageClient.Exceptions;
using Xunit;

namespace Torritix.Pla.P1.MessageClient.Tests
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    public class RuleTests : ClientTestBase
    {
        [Fact]
        public void MessageFieldsAreUpdatedAddedRemovedAndEmbedded()
        {
            // Top-level properties become fields; the nested EV object is expected to be kept as
            // its raw JSON text, and a name that is not present gives null.
            List<JsonFieldItem> fields = MessageTransformer.MessageToFields("{\"A\":\"x\",\"EV\":{\"k\":\"v\"},\"N\":3}");
            Assert.Equal("{\"k\":\"v\"}", MessageTransformer.ValueFromFields(fields, "EV"));
            Assert.Null(MessageTransformer.ValueFromFields(fields, "Missing"));

            // With the fourth argument false the value is written as an escaped JSON string; with
            // it true, as in the EV update, it is embedded as JSON. The fifth argument lets a name
            // that is not present be added, so B is skipped and C is added.
            MessageTransformer.FieldsUpdate(fields, "A", "quote \" and \\ back", false, false);
            MessageTransformer.FieldsUpdate(fields, "B", "only updated, never added", false, false);
            MessageTransformer.FieldsUpdate(fields, "C", "added", false, true);
            MessageTransformer.FieldsUpdate(fields, "EV", "{\"k\":[1,2]}", true, false);
            fields = MessageTransformer.RemoveField(fields, "N");

            JObject message = JObject.Parse(MessageTransformer.FieldsToMessage(fields));
            // The existing fields keep their order, C is appended at the end, and N is gone.
            Assert.Equal(new[] { "A", "EV", "C" }, message.Properties().Select(property => property.Name));
            Assert.Equal("quote \" and \\ back", (string)message["A"]);
            Assert.Equal(2, (int)message["EV"]["k"][1]);

            // Keys from the second object replace same-named keys in the first, even when the type
            // changes from string to object, and new keys are appended.
            Assert.Equal("{\"A\":\"1\",\"B\":{\"c\":3},\"D\":\"4\"}", MessageTransformer.JsonAddUpdate("{\"A\":\"1\",\"B\":\"2\"}", "{\"B\":{\"c\":3},\"D\":\"4\"}"));
            Assert.True(Utility.ValidateJson("{\"A\":1}"));
            Assert.ThrowsAny<JsonException>(() => Utility.ValidateJson("{\"A\":"));
            // A root that is not an object, and text left after the object, are both expected to
            // throw.
            Assert.ThrowsAny<JsonException>(() => MessageTransformer.MessageToFields("[1,2]"));
            Assert.ThrowsAny<JsonException>(() => MessageTransformer.MessageToFields("{} trailing"));
        }

        [Fact]
        public void QueueKeepsAtMostTheCapAndGivesTheOldestFirst()
        {
            for (int i = 0; i < 4; i++)
            {
                // Names run against time, so that only the file times give the order.
                FileHelper.VerifyAndSaveFile(KeyFolder, 3, Path.Combine(KeyFolder, "20260101", "e" + (3 - i) + ".txt"), "{\"EUID\":\"" + i + "\"}");
                // The 20 ms pause makes the file times differ, since only those times give the
                // order.
                Thread.Sleep(20);
            }
            // A file in the "queue" working folder, saved with a larger cap.
            FileHelper.VerifyAndSaveFile(KeyFolder, 10, Path.Combine(KeyFolder, "queue", "20260101", "working.txt"), "{}");

            // With a cap of 3 the oldest event file, e3 with EUID 0, is expected to be dropped;
            // three event files and the working file remain.
            Assert.Equal(4, QueuedFiles().Length);
            // Oldest first by file time, as paths relative to the key folder, with the working
            // folder left out.
            List<string> next = FileHelper.GetNextEventFileDetails(10, KeyFolder);
            Assert.Equal(new[] { "e2.txt", "e1.txt", "e0.txt" }.Select(name => "20260101" + Path.DirectorySeparatorChar + name), next);
            var secure = FileHelper.GetEncryptedMessageFromFile(Path.Combine(KeyFolder, next[0]));
            // e2.txt was written second, so it holds EUID "1".
            Assert.Equal("1", MessageTransformer.ValueFromFields(MessageTransformer.MessageToSecureFields(secure), "EUID"));
            // The files were written moments ago: the test expects them to count with 0 but not
            // with 3600.
            Assert.True(FileHelper.IsMessagesAvailableToSend(KeyFolder, 0));
            Assert.False(FileHelper.IsMessagesAvailableToSend(KeyFolder, 3600));
        }

        [Fact]
        public void FailedBatchPutsItsFilesBack()
        {
            // Nothing listens on that free port, so the AMQP send fails.
            string[] queued = QueueTwoEvents($"sb://127.0.0.1:{StandInServer.FreePort()}/", "AMQP");

            Exception failure = Assert.ThrowsAny<Exception>(() => MessageHelper.SendBatchEvents(Configuration(), DataFolder, 10, new DecryptionHelper(null)));

            // The failure is expected to be marked as offline through the exception's Data entry.
            Assert.Equal(true, failure.Data[SettingHelper.GetOfflineExceptionName()]);
            // Every file is expected back under its original path, and the working folder is
            // removed.
            Assert.Equal(queued, QueuedFiles().OrderBy(file => file));
            Assert.False(Directory.Exists(Path.Combine(KeyFolder, "queue")));
        }

        [Fact]
        public void BatchRefusedByTheProxyIsPutBackAsAProxyFailure()
        {
            // The queued events are sent over HTTPS through a proxy that answers 407.
            string[] queued = QueueTwoEvents(NotLoopbackUrl, "HTTPS");
            TcpListener proxy = StartProxyAskingForAuthentication();
            var configuration = Configuration();
            configuration.UserProxy = new ProxySettings { Proxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port) };

            // The proxy refusal is expected to come out as ProxySettingException, with both files
            // put back.
            Assert.Throws<ProxySettingException>(() => MessageHelper.SendBatchEvents(configuration, DataFolder, 10, new DecryptionHelper(null)));

            Assert.Equal(queued, QueuedFiles().OrderBy(file => file));
            proxy.Stop();
        }

        [Fact]
        public void EventsPastOneBatchAreAllSentAndNoneLeftInTheWorkingFolder()
        {
            // A fixed seed gives the same bytes on every run.
            var random = new Random(10);
            var euids = new List<string>();
            for (int i = 0; i < 5; i++)
            {
                var xml = new byte[40000]; // about 53,000 characters of Base64 each, over 256 KB together
                random.NextBytes(xml);
                string eventJson = new HardwareDdvEvent(HardwareEventType.DdvSummaryDaily, xml).GetEventJson();
                euids.Add((string)JObject.Parse(eventJson)["EUID"]);
                MessageHelper.QueueEvent(eventJson, Server.ApiKey, DataFolder);
            }
            Server.Start();

            // One call is expected to send all five events, even though together they are more
            // than one batch holds.
            MessageHelper.SendBatchEvents(Configuration(), DataFolder, 10, new DecryptionHelper(null));

            // Compared as sorted lists, because the order in which the server receives the events
            // is not checked.
            Assert.Equal(euids.OrderBy(id => id), Server.Received.Select(e => (string)JObject.Parse(e.Json)["EUID"]).OrderBy(id => id));
            Assert.Empty(QueuedFiles());

            // Passes that take no file count against the retry bound: the job ends and the event stays queued.
            MessageHelper.QueueEvent(new SoftwareEvent(SoftwareEventType.HB).GetEventJson(), Server.ApiKey, DataFolder);
            // Run on a separate task so that a job that does not end fails the test after 30
            // seconds instead of hanging it.
            Assert.True(Task.Run(() => MessageHelper.SendBatchEvents(Configuration(), DataFolder, 0, new DecryptionHelper(null))).Wait(TimeSpan.FromSeconds(30)));
            Assert.Single(QueuedFiles());
        }

        private string[] QueueTwoEvents(string namespaceUrl, string protocolOrder)
        {
            MessageHelper.QueueEvent(new SoftwareEvent(SoftwareEventType.HB).GetEventJson(), Server.ApiKey, DataFolder);
            MessageHelper.QueueEvent(new SoftwareEventCounter("Tag").GetEventJson(), Server.ApiKey, DataFolder);
            // An unexpired endpoint profile is written straight into the key folder, so the batch
            // send uses the given namespace and protocol order.
            FileHelper.SaveEndPointDataFile(Path.Combine(KeyFolder, "EventHubProfile.json"), new EndPointInfo
            {
                NamespaceUrl = namespaceUrl,
                EventHubName = "telemetry",
                Publisher = "SN-42",
                Token = "SharedAccessSignature sr=none",
                ExpiresUtc = DateTime.UtcNow.AddHours(1),
                ProtocolOrder = protocolOrder
            });
            // Sorted, so that it can be compared with the files left after a failed send.
            return QueuedFiles().OrderBy(file => file).ToArray();
        }

        [Fact]
        public void CachedEndpointIsReusedUntilItExpires()
        {
            // The value is in minutes: 5.0 / 60 minutes is a 5-second token.
            Server.TokenMinutes = 5.0 / 60;
            Server.Start();
            Connect();

            Assert.True(Client.OneTimePing().Success);
            Assert.True(Client.Heartbeat().Success);
            // The second event is expected to reuse the endpoint cached by the first.
            Assert.Equal(1, Server.EndpointRequests);

            // Wait until the cached endpoint has expired, so the next send has to ask for a new
            // one.
            SleepUntil(FileHelper.GetEndPointInfoFromFile(Path.Combine(KeyFolder, "EventHubProfile.json")).ExpiresUtc);
            Assert.True(Client.Heartbeat().Success);
            Assert.Equal(2, Server.EndpointRequests);
        }

        [Fact]
        public void BuiltMessagesHoldTheMinimalSchema()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The Thai culture's calendar counts Buddhist years, 543 ahead of the Gregorian year,
            // so a timestamp formatted with the current culture would fall far outside the range
            // checked below.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH"); // its calendar counts Buddhist years
            try
            {
                var device = new DeviceProfile
                {
                    SerialNumber = "SN-42", ServiceTag = "TAG-7", Manufacturer = Manufacturer, Model = "T-1000",
                    OsProfile = new OsProfile { GeoId = "244", OsVersion = "10.0", OSSKU = "48", OsLanguage = "en-US", OobeDate = "2020-01-01 00:00:00.000" }
                };
                var application = new ApplicationProfile { ApplicationKey = "key", DeviceApplicationId = Guid.NewGuid(), ApplicationVersion = "2.1.0" };
                string[] events =
                {
                    new SoftwareEvent(SoftwareEventType.OTP).GetEventJson(),
                    new SoftwareEventCounter("Counted").GetEventJson(),
                    new SoftwareMetricEvent("Metric", "1.5", false).GetEventJson(),
                    new SoftwareComplexEvent("Complex", new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("a", "b") }, false).GetEventJson(),
                    new HardwareDdvEvent(HardwareEventType.DdvSummaryDaily, new byte[] { 1, 2 }).GetEventJson()
                };

                foreach (string eventJson in events)
                {
                    // A DecryptionHelper with no callback is used; none of these events carries a
                    // value that has to be decrypted.
                    string message = MessageHelper.BuildMessage(eventJson, device, application, new DecryptionHelper(null));
                    MessageSchema.ValidateMinimalMessageSchema(message);
                    foreach (string stamp in new[] { MessageSchema.EventCreatedUtc, MessageSchema.EventSentUtc })
                    {
                        DateTime time = DateTime.ParseExact((string)JObject.Parse(message)[stamp], "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        // Parsed with the invariant culture, both timestamps are expected to fall
                        // within the last hour.
                        Assert.InRange(time, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow);
                    }
                    // IsComplexEvent is expected not to appear in the built message.
                    Assert.Null(JObject.Parse(message)["IsComplexEvent"]);

                    // Taking GeoId out of a built message is expected to fail the schema check.
                    string incomplete = MessageTransformer.FieldsToMessage(MessageTransformer.RemoveField(MessageTransformer.MessageToFields(message), "GeoId"));
                    Assert.Throws<MessageSchemaException>(() => MessageSchema.ValidateMinimalMessageSchema(incomplete));
                }
                Assert.Throws<MessageSchemaException>(() => MessageSchema.ValidateMinimalMessageSchema("{}"));
            }
            finally
            {
                // The culture is restored in finally, so the tests that run next see the original
                // culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
