// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using System.Buffers.Binary;
using NetTopologySuite.Geometries;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>
/// Turns ISO WKB curve cells (CircularString, CompoundCurve, CurvePolygon), which NetTopologySuite
/// cannot read, into line strings and polygons by replacing each arc with chords.
/// </summary>
public static class LorrovexCellValueGeometry
{
    private const uint LineStringType = 2;
    private const uint CircularStringType = 8;
    private const uint CompoundCurveType = 9;
    private const uint CurvePolygonType = 10;

    public static Result<Geometry> TryDensifyCurve(in LorrovexCellValue cell, int segmentsPerArc)
    {
        if (cell.IsNull || cell.WireType is not (LorrovexWireType.CircularString or LorrovexWireType.CompoundCurve or LorrovexWireType.CurvePolygon))
        {
            return Result.Error<Geometry>(new SimpleError("Cell is not a curve geometry.", "MW_WKB"));
        }

        if (!TryReadCurveWkb(cell.Payload, segmentsPerArc, out _, out var geometry, out var message))
        {
            return Result.Error<Geometry>(new SimpleError(message, "MW_WKB"));
        }

        return Result.Success(geometry);
    }

    /// <summary>Reads and densifies one curve geometry; also validates the curve cell factories.</summary>
    internal static bool TryReadCurveWkb(ReadOnlySpan<byte> wkb, int segmentsPerArc, out uint topType, out Geometry geometry, out string error)
    {
        topType = 0;
        geometry = null!;
        error = string.Empty;
        if (segmentsPerArc < 1)
        {
            error = "Segments per arc must be at least 1.";
            return false;
        }

        var reader = new CurveReader(wkb, segmentsPerArc);
        try
        {
            var factory = new GeometryFactory();
            var type = reader.ReadHeader(out var dims);
            topType = type;
            switch (type)
            {
                case CircularStringType:
                case CompoundCurveType:
                    geometry = factory.CreateLineString(reader.ReadCurveBody(type, dims).ToArray());
                    break;
                case CurvePolygonType:
                    var ringCount = reader.ReadCount();
                    var rings = new List<LinearRing>();
                    for (var i = 0; i < ringCount; i++)
                    {
                        var ringType = reader.ReadHeader(out var ringDims);
                        if (ringType is not (LineStringType or CircularStringType or CompoundCurveType))
                        {
                            throw new FormatException($"Curve polygon ring of WKB type {ringType}.");
                        }

                        var points = reader.ReadCurveBody(ringType, ringDims);
                        if (points.Count > 0 && !points[0].Equals2D(points[^1]))
                        {
                            points.Add(points[0].Copy());
                        }

                        rings.Add(factory.CreateLinearRing(points.ToArray()));
                    }

                    geometry = rings.Count == 0
                        ? factory.CreatePolygon()
                        : factory.CreatePolygon(rings[0], rings.Skip(1).ToArray());
                    break;
                default:
                    throw new FormatException($"WKB type {type} is not a curve.");
            }

            if (!reader.IsAtEnd)
            {
                throw new FormatException("Trailing bytes after the curve.");
            }

            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            error = "Invalid curve WKB: " + ex.Message;
            return false;
        }
    }

    private static void AppendArc(List<Coordinate> output, Coordinate p0, Coordinate p1, Coordinate p2, int segments)
    {
        if (output.Count == 0 || !output[^1].Equals2D(p0))
        {
            output.Add(p0.Copy());
        }

        double cx, cy;
        var full = p0.Equals2D(p2);
        if (full)
        {
            cx = (p0.X + p1.X) / 2;
            cy = (p0.Y + p1.Y) / 2;
        }
        else
        {
            var d = 2 * ((p0.X * (p1.Y - p2.Y)) + (p1.X * (p2.Y - p0.Y)) + (p2.X * (p0.Y - p1.Y)));
            if (Math.Abs(d) < 1e-12)
            {
                // Collinear points: the arc is a straight segment.
                output.Add(p2.Copy());
                return;
            }

            var s0 = (p0.X * p0.X) + (p0.Y * p0.Y);
            var s1 = (p1.X * p1.X) + (p1.Y * p1.Y);
            var s2 = (p2.X * p2.X) + (p2.Y * p2.Y);
            cx = ((s0 * (p1.Y - p2.Y)) + (s1 * (p2.Y - p0.Y)) + (s2 * (p0.Y - p1.Y))) / d;
            cy = ((s0 * (p2.X - p1.X)) + (s1 * (p0.X - p2.X)) + (s2 * (p1.X - p0.X))) / d;
        }

        var radius = Math.Sqrt(((p0.X - cx) * (p0.X - cx)) + ((p0.Y - cy) * (p0.Y - cy)));
        var a0 = Math.Atan2(p0.Y - cy, p0.X - cx);
        double sweep;
        if (full)
        {
            sweep = 2 * Math.PI;
        }
        else
        {
            var a2 = Math.Atan2(p2.Y - cy, p2.X - cx);
            var cross = ((p1.X - p0.X) * (p2.Y - p0.Y)) - ((p1.Y - p0.Y) * (p2.X - p0.X));
            sweep = cross > 0 ? Normalize(a2 - a0) : -Normalize(a0 - a2);
        }

        for (var k = 1; k < segments; k++)
        {
            var angle = a0 + (sweep * k / segments);
            output.Add(new Coordinate(cx + (radius * Math.Cos(angle)), cy + (radius * Math.Sin(angle))));
        }

        output.Add(p2.Copy());
    }

