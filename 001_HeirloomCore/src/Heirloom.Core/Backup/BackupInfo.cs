namespace Heirloom.Core.Backup;

/// <summary>Metadata sealed into every archive.</summary>
public sealed record BackupInfo(
    string Path,
    DateTime Created,
    int Items,
    int Transcribed,
    int People,
    string AppVersion,
    string Machine,
    long Bytes,
    bool IncludesThumbnails);
