using Robotico.Result;

namespace PelraNor;

/// <summary>Registration of the specialized indexes of a live database.</summary>
public interface IPelraNorIndexCatalog
{
    Result TryRegisterVectorIndex(PelraNor.Vector.GraphVectorIndexDescriptor descriptor);

    Result TryRegisterFullTextIndex(PelraNor.Text.GraphFullTextIndexDescriptor descriptor);

    Result TryRegisterGeoIndex(PelraNor.Geo.GraphGeoIndexDescriptor descriptor);
}