    private static double Normalize(double angle)
    {
        while (angle <= 0)
        {
            angle += 2 * Math.PI;
        }

        while (angle > 2 * Math.PI)
        {
            angle -= 2 * Math.PI;
        }

        return angle;
    }

    private ref struct CurveReader
    {
        private readonly ReadOnlySpan<byte> _source;
        private readonly int _segments;
        private int _position;
        private bool _littleEndian;

        internal CurveReader(ReadOnlySpan<byte> source, int segments)
        {
            _source = source;
            _segments = segments;
            _position = 0;
            _littleEndian = true;
        }

        internal readonly bool IsAtEnd => _position == _source.Length;

        /// <summary>Reads byte order and type; returns the base type and the ordinate count per point.</summary>
        internal uint ReadHeader(out int dims)
        {
            var order = ReadByte();
            if (order > 1)
            {
                throw new FormatException($"Unknown byte order {order}.");
            }

            _littleEndian = order == 1;
            var raw = ReadUInt32();
            var hasZ = (raw & 0x80000000u) != 0;
            var hasM = (raw & 0x40000000u) != 0;
            var type = raw & 0x0FFFFFFFu;
            switch (type / 1000)
            {
                case 1: hasZ = true; break;
                case 2: hasM = true; break;
                case 3: hasZ = true; hasM = true; break;
                case 0: break;
                default: throw new FormatException($"Unknown WKB type {raw}.");
            }

            dims = 2 + (hasZ ? 1 : 0) + (hasM ? 1 : 0);
            return type % 1000;
        }

        internal List<Coordinate> ReadCurveBody(uint type, int dims)
        {
            var output = new List<Coordinate>();
            switch (type)
            {
                case LineStringType:
                    foreach (var point in ReadPoints(dims))
                    {
                        if (output.Count == 0 || !output[^1].Equals2D(point))
                        {
                            output.Add(point);
                        }
                    }

                    break;
                case CircularStringType:
                    var points = ReadPoints(dims);
                    if (points.Count < 3 || points.Count % 2 == 0)
                    {
                        throw new FormatException($"A circular string needs an odd count of at least 3 points, not {points.Count}.");
                    }

                    for (var i = 0; i + 2 < points.Count; i += 2)
                    {
                        AppendArc(output, points[i], points[i + 1], points[i + 2], _segments);
                    }

                    break;
                case CompoundCurveType:
                    var members = ReadCount();
                    for (var m = 0; m < members; m++)
                    {
                        var memberType = ReadHeader(out var memberDims);
                        if (memberType is not (LineStringType or CircularStringType))
                        {
                            throw new FormatException($"Compound curve member of WKB type {memberType}.");
                        }

                        foreach (var point in ReadCurveBody(memberType, memberDims))
                        {
                            if (output.Count == 0 || !output[^1].Equals2D(point))
                            {
                                output.Add(point);
                            }
                        }
                    }

                    break;
                default:
                    throw new FormatException($"WKB type {type} is not a curve.");
            }

            return output;
        }

        internal int ReadCount()
        {
            var count = ReadUInt32();
            if (count > (uint)(_source.Length - _position))
            {
                throw new FormatException("Count exceeds the remaining bytes.");
            }

            return (int)count;
        }

        private List<Coordinate> ReadPoints(int dims)
        {
            var count = ReadUInt32();
            if (count * (ulong)(dims * 8) > (ulong)(_source.Length - _position))
            {
                throw new FormatException("Point count exceeds the remaining bytes.");
            }

            var points = new List<Coordinate>((int)count);
            for (var i = 0; i < count; i++)
            {
                var x = ReadDouble();
                var y = ReadDouble();
                for (var d = 2; d < dims; d++)
                {
                    ReadDouble();
                }

                points.Add(new Coordinate(x, y));
            }

            return points;
        }

        private byte ReadByte()
        {
            Require(1);
            return _source[_position++];
        }

        private uint ReadUInt32()
        {
            Require(4);
            var span = _source.Slice(_position, 4);
            _position += 4;
            return _littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(span) : BinaryPrimitives.ReadUInt32BigEndian(span);
        }

        private double ReadDouble()
        {
            Require(8);
            var span = _source.Slice(_position, 8);
            _position += 8;
            return _littleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(span) : BinaryPrimitives.ReadDoubleBigEndian(span);
        }

        private readonly void Require(int count)
        {
            if (_source.Length - _position < count)
            {
                throw new FormatException("Truncated WKB.");
            }
        }
    }
}
