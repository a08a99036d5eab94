/*
 * Carries an event's identity and its creation and send times, plus a source tag.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Torritix.Pla.P1.MessageClient
{
    internal class EventProfile
    {
        internal Guid EventUniqueId { get; set; }
        internal DateTime EventCreatedUtc { get; set; }
        internal DateTime EventSentUtc { get; set; }
        /// <summary>
        /// Built for each instance from the running assembly's file version, giving "SDK-" followed
        /// by that version.
        /// </summary>
        internal readonly string SRC = "SDK-" + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
    }
}
