/*
 * Runs on a timer to pull the full infrastructure list from a remote server named by a configured
 * secure resource and to queue a local "Import Infrastructure" execution when it differs from this
 * instance. Each pass goes through config checks, resolves the resource to a server URL and token,
 * calls the remote API, compares its model with the local one, and serializes the remote model
 * into an import execution before prompting the dispatcher. Every failure logs an error and ends
 * the pass rather than throwing.
 */
using System.ComponentModel;
using System.Net.Http;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Infrastructure Sync")]
    [Description("Synchronizes infrastructure with another instance of BuildMaster or Otter.")]
    internal sealed class InfrastructureSyncRunner : TaskRunner
    {
        /// <summary>
        /// The configured Frequency fills the seconds slot of the TimeSpan, so a value of 300 gives
        /// a five-minute interval.
        /// </summary>
        public override TimeSpan TimedInterval => new(0, 0, BuildMasterConfig.InfrastructureSync.Frequency);

        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            // Checked before the try block and logged at information level, unlike the silent
            // returns for a disabled sync or an unresolved resource below.
            if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
            {
                LogSink.LogInformation(this, "Skipping task because Shutdown Preparation mode is currently enabled.");
                return;
            }

            try
            {
                if (!BuildMasterConfig.InfrastructureSync.Enabled)
                {
                    return;
                }

                var resource = SecureResource.TryCreate(default(SecureResourceType), BuildMasterConfig.InfrastructureSync.SecureResourceName!, ResourceResolutionContext.None);
                if (resource == null)
                {
                    return;
                }

                string sourceUrl;
                TokenCredentials tokenCredentials;

                // Only these two resource types are accepted; a credential of any type other than
                // TokenCredentials makes the cast throw, which the outer catch logs.
                if (resource is BuildMasterSecureResource bmResource)
                {
                    sourceUrl = bmResource.ServerUrl;
                    tokenCredentials = (TokenCredentials)bmResource.GetCredentials(CredentialResolutionContext.None);
                }
                else if (resource is OtterSecureResource otterResource)
                {
                    sourceUrl = otterResource.ServerUrl;
                    tokenCredentials = (TokenCredentials)otterResource.GetCredentials(CredentialResolutionContext.None);
                }
                else
                {
                    this.LogError("Invalid resource type specified for infrastructure sync.");
                    return;
                }

                if (string.IsNullOrEmpty(sourceUrl))
                {
                    this.LogError("Invalid ServerUrl specified.");
                    return;
                }

                if (tokenCredentials == null)
                {
                    this.LogError("A Token/API Key Secure Resource is required.");
                    return;
                }

                if (!sourceUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    sourceUrl = "http://" + sourceUrl;
                }

                if (!sourceUrl.EndsWith("/"))
                {
                    sourceUrl += "/";
                }

                sourceUrl += "api/infrastructure/all/list";

                this.LogDebug($"Querying {sourceUrl} for infrastructure changes...");

                var httpClient = SDK.CreateHttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, sourceUrl);
                // The token is passed through AH.Unprotect before being sent in the X-ApiKey
                // header.
                request.Headers.Add("X-ApiKey", AH.Unprotect(tokenCredentials.Token));

                using var response = await httpClient.SendAsync(request).ConfigureAwait(false);

                AllInfrastructureJsonModel sourceInfrastructure;

                // A non-success status logs the status and the whole response body, then ends the
                // pass without touching local state.
                if (response.IsSuccessStatusCode)
                {
                    using var jsonReader = new JsonTextReader(new StreamReader(await response.Content.ReadAsStreamAsync().ConfigureAwait(false), PrivobexLib.UTF8Encoding));
                    try
                    {
                        // Malformed JSON is logged together with the request URL so the failing
                        // source can be identified.
                        sourceInfrastructure = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(jsonReader)!;
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"Response body from \"{sourceUrl}\" could not be loaded as JSON.", ex);
                        return;
                    }
                }
                else
                {
                    this.LogError($"Server responsed with {response.StatusCode}: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}");
                    return;
                }

                var instanceInfrastructure = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());

                // Hash codes are compared first, and && skips the full Equals check whenever they
                // differ, so a change in either model moves on to the import.
                if (instanceInfrastructure.GetHashCode() == sourceInfrastructure.GetHashCode() && instanceInfrastructure.Equals(sourceInfrastructure))
                {
                    this.LogDebug("Infrastructure has not changed; nothing to do.");
                    return;
                }

                byte[] jsonData;
                using (var memory = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the writer is disposed, and
                    // that disposal flushes the small 16-character buffer before ToArray copies
                    // the bytes.
                    using (var writer = new StreamWriter(memory, PrivobexLib.UTF8Encoding, 16, leaveOpen: true))
                    using (var jsonWriter = new JsonTextWriter(writer))
                    {
                        new JsonSerializer().Serialize(jsonWriter, sourceInfrastructure);
                    }
                    jsonData = memory.ToArray();
                }

                // The remote model, not the local one, becomes the import payload, and DryRun
                // comes from config so a sync can be rehearsed.
                var importExecution = new ImportInfrastructureExecution
                {
                    DryRun = BuildMasterConfig.InfrastructureSync.DryRun,
                    IncludeVariables = true,
                    Mirror = true,
                    InfrastructureJson = jsonData
                };

                this.LogDebug("Starting \"Import Infrastructure\" execution...");

                // If no execution ID comes back, .Value throws, and the outer catch logs it
                // instead of the execution being started.
                int executionId = DB.Executions_CreateManualExecution("Import Infrastructure", Persistence.SerializeToPersistedObjectXml(importExecution))!.Value;

                this.LogDebug($"Execution created (ID={executionId}).");
                this.LogDebug("Triggering executer...");
                ExecutionDispatcherRunner.Run();
            }
            catch (Exception ex)
            {
                // Both the message and the full exception text are logged, so a failed pass never
                // escapes the runner.
                this.LogError("Unhandled exception synchronizing infrastructure: " + ex.Message, ex.ToString());
            }
        }
    }
}
