namespace Privobex.WindowsServices
{
    /// <summary>
    /// A service that the program hosts: its service name, display name and description, and what it
    /// does when started and stopped.
    /// </summary>
    public abstract class PrivobexService
    {
        public abstract string Name { get; }
        public abstract string FriendlyName { get; }
        public abstract string Description { get; }

        protected abstract void OnStart();
        protected abstract void OnStop();
    }
}
