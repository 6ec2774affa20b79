/*
 * Turns an optional map of edge-type names to weights into a lookup from numeric edge-type id to
 * weight. Every name and weight is checked up front, so the returned function cannot fail. It
 * returns the default weight for any type id that is not listed.
 */
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor.Algorithms;

internal static class GraphAlgoEdgeWeights
{
    internal static Result<Func<uint, double>> TryCreateResolver(
        GraphCatalog catalog,
        IReadOnlyDictionary<string, double>? byEdgeTypeName,
        double defaultWeight,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Rejects zero, negative, NaN and infinite defaults. The NaN test is needed because NaN <=
        // 0 evaluates to false.
        if (defaultWeight <= 0 || double.IsNaN(defaultWeight) || double.IsInfinity(defaultWeight))
            return Result.Error<Func<uint, double>>(GraphErrors.Algo($"{parameterName} default must be a finite positive number."));
        if (byEdgeTypeName is null || byEdgeTypeName.Count == 0)
            return Result.Success<Func<uint, double>>(_ => defaultWeight);
        var byId = new Dictionary<uint, double>(byEdgeTypeName.Count);
        foreach (var (name, weight) in byEdgeTypeName)
        {
            if (string.IsNullOrWhiteSpace(name))
                return Result.Error<Func<uint, double>>(GraphErrors.Algo($"{parameterName} edge type name is required."));
            if (weight <= 0 || double.IsNaN(weight) || double.IsInfinity(weight))
                return Result.Error<Func<uint, double>>(GraphErrors.Algo($"{parameterName} for '{name}' must be a finite positive number."));
            uint? id = null;
            // An edge type's id is its index in catalog.EdgeTypes, found by an ordinal,
            // case-sensitive linear search. For example, names ["knows","likes"] give "likes" the
            // id 1.
            for (var i = 0; i < catalog.EdgeTypes.Length; i++)
            {
                if (string.Equals(catalog.EdgeTypes[i], name, StringComparison.Ordinal))
                {
                    id = (uint)i;
                    break;
                }
            }
            if (id is null)
                return Result.Error<Func<uint, double>>(GraphErrors.Algo($"Unknown edge type '{name}' in {parameterName}."));
            byId[id.Value] = weight;
        }
        return Result.Success<Func<uint, double>>(typeId => byId.TryGetValue(typeId, out var weight) ? weight : defaultWeight);
    }
}
