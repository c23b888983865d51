/*
 * Starts the desktop by claiming the single-instance port first; a second launch only passes its
 * arguments on and exits. The first instance reads its settings and starts a local live monitor
 * server when the user's preferences ask for it. It then connects a live sessions client to the
 * configured address and runs the main window until it closes, after which the client and server
 * are shut down.
 */
using System;
using System.Configuration;
using System.Net;
using System.Windows.Forms;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;
using Garvatec.Server.Client;
using Garvatec.Server.Messaging.Net;
using Garvatec.Windows.UI;

namespace Garvatec.Windows
{
    /// <summary>
    /// The Garvatec desktop: one instance per user, showing the live sessions of the live monitor
    /// server, which it runs itself when EnableLiveSessionServer is set. The server's address, ports
    /// and certificate come from the appSettings of Garvatec.exe.config.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            UILiveSessionView mainWindow = null;
            // Runs on the single-instance listener thread, so the window is restored through
            // BeginInvoke; a launch before the window exists or has a handle is ignored.
            NewInstanceHandler newInstance = newArgs =>
            {
                UILiveSessionView window = mainWindow;
                if (window != null && window.IsHandleCreated)
                    window.BeginInvoke(new Action(() => { window.WindowState = FormWindowState.Normal; window.Activate(); }));
            };

            using (SingleInstance instance = SingleInstance.TryStart(Setting("InstancePort", 4522), args, newInstance))
            {
                if (instance == null)
                    return 0; // the running instance has been told

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                UserPreferencesManager preferences = new UserPreferencesManager();
                // Without LiveServerAddress, the server binds to and the client connects to
                // 127.0.0.1.
                string address = ConfigurationManager.AppSettings["LiveServerAddress"] ?? "127.0.0.1";
                bool useSsl = Setting("UseSsl", false);

                LiveMonitorServer server = null;
                if (preferences.Analyst.EnableLiveSessionServer)
                {
                    server = new LiveMonitorServer(new LiveStreamConfiguration
                    {
                        AgentPort = Setting("AgentPort", 4520),
                        ClientPort = Setting("ClientPort", 4521),
                        UseSsl = useSsl,
                        CertificateName = ConfigurationManager.AppSettings["CertificateName"]
                    });
                    server.BoundAddresses = IPAddress.Parse(address);
                    server.Start();
                }

                // The client reads the same ClientPort setting the server listens on, so with
                // defaults both meet on port 4521.
                LiveSessionsClient client = new LiveSessionsClient(
                    new NetworkConnectionOptions { HostName = address, Port = Setting("ClientPort", 4521), UseSsl = useSsl },
                    Guid.NewGuid(), preferences.Data);
                try
                {
                    client.Start();
                    mainWindow = new UILiveSessionView(client);
                    Application.Run(mainWindow);
                }
                finally
                {
                    // The client is closed before the server is disposed; server stays null when
                    // not enabled, which SafeDispose ignores.
                    client.Close();
                    server.SafeDispose();
                }
            }

            return 0;
        }

        private static T Setting<T>(string name, T defaultValue)
        {
            string value = ConfigurationManager.AppSettings[name];
            // A missing or empty setting takes the default; otherwise the text is converted to T,
            // so UseSsl "true" gives true and a non-numeric port throws.
            return string.IsNullOrEmpty(value) ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
