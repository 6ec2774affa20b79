namespace PelraNor.Model;

/// <summary>A vertex id: the vertex's slot index in the engine.</summary>
public readonly record struct GraphVertexId(ulong Value);
