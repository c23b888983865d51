namespace Garvatec.Messaging
{
    public delegate void NetworkEventHandler(object sender, NetworkEventArgs e);
}
