// Replacement for the office API server's holiday calendar: the Greek public holidays of a year (fixed dates and
// those that follow Orthodox Easter) and the August court recess.
namespace ApiServer;

public sealed record Holiday(DateOnly Date, DateOnly EndDate, string Code, string Type, string TitleEl, string TitleEn);

public static class GreekHolidays
{
    /// <summary>Orthodox Easter Sunday (Meeus' Julian algorithm, shifted to the Gregorian calendar).</summary>
    public static DateOnly OrthodoxEaster(int year)
    {
        int a = year % 4, b = year % 7, c = year % 19;
        int d = (19 * c + 15) % 30;
        int e = (2 * a + 4 * b - d + 34) % 7;
        int month = (d + e + 114) / 31;
        int day = (d + e + 114) % 31 + 1;
        int julianToGregorian = year / 100 - year / 400 - 2;
        return new DateOnly(year, month, day).AddDays(julianToGregorian);
    }

    public static List<Holiday> ForYear(int year)
    {
        var easter = OrthodoxEaster(year);
        Holiday Day(DateOnly date, string code, string el, string en) => new(date, date, code, "public_holiday", el, en);
        return new List<Holiday>
        {
            Day(new DateOnly(year, 1, 1), "new_year", "Πρωτοχρονιά", "New Year's Day"),
            Day(new DateOnly(year, 1, 6), "epiphany", "Θεοφάνεια", "Epiphany"),
            Day(easter.AddDays(-48), "clean_monday", "Καθαρά Δευτέρα", "Clean Monday"),
            Day(new DateOnly(year, 3, 25), "independence_day", "25η Μαρτίου", "Independence Day"),
            Day(easter.AddDays(-2), "good_friday", "Μεγάλη Παρασκευή", "Good Friday"),
            Day(easter.AddDays(-1), "holy_saturday", "Μεγάλο Σάββατο", "Holy Saturday"),
            Day(easter, "easter_sunday", "Κυριακή του Πάσχα", "Easter Sunday"),
            Day(easter.AddDays(1), "easter_monday", "Δευτέρα του Πάσχα", "Easter Monday"),
            Day(new DateOnly(year, 5, 1), "labour_day", "Εργατική Πρωτομαγιά", "Labour Day"),
            Day(easter.AddDays(50), "whit_monday", "Αγίου Πνεύματος", "Whit Monday"),
            Day(new DateOnly(year, 8, 15), "assumption", "Κοίμηση της Θεοτόκου", "Assumption of Mary"),
            Day(new DateOnly(year, 10, 28), "ochi_day", "Επέτειος του Όχι", "Ochi Day"),
            Day(new DateOnly(year, 12, 25), "christmas", "Χριστούγεννα", "Christmas Day"),
            Day(new DateOnly(year, 12, 26), "synaxis", "Σύναξη της Θεοτόκου", "Synaxis of the Mother of God"),
            new(new DateOnly(year, 8, 1), new DateOnly(year, 8, 31), "court_recess", "court_recess",
                "Δικαστικές διακοπές", "Court recess"),
        };
    }
}
