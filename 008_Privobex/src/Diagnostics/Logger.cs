/*
 * Fans log messages out to a static set of messengers. Adding and clearing replace the whole array
 * under a lock, while Log reads the array without locking, so a message in flight goes to
 * whichever array it saw. Messengers are initialized when added and terminated when cleared. A
 * messenger that throws while handling a message is skipped for that message only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// Sends log messages to every messenger added with <see cref="TryAddMessenger{TMessenger}"/>.
    /// </summary>
    public static class Logger
    {
        private static readonly object syncLock = new object();
        /// <summary>
        /// The array is replaced, never changed in place, so a Log call that is iterating the old
        /// array is not disturbed by an add or a clear.
        /// </summary>
        private static IMessenger[] messengers = Array.Empty<IMessenger>();

        public static bool TryAddMessenger<TMessenger>() where TMessenger : IMessenger, new()
        {
            lock (syncLock)
            {
                // The add is refused when any present messenger is a TMessenger, including a
                // derived type. Calling this twice for the same type adds one messenger, and the
                // second call returns false.
                if (messengers.Any(m => m is TMessenger))
                    return false;

                var messenger = new TMessenger();
                // Initialize runs inside the lock and before the messenger is published, so no
                // message reaches a messenger that has not been initialized.
                messenger.Initialize();
                messengers = messengers.Append(messenger).ToArray();
                return true;
            }
        }
        public static void ClearMessengers()
        {
            IMessenger[] old;
            lock (syncLock)
            {
                old = messengers;
                messengers = Array.Empty<IMessenger>();
            }

            // Terminate runs outside the lock on the swapped-out array, so a slow terminate does
            // not block concurrent adds.
            foreach (var messenger in old)
                messenger.Terminate();
        }

        public static void Log(MessageLevel level, string message, string category, string details = null, Exception exception = null)
        {
            Log(new Entry(level, message, category, details, exception));
        }
        public static void Log(IMessage message)
        {
            if (message == null)
                return;

            foreach (var messenger in messengers)
            {
                try
                {
                    messenger.Message(message);
                }
                catch
                {
                    // a failing messenger must not break the code that logs
                }
            }
        }
        /// <summary>
        /// Logs a message, taking the category (and details where the message has none) from the template.
        /// </summary>
        public static void Log(IMessage message, IMessage template)
        {
            if (message == null || template == null)
            {
                Log(message);
                return;
            }

            // Example: a message with a null category and details "x", logged against a template
            // with category "Db", is logged with category "Db" and details "x".
            Log(new Entry(message.Level, message.Message, message.Category ?? template.Category, message.Details ?? template.Details, message.Exception ?? template.Exception));
        }
        public static IMessage CreateTemplate(string category) => new Entry(MessageLevel.Debug, null, category, null, null);

        public static void Debug(string message) => Log(MessageLevel.Debug, message, null);
        public static void Warning(string message) => Log(MessageLevel.Warning, message, null);
        public static void Error(string message) => Log(MessageLevel.Error, message, null);

        private sealed class Entry : IMessage
        {
            public Entry(MessageLevel level, string message, string category, string details, Exception exception)
            {
                this.Level = level;
                this.Message = message;
                this.Category = category;
                this.Details = details;
                this.Exception = exception;
            }

            public MessageLevel Level { get; }
            public string Message { get; }
            public string Category { get; }
            public string Details { get; }
            public Exception Exception { get; }
        }
    }
}
