// Small working replacement of the outside Robotico.Result library, which no registry serves;
// written from this project's calls only.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>The outcome of an operation without a value: success, or an error.</summary>
public sealed class Result
{
    private static readonly Result SuccessInstance = new(null);

    private readonly IError? _error;

    private Result(IError? error)
    {
        _error = error;
    }

    public static Result Success() => SuccessInstance;

    public static Result Error(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result(error);
    }

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result<T> Error<T>(IError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return new Result<T>(default, error);
    }

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>The outcome of an operation with a value: the value, or an error.</summary>
public sealed class Result<T>
{
    private readonly T? _value;
    private readonly IError? _error;

    internal Result(T? value, IError? error)
    {
        _value = value;
        _error = error;
    }

    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out IError? error)
    {
        if (_error is null)
        {
            value = _value!;
            error = null;
            return true;
        }

        value = default;
        error = _error;
        return false;
    }

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}
