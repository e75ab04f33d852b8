/*
 * One holiday or recess entry with a start and end date and titles in two languages.
 */
namespace alteNor.Models;

public sealed class GreekHoliday
{
    public DateTime Date { get; set; }
    public DateTime EndDate { get; set; }
    public string Code { get; set; } = "";
    public string Type { get; set; } = "";
    public bool AllDay { get; set; } = true;
    public string TitleEl { get; set; } = "";
    public string TitleEn { get; set; } = "";
    /// <summary>
    /// True when Type is "court_recess", ignoring letter case.
    /// </summary>
    public bool IsRecess =>
        string.Equals(Type, "court_recess", StringComparison.OrdinalIgnoreCase);
}
