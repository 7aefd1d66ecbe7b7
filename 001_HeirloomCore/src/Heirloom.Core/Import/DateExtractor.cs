using System.Globalization;
using System.Text.RegularExpressions;
using Heirloom.Core.Models;

namespace Heirloom.Core.Import;

/// <summary>
/// Finds dates in transcriptions and file names. Every date becomes "yyyy-MM-dd", "yyyy-MM" or
/// "yyyy", so the catalog's year queries and its MIN() order them as they fall.
/// </summary>
public static partial class DateExtractor
{
    private const string Month =
        @"\b(?<month>january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sept|sep|oct|nov|dec)\b\.?";

    private static readonly string[] MonthKeys = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    [GeneratedRegex(@"(?<!\d)(?<year>\d{4})[-_.](?<mon>\d{1,2})[-_.](?<day>\d{1,2})(?!\d)")]
    private static partial Regex IsoRx();

    [GeneratedRegex(@"(?<!\d)(?<day>\d{1,2})(?:st|nd|rd|th)?\s+" + Month + @",?\s+(?<year>\d{4})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex DayMonthYearRx();

    [GeneratedRegex(Month + @"\s+(?<day>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<year>\d{4})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex MonthDayYearRx();

    [GeneratedRegex(Month + @",?\s+(?<year>\d{4})(?!\d)", RegexOptions.IgnoreCase)]
    private static partial Regex MonthYearRx();

    [GeneratedRegex(@"(?<!\d)\d{4}(?!\d)")]
    private static partial Regex YearRx();

    /// <summary>The dates in <paramref name="text"/>, in the order found, one per value, none confirmed.</summary>
    public static List<ItemDate> Extract(string? text, long itemId)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<ItemDate>();
        var taken = new bool[text.Length];
        var found = new List<(int At, string Value, string Source)>();

        // Fullest forms first; the words a date used are not read again by a shorter form.
        foreach (var rx in new[] { IsoRx(), DayMonthYearRx(), MonthDayYearRx(), MonthYearRx() })
        {
            foreach (Match m in rx.Matches(text))
            {
                if (Taken(m)) continue;
                Array.Fill(taken, true, m.Index, m.Length);
                var year = int.Parse(m.Groups["year"].Value, CultureInfo.InvariantCulture);
                var month = m.Groups["mon"].Success
                    ? int.Parse(m.Groups["mon"].Value, CultureInfo.InvariantCulture)
                    : Array.IndexOf(MonthKeys, m.Groups["month"].Value[..3].ToLowerInvariant()) + 1;
                int? day = m.Groups["day"].Success ? int.Parse(m.Groups["day"].Value, CultureInfo.InvariantCulture) : null;
                if (!InRange(year) || month is < 1 or > 12) continue;
                if (day is { } d && (d < 1 || d > DateTime.DaysInMonth(year, month))) continue;   // 31 June
                found.Add((m.Index, day is { } dd ? $"{year:D4}-{month:D2}-{dd:D2}" : $"{year:D4}-{month:D2}", m.Value.Trim()));
            }
        }

        // A bare year counts only when no fuller date already gave it.
        var years = found.Select(f => f.Value[..4]).ToHashSet();
        foreach (Match m in YearRx().Matches(text))
        {
            if (!Taken(m) && InRange(int.Parse(m.Value, CultureInfo.InvariantCulture)) && !years.Contains(m.Value))
                found.Add((m.Index, m.Value, m.Value));
        }

        return found.OrderBy(f => f.At).DistinctBy(f => f.Value)
            .Select(f => new ItemDate { ItemId = itemId, Value = f.Value, Source = f.Source, Confirmed = false })
            .ToList();

        bool Taken(Match m) => Array.IndexOf(taken, true, m.Index, m.Length) >= 0;
    }

    // The span Catalog.Search reads a year token in.
    private static bool InRange(int year) => year is >= 1500 and <= 2100;

    /// <summary>"1924-06-03" as "3 June 1924", "1924-06" as "June 1924"; anything else unchanged.</summary>
    public static string Pretty(string value)
    {
        var c = CultureInfo.InvariantCulture;
        if (DateTime.TryParseExact(value, "yyyy-MM-dd", c, DateTimeStyles.None, out var day)) return day.ToString("d MMMM yyyy", c);
        if (DateTime.TryParseExact(value, "yyyy-MM", c, DateTimeStyles.None, out var month)) return month.ToString("MMMM yyyy", c);
        return value;
    }
}
