using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// The web application's start: the ASP.NET Core host on Kestrel, bound to the web server URLs of
    /// <see cref="SharedConfig"/>, with every request sent through <see cref="BuildMasterHttpModule"/>.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves until <paramref name="cancellationToken"/> is cancelled or <see cref="RestartMan"/> restarts the process.
        /// </summary>
        public static async Task RunAsync(string[] args, CancellationToken cancellationToken)
        {
            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(args);
            builder.WebHost.UseUrls([.. SharedConfig.WebServerUrls.Select(b => b.Url)]);
            if (SharedConfig.WebServerUrls.Any(b => b.IsHttps))
                builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = LoadCertificate(SharedConfig.WebServerCertificate)));

            if (SharedConfig.EnableRequestLogging == true)
                builder.Services.AddW3CLogging(o => o.LogDirectory = SharedConfig.GetRequestLoggingDirectory());

            builder.Services.AddPrivobexWeb();

            var app = builder.Build();
            if (SharedConfig.EnableRequestLogging == true)
                app.UseW3CLogging();
            app.UsePrivobexHttpModule<BuildMasterHttpModule>();

            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, RestartMan.RestartToken);
            await ((IHost)app).RunAsync(stop.Token);
        }

        /// <summary>
        /// The certificate of the settings: by subject from a certificate store, or from a file (PEM with its key file, or PFX with its password).
        /// </summary>
        private static X509Certificate2 LoadCertificate(Privobex.Configuration.PrivobexProductCertificateConfiguration config)
        {
            if (!string.IsNullOrWhiteSpace(config?.Subject))
            {
                using var store = new X509Store(AH.NullIf(config.Store, string.Empty) ?? StoreName.My.ToString(), config.Location);
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindBySubjectName, config.Subject, !config.AllowInvalid).FirstOrDefault()
                    ?? throw new InvalidOperationException($"No certificate with the subject \"{config.Subject}\" is in the {config.Location} {config.Store} store.");
            }

            if (!string.IsNullOrWhiteSpace(config?.CertFile))
            {
                return string.IsNullOrWhiteSpace(config.KeyFile)
                    ? X509CertificateLoader.LoadPkcs12FromFile(config.CertFile, config.Password)
                    : X509Certificate2.CreateFromPemFile(config.CertFile, config.KeyFile);
            }

            throw new InvalidOperationException("An https web server URL is configured, but no web server certificate.");
        }
    }
}
