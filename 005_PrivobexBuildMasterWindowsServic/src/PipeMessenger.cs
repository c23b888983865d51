/*
 * Forwards each log message to the service's pipe server as a ServiceLogMessage, but only while
 * KeepAlive has been called within the last minute.
 */
using System;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Messaging;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class PipeMessenger : IMessenger
    {
        private static readonly TimeSpan KeepAlivePeriod = new TimeSpan(0, 1, 0);
        private static DateTime lastKeepAliveTime;

        public static void KeepAlive()
        {
            lastKeepAliveTime = DateTime.UtcNow;
        }

        void IMessenger.Initialize() { }

        void IMessenger.Message(IMessage message)
        {
            // Until the first KeepAlive call, lastKeepAliveTime holds DateTime's default value, so
            // every message is dropped.
            if (message == null || DateTime.UtcNow - lastKeepAliveTime >= KeepAlivePeriod)
                return;

            BuildMasterServiceMessengerServer.SendMessage(
                new ServiceLogMessage(message.Level, message.Message)
            );
        }

        void IMessenger.Terminate() { }
    }
}
