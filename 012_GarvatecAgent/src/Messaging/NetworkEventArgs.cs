using System;

namespace Garvatec.Messaging
{
    public class NetworkEventArgs : EventArgs
    {
        public NetworkEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
