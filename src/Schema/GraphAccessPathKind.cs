namespace PelraNor.Schema;

/// <summary>How a seek was answered.</summary>
public enum GraphAccessPathKind : byte
{
    FullScanFilter = 0,
    SecondaryIndex = 1
}
