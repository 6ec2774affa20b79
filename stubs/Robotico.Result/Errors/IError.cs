// Small working replacement of the outside Robotico.Result library, which no registry serves;
// written from this project's calls only.
namespace Robotico.Result.Errors;

/// <summary>An error carried by a failed result: a message and a machine-readable code.</summary>
public interface IError
{
    string Message { get; }

    string Code { get; }
}
