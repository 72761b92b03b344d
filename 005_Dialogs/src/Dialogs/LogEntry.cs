/*
 * An immutable log record holding an identifier, a message and a MessageLevel, all set once in the
 * constructor and exposed read-only.
 */
using System;

namespace Dialogs
{
    public sealed class LogEntry
    {
        private readonly Guid id;
        private readonly string message;
        private readonly MessageLevel level;

        public LogEntry(Guid id, string message, MessageLevel level)
        {
            this.id = id;
            this.message = message;
            this.level = level;
        }

        public Guid GetEntryId()
        {
            return id;
        }

        public string Message => message;

        public MessageLevel Level => level;
    }
}
