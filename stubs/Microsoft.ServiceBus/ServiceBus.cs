// Stand-in (replacement) for the WindowsAzure.ServiceBus client library, which NuGet does not serve here.
// It keeps only the names and members the telemetry library calls, and does the real work with AMQPNetLite.
// The SAS token travels in every message as the message annotation "x-opt-sas-token"
// (StandInService checks it there and rejects a message whose token is missing, wrong or expired).
using System;
using System.Collections.Generic;
using Amqp;
using Amqp.Framing;
using Amqp.Types;

namespace Microsoft.ServiceBus
{
    public static class ServiceBusConnectionStringBuilder
    {
        public static string CreateUsingSharedAccessSignature(Uri endpoint, string entityPath, string publisher, string sharedAccessSignature)
        {
            return "Endpoint=" + endpoint + ";EntityPath=" + entityPath + ";Publisher=" + publisher + ";SharedAccessSignature=" + sharedAccessSignature;
        }
    }

    public class TokenProvider
    {
        internal string SharedAccessSignature;

        public static TokenProvider CreateSharedAccessSignatureTokenProvider(string sharedAccessSignature)
        {
            return new TokenProvider { SharedAccessSignature = sharedAccessSignature };
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public enum TransportType { Amqp }

    public class MessagingFactorySettings
    {
        public TransportType TransportType { get; set; }
        public TokenProvider TokenProvider { get; set; }
    }

    public class MessagingFactory
    {
        internal Connection Connection;
        internal string Token;

        // address: "sb://host:port/"; the AMQP connection goes to that host and port (5672 when none is given).
        public static MessagingFactory Create(string address, MessagingFactorySettings settings)
        {
            var uri = new Uri(address);
            return new MessagingFactory
            {
                Connection = new Connection(new Address(uri.Host, uri.Port > 0 ? uri.Port : 5672, null, null, "/", "amqp")),
                Token = settings.TokenProvider == null ? null : settings.TokenProvider.SharedAccessSignature
            };
        }

        public EventHubClient CreateEventHubClient(string path)
        {
            return new EventHubClient { Factory = this, Path = path };
        }

        public bool IsClosed { get { return Connection.IsClosed; } }

        public void Close()
        {
            if (!Connection.IsClosed) Connection.Close();
        }
    }

    public class EventHubClient
    {
        internal MessagingFactory Factory;
        internal string Path;
        private bool closed;

        public EventHubSender CreateSender(string publisher)
        {
            return new EventHubSender(Factory, Path + "/publishers/" + publisher, false);
        }

        public bool IsClosed { get { return closed || Factory.IsClosed; } }

        public void Close() { closed = true; }
    }

    public class EventHubSender
    {
        private readonly MessagingFactory factory;
        private readonly bool ownsFactory;
        private readonly Session session;
        private readonly SenderLink link;

        internal EventHubSender(MessagingFactory factory, string target, bool ownsFactory)
        {
            this.factory = factory;
            this.ownsFactory = ownsFactory;
            session = new Session(factory.Connection);
            link = new SenderLink(session, "sender-" + Guid.NewGuid().ToString("N"), target);
        }

        // Reads the text made by ServiceBusConnectionStringBuilder.CreateUsingSharedAccessSignature.
        public static EventHubSender CreateFromConnectionString(string connectionString)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in connectionString.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0) parts[part.Substring(0, i).Trim()] = part.Substring(i + 1);
            }
            var settings = new MessagingFactorySettings
            {
                TransportType = TransportType.Amqp,
                TokenProvider = TokenProvider.CreateSharedAccessSignatureTokenProvider(parts["SharedAccessSignature"])
            };
            var factory = MessagingFactory.Create(parts["Endpoint"], settings);
            return new EventHubSender(factory, parts["EntityPath"] + "/publishers/" + parts["Publisher"], true);
        }

        // Returns once every event is accepted; throws AmqpException (rejected) or TimeoutException otherwise.
        public void SendBatch(IEnumerable<EventData> data)
        {
            // Each event goes out as its own AMQP message and waits up to 30 seconds for
            // acceptance, so a failure partway leaves the earlier events sent. The library's
            // SendBatch sends the whole set as one batch.
            foreach (EventData e in data)
            {
                Message message = e.ToAmqpMessage();
                message.MessageAnnotations = new MessageAnnotations();
                message.MessageAnnotations[new Symbol("x-opt-sas-token")] = factory.Token;
                link.Send(message, TimeSpan.FromSeconds(30));
            }
        }

        public bool IsClosed { get { return link.IsClosed || factory.IsClosed; } }

        public void Close()
        {
            if (!link.IsClosed) link.Close();
            if (!session.IsClosed) session.Close();
            if (ownsFactory) factory.Close();
        }
    }

    public class EventData
    {
        private readonly byte[] body;

        public EventData(byte[] body)
        {
            this.body = body;
            Properties = new Dictionary<string, object>();
        }

        public IDictionary<string, object> Properties { get; private set; }

        // The encoded size of the AMQP message (body and application properties).
        public long SerializedSizeInBytes { get { return ToAmqpMessage().Encode().Length; } }

        internal Message ToAmqpMessage()
        {
            var message = new Message { BodySection = new Data { Binary = body }, ApplicationProperties = new ApplicationProperties() };
            foreach (var p in Properties) message.ApplicationProperties[p.Key] = p.Value;
            return message;
        }
    }
}
