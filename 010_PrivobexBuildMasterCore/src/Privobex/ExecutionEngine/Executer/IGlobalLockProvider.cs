using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host that holds locks across runs; "with lock = !name" blocks take theirs here.
/// </summary>
public interface IGlobalLockProvider
{
    Task AcquireLockAsync(string lockName, CancellationToken cancellationToken);
    void ReleaseLock(string lockName);
}
