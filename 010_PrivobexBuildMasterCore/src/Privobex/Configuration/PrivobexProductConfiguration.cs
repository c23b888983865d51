using System.Security.Cryptography.X509Certificates;

namespace Privobex.Configuration;

/// <summary>
/// The machine-level settings file that the service and the web application both read.
/// </summary>
public sealed class PrivobexProductConfiguration
{
    /// <summary>SQL Server connection string, from installations before PostgreSQL.</summary>
    public string ConnectionString { get; set; }
    public string PostgresConnectionString { get; set; }
    /// <summary>URLs the integrated web server listens on, for example http://*:8622/.</summary>
    public string[] WebServerUrls { get; set; }
    public PrivobexProductCertificateConfiguration WebServerCertificate { get; set; }
    public bool? EnableRequestLogging { get; set; }
    public string RequestLoggingDirectory { get; set; }
}

/// <summary>
/// The HTTPS certificate of the integrated web server: a certificate in a store (by subject or
/// thumbprint) or a certificate file with its key file and password.
/// </summary>
public sealed class PrivobexProductCertificateConfiguration
{
    public string Subject { get; set; }
    public string Thumbprint { get; set; }
    public StoreLocation Location { get; set; } = StoreLocation.LocalMachine;
    public string Store { get; set; }
    public bool AllowInvalid { get; set; }
    public string CertFile { get; set; }
    public string KeyFile { get; set; }
    public string Password { get; set; }
}
