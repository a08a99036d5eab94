/*
 * Runs the client once from the command line: checks for exactly five arguments, builds the
 * configuration from them with a fixed timeout of 10, gets the client with Decrypt as its
 * decryption callback, prints each exception event and the EventResult of every logging call, then
 * starts the schedule, waits 12 seconds and disposes the client. Returns 1 on a wrong argument
 * count, else 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Torritix.Pla.P1.MessageClient;

namespace Example
{
    /// <summary>
    /// The host application's part: configure the client, log each kind of event, then let the send job run once.
    /// Usage: mono Example.exe WEB_SERVICE_URL API_KEY SECRET_KEY DATA_FOLDER APP_VERSION
    /// </summary>
    internal static class Program
    {
        // The example's own reversible "encryption" of the values it passes as encrypted.
        private static string Encrypt(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        /// <summary>
        /// Reverses Encrypt; text that is not valid Base64 throws a FormatException.
        /// </summary>
        private static string Decrypt(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

        private static int Main(string[] args)
        {
            // Any other count prints the usage and exits with 1 before a client exists.
            if (args.Length != 5)
            {
                Console.WriteLine("Usage: mono Example.exe WEB_SERVICE_URL API_KEY SECRET_KEY DATA_FOLDER APP_VERSION");
                return 1;
            }

            var configuration = new MessageClientConfiguration
            {
                WebSvcEndPoint = args[0],
                ApiKey = args[1],
                SecretKey = args[2],
                FolderPath = args[3],
                ApplicationVersion = args[4],
                Timeout = 10
            };

            QueueMessageClient client = QueueMessageClient.GetInstance(configuration, Decrypt);
            // Subscribed before the calls below, so exception events they raise reach the console.
            client.ExceptionEvent += (sender, e) => Console.WriteLine("ExceptionEvent: " + e.Exception.Message);

            Print("OneTimePing", client.OneTimePing());
            Print("Heartbeat", client.Heartbeat());
            Print("LogEvent(tag)", client.LogEvent("AppStarted"));
            Print("LogEvent(tag, bool)", client.LogEvent("DarkMode", true));
            Print("LogEvent(tag, double)", client.LogEvent("LoadTimeSeconds", 1.25));
            // The client receives the Base64 text, never the plain value; Decrypt is what turns it
            // back.
            Print("LogEvent(tag, encrypted string)", client.LogEvent("UserRegion", Encrypt("EMEA")));
            Print("LogEvent(tag, pairs)", client.LogEvent("Settings", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Theme", Encrypt("Dark")),
                new KeyValuePair<string, string>("Language", Encrypt("en-US"))
            }));

            client.ScheduleStart();
            Thread.Sleep(TimeSpan.FromSeconds(12));
            client.Dispose();
            return 0;
        }

        private static void Print(string call, EventResult result)
        {
            // A result without exception prints an empty Exception part.
            Console.WriteLine($"{call}: Success={result.Success} EUID={result.EUID} Message={result.Message} Exception={result.Exception?.Message}");
        }
    }
}
