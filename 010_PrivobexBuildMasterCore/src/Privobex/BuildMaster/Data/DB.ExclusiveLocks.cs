/*
 * Database calls for named exclusive locks: putting an execution in a lock's queue, trying to
 * acquire a lock by owner sequence, and releasing it. The static DB methods forward to
 * Context.Default. Entering and acquiring have async forms only, while release has both a sync and
 * an async form.
 */
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Task<int?> ExclusiveLocks_EnterLockAsync(string lockName, int executionId) => Context.Default.ExclusiveLocks_EnterLockAsync(lockName, executionId);
    public static Task<bool?> ExclusiveLocks_TryAcquireLockAsync(string lockName, int ownerSequence) => Context.Default.ExclusiveLocks_TryAcquireLockAsync(lockName, ownerSequence);
    public static void ExclusiveLocks_ReleaseLock(string lockName, int ownerSequence) => Context.Default.ExclusiveLocks_ReleaseLock(lockName, ownerSequence);
    public static Task ExclusiveLocks_ReleaseLockAsync(string lockName, int ownerSequence) => Context.Default.ExclusiveLocks_ReleaseLockAsync(lockName, ownerSequence);

    partial class Context
    {
        /// <summary>Queues the execution for the lock and returns its place; 1 holds the lock at once.</summary>
        public Task<int?> ExclusiveLocks_EnterLockAsync(string lockName, int executionId) => this.ScalarAsync<int?>("ExclusiveLocks_EnterLock", lockName, executionId);
        /// <summary>
        /// This takes an owner sequence rather than an execution id. The result is a bool?, so
        /// callers must handle null as well as true and false.
        /// </summary>
        public Task<bool?> ExclusiveLocks_TryAcquireLockAsync(string lockName, int ownerSequence) => this.ScalarAsync<bool?>("ExclusiveLocks_TryAcquireLock", lockName, ownerSequence);
        public void ExclusiveLocks_ReleaseLock(string lockName, int ownerSequence) => this.Call("ExclusiveLocks_ReleaseLock", lockName, ownerSequence);
        public Task ExclusiveLocks_ReleaseLockAsync(string lockName, int ownerSequence) => this.CallAsync("ExclusiveLocks_ReleaseLock", lockName, ownerSequence);
    }
}
