/*
 * Tests calendar sync across simulated devices that share one signed-in account. An event linked
 * to two clients travels from one device to another, and its deletion comes back as a server
 * tombstone. Deleting a hearing event and clearing the case's next hearing leaves the case pending
 * sync. Public holidays for the current and next year are fetched into a local repository. Each
 * device from NewDeviceAsync has its own clients, cases and calendar repositories.
 */
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class CalendarTests
{
    private readonly ServerFixture _server;

    public CalendarTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task EventWithTwoClientsSyncsAndItsDeletionRemovesItEverywhere()
    {
        await _server.SignInAsync();
        var office = await ServerFixture.NewDeviceAsync();
        int anna = await office.Clients.InsertAsync(new Client { FirstName = "Άννα", LastName = "Μαρκου" });
        int petros = await office.Clients.InsertAsync(new Client { FirstName = "Πέτρος", LastName = "Δήμου" });
        // Clients are pushed before the event that names them, and the laptop likewise pulls
        // clients before the calendar, so the event's client links resolve to names.
        await ClientsSyncService.SyncNowAsync(office.Clients);

        // CalendarEventDialogs' save: the event, its clients, then sync.
        var start = GreekTime.Create(2027, 3, 3, 10, 30, 0);
        var ev = new CalendarEvent
        {
            RemoteKey = Guid.NewGuid().ToString("D"), Title = "Συνάντηση για τη μεσολάβηση", Description = "Γραφείο",
            OwnerEmail = ServerFixture.Email, StartUtc = start.ToUniversalTime(), EndUtc = start.AddHours(1).ToUniversalTime(),
            UpdatedAt = DateTimeOffset.UtcNow, ReminderMinutes = 30
        };
        await office.Calendar.UpsertAsync(ev);
        await office.Calendar.SetEventClientsAsync(ev.RemoteKey, new[] { anna, petros });
        await CalendarApiClient.SyncNowAsync(office.Calendar, ServerFixture.Email);
        Assert.Empty(await office.Calendar.GetUnsyncedAsync(ServerFixture.Email));
        // The server must not hold the description as plain text.
        Assert.NotEqual("Γραφείο", (string?)_server.Lawyer.Rows["calendar_events"][ev.RemoteKey]["description"]);

        var laptop = await ServerFixture.NewDeviceAsync();
        await ClientsSyncService.SyncNowAsync(laptop.Clients);
        await CalendarApiClient.SyncNowAsync(laptop.Calendar, ServerFixture.Email);
        // A window of a day either side of the start holds only this event; the start is compared
        // as a UTC value, so the Greek offset doesn't matter.
        var arrived = Assert.Single(await laptop.Calendar.GetRangeAsync(start.AddDays(-1), start.AddDays(1), ServerFixture.Email));
        Assert.Equal(("Συνάντηση για τη μεσολάβηση", start.UtcDateTime, 30), (arrived.Title, arrived.StartUtc.UtcDateTime, arrived.ReminderMinutes));
        var names = (await laptop.Calendar.GetClientsForEventsAsync(new[] { ev.RemoteKey }))[ev.RemoteKey].Select(c => c.FullName);
        // Sorted because the order of an event's clients isn't part of the check; each name reads
        // last name then first name.
        Assert.Equal(new[] { "Δήμου Πέτρος", "Μαρκου Άννα" }, names.OrderBy(n => n));

        // CalendarPage.DeleteEvent_Click on the laptop: a tombstone goes to the server, the office loses the event.
        await laptop.Calendar.DeleteAsync(ev.RemoteKey);
        // Until it is synced, the deletion is listed as a local tombstone; after the sync the list
        // is empty and the server keeps the event with deleted_at set.
        Assert.Single(await laptop.Calendar.GetDeletedSinceAsync(DateTimeOffset.MinValue, ServerFixture.Email));
        await CalendarApiClient.SyncNowAsync(laptop.Calendar, ServerFixture.Email);
        Assert.Empty(await laptop.Calendar.GetDeletedSinceAsync(DateTimeOffset.MinValue, ServerFixture.Email));
        Assert.NotNull(_server.Lawyer.Rows["calendar_events"][ev.RemoteKey]["deleted_at"]);

        // The laptop's sync has already moved the sync cursors past the tombstone, so they are
        // cleared for the office to pull it.
        ServerFixture.ForgetSyncCursors();
        await CalendarApiClient.SyncNowAsync(office.Calendar, ServerFixture.Email);
        Assert.Empty(await office.Calendar.GetRangeAsync(start.AddDays(-1), start.AddDays(1), ServerFixture.Email));
    }

    [Fact]
    public async Task DeletingAHearingEventClearsTheCaseNextHearing()
    {
        await _server.SignInAsync();
        var office = await ServerFixture.NewDeviceAsync();
        int caseId = await office.Cases.InsertAsync(new Case { Title = "Έξωση μισθωτή" });
        var hearingAt = GreekTime.Create(2027, 4, 6, 9, 0, 0);
        var key = Guid.NewGuid().ToString("D");
        await office.Calendar.UpsertAsync(new CalendarEvent
        {
            RemoteKey = key, Title = "Έξωση μισθωτή", OwnerEmail = ServerFixture.Email, StartUtc = hearingAt.ToUniversalTime(),
            EndUtc = hearingAt.AddHours(5).ToUniversalTime(), UpdatedAt = DateTimeOffset.UtcNow, IsHearing = true, HearingCourt = "Ειρηνοδικείο Πειραιά"
        });
        await office.Cases.SaveNextHearingAsync(caseId, hearingAt, "Ειρηνοδικείο Πειραιά", key);
        Assert.Contains(key, await office.Cases.GetNextHearingCalendarEventIdsAsync());

        await office.Calendar.DeleteAsync(key);
        // The case is cleared through the event key in a separate call after the calendar delete,
        // and the assertions below check the result of the pair.
        await office.Cases.ClearNextHearingByCalendarEventIdAsync(key);

        var c = (await office.Cases.GetByIdAsync(caseId))!;
        Assert.Null(c.NextHearingAt);
        // The cleared link is an empty string rather than null, and the case is queued for sync so
        // the cleared hearing reaches the server.
        Assert.Equal("", c.NextHearingCalendarEventId);
        Assert.Contains(await office.Cases.GetUnsyncedAsync(), u => u.Id == caseId);
    }

    [Fact]
    public async Task GreekHolidaysOfTheYearsAroundTodayAreFetchedAndStored()
    {
        await _server.SignInAsync(importPrivateKey: false);
        var repo = new GreekHolidaysRepository(ServerFixture.NewDatabasePath());
        await repo.InitializeAsync();

        await GreekHolidaysApiClient.RefreshAsync(repo);

        int year = GreekTime.Today.Year;
        var holidays = await repo.GetRangeAsync(new DateTime(year, 1, 1), new DateTime(year, 12, 31));
        // The Easter table covers only a fixed span of years; any other current year makes the
        // lookup below throw KeyNotFoundException.
        var orthodoxEaster = new Dictionary<int, DateTime>
        {
            [2026] = new(2026, 4, 12), [2027] = new(2027, 5, 2), [2028] = new(2028, 4, 16),
            [2029] = new(2029, 4, 8), [2030] = new(2030, 4, 28),
        };
        var easterMonday = orthodoxEaster[year].AddDays(1);
        Assert.Contains(holidays, h => h.Code == "easter_monday" && h.Date == easterMonday && h.Date.DayOfWeek == DayOfWeek.Monday);
        Assert.Contains(holidays, h => h.Code == "independence_day" && h.Date == new DateTime(year, 3, 25));
        // The August court recess is one row with an end date, not a row per day.
        Assert.Contains(holidays, h => h.IsRecess && h.Date == new DateTime(year, 8, 1) && h.EndDate == new DateTime(year, 8, 31));
        // A one-day query at the start of next year must find an entry, showing that the following
        // year was fetched as well.
        Assert.NotEmpty(await repo.GetRangeAsync(new DateTime(year + 1, 1, 1), new DateTime(year + 1, 1, 1)));
    }
}
