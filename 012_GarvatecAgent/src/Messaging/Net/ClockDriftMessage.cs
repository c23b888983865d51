/*
 * Carries a session id, clock drift and latency as type code 5. OnWrite emits the id's 16 bytes
 * and then each TimeSpan as its Int64 tick count, and OnRead takes them back in that order, so the
 * body is always 32 bytes.
 */
using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A session's clock drift and latency against the server.
    /// </summary>
    public class ClockDriftMessage : NetworkMessage
    {
        /// <summary>
        /// NetworkMessage.Read uses this parameterless constructor for code 5 before OnRead fills
        /// the fields.
        /// </summary>
        internal ClockDriftMessage() : base(5) { }

        public ClockDriftMessage(Guid id) : this()
        {
            Id = id;
        }

        public Guid Id { get; private set; }
        public TimeSpan ClockDrift { get; set; }
        public TimeSpan Latency { get; set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(Id.ToByteArray());
            writer.Write(ClockDrift.Ticks);
            writer.Write(Latency.Ticks);
        }

        protected override void OnRead(BinaryReader reader)
        {
            Id = new Guid(reader.ReadBytes(16));
            ClockDrift = new TimeSpan(reader.ReadInt64());
            Latency = new TimeSpan(reader.ReadInt64());
        }
    }
}
