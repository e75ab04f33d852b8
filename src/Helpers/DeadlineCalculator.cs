using System;

namespace alteNor.Helpers
{
    public sealed class DeadlineCalculator
    {
        private readonly IHolidayProvider _holidays;

        public DeadlineCalculator(IHolidayProvider holidays)
        {
            _holidays = holidays ?? throw new ArgumentNullException(nameof(holidays));
        }

        /// <summary>
        /// Parameterless constructor defaults to <see cref="EmptyHolidayProvider"/>.
        /// </summary>
        public DeadlineCalculator()
            : this(new EmptyHolidayProvider())
        {
        }

        public bool IsWorkingDay(DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Saturday) return false;
            if (date.DayOfWeek == DayOfWeek.Sunday) return false;
            if (_holidays.IsHoliday(date)) return false;
            return true;
        }

        public DateTime MoveToNextWorkingDay(DateTime date)
        {
            while (!IsWorkingDay(date))
            {
                date = date.AddDays(1);
            }
            return date;
        }

        public DateTime AddWorkingDays(DateTime start, int days)
        {
            DateTime cursor = start;
            int added = 0;
            while (added < days)
            {
                cursor = cursor.AddDays(1);
                if (IsWorkingDay(cursor))
                {
                    added++;
                }
            }
            return cursor;
        }

        /// <summary>
        /// Calculates a deadline date.
        ///
        /// workingDaysOnly = true  : adds N working days (skips Sat, Sun, holidays).
        /// workingDaysOnly = false : adds N calendar days, then rolls forward to the
        ///                            next working day if the result falls on a
        ///                            weekend or holiday.
        /// </summary>
        public DateTime CalculateDeadline(DateTime start, int days, bool workingDaysOnly)
        {
            if (days < 0) throw new ArgumentOutOfRangeException(nameof(days), "Days must be non-negative.");

            if (workingDaysOnly)
            {
                DateTime working = AddWorkingDays(start, days);
                return MoveToNextWorkingDay(working);
            }

            DateTime calendar = start.AddDays(days);
            return MoveToNextWorkingDay(calendar);
        }
    }
}
