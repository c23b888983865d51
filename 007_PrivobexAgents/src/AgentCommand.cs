/*
 * Base class for commands sent to an agent. A command writes and reads its own wire form behind a
 * header, runs, and may post data back to the caller while it runs. SerializeInternal and
 * DeserializeInternal handle the header, which is a flag byte plus an optional 16-byte id, then
 * hand an OffsetStream to the derived Serialize or Deserialize. The dispatcher sets Id,
 * PostDataInternal and Connection before it runs the command. PostData reaches the caller only
 * once both Id and PostDataInternal are set.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

namespace Privobex.Agents
{
    internal abstract class AgentCommand
    {
        public Action<Stream>? ProcessData { get; set; }

        /// <summary>
        /// A null id marks a command whose caller expects no reply. The dispatcher tracks, replies
        /// to and cancels only commands that have an id.
        /// </summary>
        internal Guid? Id { get; set; }

        internal Action<byte[]>? PostDataInternal { get; set; }

        internal IClientConnection? Connection { get; set; }

        /// <summary>
        /// Called if the caller has cancelled a command. It is up to the derived class to interpret this notification
        /// and perform the correct action.
        /// </summary>
        public virtual void Cancel()
        {
        }

        public abstract Task ExecuteAsync();

        public virtual Task SubmitDataAsync(byte[] data) => Util.CompletedTask;

        internal void SerializeInternal(Stream stream)
        {
            int commandDataOffset;
            // The header is a flag byte of 1 followed by the id's 16 bytes, making 17 bytes in
            // all. Without an id it is a single 0 byte. Either way, the derived data starts after
            // the header.
            if (this.Id != null)
            {
                stream.WriteByte(1);
                stream.Write(this.Id.Value.ToByteArray(), 0, 16);
                commandDataOffset = 17;
            }
            else
            {
                stream.WriteByte(0);
                commandDataOffset = 1;
            }

            this.Serialize(new OffsetStream(stream, commandDataOffset));
        }
        internal void DeserializeInternal(Stream stream)
        {
            int commandDataOffset;
            try
            {
                // Any flag value other than 1 is read as "no id". Only errors while reading the
                // header become a SerializationError; errors thrown by the derived Deserialize
                // propagate as they are.
                if (stream.ReadByte() == 1)
                {
                    var guid = new byte[16];
                    stream.Read(guid, 0, 16);
                    this.Id = new Guid(guid);
                    commandDataOffset = 17;
                }
                else
                {
                    commandDataOffset = 1;
                }
            }
            catch (Exception ex)
            {
                throw new AgentConnectionException(AgentConnectionError.SerializationError, ex);
            }

            this.Deserialize(new OffsetStream(stream, commandDataOffset));
        }

        protected abstract void Serialize(Stream stream);
        protected abstract void Deserialize(Stream stream);
        protected void PostData(byte[] data)
        {
            // Posted data is dropped silently unless the command has both an id and a sink. Null
            // data is sent as an empty array.
            if (this.Id != null && this.PostDataInternal != null)
                this.PostDataInternal(data ?? new byte[0]);
        }
    }
}
