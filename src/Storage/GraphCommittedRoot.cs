/*
 * Bundles one committed state of the graph: the transaction id it reflects, the engine, the
 * secondary, vector, full-text and geo indexes, the schema registry, the catalog and the RDF quad
 * store. The constructor rejects a null for any of the eight reference parts, and every property
 * is getter-only and set once. A reader can therefore take all parts from the same object and see
 * one consistent state.
 */
using PelraNor.Geo;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Text;
using PelraNor.Vector;

namespace PelraNor.Storage;

/// <summary>Immutable engine + RDF + catalog snapshot after a successful commit (single atomic read for committed views).</summary>
internal sealed class GraphCommittedRoot
{
    /// <summary>
    /// The transaction id is a value type and is not checked. Each other argument throws
    /// ArgumentNullException on null before any property is assigned, so a partly built root is
    /// never returned.
    /// </summary>
    internal GraphCommittedRoot(
        ulong lastCommittedTxnId,
        LiveGraphEngine engine,
        GraphLiveSecondaryIndexes secondary,
        GraphLiveVectorIndexes vector,
        GraphLiveFullTextIndexes fullText,
        GraphLiveGeoIndexes geo,
        GraphSchemaRegistry schema,
        GraphCatalog catalog,
        RdfQuadStore rdf)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(secondary);
        ArgumentNullException.ThrowIfNull(vector);
        ArgumentNullException.ThrowIfNull(fullText);
        ArgumentNullException.ThrowIfNull(geo);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(rdf);

        LastCommittedTxnId = lastCommittedTxnId;
        Engine = engine;
        Secondary = secondary;
        Vector = vector;
        FullText = fullText;
        Geo = geo;
        Schema = schema;
        Catalog = catalog;
        Rdf = rdf;
    }

    internal ulong LastCommittedTxnId { get; }

    internal LiveGraphEngine Engine { get; }

    internal GraphLiveSecondaryIndexes Secondary { get; }

    internal GraphLiveVectorIndexes Vector { get; }

    internal GraphLiveFullTextIndexes FullText { get; }

    internal GraphLiveGeoIndexes Geo { get; }

    internal GraphSchemaRegistry Schema { get; }

    internal GraphCatalog Catalog { get; }

    internal RdfQuadStore Rdf { get; }
}
