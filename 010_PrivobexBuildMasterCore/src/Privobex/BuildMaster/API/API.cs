using System;

namespace Privobex.BuildMaster
{
    /// <summary>The server's own calls that the core makes; the service hands it how a task runner is run.</summary>
    public static partial class API
    {
        private static Action<string, object> runExecuter;

        public static void SetRunExecuterDelegate(Action<string, object> runExecuter) => API.runExecuter = runExecuter;

        /// <summary>Runs the named task runner once in the service; throws until the service has set how.</summary>
        public static void RunExecuter(string name, object arguments = null)
        {
            var run = runExecuter ?? throw new InvalidOperationException("The BuildMaster service has not started its task runners in this process.");
            run(name, arguments);
        }
    }
}
