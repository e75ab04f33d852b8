/*
 * Declares one check that tells whether a given date is a holiday.
 */
using System;

namespace alteNor.Helpers;

public interface IHolidayProvider
{
    bool IsHoliday(DateTime date);
}
