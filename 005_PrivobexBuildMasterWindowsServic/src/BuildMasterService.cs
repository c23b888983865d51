/*
 * Hosts the BuildMaster service under the generic host: ExecuteAsync runs the startup sequence,
 * waits until the host cancels the stopping token, then tears everything down. Startup initializes
 * shared configuration and waits on the database. It then sets up diagnostics, extension paths,
 * SDK and proxy settings, and creates the task runner manager, which it hands to the static
 * messenger server. The manager field is the only state that startup and shutdown share. Order
 * matters: the messenger server needs the manager, and the runners start only after the clock
 * check and the cleanup.
 */
using System;
using System.Threading;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.PlanExecuter;
using Privobex.Diagnostics;

#pragma warning disable PRIVOBEX5001

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class BuildMasterService : Microsoft.Extensions.Hosting.BackgroundService
    {
        private const string DefaultServiceName = "INEDOBMSVC";
        /// <summary>
        /// Null until OnStartAsync creates it, and set back to null by OnStop after disposal.
        /// </summary>
        private BuildMasterTaskRunnerManager? manager = null;
        private readonly System.Net.Http.IHttpClientFactory httpClientFactory;

        public BuildMasterService(System.Net.Http.IHttpClientFactory httpClientFactory)
        {
            this.httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Falls back to DefaultServiceName when reading the configured name throws, so callers
        /// always get a name.
        /// </summary>
        public static string Name => GetServiceName();
        public static string FriendlyName => "BuildMaster Service";
        public static string Description => "The BuildMaster service.";

        protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource();

            await this.OnStartAsync(stoppingToken);
            
            // Completes the wait when the host cancels the token; if the token is already
            // cancelled, Register runs the callback at once, so the await does not hang.
            using (stoppingToken.Register(() => tcs.SetResult()))
            {
                await tcs.Task.ConfigureAwait(false);
            }
            
            this.OnStop();
            // The token is always cancelled here, since only its callback completes the wait, so
            // this always throws and the task ends as cancelled after teardown.
            stoppingToken.ThrowIfCancellationRequested();
        }

        private async System.Threading.Tasks.Task OnStartAsync(System.Threading.CancellationToken cancellationToken)
        {
            SharedConfig.Initialize(false);

            await DatabaseMan.CheckConnectionWithRetryAsync(cancellationToken);
            // Polls once a second until the flag clears; cancelling the token makes Task.Delay
            // throw, which aborts startup.
            while (DatabaseMan.DatabaseUninclused)
            {
                await System.Threading.Tasks.Task.Delay(1000, cancellationToken);
            }

            if (BuildMasterConfig.Diagnostics.IsLoupeEnabled())
                Loupe.Enable(nameof(BuildMaster), "Service", typeof(BuildMasterService).Assembly.GetName().Version!, BuildMasterConfig.Diagnostics.IsLoupeEnabled);

            Privobex.BuildMaster.Extensibility.ExtensionsManager.SetEnvironmentConfiguration(
                extensionsPath: BuildMasterConfig.Extensions.ExtensionsPath,
                commonCachePath: BuildMasterConfig.Extensions.CommonCachePath,
                builtInExtensionsPath: BuildMasterConfig.Extensions.BuiltInExtensionsPath);

            // RunTaskRunner goes through the messenger server's static instance, which is only set
            // by the messenger initialization below; calls made before that throw
            // InvalidOperationException.
            API.SetRunExecuterDelegate(BuildMasterServiceMessengerServer.RunTaskRunner);

            BuildMasterSdkConfig.Initialize(httpClientFactory);

            BuildMasterConfig.Proxy.ConfigureProxy();

            this.manager = BuildMasterTaskRunnerManager.Create();

            GlobalBuildMasterPlanValidator.Initialize();

            await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(manager);

            Logger.Debug("Checking for server and database time difference...");
            // Throws if the clocks differ by more than three minutes, so startup stops before the
            // execution cleanup and before any runner starts.
            VerifyServerDatabaseTimeDifference();

            // Only outside of high availability mode, since other nodes may still have live executions.
            if (!BuildMasterConfig.Service.HighAvailabilityMode)
            {
                DB.Executions_ServiceStartCleanup();

                // A shutdown preparation mode that was automatically enabled is switched off again on start up.
                if (BuildMasterConfig.Service.ShutdownPreparationAutoDisable)
                {
                    BuildMasterConfig.Service.ShutdownPreparationEnabled = false;
                    BuildMasterConfig.Service.ShutdownPreparationAutoDisable = false;
                }
            }

            manager.Start();
        }

        private void OnStop()
        {
            // The null-conditional covers a stop after startup failed before the manager was
            // created.
            this.manager?.Dispose();
            this.manager = null;

            Logger.ClearMessengers();
            Loupe.Shutdown();
        }

        private static string GetServiceName()
        {
            try
            {
                return BuildMasterConfig.Service.Name;
            }
            catch
            {
                return DefaultServiceName;
            }
        }

        private static void VerifyServerDatabaseTimeDifference()
        {
            var dbTime = DB.BuildMaster_GetCurrentDateTime().Value;
            var serverTime = DateTime.UtcNow;
            // Duration makes the difference absolute: a server time of 10:00 and a database time
            // of 10:04 give -4 minutes, duration 4, which throws; exactly 3 minutes passes.
            if (serverTime.Subtract(dbTime).Duration() > TimeSpan.FromMinutes(3))
            {
                // worded as to not imply that we know which one is wrong since we only know they differ
                throw new InvalidOperationException(
                    "The current time in the database differs by more than 3 minutes when compared to the BuildMaster server time, " +
                    "which could result in errors when creating and scheduling builds. Please adjust the clocks on each server so their " +
                    "current times are within 3 minutes. " +
                    $"The server time was: {serverTime}; the database time was: {dbTime}");
            }
        }
    }
}
