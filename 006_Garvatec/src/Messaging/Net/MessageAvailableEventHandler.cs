/*
 * Signature of handlers for each log message that arrives.
 */
namespace Garvatec.Messaging.Net
{
    public delegate void MessageAvailableEventHandler(object sender, MessageAvailableEventArgs e);
}
