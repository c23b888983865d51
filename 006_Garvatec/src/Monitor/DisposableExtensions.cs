using System;
using Garvatec.Messaging;

namespace Garvatec.Monitor
{
    public static class DisposableExtensions
    {
        /// <summary>
        /// Disposes the object if there is one; an exception while disposing is recorded, not thrown.
        /// </summary>
        public static void SafeDispose(this IDisposable disposable)
        {
            if (disposable == null)
                return;

            try
            {
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                ErrorNotifier.Notify(disposable, ex);
            }
        }
    }
}
