/*
 * Slim-serializable base type for messages exchanged through the service messenger.
 */
using Privobex.Serialization;

namespace Privobex.ServiceMessaging
{
    [SlimSerializable]
    public abstract class ServiceMessage
    {
    }
}
