/*
 * Decides how a specialized index is bound when a file loads: rebuilt from the engine, hydrated
 * from its stored region, or refused. Without a region it rebuilds at once. Otherwise it tries
 * full hydration when hydration is preferred, then descriptor hydration followed by a rebuild. If
 * both fail, it rebuilds only when corrupt regions may be rebuilt or hydration was not preferred.
 */
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphSpecializedIndexHydration
{
    internal static Result TryBind(
        bool regionPresent,
        bool preferHydrate,
        bool rebuildOnCorrupt,
        Func<Result> tryHydrate,
        Func<Result> tryHydrateDescriptorsThenRebuild,
        Action rebuild,
        string regionKind)
    {
        ArgumentNullException.ThrowIfNull(tryHydrate);
        ArgumentNullException.ThrowIfNull(tryHydrateDescriptorsThenRebuild);
        ArgumentNullException.ThrowIfNull(rebuild);
        ArgumentException.ThrowIfNullOrWhiteSpace(regionKind);

        if (!regionPresent)
        {
            rebuild();
            return Result.Success();
        }

        if (preferHydrate && tryHydrate().IsSuccess())
        {
            return Result.Success();
        }

        var hydrateDescriptors = tryHydrateDescriptorsThenRebuild();
        if (hydrateDescriptors.IsSuccess())
        {
            return Result.Success();
        }

        if (rebuildOnCorrupt)
        {
            rebuild();
            return Result.Success();
        }

        // Preferring hydration while forbidding rebuild on corruption makes a failed hydration an
        // error carrying the descriptor-hydration message, instead of a silent rebuild.
        if (preferHydrate)
        {
            var detail = hydrateDescriptors.IsError(out var hydrateError)
                ? hydrateError.Message
                : GraphErrors.Format("Corrupt or unreadable " + regionKind + " index region.").Message;
            return Result.Error(GraphErrors.IndexHydrate(
                "Failed to hydrate " + regionKind + " index region; refuse silent rebuild. " + detail));
        }

        rebuild();
        return Result.Success();
    }
}
