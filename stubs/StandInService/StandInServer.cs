// Stand-in for the endpoint web service and the Event Hub (over HTTP and AMQP) that the telemetry library talks to.
// Tests can run it in-process: set the properties, Start(), read Received / EndpointRequests, Dispose().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Amqp.Framing;
using Amqp.Listener;
using Amqp.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInService
{
    public class ReceivedEvent
    {
        public ReceivedEvent(string channel, string json) { Channel = channel; Json = json; }

        public string Channel { get; }   // "HTTP", "HTTP-BATCH" or "AMQP"
        public string Json { get; }
    }

    public class StandInServer : IDisposable
    {
        private const string KeyName = "StandInSendKey";
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly byte[] tokenKey = new byte[32];
        private readonly object writeLock = new object();
        private HttpListener http;
        private ContainerHost amqp;
        private int endpointRequests;

        public StandInServer() { using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(tokenKey); }

        public string HttpUrl { get; set; } = "http://127.0.0.1:5000/";
        public string ApiPath { get; set; } = "api/endpoint";
        public int AmqpPort { get; set; } = 5672;
        public string ApiKey { get; set; } = "stand-in-api-key";
        public string SecretKey { get; set; } = "stand-in-secret-key";
        public string Protocol { get; set; } = "HTTPS";   // or "AMQP": the first protocol of the endpoint's ProtocolOrder
        public string EventHubName { get; set; } = "telemetry";
        public double TokenMinutes { get; set; } = 60;
        public string ShutdownCode { get; set; }          // null: no shutdown; else the endpoint answers 403
        public double ShutdownDays { get; set; }
        public string ShutdownMessage { get; set; } = "Service shut down by the stand-in.";
        public string EventsFile { get; set; }

        public int EndpointRequests { get { return endpointRequests; } }   // every POST to ApiPath, answered or refused
        public ConcurrentQueue<ReceivedEvent> Received { get; } = new ConcurrentQueue<ReceivedEvent>();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            if (!HttpUrl.EndsWith("/")) HttpUrl += "/";
            http = new HttpListener();
            http.Prefixes.Add(HttpUrl);
            http.Start();
            new Thread(Listen) { IsBackground = true }.Start(http);

            amqp = new ContainerHost(new Amqp.Address("127.0.0.1", AmqpPort, null, null, "/", "amqp"));
            amqp.RegisterLinkProcessor(new LinkProcessor { Server = this });
            amqp.Open();
        }

        public void Stop()
        {
            if (http != null) http.Close();
            if (amqp != null) amqp.Close();
            http = null;
            amqp = null;
        }

        public void Dispose() { Stop(); }

        private void Listen(object listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = ((HttpListener)listener).GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(c => Handle((HttpListenerContext)c), context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            string body = "";
            try
            {
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
                string basePath = new Uri(HttpUrl).AbsolutePath;
                string path = request.Url.AbsolutePath;
                path = path.StartsWith(basePath) ? path.Substring(basePath.Length) : path.TrimStart('/');
                Match m = Regex.Match(path, "^([^/]+)/publishers/([^/]+)/messages/?$");
                if (request.HttpMethod != "POST") status = 405;
                else if (path.Trim('/').Equals(ApiPath.Trim('/'), StringComparison.OrdinalIgnoreCase)) status = Endpoint(request, text, out body);
                else if (m.Success) status = EventsOverHttp(request, text, Uri.UnescapeDataString(m.Groups[1].Value), Uri.UnescapeDataString(m.Groups[2].Value));
                else status = 404;
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private int Endpoint(HttpListenerRequest request, string text, out string body)
        {
            Interlocked.Increment(ref endpointRequests);
            body = "";
            JObject query = JObject.Parse(text);
            string serial = (string)query["SerialNumber"];
            string hmac = Hmac(Encoding.UTF8.GetBytes(SecretKey ?? ""),
                "Entropy=" + (string)query["Entropy"] + "&SerialNumber=" + serial + "&GeoID=" + (string)query["GeoID"]);
            if (request.Headers["PlatinumAuthorizationKey"] != ApiKey || request.Headers["PlatinumHmac"] != hmac) return 401;

            if (ShutdownCode != null)
            {
                body = new JObject
                {
                    ["ServiceStatusCode"] = ShutdownCode,
                    ["ServiceStatusMessage"] = ShutdownMessage,
                    ["ShutdownDurationInDays"] = ShutdownDays
                }.ToString(Formatting.None);
                return 403;
            }

            bool amqpFirst = string.Equals(Protocol, "AMQP", StringComparison.OrdinalIgnoreCase);
            string ns = amqpFirst ? "sb://127.0.0.1:" + AmqpPort + "/" : HttpUrl;
            DateTime created = DateTime.UtcNow;
            DateTime expires = created.AddMinutes(TokenMinutes);
            body = new JArray(new JObject
            {
                ["NamespaceUrl"] = ns,
                ["EventHubName"] = EventHubName,
                ["Publisher"] = serial,
                ["Token"] = MakeToken(ns + EventHubName + "/publishers/" + serial, expires),
                ["CreatedUtc"] = created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["ExpiresUtc"] = expires.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
                ["Priority"] = 1,
                ["ProtocolOrder"] = amqpFirst ? "AMQP,HTTPS" : "HTTPS,AMQP"
            }).ToString(Formatting.None);
            return 200;
        }

        private int EventsOverHttp(HttpListenerRequest request, string text, string hub, string publisher)
        {
            if (!IsValidToken(request.Headers["Authorization"], hub, publisher)) return 401;
            if ((request.ContentType ?? "").StartsWith("application/vnd.microsoft.servicebus.json", StringComparison.OrdinalIgnoreCase))
            {
                JArray events = JArray.Parse(text);
                // Only each entry's Body is recorded. Any UserProperties that an Event Hub batch
                // entry can carry are dropped here.
                foreach (JToken e in events) Record("HTTP-BATCH", (string)e["Body"]);
            }
            else Record("HTTP", text);
            return 201;
        }

        private static string Hmac(byte[] key, string text)
        {
            using (var h = new HMACSHA256(key)) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // Like an Event Hub SAS token; the signature is over the url-encoded resource (as it stands after sr=), "\n", the expiry.
        private string MakeToken(string resource, DateTime expires)
        {
            string sr = Uri.EscapeDataString(resource);
            string se = ((long)(expires - Epoch).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            return "SharedAccessSignature sr=" + sr + "&sig=" + Uri.EscapeDataString(Hmac(tokenKey, sr + "\n" + se)) + "&se=" + se + "&skn=" + KeyName;
        }

        // True for a token this server signed, not expired, whose resource ends with {hub}/publishers/{publisher}.
        internal bool IsValidToken(string token, string hub, string publisher)
        {
            const string prefix = "SharedAccessSignature ";
            if (token == null || !token.StartsWith(prefix)) return false;
            var fields = new Dictionary<string, string>();
            foreach (string part in token.Substring(prefix.Length).Split('&'))
            {
                int i = part.IndexOf('=');
                if (i > 0) fields[part.Substring(0, i)] = part.Substring(i + 1);
            }
            string sr, sig, se;
            long expiry;
            if (!fields.TryGetValue("sr", out sr) || !fields.TryGetValue("sig", out sig) || !fields.TryGetValue("se", out se)
                || !long.TryParse(se, out expiry)) return false;
            // The skn key name is never checked, and sr is matched only by its ending, so its host
            // part plays no role. An Event Hub looks up the key named by skn and checks the
            // token's resource against the full entity URI.
            return Uri.UnescapeDataString(sig) == Hmac(tokenKey, sr + "\n" + se)
                && expiry > (long)(DateTime.UtcNow - Epoch).TotalSeconds
                && Uri.UnescapeDataString(sr).EndsWith("/" + hub + "/publishers/" + publisher, StringComparison.OrdinalIgnoreCase);
        }

        internal void Record(string channel, string json)
        {
            Received.Enqueue(new ReceivedEvent(channel, json));
            string line = channel + " " + (json ?? "").Replace("\r", "").Replace("\n", " ");
            lock (writeLock)
            {
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(EventsFile)) File.AppendAllText(EventsFile, line + Environment.NewLine);
            }
        }

        // Accepts a sender link to any "{hub}/publishers/{publisher}" target.
        private class LinkProcessor : ILinkProcessor
        {
            public StandInServer Server;

            public void Process(AttachContext context)
            {
                var target = context.Attach.Target as Target;
                Match m = Regex.Match(target == null ? "" : target.Address ?? "", "^([^/]+)/publishers/([^/]+)$");
                if (context.Attach.Role || !m.Success)
                    context.Complete(new Error(Amqp.ErrorCode.NotFound) { Description = "Only senders to {hub}/publishers/{publisher}." });
                else
                    context.Complete(new TargetLinkEndpoint(new Publisher { Server = Server, Hub = m.Groups[1].Value, Name = m.Groups[2].Value }, context.Link), 100);
            }
        }

        // The SAS token travels in each message as the message annotation "x-opt-sas-token"
        // (as the Microsoft.ServiceBus stand-in sends it); a message without a valid one is rejected.
        private class Publisher : IMessageProcessor
        {
            public StandInServer Server;
            public string Hub;
            public string Name;

            public int Credit { get { return 100; } }

            public void Process(MessageContext context)
            {
                object token = null;
                if (context.Message.MessageAnnotations != null) context.Message.MessageAnnotations.Map.TryGetValue(new Symbol("x-opt-sas-token"), out token);
                if (!Server.IsValidToken(token as string, Hub, Name))
                {
                    context.Complete(new Error(Amqp.ErrorCode.UnauthorizedAccess) { Description = "Missing, invalid or expired token." });
                    return;
                }
                var bytes = context.Message.Body as byte[];
                Server.Record("AMQP", bytes != null ? Encoding.UTF8.GetString(bytes) : Convert.ToString(context.Message.Body));
                context.Complete();
            }
        }
    }
}
