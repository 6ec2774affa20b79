/*
 * Shared steps for adding label-property indexes. One turns an already-registered flag into a
 * duplicate error that names the label and field. The other replaces an index's descriptors with
 * those decoded from a stored region and then rebuilds it.
 */
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphSpecializedIndexRegistration
{
    internal static Result TryEnsureKeyAvailable(
        bool alreadyRegistered,
        GraphLabelPropertyIndexKey key,
        string indexKind,
        string errorCode)
    {
        if (alreadyRegistered)
        {
            return Result.Error(
                GraphErrors.Of(errorCode, $"{indexKind} index already registered for '{key.LabelName}.{key.PropertyFieldName}'."));
        }

        return Result.Success();
    }

    internal static Result TryHydrateDescriptorsThenRebuild<TPostings>(
        ReadOnlySpan<byte> region,
        Func<ReadOnlySpan<byte>, Result<System.Collections.Immutable.ImmutableArray<TPostings>>> tryDecode,
        Func<TPostings, Result> tryRegister,
        Action clear,
        Action rebuild)
    {
        ArgumentNullException.ThrowIfNull(tryDecode);
        ArgumentNullException.ThrowIfNull(tryRegister);
        ArgumentNullException.ThrowIfNull(clear);
        ArgumentNullException.ThrowIfNull(rebuild);

        var decode = tryDecode(region);
        if (!decode.IsSuccess(out var postingsList, out var error))
        {
            return Result.Error(error!);
        }

        // Clearing first makes the decoded descriptors replace any existing ones. A failed
        // registration clears again, so no partial set is left, and no rebuild runs.
        clear();
        foreach (var postings in postingsList)
        {
            var register = tryRegister(postings);
            if (register.IsError(out var registerError))
            {
                clear();
                // Registration errors are rewrapped as format errors that keep the message, since
                // a stored descriptor that will not register counts as a bad region.
                return Result.Error(GraphErrors.Format(registerError.Message));
            }
        }

        rebuild();
        return Result.Success();
    }
}
