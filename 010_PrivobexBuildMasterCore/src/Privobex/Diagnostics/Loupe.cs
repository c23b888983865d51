using System;
using System.Threading;
using Garvatec.Monitor;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// Turns the Garvatec agent's session recording on and off for this process. Enable starts a
    /// session for the product and application; the isEnabled callback is read again every minute
    /// and the session ends once it returns false, or at Shutdown.
    /// </summary>
    public static class Loupe
    {
        private static readonly object s_Lock = new object();
        private static Timer s_CheckTimer;
        private static Func<bool> s_IsEnabled;

        public static bool Enabled => Log.IsSessionStarted;

        public static void Enable(string product, string application, Version version, Func<bool> isEnabled)
        {
            lock (s_Lock)
            {
                if (Log.IsSessionStarted)
                    return;

                s_IsEnabled = isEnabled;
                Log.StartSession(product, application, version);
                s_CheckTimer = new Timer(_ => Check(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
        }

        public static void Shutdown()
        {
            lock (s_Lock)
            {
                s_CheckTimer?.Dispose();
                s_CheckTimer = null;
                s_IsEnabled = null;
                Log.EndSession();
            }
        }

        private static void Check()
        {
            Func<bool> isEnabled = s_IsEnabled;
            if (isEnabled != null && !isEnabled())
                Shutdown();
        }
    }
}
