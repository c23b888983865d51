using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// Writes the web application's errors to the database's log, where the diagnostic center shows them.
    /// </summary>
    internal sealed class DatabaseErrorMessenger : IMessenger
    {
        /// <summary>
        /// Set while a message is being written, so an error raised by the write itself is not written again.
        /// </summary>
        [ThreadStatic]
        private static bool writing;

        public void Initialize()
        {
        }

        public void Message(IMessage message)
        {
            if (message == null || message.Level < MessageLevel.Error || writing)
                return;

            writing = true;
            try
            {
                var details = message.Details ?? message.Exception?.ToString();
                DB.LogMessages_AddMessage(
                    message.Category,
                    (int)message.Level,
                    message.Message ?? string.Empty,
                    details == null ? null : PrivobexLib.UTF8Encoding.GetBytes(details),
                    null,
                    DateTime.UtcNow
                );
            }
            catch
            {
                // the log can't report on itself: a database that can't be written to loses the message
            }
            finally
            {
                writing = false;
            }
        }

        public void Terminate()
        {
        }
    }
}
