/*
 * Asks the server for three calendar years (the previous, current and next year by
 * GreekTime.Today) and replaces the repository's rows for that span with the parsed list. A
 * non-success status returns early and leaves the stored holidays untouched. Exceptions from the
 * request, the JSON or the date parsing are not caught here; they reach the caller before the
 * repository is touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers
{
    /// <summary>
    /// Fetches the Greek public holidays and court recess of the years around today
    /// (api/greek_holidays) into GreekHolidaysRepository. Offline, the cached ones stay.
    /// </summary>
    internal static class GreekHolidaysApiClient
    {
        private const string Endpoint = "api/greek_holidays";

        public static async Task RefreshAsync(GreekHolidaysRepository repo)
        {
            int year = GreekTime.Today.Year;
            // For a current year of 2025, for example, the query is from_year=2024&to_year=2026.
            int fromYear = year - 1, toYear = year + 1;

            var res = await ApiClient.Http.GetAsync($"{Endpoint}?from_year={fromYear}&to_year={toYear}");
            if (!res.IsSuccessStatusCode)
                return;

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var holidays = new List<GreekHoliday>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                holidays.Add(new GreekHoliday
                {
                    Date = ParseDay(el.GetProperty("date").GetString()),
                    EndDate = ParseDay(el.GetProperty("end_date").GetString()),
                    Code = el.GetProperty("code").GetString() ?? "",
                    Type = el.GetProperty("type").GetString() ?? "",
                    AllDay = el.GetProperty("all_day").GetBoolean(),
                    TitleEl = el.GetProperty("title_el").GetString() ?? "",
                    TitleEn = el.GetProperty("title_en").GetString() ?? ""
                });
            }

            await repo.ReplaceRangeAsync(fromYear, toYear, holidays);
        }

        /// <summary>
        /// Requires exactly yyyy-MM-dd; a null value becomes "" and throws FormatException, as does
        /// any other layout.
        /// </summary>
        private static DateTime ParseDay(string? s)
            => DateTime.ParseExact(s ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
