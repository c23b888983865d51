namespace Privobex.Diagnostics
{
    /// <summary>
    /// A destination for the messages written through <see cref="Logger"/>.
    /// </summary>
    public interface IMessenger
    {
        void Initialize();
        void Message(IMessage message);
        void Terminate();
    }
}
