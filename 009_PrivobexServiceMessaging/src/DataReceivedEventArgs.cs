/*
 * Carries one received message's id and payload from a client's read loop to event handlers.
 */
using System;

namespace Privobex.ServiceMessaging
{
    internal sealed class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(Guid id, byte[] data)
        {
            this.Id = id;
            this.Data = data;
        }

        public Guid Id { get; }
        public byte[] Data { get; }
    }
}
