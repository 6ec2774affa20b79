// Small working replacement of the outside Robotico.Result library, which no registry serves;
// written from this project's calls only.
namespace Robotico.Result.Errors;

/// <summary>How serious an error is.</summary>
public enum ErrorSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}
