using System.IO;
namespace Heirloom.Core.Models;

public sealed class ArchiveItem
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// An empty or whitespace Title falls back to the file name without its extension, so
    /// "scan_014.jpg" with no title shows as "scan_014".
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? System.IO.Path.GetFileNameWithoutExtension(FileName) : Title;
    public ItemKind Kind { get; set; }
    public string Sha256 { get; set; } = "";
    public long FileSize { get; set; }
    public DateTime FileModifiedUtc { get; set; }
    public DateTime AddedUtc { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string ThumbnailPath { get; set; } = "";
    public long? LinkedItemId { get; set; }
    public OcrStatus OcrStatus { get; set; }
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; }
}

public sealed class Transcription
{
    public long ItemId { get; set; }
    public string RawText { get; set; } = "";
    public string Text { get; set; } = "";
    public string Engine { get; set; } = "";
    public double? Confidence { get; set; }
    public bool Corrected { get; set; }
    public string UncertainJson { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}

public sealed class Person
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public int ItemCount { get; set; }
}

public sealed class ItemDate
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public string Value { get; set; } = "";
    public string Source { get; set; } = "";
    public bool Confirmed { get; set; }
}

public sealed class SearchHit
{
    /// <summary>
    /// Defaults to an empty item, so Item is never null on a newly created hit.
    /// </summary>
    public ArchiveItem Item { get; set; } = new();
    public string Snippet { get; set; } = "";
    public double Rank { get; set; }
}

public sealed class CatalogStats
{
    public int Items { get; set; }
    public int Transcribed { get; set; }
    public int Pending { get; set; }
    public int People { get; set; }
    public int Dates { get; set; }
    public long TotalBytes { get; set; }
}

/// <summary>
/// What is held back when an item is removed, so it can be restored: the item, its transcription, its
/// translation, and the people and dates attributed to it.
/// </summary>
public sealed class RemovedItemSnapshot
{
    public ArchiveItem Item { get; init; } = new();
    public Transcription? Transcription { get; init; }
    public Translation? Translation { get; init; }
    /// <summary>
    /// People and Dates default to empty arrays rather than null; Transcription and Translation are
    /// nullable, so a snapshot may carry neither.
    /// </summary>
    public IReadOnlyList<Person> People { get; init; } = Array.Empty<Person>();
    public IReadOnlyList<ItemDate> Dates { get; init; } = Array.Empty<ItemDate>();
}

public sealed class Translation
{
    public long ItemId { get; set; }
    public string Language { get; set; } = "";
    public string LanguageName { get; set; } = "";
    public string Text { get; set; } = "";
    public string Engine { get; set; } = "";
    /// <summary>Hash of the English source text this was translated from; lets the UI flag stale translations when the English is corrected.</summary>
    public string SourceHash { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>What a scan shows. Stored as an integer.</summary>
public enum ItemKind
{
    Unknown = 0,
    /// <summary>
    /// Members after Unknown take their values implicitly (Letter = 1 up to Other = 7). The integer
    /// is what is stored, so inserting or reordering members would change what stored rows mean;
    /// add new kinds only at the end.
    /// </summary>
    Letter,
    Photo,
    PhotoBack,
    Document,
    Card,
    Newspaper,
    Other
}

/// <summary>Where a scan stands in being read. Stored as an integer.</summary>
public enum OcrStatus
{
    /// <summary>
    /// Values are explicit because the stored integer must keep meaning the same state; never
    /// renumber them.
    /// </summary>
    Pending = 0,
    Running = 1,
    Done = 2,
    Failed = 3,
    Skipped = 4
}
