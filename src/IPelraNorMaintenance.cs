/*
 * Declares the maintenance operations of a live database, each returning a Result instead of
 * throwing.
 */
using Robotico.Result;

namespace PelraNor;

/// <summary>The maintenance operations of a live database: checkpoint, backup, schema changes and vacuum.</summary>
public interface IPelraNorMaintenance
{
    Result TryCheckpoint();

    Result<PelraNor.Backup.GraphBackupManifest> TryBackup(string backupRootPath);

    Result<PelraNor.Backup.GraphClusterBackupManifest> TryBackupSharded(string clusterBackupRootPath);

    Result TryCompactPreparedTxnSidecar();

    /// <summary>
    /// Each of the four schema and registration calls takes a checkpoint flag that defaults to
    /// true.
    /// </summary>
    Result TryMigrateSchema(IReadOnlyList<PelraNor.Schema.GraphLabelPropertySchema> targetSchemas, bool checkpoint = true);

    Result TryMigrateEdgeSchema(IReadOnlyList<PelraNor.Schema.GraphEdgePropertySchema> targetEdgeSchemas, bool checkpoint = true);

    Result TryRegisterLabel(string labelName, bool checkpoint = true);

    Result TryRegisterEdgeType(string edgeTypeName, bool checkpoint = true);

    /// <summary>
    /// Options default to null when the caller gives none.
    /// </summary>
    Result<PelraNor.Storage.GraphVacuumResult> TryVacuum(PelraNor.Storage.GraphVacuumOptions? options = null);

    Result<PelraNor.Storage.GraphVacuumDoctorReport> TryDoctorVacuumPlan();
}
