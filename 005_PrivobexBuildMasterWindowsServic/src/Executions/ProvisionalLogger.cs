/*
 * Collects log messages in memory and summarizes them. Every access locks the message list, so
 * logging and reading can happen concurrently.
 */
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ProvisionalLogger : ILogSink
    {
        private readonly List<IMessage> messages = [];

        public bool Error
        {
            get
            {
                // True when any message is at Error level or above.
                lock (this.messages)
                    return this.messages.Any(m => m.Level >= MessageLevel.Error);
            }
        }

        public IEnumerable<IMessage> Messages
        {
            get
            {
                // Returns a copy so callers can enumerate it while logging continues.
                lock (this.messages)
                    return this.messages.ToArray();
            }
        }

        public string StatusCode
        {
            get
            {
                lock (this.messages)
                {
                    if (this.messages.Count == 0)
                        return "S";

                    // Example: Information plus Warning gives "W"; only Warning and Error as the
                    // highest level map to "W" and "E", and any other highest level gives "S".
                    return this.messages.Max(m => m.Level) switch
                    {
                        MessageLevel.Warning => "W",
                        MessageLevel.Error => "E",
                        _ => "S"
                    };
                }
            }
        }

        public void Log(IMessage message)
        {
            lock (this.messages)
                this.messages.Add(message);
        }
    }
}
