/*
 * Loads a JSON text holding either a bare array or an object that wraps a "vertices" or "edges"
 * array, and writes its elements to the graph in one transaction. Each loader checks its
 * arguments, parses with TryParseDocument, finds the array with TryResolveArray and rejects an
 * empty one, all before a transaction is opened. It then hands each element and its 1-based
 * position to GraphJsonRecordWriter. The first failing element aborts the transaction and its
 * error is returned. On success the caller gets the written element count together with the
 * transaction.
 */
using System.Text.Json;
using PelraNor.Schema;
namespace PelraNor.Json;

/// <summary>Loads vertices and edges from JSON arrays or wrapper objects into the live graph.</summary>
public static class GraphJsonBulkLoader
{
    /// <summary>
    /// Tags every error this class builds, and is passed to the record writer so that per-element
    /// errors carry the same code.
    /// </summary>
    const string ErrorCode="MGR_JSON";
    /// <summary>Parses a vertex batch and writes it in one transaction.</summary>
    public static Robotico.Result.Result<GraphJsonLoadStats> TryLoadVertices(PelraNorLiveDatabase database,string jsonText,GraphJsonVertexLoadOptions options)
    {
        System.ArgumentNullException.ThrowIfNull(database);
        System.ArgumentNullException.ThrowIfNull(jsonText);
        System.ArgumentNullException.ThrowIfNull(options);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(options.LabelName);
        if(!database.Schema.TryGetLabelSchema(options.LabelName,out var labelSchema)||labelSchema is null)return Robotico.Result.Result.Error<GraphJsonLoadStats>(new Robotico.Result.Errors.SimpleError($"No property schema for label '{options.LabelName}'.",ErrorCode));
        uint labelId=GraphJsonRecordWriter.ResolveLabelId(database,options.LabelName);
        // uint.MaxValue is treated as the not-found result, so a label that has a schema but
        // resolves to no id still fails here, before any JSON is parsed.
        if(labelId==uint.MaxValue)return Robotico.Result.Result.Error<GraphJsonLoadStats>(new Robotico.Result.Errors.SimpleError($"Unknown label '{options.LabelName}'.",ErrorCode));
        // The using disposes the document when the method returns, and JsonElements taken from it
        // are invalid after that, so every element must be written inside this method.
        var parsed=TryParseDocument(jsonText);if(!parsed.IsSuccess(out var parsedDocument,out var parseError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(parseError);using var document=parsedDocument;
        // An empty array is rejected here, so no transaction is ever begun for an empty batch.
        var arrayResult=TryResolveArray(document.RootElement,"vertices");if(!arrayResult.IsSuccess(out var vertices,out var arrayError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(arrayError);if(vertices.GetArrayLength()==0)return Robotico.Result.Result.Error<GraphJsonLoadStats>(new Robotico.Result.Errors.SimpleError("JSON vertex array contains no objects.",ErrorCode));
        var txnResult=database.TryBeginTxn();if(!txnResult.IsSuccess(out var txn,out var txnError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(txnError);
        // index is bumped before each upsert, so positions are 1-based: the third element is
        // reported as 3. Because any failure returns early, rows equals index whenever the commit
        // is reached.
        int rows=0;int index=0;
        foreach(var element in vertices.EnumerateArray())
        {
            index++;
            var upsert=GraphJsonRecordWriter.TryUpsertVertexObject(database,txn,labelId,labelSchema,options,element,index,ErrorCode);
            // The result of the abort is ignored; the caller sees the upsert error.
            if(upsert.IsError(out var upsertError)){database.TryAbortTxn(txn);return Robotico.Result.Result.Error<GraphJsonLoadStats>(upsertError);}
            rows++;
        }
        // A failed commit is also followed by an abort before its error is returned.
        var commit=database.TryCommitTxn(txn);if(commit.IsError(out var commitError)){database.TryAbortTxn(txn);return Robotico.Result.Result.Error<GraphJsonLoadStats>(commitError);}
        return Robotico.Result.Result.Success(new GraphJsonLoadStats(rows,txn));
    }

    /// <summary>Parses an edge batch and writes it in one transaction.</summary>
    public static Robotico.Result.Result<GraphJsonLoadStats> TryLoadEdges(PelraNorLiveDatabase database,string jsonText,GraphJsonEdgeLoadOptions? options=null)
    {
        System.ArgumentNullException.ThrowIfNull(database);
        System.ArgumentNullException.ThrowIfNull(jsonText);
        // Null options become defaults. Edges need no label, so unlike vertices there is no schema
        // lookup before parsing.
        options??=new GraphJsonEdgeLoadOptions();
        var parsed=TryParseDocument(jsonText);if(!parsed.IsSuccess(out var parsedDocument,out var parseError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(parseError);using var document=parsedDocument;
        var arrayResult=TryResolveArray(document.RootElement,"edges");if(!arrayResult.IsSuccess(out var edges,out var arrayError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(arrayError);if(edges.GetArrayLength()==0)return Robotico.Result.Result.Error<GraphJsonLoadStats>(new Robotico.Result.Errors.SimpleError("JSON edge array contains no objects.",ErrorCode));
        var txnResult=database.TryBeginTxn();if(!txnResult.IsSuccess(out var txn,out var txnError))return Robotico.Result.Result.Error<GraphJsonLoadStats>(txnError);
        int rows=0;int index=0;
        foreach(var element in edges.EnumerateArray())
        {
            index++;
            var upsert=GraphJsonRecordWriter.TryUpsertEdgeObject(database,txn,options,element,index,ErrorCode);
            if(upsert.IsError(out var upsertError)){database.TryAbortTxn(txn);return Robotico.Result.Result.Error<GraphJsonLoadStats>(upsertError);}
            rows++;
        }
        var commit=database.TryCommitTxn(txn);if(commit.IsError(out var commitError)){database.TryAbortTxn(txn);return Robotico.Result.Result.Error<GraphJsonLoadStats>(commitError);}
        return Robotico.Result.Result.Success(new GraphJsonLoadStats(rows,txn));
    }

    /// <summary>
    /// Only JsonException is turned into an error, and any other exception propagates. The caller
    /// owns the returned document and must dispose it.
    /// </summary>
    static Robotico.Result.Result<JsonDocument> TryParseDocument(string jsonText)
    {
        try{return Robotico.Result.Result.Success(JsonDocument.Parse(jsonText));}
        catch(JsonException e){return Robotico.Result.Result.Error<JsonDocument>(new Robotico.Result.Errors.SimpleError($"Invalid JSON: {e.Message}",ErrorCode));}
    }
    /// <summary>
    /// A root array is used as is. Otherwise the property name must match exactly (TryGetProperty
    /// is case-sensitive): {"edges":[...]} passes, while {"Edges":[...]} or {"edges":{}} fails.
    /// </summary>
    static Robotico.Result.Result<JsonElement> TryResolveArray(JsonElement root,string wrapperProperty)
    {
        if(root.ValueKind==JsonValueKind.Array)return Robotico.Result.Result.Success(root);
        if(root.ValueKind==JsonValueKind.Object&&root.TryGetProperty(wrapperProperty,out var inner)&&inner.ValueKind==JsonValueKind.Array)return Robotico.Result.Result.Success(inner);
        return Robotico.Result.Result.Error<JsonElement>(new Robotico.Result.Errors.SimpleError($"JSON root must be an array or an object with '{wrapperProperty}' array.",ErrorCode));
    }
}
