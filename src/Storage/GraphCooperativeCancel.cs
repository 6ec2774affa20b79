/*
 * Helpers that check a CancellationToken on every call, or through Tick only once per stride of a
 * loop counter the caller owns.
 */
namespace PelraNor.Storage;

/// <summary>Throttles cooperative cancellation checks on hot loops (every <see cref="DefaultStride"/> iterations).</summary>
internal static class GraphCooperativeCancel
{
    public const int DefaultStride = 256;

    public static void ThrowIfRequested(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// With stride 256, a check runs when counter is 0, 256, 512 and so on. The counter is
    /// incremented afterwards. A token that cannot be cancelled skips the modulo test.
    /// </summary>
    public static void Tick(ref int counter, CancellationToken cancellationToken, int stride = DefaultStride)
    {
        if (cancellationToken.CanBeCanceled && (counter == 0 || counter % stride == 0))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }

        counter++;
    }
}
