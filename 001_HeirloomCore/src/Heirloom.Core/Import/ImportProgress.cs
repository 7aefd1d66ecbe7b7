namespace Heirloom.Core.Import;

/// <summary>
/// Stage carried in ImportProgress.Phase for a progress display.
/// </summary>
public enum ImportPhase
{
    Scanning,
    Adding,
    Recognizing,
    Done
}

/// <summary>One step of an import, for a progress display.</summary>
public sealed record ImportProgress(ImportPhase Phase, int Done, int Total, string? File, string? Message);
