namespace PelraNor.Rdf;

/// <summary>One RDF quad; the default graph is the empty string.</summary>
public sealed record RdfQuad(string Subject, string Predicate, string Object, string Graph = "");
