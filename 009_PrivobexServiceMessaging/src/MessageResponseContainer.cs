/*
 * Carries a reply value and an optional exception across the messenger in binary form. The layout
 * is the SlimBinaryFormatter response, then a flag, then, if the flag is set, the exception's type
 * name and message. Deserialize reads the same layout back and turns any exception into a
 * RemoteMessageException, since only its name and text are sent.
 */
using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.ServiceMessaging
{
    [SlimDeserializeMethod(nameof(Deserialize))]
    internal sealed class MessageResponseContainer : ServiceMessage, ISlimBinarySerializable
    {
        public MessageResponseContainer(object response, Exception exception)
        {
            this.Response = response;
            this.Exception = exception;
        }

        public object Response { get; }
        public Exception Exception { get; }

        private static MessageResponseContainer Deserialize(Stream source)
        {
            var response = SlimBinaryFormatter.Deserialize(source);

            Exception exception = null;

            // The reader leaves source open so the caller can go on reading from it after this
            // message.
            using (var reader = new BinaryReader(source, PrivobexLib.UTF8Encoding, true))
            {
                var hasException = reader.ReadBoolean();
                if (hasException)
                {
                    var typeName = reader.ReadString();
                    var typeMessage = reader.ReadString();
                    exception = new RemoteMessageException(typeName, typeMessage);
                }

                return new MessageResponseContainer(response, exception);
            }
        }

        void ISlimBinarySerializable.Serialize(Stream destination)
        {
            Exception ex = this.Exception;

            // Serializing to an array first keeps a failure from leaving half-written bytes in
            // destination. That failure is then reported as the exception, unless one is already
            // set.
            byte[] responseBytes = null;
            try
            {
                responseBytes = SlimBinaryFormatter.SerializeToByteArray(this.Response);
            }
            catch (Exception serializeEx)
            {
                if (ex == null)
                    ex = serializeEx;
            }

            if (responseBytes != null)
            {
                destination.Write(responseBytes, 0, responseBytes.Length);
            }
            else
            {
                // A null response is written so the reader still finds a response value before the
                // flag.
                SlimBinaryFormatter.Serialize(null, destination);
            }

            using (var writer = new BinaryWriter(destination, PrivobexLib.UTF8Encoding, true))
            {
                if (ex != null)
                {
                    writer.Write(true);
                    writer.Write(ex.GetType().FullName);
                    writer.Write(ex.Message ?? string.Empty);
                }
                else
                {
                    writer.Write(false);
                }
            }
        }
    }
}
