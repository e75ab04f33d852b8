/*
 * Stores Greek holiday records in a SQLite table and reads them back by date range. Each method
 * opens its own connection from the stored path, so InitializeAsync must run before
 * ReplaceRangeAsync or GetRangeAsync to create the table. Dates are stored as invariant yyyy-MM-dd
 * text. Plain string comparison in SQL therefore orders them correctly, and the year can be cut
 * out with substr.
 */
using alteNor.Models;
using Microsoft.Data.Sqlite;

namespace alteNor.Data;

public sealed class GreekHolidaysRepository
{
    private readonly string _dbPath;
    public GreekHolidaysRepository(string dbPath) => _dbPath = dbPath;

    /// <summary>
    /// Every call builds a fresh connection from the stored path, so no connection is shared
    /// between calls, and each caller disposes its own with await using.
    /// </summary>
    private SqliteConnection Conn()
        => new($"Data Source={_dbPath}");

    public async Task InitializeAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        // The primary key on Code plus StartDate lets one holiday code appear once per start date,
        // so a recurring holiday gets one row per year. The two indexes serve the overlap filter
        // in GetRangeAsync.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS GreekHolidays (
                Code TEXT NOT NULL,
                Type TEXT NOT NULL,
                StartDate TEXT NOT NULL,
                EndDate TEXT NOT NULL,
                AllDay INTEGER NOT NULL DEFAULT 1,
                TitleEl TEXT NOT NULL,
                TitleEn TEXT NOT NULL,
                PRIMARY KEY (Code, StartDate)
            );

            CREATE INDEX IF NOT EXISTS IX_GreekHolidays_StartDate ON GreekHolidays (StartDate);
            CREATE INDEX IF NOT EXISTS IX_GreekHolidays_EndDate ON GreekHolidays (EndDate);
            """;
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task ReplaceRangeAsync(int fromYear, int toYear, IEnumerable<GreekHoliday> holidays)
    {
        await using var c = Conn();
        await c.OpenAsync();
        // The delete and all inserts share one transaction. A failure before CommitAsync leaves
        // the old rows for the range in place when the transaction is disposed.
        using var tx = c.BeginTransaction();

        var del = c.CreateCommand();
        del.Transaction = tx;
        // Years are compared as four-digit text. For fromYear 2024 and toYear 2025 the bounds are
        // "2024" and "2025", and a row starting 2025-04-20 has substr "2025", which falls between
        // them.
        del.CommandText = """
            DELETE FROM GreekHolidays WHERE substr(StartDate, 1, 4) BETWEEN $f AND $t;
            """;
        del.Parameters.AddWithValue("$f", fromYear.ToString("D4", System.Globalization.CultureInfo.InvariantCulture));
        del.Parameters.AddWithValue("$t", toYear.ToString("D4", System.Globalization.CultureInfo.InvariantCulture));
        await del.ExecuteNonQueryAsync();

        var ins = c.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = """
            INSERT OR REPLACE INTO GreekHolidays
                (Code, Type, StartDate, EndDate, AllDay, TitleEl, TitleEn)
            VALUES ($code, $type, $s, $e, $a, $el, $en);
            """;

        // The parameters are created once and only their values change per item, so one command
        // serves the whole loop.
        var pCode = ins.Parameters.Add("$code", SqliteType.Text);
        var pType = ins.Parameters.Add("$type", SqliteType.Text);
        var pStart = ins.Parameters.Add("$s", SqliteType.Text);
        var pEnd = ins.Parameters.Add("$e", SqliteType.Text);
        var pAll = ins.Parameters.Add("$a", SqliteType.Integer);
        var pEl = ins.Parameters.Add("$el", SqliteType.Text);
        var pEn = ins.Parameters.Add("$en", SqliteType.Text);

        foreach (var h in holidays)
        {
            // Items without a code are dropped, since Code is part of the key and is NOT NULL.
            if (string.IsNullOrWhiteSpace(h.Code)) continue;

            pCode.Value = h.Code;
            pType.Value = h.Type ?? "";
            pStart.Value = h.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // A default EndDate means a one-day holiday, so the start date is stored as the end.
            pEnd.Value =
                (h.EndDate == default ? h.Date : h.EndDate)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            pAll.Value = h.AllDay ? 1 : 0;
            pEl.Value = h.TitleEl ?? "";
            pEn.Value = h.TitleEn ?? "";

            // Because of INSERT OR REPLACE, two items with the same code and start date leave only
            // the later one.
            await ins.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    public async Task<List<GreekHoliday>> GetRangeAsync(DateTime fromLocal, DateTime toLocal)
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        // Returns holidays that overlap the range, not only those starting in it. A holiday from
        // 2024-12-31 to 2025-01-02 matches a query from 2025-01-01 to 2025-01-31, because it
        // starts before the range ends and ends after the range starts.
        cmd.CommandText = """
            SELECT Code, Type, StartDate, EndDate, AllDay, TitleEl, TitleEn
            FROM GreekHolidays
            WHERE StartDate <= $to AND EndDate >= $from
            ORDER BY StartDate;
            """;

        // Only the date part of each bound is used, so any time of day is dropped, and both bounds
        // are inclusive.
        cmd.Parameters.AddWithValue("$from", fromLocal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", toLocal.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        var list = new List<GreekHoliday>();
        await using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())
        {
            // AllDay is true only for a stored 1. The dates are parsed with the same format they
            // were written in.
            list.Add(new GreekHoliday
            {
                Code = r.GetString(0),
                Type = r.GetString(1),
                Date = DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                EndDate = DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                AllDay = r.GetInt32(4) == 1,
                TitleEl = r.GetString(5),
                TitleEn = r.GetString(6)
            });
        }

        return list;
    }
}
