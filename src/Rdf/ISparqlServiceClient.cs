namespace PelraNor.Rdf;

/// <summary>A SPARQL service client handed in by the library's caller; the library calls no member of it.</summary>
public interface ISparqlServiceClient
{
}
