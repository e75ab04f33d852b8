using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers;

/// <summary>
/// Greek public holidays for the deadline calculator, loaded from GreekHolidaysRepository.
/// Court recess periods are not holidays here.
/// </summary>
public sealed class GreekHolidayProvider : IHolidayProvider
{
    private readonly HashSet<DateTime> _days = new();

    public async Task LoadAsync(GreekHolidaysRepository repo, DateTime from, DateTime to)
    {
        var holidays = await repo.GetRangeAsync(from, to);
        _days.Clear();
        foreach (var h in holidays)
        {
            if (h.IsRecess) continue;
            // An EndDate before Date, including a default DateTime, is treated as a one-day
            // holiday on Date.
            var end = h.EndDate < h.Date ? h.Date : h.EndDate;
            // Each day of a multi-day holiday is stored at midnight, matching the date.Date lookup
            // in IsHoliday.
            for (var day = h.Date.Date; day <= end.Date; day = day.AddDays(1))
                _days.Add(day);
        }
    }

    public bool IsHoliday(DateTime date) => _days.Contains(date.Date);
}
