/*
 * Signature of the handler for a finished connection test.
 */
namespace Garvatec.Messaging
{
    public delegate void HubConnectionCanConnectEventHandler(object sender, HubConnectionCanConnectEventArgs e);
}
