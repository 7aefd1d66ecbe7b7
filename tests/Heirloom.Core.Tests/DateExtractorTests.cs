/*
 * Checks date extraction from free text. ISO-like, day-month-year, month-day-year, abbreviated and
 * month-year forms become "yyyy-MM-dd", "yyyy-MM" or "yyyy" values in text order, each unconfirmed
 * and tied to the item id. Pretty turns those values back into readable text and leaves other
 * strings unchanged.
 */
using Heirloom.Core.Import;

namespace Heirloom.Core.Tests;

public class DateExtractorTests
{
    [Fact]
    public void Reads_each_form_in_the_order_found()
    {
        var dates = DateExtractor.Extract(
            "Wedding_1924_06_03. Born 3rd June, 1890; wrote June 3rd 1901 and Sept. 12, 1911, moved Jun 1930, left 4 dec 1945", 7);

        Assert.Equal(["1924-06-03", "1890-06-03", "1901-06-03", "1911-09-12", "1930-06", "1945-12-04"], dates.Select(d => d.Value));
        Assert.Equal("3rd June, 1890", dates[1].Source);
        Assert.All(dates, d => Assert.True(d.ItemId == 7 && !d.Confirmed));
    }

    [Fact]
    public void Skips_impossible_dates_repeats_and_years_a_fuller_date_gave()
    {
        Assert.Empty(DateExtractor.Extract("31 June 1924", 1));
        // After 3 June 1924, the bare 1924 and the repeated 1924.06.03 add nothing; 1499 and
        // 123456 are not taken as years.
        Assert.Equal(["1924-06-03", "1931"],
            DateExtractor.Extract("3 June 1924, home in 1924, 1924.06.03 again, then 1931; not 1499 nor 123456", 1).Select(d => d.Value));
    }

    [Fact]
    public void Pretty_spells_out_full_dates_and_months()
    {
        Assert.Equal("3 June 1924", DateExtractor.Pretty("1924-06-03"));
        Assert.Equal("June 1924", DateExtractor.Pretty("1924-06"));
        Assert.Equal("1924", DateExtractor.Pretty("1924"));
        Assert.Equal("summer", DateExtractor.Pretty("summer"));
    }
}
