using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>
/// Strict hydration path failed; carries the original <see cref="IError"/> so
/// callers can return it without losing its structure.
/// </summary>
internal sealed class GraphIndexHydrationException : Exception
{
    internal GraphIndexHydrationException(IError error)
        : base(error.Message)
    {
        Error = error;
    }

    internal IError Error { get; }
}
