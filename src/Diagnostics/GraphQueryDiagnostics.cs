using Robotico.Result;

namespace PelraNor.Diagnostics;

/// <summary>
/// Records query executions of a caller's query layer in the database's slow-query log, which
/// applies its enabled flag, threshold and capacity; <c>TryGetSlowQueries</c> reads them back.
/// </summary>
public static class GraphQueryDiagnostics
{
    public static Result TryRecordSlowQuery(this PelraNorLiveDatabase db, GraphQueryLanguage language, string queryText, TimeSpan duration)
    {
        ArgumentNullException.ThrowIfNull(db);
        db.TryRecordSlowQuery(language, queryText, duration);
        return Result.Success();
    }
}
