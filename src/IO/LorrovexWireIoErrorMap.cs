/*
 * Rewrites the error of a failed file-open result in graph-store terms, renaming the MW_PATH and
 * MW_NOT_FOUND codes to their MGR_ forms; a success is rebuilt around the same stream.
 */
using System;
using System.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.IO;

internal static class LorrovexWireIoErrorMap
{
    internal static Result<FileStream> Remap(Result<FileStream> result)
    {
        if (result.IsSuccess(out var stream, out _))
        {
            return Result.Success(stream);
        }

        result.IsError(out var error);
        var code = error!.Code switch
        {
            "MW_PATH" => "MGR_PATH",
            "MW_NOT_FOUND" => "MGR_NOT_FOUND",
            _ => error.Code
        };

        // Only the prefix changes, so 'File not found: a.db' becomes 'Graph store not found:
        // a.db'.
        var message = code == "MGR_NOT_FOUND" && error.Message.StartsWith("File not found:", StringComparison.Ordinal)
            ? "Graph store not found:" + error.Message["File not found:".Length..]
            : error.Message;

        return Result.Error<FileStream>(new SimpleError(message, code));
    }
}
