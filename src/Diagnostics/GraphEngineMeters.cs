using System.Diagnostics.Metrics;

namespace PelraNor.Diagnostics;

/// <summary>
/// .NET metrics surface for the live <see cref="PelraNorLiveDatabase"/>.
/// Counters are inert until an OpenTelemetry/Prometheus exporter listens on the
/// <see cref="MeterName"/> meter; recording is an allocation-free increment.
/// </summary>
public static class GraphEngineMeters
{
    /// <summary>The shared meter name exporters subscribe to.</summary>
    public const string MeterName = "PelraNor.Engine";

    /// <summary>
    /// One meter per process backs every counter below; exporters match instruments by the meter
    /// name, so renaming it silently detaches existing dashboards and listeners.
    /// </summary>
    private static readonly Meter Meter = new(MeterName, "1.0.0");

    /// <summary>Committed mutation batches.</summary>
    public static Counter<long> Mutations { get; } = Meter.CreateCounter<long>(
        "pelranor.mutations", description: "Committed mutation batches");

    /// <summary>Native algorithm invocations, tagged by <c>algo</c> kind.</summary>
    public static Counter<long> AlgoRuns { get; } = Meter.CreateCounter<long>(
        "pelranor.algo_runs", description: "Native algorithm invocations");

    /// <summary>Vacuum passes.</summary>
    public static Counter<long> Vacuums { get; } = Meter.CreateCounter<long>(
        "pelranor.vacuums", description: "Vacuum passes");

    /// <summary>Online schema migrations.</summary>
    public static Counter<long> SchemaMigrations { get; } = Meter.CreateCounter<long>(
        "pelranor.schema_migrations", description: "Online schema migrations");

    /// <summary>Partition failovers.</summary>
    public static Counter<long> ClusterFailovers { get; } = Meter.CreateCounter<long>(
        "pelranor.cluster_failovers", description: "Partition failovers");

    /// <summary>Records one algorithm invocation for the given algorithm kind.</summary>
    /// <param name="kind">Algorithm identifier (e.g. <c>community-lp</c>).</param>
    public static void RecordAlgo(string kind)
        => AlgoRuns.Add(1, new KeyValuePair<string, object?>("algo", kind));

    /// <summary>Records one vacuum pass.</summary>
    public static void RecordVacuum() => Vacuums.Add(1);

    /// <summary>Records one schema migration.</summary>
    public static void RecordSchemaMigration() => SchemaMigrations.Add(1);

    /// <summary>Records one cluster failover.</summary>
    public static void RecordFailover() => ClusterFailovers.Add(1);
}
