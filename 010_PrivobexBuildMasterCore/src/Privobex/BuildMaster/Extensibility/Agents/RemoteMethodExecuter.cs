/*
 * Runs a static delegate of up to two arguments on the server through an IRemoteMethodExecuter.
 * Each generic overload passes the delegate and its boxed arguments to InvokeAsync, which checks
 * them and forwards the delegate's MethodInfo with no instance. The overload then casts the
 * returned object back to TResult.
 */
using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Calls a static method on the server through an <see cref="IRemoteMethodExecuter"/>: the method runs there, with
    /// these arguments, and its result comes back.
    /// </summary>
    public static class RemoteMethodExecuter
    {
        public static async Task<TResult> InvokeFuncAsync<TResult>(IRemoteMethodExecuter executer, Func<TResult> func)
            => (TResult)await InvokeAsync(executer, func).ConfigureAwait(false);
        public static async Task<TResult> InvokeFuncAsync<T1, TResult>(IRemoteMethodExecuter executer, Func<T1, TResult> func, T1 arg1)
            => (TResult)await InvokeAsync(executer, func, arg1).ConfigureAwait(false);
        public static async Task<TResult> InvokeFuncAsync<T1, T2, TResult>(IRemoteMethodExecuter executer, Func<T1, T2, TResult> func, T1 arg1, T2 arg2)
            => (TResult)await InvokeAsync(executer, func, arg1, arg2).ConfigureAwait(false);

        private static Task<object> InvokeAsync(IRemoteMethodExecuter executer, Delegate func, params object[] args)
        {
            ArgumentNullException.ThrowIfNull(executer);
            ArgumentNullException.ThrowIfNull(func);
            // Only func.Method is sent and the instance is always null, so a delegate whose method
            // needs a target object is refused here instead of failing on the server.
            if (!func.Method.IsStatic)
                throw new ArgumentException("Only static methods can run on another server.", nameof(func));

            return executer.InvokeMethodAsync(func.Method, null, args);
        }
    }
}
