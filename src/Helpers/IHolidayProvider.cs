/*
 * Holiday lookup contract, with a provider that reports no holidays.
 */
using System;

namespace alteNor.Helpers;

public interface IHolidayProvider
{
    bool IsHoliday(DateTime date);
}

public sealed class EmptyHolidayProvider : IHolidayProvider
{
    public bool IsHoliday(DateTime date) => false;
}
