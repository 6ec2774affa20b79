using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Format;
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor;

/// <summary>A graph store that can be read: the live database or a read-only store file.</summary>
public interface IPelraNorDatabase
{
    string Path { get; }

    GraphFileHeader Header { get; }

    GraphCatalog Catalog { get; }

    Result<ImmutableArray<LorrovexCellValue>> TryDecodePropertyRegion(LorrovexTypeDescriptor type);

    Result<ImmutableArray<GraphVertexView>> TryEnumerateVertices(LorrovexTypeDescriptor? propertyType = null);

    Result<ImmutableArray<GraphEdgeView>> TryEnumerateEdges();
}
