using System.Globalization;
using BradaRo.Services;

namespace BradaRo.Tests;

public class DiskCleanupServiceTests
{
    // Binary units: each unit starts at 1024 of the one below, with at most one decimal.
    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(1023L, "1023 B")]
    [InlineData(1024L, "1 KB")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(1024L * 1024 - 1024, "1023 KB")]
    [InlineData(1024L * 1024, "1 MB")]
    [InlineData(3_355_443L, "3.2 MB")]
    [InlineData(1024L * 1024 * 1024, "1 GB")]
    [InlineData(1024L * 1024 * 1024 * 5 / 2, "2.5 GB")]
    [InlineData(1024L * 1024 * 1024 * 2048, "2048 GB")]
    public void FormatSize_PicksTheUnitAndRounds(long bytes, string expected)
    {
        // The text follows the user's culture; the table is written for the invariant one.
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(expected, DiskCleanupService.FormatSize(bytes));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }
}
