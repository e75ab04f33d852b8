using System;

namespace alteNor.Helpers;

/// <summary>
/// Greek local time (Europe/Athens, with daylight saving) for dates shown and entered in the app.
/// </summary>
internal static class GreekTime
{
    private static readonly TimeZoneInfo Zone = FindZone();

    private static TimeZoneInfo FindZone()
    {
        // The IANA id is tried first. If it is not found, the Windows id for the same zone is
        // used.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Athens"); }
        catch { return TimeZoneInfo.FindSystemTimeZoneById("GTB Standard Time"); }
    }

    public static DateTimeOffset Now => Convert(DateTimeOffset.UtcNow);

    /// <summary>
    /// This is midnight of the current Greek date, not of the machine's local date.
    /// </summary>
    public static DateTimeOffset Today => StartOfDay(Now.Date);

    /// <summary>The same instant, with the Greek offset.</summary>
    public static DateTimeOffset Convert(DateTimeOffset value) => TimeZoneInfo.ConvertTime(value, Zone);

    /// <summary>A Greek wall-clock time, with the offset in force on that day.</summary>
    public static DateTimeOffset Create(int year, int month, int day, int hour, int minute, int second)
    {
        var local = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified);
        // The offset is looked up for the wall-clock time itself. Summer dates get +03:00 and
        // winter dates get +02:00.
        return new DateTimeOffset(local, Zone.GetUtcOffset(local));
    }

    /// <summary>The Greek wall-clock time of an instant.</summary>
    public static DateTime ToDateTime(DateTimeOffset value) => Convert(value).DateTime;

    public static DateTimeOffset StartOfDay(DateTime date) => Create(date.Year, date.Month, date.Day, 0, 0, 0);
}
