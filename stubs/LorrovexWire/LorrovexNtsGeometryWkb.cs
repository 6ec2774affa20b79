// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>WKB reading and writing through NetTopologySuite.</summary>
public static class LorrovexNtsGeometryWkb
{
    public static Result<Geometry> TryReadWkb(ReadOnlySpan<byte> wkb)
    {
        if (wkb.IsEmpty)
        {
            return Result.Error<Geometry>(new SimpleError("Invalid WKB: the input is empty.", "MW_WKB"));
        }

        try
        {
            return Result.Success(new WKBReader().Read(wkb.ToArray()));
        }
        catch (Exception ex) when (ex is ParseException or IOException or ArgumentException or InvalidOperationException)
        {
            return Result.Error<Geometry>(new SimpleError("Invalid WKB: " + (ex.InnerException ?? ex).Message, "MW_WKB"));
        }
    }

    public static Result<byte[]> TryWriteWkb(Geometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        try
        {
            return Result.Success(new WKBWriter().Write(geometry));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or IOException)
        {
            return Result.Error<byte[]>(new SimpleError("Invalid geometry: " + ex.Message, "MW_WKB"));
        }
    }
}
