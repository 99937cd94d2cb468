using System.Globalization;

namespace Melteria.Ris.Shared;

public static class DateRangeHelper
{
    /// <summary>
    /// Reads a date such as "2026-12-14" or "2026-12-14T08:30:00Z"; anything else gives
    /// DateTime.MinValue.
    /// </summary>
    public static DateTime ConvertToDateTime(string? value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date
            : DateTime.MinValue;
    }
}
