/*
 * Holds one received server stream event (name, data, id and receipt time). It is wrapped in
 * EventArgs whose constructor rejects null, so handlers can read Notification without a null
 * check.
 */
using System;

namespace LordaFen.Bridge
{
    public sealed class ServerStreamEventNotification
    {
        public string EventName { get; set; }

        public string Data { get; set; }

        public string EventId { get; set; }

        public DateTimeOffset ReceivedAt { get; set; }
    }

    public sealed class ServerStreamEventNotificationEventArgs : EventArgs
    {
        public ServerStreamEventNotificationEventArgs(ServerStreamEventNotification notification)
        {
            Notification = notification ?? throw new ArgumentNullException(StringTable.bgg(-533182672));
        }

        public ServerStreamEventNotification Notification { get; }
    }
}
