// Command line of the stand-in web service and Event Hub: reads the options, starts StandInServer, waits for Enter or Ctrl+C.
using System;
using System.Globalization;
using System.Threading;

namespace StandInService
{
    public static class Program
    {
        private const string Usage = "mono StandInService.exe [--http URL] [--api-path PATH] [--amqp-port N] [--api-key K] [--secret-key S]\n"
            + "  [--protocol HTTPS|AMQP] [--hub NAME] [--token-minutes M] [--shutdown CODE:DAYS] [--events-file PATH]";

        public static int Main(string[] args)
        {
            var server = new StandInServer();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string name = args[i];
                    if (name == "--help" || name == "-h") { Console.WriteLine(Usage); return 0; }
                    if (i + 1 >= args.Length) throw new ArgumentException("No value for " + name);
                    string value = args[++i];
                    switch (name)
                    {
                        case "--http": server.HttpUrl = value; break;
                        case "--api-path": server.ApiPath = value; break;
                        case "--amqp-port": server.AmqpPort = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--api-key": server.ApiKey = value; break;
                        case "--secret-key": server.SecretKey = value; break;
                        case "--protocol": server.Protocol = value.ToUpperInvariant(); break;
                        case "--hub": server.EventHubName = value; break;
                        case "--token-minutes": server.TokenMinutes = double.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--events-file": server.EventsFile = value; break;
                        case "--shutdown":
                            int colon = value.LastIndexOf(':');
                            if (colon <= 0) throw new ArgumentException("--shutdown wants CODE:DAYS");
                            server.ShutdownCode = value.Substring(0, colon);
                            server.ShutdownDays = double.Parse(value.Substring(colon + 1), CultureInfo.InvariantCulture);
                            break;
                        default: throw new ArgumentException("Unknown option " + name);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message + "\n" + Usage);
                return 2;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // Enter stops it; with no console (stdin at end), ReadLine gives null and only Ctrl+C / a kill stops it.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();

            using (server)
            {
                server.Start();
                Console.WriteLine("Web service: POST " + server.HttpUrl + server.ApiPath.TrimStart('/'));
                Console.WriteLine("Event Hub over HTTP: POST " + server.HttpUrl + "{hub}/publishers/{publisher}/messages");
                Console.WriteLine("Event Hub over AMQP: sb://127.0.0.1:" + server.AmqpPort + "/ (hub \"" + server.EventHubName + "\")");
                Console.WriteLine("Press Enter or Ctrl+C to stop.");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
