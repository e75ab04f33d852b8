using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace alteNor.Models;

/// <summary>
/// One cell in the month-view grid. Two properties fire change
/// notifications (<see cref="IsSelected"/>, <see cref="EventCount"/>);
/// the rest are plain properties.
/// </summary>
public class CalendarDayCell : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Only IsSelected and EventCount have backing fields because only they raise PropertyChanged;
    /// changing Date, IsInMonth or IsToday after binding will not refresh the view.
    /// </summary>
    private bool _isSelected;
    private int _eventCount;

    /// <summary>Calendar date of the cell.</summary>
    public DateTimeOffset Date { get; set; }

    /// <summary>True when the cell is the currently selected day.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // The equality check means no notification is raised when the same value is assigned
        // again.
        set { if (_isSelected != value) { _isSelected = value; Raise(); } }
    }

    /// <summary>True when the cell belongs to the visible month; false for padding days from adjacent months.</summary>
    public bool IsInMonth { get; set; }

    /// <summary>Day-of-month as a string (e.g. "23").</summary>
    public string DayText => Date.Day.ToString();

    /// <summary>True when this cell's date is today.</summary>
    public bool IsToday { get; set; }

    /// <summary>Number of events on this day.</summary>
    public int EventCount
    {
        get => _eventCount;
        set { if (_eventCount != value) { _eventCount = value; Raise(); } }
    }
}
