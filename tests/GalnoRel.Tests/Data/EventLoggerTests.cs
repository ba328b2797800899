/*
 * Runs EventLogger against a fresh SQLite file in a temporary folder for each test. It covers the
 * event log, day totals, session upserts and lookups, the repost query, blanking of guest details,
 * and opening a file whose tables lack the newer columns. Started inserts a session the way a
 * visit begins and, only when answers or a recipient are given, saves it a second time with them.
 */
using GalnoRel.Core;
using GalnoRel.Data;
using GalnoRel.Tests.Support;
using Microsoft.Data.Sqlite;

namespace GalnoRel.Tests.Data;

/// <summary>The booth's event log and session records, on a SQLite file in a temporary folder.</summary>
public sealed class EventLoggerTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private string DbPath => _folder.Combine("events.db");

    public void Dispose()
    {
        // Pooled connections can keep events.db open, so the pools are cleared before the folder
        // is deleted.
        SqliteConnection.ClearAllPools();
        _folder.Dispose();
    }

    private static SessionRecord Started(EventLogger log, string profile, DateTime startedUtc, string? answers = null, string? recipient = null)
    {
        // Each record gets a new Guid and a generated code, so codes never collide between
        // sessions in one test.
        var record = SessionRecord.From(new BoothSession(Guid.NewGuid(), SessionCode.Generate(), profile, startedUtc));
        log.UpsertSession(record);
        if (answers is not null || recipient is not null)
        {
            record.Answers = answers;
            record.DeliveryRecipient = recipient;
            log.UpsertSession(record);
        }

        return record;
    }

    [Fact]
    public void Events_are_read_back_newest_first_with_amount_and_session_code()
    {
        var log = new EventLogger(DbPath);
        // The arguments are profile, event type, detail, amount and session code.
        log.Log("p1", "SessionStarted", "AB12CD34", null, "AB12CD34");
        log.Log("p1", "PaymentApproved", "card", 12.50m, "AB12CD34");
        log.Log("p1", nameof(BoothEvent.PaymentBypassed), "From the monitor page", sessionCode: "AB12CD34");

        // GetRecent(2) returns the last two events logged, newest first.
        var recent = log.GetRecent(2);

        Assert.Equal(["PaymentBypassed", "PaymentApproved"], recent.Select(e => e.EventType));
        Assert.Equal(12.50m, recent[1].Amount);
        Assert.All(recent, e => Assert.Equal("AB12CD34", e.SessionId));
        // An event logged without an amount reads back with a null Amount.
        Assert.Null(recent[0].Amount);
    }

    [Fact]
    public void Day_totals_count_one_profiles_sessions_prints_and_sales_since_the_cutoff()
    {
        var log = new EventLogger(DbPath);
        var since = DateTime.UtcNow.AddHours(-1);
        var today = Started(log, "p1", since.AddMinutes(10));
        today.PrintCount = 3;
        log.UpsertSession(today);
        Started(log, "p1", since.AddMinutes(20));
        var yesterday = Started(log, "p1", since.AddDays(-1));
        yesterday.PrintCount = 9;
        log.UpsertSession(yesterday);
        Started(log, "p2", since.AddMinutes(5));
        log.Log("p1", "PaymentApproved", null, 12.50m);
        log.Log("p1", "PaymentApproved", null, 5m);
        log.Log("p1", "PaymentApproved");
        log.Log("p1", "PaymentDeclined");
        log.Log("p2", "PaymentApproved", null, 100m);

        // For p1 since the cutoff: sessions are the +10 and +20 minute ones (2), and prints are 3
        // because yesterday's 9 fall before the cutoff. Payments are the three PaymentApproved
        // events, counting the one with no amount, and gross is 12.50 + 5 = 17.50. Declined is 1.
        // Everything for p2 is left out.
        var (sessions, prints, payments, gross, declined) = log.GetDayTotals("p1", since);

        Assert.Equal((2, 3, 3, 17.50m, 1), (sessions, prints, payments, gross, declined));
    }

    [Fact]
    public void A_session_is_inserted_at_its_start_and_overwritten_on_save()
    {
        var log = new EventLogger(DbPath);
        var started = DateTime.UtcNow;
        var session = new BoothSession(Guid.NewGuid(), "AB12CD34", "p1", started);
        var record = SessionRecord.From(session);
        log.UpsertSession(record);

        var first = Assert.Single(log.GetRecentSessions());
        Assert.Equal((session.Id, "AB12CD34", 0, null), (first.Id, first.Code, first.PrintCount, first.EndedUtc));

        // Every field is changed, including Code, but the saved row keeps the code it was inserted
        // with while the other fields are overwritten.
        record.Code = "ZZZZZZZZ";
        record.EndedUtc = started.AddMinutes(2);
        record.PhotoCount = 4;
        record.PrintCount = 2;
        record.AmountPaid = 7.25m;
        record.Answers = """{"name":"Ana"}""";
        record.Kind = "Stills";
        log.UpsertSession(record);

        var saved = Assert.Single(log.GetRecentSessions());
        Assert.Equal("AB12CD34", saved.Code);
        Assert.Equal(started.AddMinutes(2), saved.EndedUtc);
        Assert.Equal((4, 2, 7.25m, """{"name":"Ana"}""", "Stills"), (saved.PhotoCount, saved.PrintCount, saved.AmountPaid, saved.Answers, saved.Kind));
        // A lowercase code still finds the session.
        Assert.Equal(session.Id, log.GetSessionByCode("ab12cd34")?.Id);
    }

    [Fact]
    public void Recent_sessions_and_sessions_since_come_newest_first()
    {
        var log = new EventLogger(DbPath);
        var now = DateTime.UtcNow;
        var oldest = Started(log, "p1", now.AddDays(-2));
        var middle = Started(log, "p2", now.AddHours(-2));
        var newest = Started(log, "p1", now.AddHours(-1));

        // GetRecentSessions spans all profiles. GetSessionsSince with a one-day cutoff drops the
        // oldest, and with "p1" it drops p2's session.
        Assert.Equal([newest.Id, middle.Id], log.GetRecentSessions(2).Select(s => s.Id));
        Assert.Equal([newest.Id, middle.Id], log.GetSessionsSince(now.AddDays(-1)).Select(s => s.Id));
        Assert.Equal([newest.Id, oldest.Id], log.GetSessionsSince(now.AddDays(-3), "p1").Select(s => s.Id));
    }

    [Fact]
    public void Repost_sessions_are_one_profiles_yes_answers_since_the_cutoff_newest_first()
    {
        var log = new EventLogger(DbPath);
        var now = DateTime.UtcNow;
        Started(log, "p1", now.AddDays(-8), """{"OK to repost":"Yes"}""");
        var older = Started(log, "p1", now.AddHours(-3), """{"ok to repost":"yes","name":"Ana"}""");
        Started(log, "p1", now.AddHours(-2), """{"OK to repost":"No"}""");
        Started(log, "p1", now.AddHours(-2), "not json");
        Started(log, "p2", now.AddHours(-1), """{"OK to repost":"Yes"}""");
        var newest = Started(log, "p1", now.AddMinutes(-5), """{"OK to repost":"Yes"}""");

        // The repost key and its "yes" answer match whatever their case. The 8-day-old session
        // falls before the cutoff, "No" and non-JSON answers are skipped, and p2 is excluded. A
        // limit of 1 keeps only the newest.
        Assert.Equal([newest.Id, older.Id], log.GetRepostSessions("p1", now.AddDays(-7), int.MaxValue).Select(s => s.Id));
        Assert.Equal([newest.Id], log.GetRepostSessions("p1", now.AddDays(-7), 1).Select(s => s.Id));
    }

    [Fact]
    public void Guest_details_are_blanked_in_the_time_range_and_only_there()
    {
        var log = new EventLogger(DbPath);
        var from = DateTime.UtcNow.AddDays(-30);
        var to = from.AddDays(10);
        const string answers = """{"name":"Ana","email":"ana@example.com","OK to repost":"Yes"}""";
        var inside = Started(log, "p1", from, answers, "+1 555 123 4567");
        var recipientOnly = Started(log, "p1", from.AddDays(1), recipient: "ana@example.com");
        var nothingToBlank = Started(log, "p1", from.AddDays(2), """{"OK to repost":"Yes"}""");
        var atTheEnd = Started(log, "p1", to, answers, "+1 555 123 4567");
        var otherProfile = Started(log, "p2", from.AddDays(1), answers, "+1 555 123 4567");

        // The count is 2, inside and recipientOnly. nothingToBlank is not counted, the session
        // starting exactly at `to` is untouched, and p2 is outside the profile filter.
        Assert.Equal(2, log.BlankGuestDetails(from, to, profileId: "p1"));

        var byId = log.GetRecentSessions().ToDictionary(s => s.Id);
        Assert.Null(byId[inside.Id].DeliveryRecipient);
        Assert.Null(byId[recipientOnly.Id].DeliveryRecipient);
        var left = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(byId[inside.Id].Answers!)!;
        // Name and email become empty strings, while the repost answer is kept.
        Assert.Equal(("", "", "Yes"), (left["name"], left["email"], left["OK to repost"]));
        Assert.Equal("""{"OK to repost":"Yes"}""", byId[nothingToBlank.Id].Answers);
        Assert.All([atTheEnd, otherProfile], s => Assert.Equal((answers, "+1 555 123 4567"), (byId[s.Id].Answers, byId[s.Id].DeliveryRecipient)));

        // With the full date range and a code, only that one session is blanked.
        Assert.Equal(1, log.BlankGuestDetails(DateTime.MinValue, DateTime.MaxValue, code: otherProfile.Code));
        Assert.Null(log.GetSessionByCode(otherProfile.Code)!.DeliveryRecipient);
        Assert.Equal("+1 555 123 4567", log.GetSessionByCode(atTheEnd.Code)!.DeliveryRecipient);
    }

    [Fact]
    public void A_file_of_the_older_schema_is_upgraded_in_place()
    {
        // Builds tables by hand: BoothEvents without a session-code column and Sessions without
        // Answers or Kind. Each table gets one row.
        using (var connection = new SqliteConnection($"Data Source={DbPath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE BoothEvents (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProfileId TEXT NOT NULL, TimestampUtc TEXT NOT NULL,
                    EventType TEXT NOT NULL, Detail TEXT NULL, Amount TEXT NULL);
                CREATE TABLE Sessions (Id TEXT PRIMARY KEY, Code TEXT NOT NULL, ProfileId TEXT NOT NULL, StartedUtc TEXT NOT NULL,
                    EndedUtc TEXT NULL, PhotoCount INTEGER NOT NULL DEFAULT 0, PrintCount INTEGER NOT NULL DEFAULT 0, Mode TEXT NULL,
                    AmountPaid TEXT NULL, DeliveryRecipient TEXT NULL);
                INSERT INTO BoothEvents (ProfileId, TimestampUtc, EventType, Amount) VALUES ('p1', '2025-01-01T10:00:00.0000000Z', 'PaymentApproved', '4.00');
                INSERT INTO Sessions (Id, Code, ProfileId, StartedUtc, PrintCount) VALUES ('8d7a1c5e-0000-4000-8000-000000000001', 'ABC23456', 'p1', '2025-01-01T10:00:00.0000000Z', 1);
                """;
            command.ExecuteNonQuery();
        }

        // Opening the file must add the missing columns, so that logging with a session code and
        // saving Answers and Kind work on it.
        var log = new EventLogger(DbPath);
        log.Log("p1", "SessionStarted", null, sessionCode: "NEW12345");
        var old = log.GetSessionByCode("ABC23456")!;
        old.Answers = """{"name":"Ana"}""";
        old.Kind = "Stills";
        log.UpsertSession(old);

        // The new event comes first, with its code and no amount. The old event has no code, and
        // its text amount reads back as 4.00.
        Assert.Equal([("NEW12345", (decimal?)null), (null, 4.00m)], log.GetRecent().Select(e => (e.SessionId, e.Amount)));
        var upgraded = log.GetSessionByCode("ABC23456")!;
        Assert.Equal((1, """{"name":"Ana"}""", "Stills"), (upgraded.PrintCount, upgraded.Answers, upgraded.Kind));
        // Opening a file that already has the columns must not throw.
        new EventLogger(DbPath);
    }
}
