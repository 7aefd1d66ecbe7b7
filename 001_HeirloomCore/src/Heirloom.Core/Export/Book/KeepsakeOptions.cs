/*
 * Holds the settings for generating a Keepsake book and the record that reports what a generation
 * produced. The two enums select the page size and the entry order. Size turns the chosen page
 * size into PDF page dimensions in points.
 */
using System.Collections.Generic;

namespace Heirloom.Core.Export.Book;

/// <summary>Options that drive Keepsake generation.</summary>
public sealed class KeepsakeOptions
{
    public string Title { get; set; } = "Our Family Letters";
    public string Subtitle { get; set; } = "";
    public string Dedication { get; set; } = "";
    public string CompiledBy { get; set; } = "";
    public bool IncludeText { get; set; } = true;
    public bool IncludeTranslations { get; set; } = true;
    public bool IncludeNotes { get; set; } = true;
    public bool PeopleIndex { get; set; } = true;
    /// <summary>
    /// Both enums default to their first member, value 0. An untouched options object therefore
    /// means A4 pages in AsSelected order.
    /// </summary>
    public KeepsakePageSize PageSize { get; set; }
    public KeepsakeOrder Order { get; set; }

    /// <summary>
    /// Every value other than Letter maps to the A4 size in points, including an out-of-range value
    /// cast to the enum. Letter maps to 612 x 792, which is 8.5 x 11 inches at 72 points per inch.
    /// </summary>
    internal (double Width, double Height) Size => PageSize != KeepsakePageSize.Letter
        ? (595.28, 841.89)
        : (612, 792);
}

/// <summary>Summary of a generated Keepsake: page and entry counts, size in bytes and layout.</summary>
public sealed record KeepsakeSummary(
    int Pages,
    int Entries,
    long Bytes,
    IReadOnlyList<string> Layout);

public enum KeepsakePageSize
{
    A4,
    Letter
}

public enum KeepsakeOrder
{
    AsSelected,
    Chronological
}
