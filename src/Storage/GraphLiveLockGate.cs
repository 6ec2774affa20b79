/*
 * Wraps a single ReaderWriterLockSlim. Each With* helper enters the lock, runs the action and
 * exits in finally, so an exception from the action still releases the lock.
 */
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>The database's reader/writer lock; the <c>With*Lock</c> helpers run an action inside it.</summary>
internal sealed class GraphLiveLockGate : IDisposable
{
    internal ReaderWriterLockSlim Slim { get; } = new();

    /// <summary>
    /// For callers that hold the read lock across several steps, each EnterReadLock needs a
    /// matching ExitReadLock. With the default no-recursion policy, re-entering on the same thread
    /// throws.
    /// </summary>
    internal void EnterReadLock() => Slim.EnterReadLock();

    internal void ExitReadLock() => Slim.ExitReadLock();

    internal Result WithReadLock(Func<Result> action)
    {
        Slim.EnterReadLock();
        try
        {
            return action();
        }
        finally
        {
            Slim.ExitReadLock();
        }
    }

    internal Result<T> WithReadLock<T>(Func<Result<T>> action)
    {
        Slim.EnterReadLock();
        try
        {
            return action();
        }
        finally
        {
            Slim.ExitReadLock();
        }
    }

    internal Result WithWriteLock(Func<Result> action)
    {
        Slim.EnterWriteLock();
        try
        {
            return action();
        }
        finally
        {
            Slim.ExitWriteLock();
        }
    }

    internal Result<T> WithWriteLock<T>(Func<Result<T>> action)
    {
        Slim.EnterWriteLock();
        try
        {
            return action();
        }
        finally
        {
            Slim.ExitWriteLock();
        }
    }

    /// <summary>
    /// Disposes the lock, so no helper may be used afterwards.
    /// </summary>
    public void Dispose() => Slim.Dispose();
}
