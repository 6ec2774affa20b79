// Small working replacement of the outside Robotico.Result library, which no registry serves;
// written from this project's calls only.
namespace Robotico.Result.Errors;

/// <summary>An error made of a message and a code.</summary>
public sealed class SimpleError : IError
{
    /// <summary>
    /// Severity, exception and metadata are accepted for the callers' five-argument form and not kept,
    /// since nothing reads them.
    /// </summary>
    public SimpleError(string message, string code, ErrorSeverity severity = ErrorSeverity.Error, Exception? exception = null, IReadOnlyDictionary<string, object?>? metadata = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(code);
        Message = message;
        Code = code;
    }

    public string Message { get; }

    public string Code { get; }

    public override string ToString() => $"{Code}: {Message}";
}
