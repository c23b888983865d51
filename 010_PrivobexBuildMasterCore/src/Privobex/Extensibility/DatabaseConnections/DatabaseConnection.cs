using Privobex.Serialization;

namespace Privobex.Extensibility.DatabaseConnections
{
    /// <summary>
    /// A database that change scripts run against, reached by its connection string.
    /// </summary>
    public abstract class DatabaseConnection
    {
        [Persistent(Encrypted = true)]
        public string ConnectionString { get; set; }
    }
}
