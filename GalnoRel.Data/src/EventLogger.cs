/*
 * Keeps a local SQLite log of booth events and customer sessions. The constructor settles the
 * database path and brings the schema up to date, Log appends event rows, and UpsertSession writes
 * session rows; the other methods read these back as lists, counts and totals. Each public method
 * opens its own short-lived connection from the one stored connection string, so no connection is
 * shared between calls. Timestamps are stored as round-trip ("O") text and compared as text in
 * range queries. Amounts pass through FormatAmount on the way in and ReadAmount on the way out.
 */
using System.Globalization;
using System.Text.Json;
using GalnoRel.Core.Cloud;
using GalnoRel.Core.Models;
using Microsoft.Data.Sqlite;

namespace GalnoRel.Data;

/// <summary>
/// Local booth event and sale log on SQLite. Amounts are stored as culture-
/// independent decimal text (F2) and read back into decimal. SQLite writes are
/// fast and local, so the synchronous writes here are deliberate.
/// </summary>
public sealed class EventLogger
{
    /// <summary>
    /// Set once in the constructor and the only instance state, so concurrent calls share nothing
    /// but the database file.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>The session table's columns, for every session read path.</summary>
    private const string SessionColumns = """
    SELECT Id, Code, ProfileId, StartedUtc, EndedUtc, PhotoCount, PrintCount, Mode, AmountPaid, DeliveryRecipient, Answers, Kind
    """;

    public EventLogger(string? databasePath = null)
    {
        // With no path given, the log lives in a GalnoRel folder under the per-user local
        // application data folder.
        databasePath ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalnoRel", "events.db");
        // SQLite creates a missing database file on open but not a missing folder, so the folder
        // is made first; this does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = $"Data Source={databasePath}";
        // Runs before any other method can be called, so every read and write finds the tables and
        // the later columns in place.
        EnsureSchema();
    }

    /// <summary>
    /// Re-runnable on every construction, because each statement is guarded by IF NOT EXISTS or by
    /// a column check.
    /// </summary>
    private void EnsureSchema()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS BoothEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProfileId TEXT NOT NULL,
                TimestampUtc TEXT NOT NULL,
                EventType TEXT NOT NULL,
                Detail TEXT NULL,
                Amount TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_BoothEvents_TimestampUtc ON BoothEvents (TimestampUtc);

            CREATE TABLE IF NOT EXISTS Sessions (
                Id TEXT PRIMARY KEY,
                Code TEXT NOT NULL,
                ProfileId TEXT NOT NULL,
                StartedUtc TEXT NOT NULL,
                EndedUtc TEXT NULL,
                PhotoCount INTEGER NOT NULL DEFAULT 0,
                PrintCount INTEGER NOT NULL DEFAULT 0,
                Mode TEXT NULL,
                AmountPaid TEXT NULL,
                DeliveryRecipient TEXT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Sessions_Code ON Sessions (Code);
            CREATE INDEX IF NOT EXISTS IX_Sessions_StartedUtc ON Sessions (StartedUtc);
            """;
        // The CREATE statements hold only the first layout. A new database gets SessionId, Answers
        // and Kind through the calls below, so those calls must run after this batch.
        command.ExecuteNonQuery();

        // Columns added after the first table layout.
        AddColumnIfMissing(connection, "BoothEvents", "SessionId", "TEXT NULL");
        AddColumnIfMissing(connection, "Sessions", "Answers", "TEXT NULL");
        AddColumnIfMissing(connection, "Sessions", "Kind", "TEXT NULL");
    }

    /// <summary>
    /// Add a column only when it is absent. SQLite cannot <c>ADD COLUMN IF NOT
    /// EXISTS</c>, so the introspection table valued function is the portable
    /// way to make this re-runnable on a database that already has it.
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection connection, string table, string column, string definition)
    {
        using (var check = connection.CreateCommand())
        {
            // table and column are internal literals, never user input.
            check.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $column;";
            check.Parameters.AddWithValue("$column", column);
            if (Convert.ToInt32(check.ExecuteScalar()) > 0)
            {
                return;
            }
        }

        using var alter = connection.CreateCommand();
        // The definition text is appended as given, so it must be a valid SQLite column definition
        // such as "TEXT NULL".
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// The timestamp is taken here at write time, not from the caller. Null optional values are
    /// written as SQL NULL. Any failure, including a failed open, is swallowed.
    /// </summary>
    public void Log(string profileId, string eventType, string? detail = null, decimal? amount = null, string? sessionId = null)
    {
        try
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO BoothEvents (ProfileId, TimestampUtc, EventType, Detail, Amount, SessionId)
                VALUES ($profileId, $timestamp, $eventType, $detail, $amount, $sessionId);
                """;
            command.Parameters.AddWithValue("$profileId", profileId);
            // UtcNow in "O" form ends in "Z". The range queries compare against this text, so
            // their bounds need the same UTC form to sort correctly.
            command.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$eventType", eventType);
            command.Parameters.AddWithValue("$detail", (object?)detail ?? DBNull.Value);
            // An amount of 12.5 is stored as "12.50", and a null amount is stored as NULL.
            command.Parameters.AddWithValue("$amount", FormatAmount(amount) ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$sessionId", (object?)sessionId ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        catch (Exception)
        {
            // Logging must never break the booth flow.
        }
    }

    /// <summary>The kiosk names the session argument by the code it passes.</summary>
    public void Log(string profileId, string eventType, string? detail, string? sessionCode) =>
        Log(profileId, eventType, detail, null, sessionCode);

    /// <summary>Culture-independent decimal text, so old rows stay readable everywhere.</summary>
    private static string? FormatAmount(decimal? amount) =>
        amount?.ToString("F2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses a stored amount. Invariant text without a comma is taken as is;
    /// text in the current culture's format (e.g. a comma as the decimal
    /// separator) is parsed with the current culture as a fallback.
    /// </summary>
    private static decimal? ReadAmount(string? stored)
    {
        // "12.50" parses invariantly and has no comma, so it returns 12.50. "12,50" would parse
        // invariantly as 1250, because commas are accepted as group separators, so any text with a
        // comma skips this branch.
        if (decimal.TryParse(stored, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant)
            && !(stored?.Contains(',') ?? false))
        {
            return invariant;
        }

        // Under a culture whose decimal separator is a comma, "12,50" gives 12.50. Null or text
        // that parses in neither culture gives null.
        return decimal.TryParse(stored, NumberStyles.Number, CultureInfo.CurrentCulture, out var legacy) ? legacy : null;
    }

    /// <summary>
    /// Returns the newest rows first by insert order (Id descending), not by timestamp.
    /// </summary>
    public List<BoothEvent> GetRecent(int limit = 200)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, ProfileId, TimestampUtc, EventType, Detail, Amount, SessionId
            FROM BoothEvents ORDER BY Id DESC LIMIT $limit;
            """;
        // SQLite treats a negative LIMIT as no limit, so -1 returns every row.
        command.Parameters.AddWithValue("$limit", limit);

        var results = new List<BoothEvent>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The stored "O" text is parsed and then converted to UTC, so a value carrying "Z"
            // comes back as a UTC-kind DateTime.
            results.Add(new BoothEvent
            {
                Id = reader.GetInt64(0),
                ProfileId = reader.GetString(1),
                TimestampUtc = DateTime.Parse(reader.GetString(2)).ToUniversalTime(),
                EventType = reader.GetString(3),
                Detail = reader.IsDBNull(4) ? null : reader.GetString(4),
                Amount = reader.IsDBNull(5) ? null : ReadAmount(reader.GetString(5)),
                SessionId = reader.IsDBNull(6) ? null : reader.GetString(6),
            });
        }

        return results;
    }

    /// <summary>
    /// Delivery counts per destination (email/sms/print), optionally for one
    /// profile.
    /// </summary>
    public Dictionary<string, int> DeliveryCounts(string? profileId = null)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Counts only DeliveryTriggered rows with a Detail. The Detail text is the destination
        // key, so rows logged without one do not appear.
        command.CommandText = profileId is null
            ? "SELECT Detail, COUNT(*) FROM BoothEvents WHERE EventType = 'DeliveryTriggered' AND Detail IS NOT NULL GROUP BY Detail;"
            : "SELECT Detail, COUNT(*) FROM BoothEvents WHERE EventType = 'DeliveryTriggered' AND Detail IS NOT NULL AND ProfileId = $p GROUP BY Detail;";
        if (profileId is not null)
        {
            command.Parameters.AddWithValue("$p", profileId);
        }

        // Lookups ignore case, so a caller can ask for "Email" or "email".
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Each distinct Detail value becomes a key holding that value's row count.
            counts[reader.GetString(0)] = reader.GetInt32(1);
        }

        return counts;
    }

    /// <summary>
    /// Figures for one profile from <paramref name="sinceUtc"/>:
    /// sessions, prints, approved payments and their gross, and declined payments.
    /// </summary>
    public (int Sessions, int Prints, int Payments, decimal Gross, int Declined) GetDayTotals(string profileId, DateTime sinceUtc)
    {
        // Reads the Sessions table and then BoothEvents over one connection, using the same lower
        // bound for both.
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // Formatted without conversion, so sinceUtc must already be UTC-kind for its text to end
        // in "Z" like the stored values.
        var since = sinceUtc.ToString("O");

        int sessions = 0;
        int prints = 0;
        using (var command = connection.CreateCommand())
        {
            // COALESCE turns the NULL sum over zero matching sessions into 0, which GetInt32 can
            // read.
            command.CommandText = "SELECT COUNT(*), COALESCE(SUM(PrintCount), 0) FROM Sessions WHERE ProfileId = $p AND StartedUtc >= $since;";
            command.Parameters.AddWithValue("$p", profileId);
            command.Parameters.AddWithValue("$since", since);
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                sessions = reader.GetInt32(0);
                prints = reader.GetInt32(1);
            }
        }

        int payCount = 0;
        int declined = 0;
        decimal gross = 0m;
        using (var command = connection.CreateCommand())
        {
            // Only these two event types are fetched, so every other row in the window is ignored.
            command.CommandText = "SELECT EventType, Amount FROM BoothEvents WHERE ProfileId = $p AND TimestampUtc >= $since AND EventType IN ('PaymentApproved', 'PaymentDeclined');";
            command.Parameters.AddWithValue("$p", profileId);
            command.Parameters.AddWithValue("$since", since);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // For example, rows Approved "5.00", Approved NULL and Declined give Payments 2,
                // Gross 5.00 and Declined 1.
                if (reader.GetString(0) == "PaymentDeclined")
                {
                    declined++;
                }
                else
                {
                    payCount++;
                    // An approved payment with no amount, or one that cannot be read, still counts
                    // as a payment but adds nothing to the gross.
                    if (!reader.IsDBNull(1) && ReadAmount(reader.GetString(1)) is { } amount)
                    {
                        gross += amount;
                    }
                }
            }
        }

        return (sessions, prints, payCount, gross, declined);
    }

    /// <summary>
    /// Covers all profiles. Unlike GetDayTotals, it counts Error events instead of declines and
    /// ignores sessions.
    /// </summary>
    public (int PaymentCount, decimal Total, int ErrorCount) GetSummary(DateTime sinceUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        int paymentCount;
        using (var command = connection.CreateCommand())
        {
            // The count includes approved rows with a NULL amount, so it can exceed the number of
            // rows that contribute to the total.
            command.CommandText = "SELECT COUNT(*) FROM BoothEvents WHERE EventType = 'PaymentApproved' AND TimestampUtc >= $since;";
            command.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));
            paymentCount = Convert.ToInt32(command.ExecuteScalar());
        }

        decimal total = 0m;
        using (var command = connection.CreateCommand())
        {
            // The sum is done in C# through ReadAmount, because amounts are stored as text that
            // may be in either format.
            command.CommandText = "SELECT Amount FROM BoothEvents WHERE EventType = 'PaymentApproved' AND TimestampUtc >= $since;";
            command.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (!reader.IsDBNull(0) && ReadAmount(reader.GetString(0)) is { } amount)
                {
                    total += amount;
                }
            }
        }

        using var errorCommand = connection.CreateCommand();
        // Matches the literal type name "Error" exactly, as text.
        errorCommand.CommandText = "SELECT COUNT(*) FROM BoothEvents WHERE EventType = 'Error' AND TimestampUtc >= $since;";
        errorCommand.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));
        var errorCount = Convert.ToInt32(errorCommand.ExecuteScalar());

        return (paymentCount, total, errorCount);
    }

    /// <summary>Inserts the record, or updates it at end of session.</summary>
    public void UpsertSession(SessionRecord session)
    {
        // Throws before a connection is opened, so a null record never reaches the database.
        ArgumentNullException.ThrowIfNull(session);

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // On an existing Id, only the end-of-session fields are updated. Code, ProfileId and
        // StartedUtc keep the values from the first insert. A new Id with an existing Code breaks
        // the unique Code index, and the insert throws.
        command.CommandText = """
            INSERT INTO Sessions (Id, Code, ProfileId, StartedUtc, EndedUtc, PhotoCount, PrintCount, Mode, AmountPaid, DeliveryRecipient, Answers, Kind)
            VALUES ($id, $code, $profileId, $startedUtc, $endedUtc, $photoCount, $printCount, $mode, $amountPaid, $recipient, $answers, $kind)
            ON CONFLICT(Id) DO UPDATE SET
                EndedUtc = excluded.EndedUtc,
                PhotoCount = excluded.PhotoCount,
                PrintCount = excluded.PrintCount,
                Mode = excluded.Mode,
                AmountPaid = excluded.AmountPaid,
                DeliveryRecipient = excluded.DeliveryRecipient,
                Answers = excluded.Answers,
                Kind = excluded.Kind;
            """;
        // The "D" form is the hyphenated 36-character text that ReadSession parses back with
        // Guid.Parse.
        command.Parameters.AddWithValue("$id", session.Id.ToString("D"));
        command.Parameters.AddWithValue("$code", session.Code);
        command.Parameters.AddWithValue("$profileId", session.ProfileId);
        command.Parameters.AddWithValue("$startedUtc", session.StartedUtc.ToString("O"));
        command.Parameters.AddWithValue("$endedUtc", session.EndedUtc?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$photoCount", session.PhotoCount);
        command.Parameters.AddWithValue("$printCount", session.PrintCount);
        command.Parameters.AddWithValue("$mode", session.Mode ?? (object)DBNull.Value);
        // Uses the same F2 invariant text as event amounts, so ReadAmount reads both.
        command.Parameters.AddWithValue("$amountPaid", FormatAmount(session.AmountPaid) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$recipient", session.DeliveryRecipient ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$answers", session.Answers ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$kind", session.Kind ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Orders by the StartedUtc text. This is chronological only while every stored value is in the
    /// same UTC "O" form.
    /// </summary>
    public List<SessionRecord> GetRecentSessions(int limit = 100)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"{SessionColumns} FROM Sessions ORDER BY StartedUtc DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);

        var results = new List<SessionRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadSession(reader));
        }

        return results;
    }

    /// <summary>
    /// Every session started since <paramref name="sinceUtc"/>, newest first,
    /// optionally for one profile.
    /// </summary>
    public List<SessionRecord> GetSessionsSince(DateTime sinceUtc, string? profileId = null)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The profile condition and its parameter are added together, so the SQL and the
        // parameters stay in step.
        command.CommandText = $"{SessionColumns} FROM Sessions WHERE StartedUtc >= $since"
            + (profileId is null ? "" : " AND ProfileId = $profile")
            + " ORDER BY StartedUtc DESC;";
        // A Local or Unspecified sinceUtc is converted to UTC first, so its text compares in the
        // same form as the stored values.
        command.Parameters.AddWithValue("$since", sinceUtc.ToUniversalTime().ToString("O"));
        if (profileId is not null)
        {
            command.Parameters.AddWithValue("$profile", profileId);
        }

        var results = new List<SessionRecord>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(ReadSession(reader));
        }

        return results;
    }

    /// <summary>
    /// Sessions of one profile started since <paramref name="sinceUtc"/> whose guest said yes to
    /// reposting, newest first, at most <paramref name="limit"/>.
    /// </summary>
    public List<SessionRecord> GetRepostSessions(string profileId, DateTime sinceUtc, int limit) =>
        [.. GetSessionsSince(sinceUtc, profileId).Where(s => RepostCheckbox.SaidYes(AnswersOf(s.Answers))).Take(limit)];

    /// <summary>The stored answers by question; none (null) when there are none or the text is not an answers object.</summary>
    private static Dictionary<string, string>? AnswersOf(string? stored)
    {
        try
        {
            // Expects a JSON object whose values are all strings. The text "null" also yields
            // null.
            return stored is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stored);
        }
        catch (JsonException)
        {
            // Malformed JSON, or an object with non-string values, is treated as having no answers
            // rather than failing the repost filter.
            return null;
        }
    }

    /// <summary>
    /// Blanks the guest's name, email and phone in the answers, and the delivery recipient, of every
    /// session started from <paramref name="fromUtc"/> up to but not including <paramref name="toUtc"/>,
    /// optionally of one profile or one session code. Returns how many sessions held details to blank.
    /// </summary>
    public int BlankGuestDetails(DateTime fromUtc, DateTime toUtc, string? profileId = null, string? code = null)
    {
        // Reads the matching sessions first and updates them afterwards, all inside one
        // transaction.
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // If any update throws, the transaction is disposed without Commit and no session is
        // changed.
        using var transaction = connection.BeginTransaction();
        var blanked = new List<(string Id, string? Answers)>();
        using (var command = connection.CreateCommand())
        {
            // The range is half-open: StartedUtc >= from and StartedUtc < to. Optional filters
            // narrow it by profile or by exact code.
            command.CommandText = "SELECT Id, Answers, DeliveryRecipient FROM Sessions WHERE StartedUtc >= $from AND StartedUtc < $to"
                + (profileId is null ? "" : " AND ProfileId = $profile")
                + (code is null ? "" : " AND Code = $code")
                + ";";
            command.Parameters.AddWithValue("$from", fromUtc.ToUniversalTime().ToString("O"));
            command.Parameters.AddWithValue("$to", toUtc.ToUniversalTime().ToString("O"));
            if (profileId is not null)
            {
                command.Parameters.AddWithValue("$profile", profileId);
            }

            if (code is not null)
            {
                command.Parameters.AddWithValue("$code", code);
            }

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var answers = reader.IsDBNull(1) ? null : reader.GetString(1);
                // A null result from GuestList.Blank is taken to mean there was nothing in the
                // answers to blank.
                var blank = GuestList.Blank(answers);
                // A session with no contact or name in its answers and no recipient is left as it is.
                if (blank is not null || !reader.IsDBNull(2))
                {
                    // When Blank returns null, the original answers are written back unchanged, so
                    // only the delivery recipient is cleared.
                    blanked.Add((reader.GetString(0), blank ?? answers));
                }
            }
        }

        // Runs after the reader is disposed, so the updates do not overlap the open SELECT on this
        // connection.
        foreach (var (id, answers) in blanked)
        {
            using var update = connection.CreateCommand();
            update.CommandText = "UPDATE Sessions SET Answers = $answers, DeliveryRecipient = NULL WHERE Id = $id;";
            update.Parameters.AddWithValue("$answers", (object?)answers ?? DBNull.Value);
            update.Parameters.AddWithValue("$id", id);
            update.ExecuteNonQuery();
        }

        transaction.Commit();
        // The count includes sessions whose answers were untouched but whose recipient was
        // cleared.
        return blanked.Count;
    }

    /// <summary>Look up a session by the short code shown to customers. Case-insensitive.</summary>
    public SessionRecord? GetSessionByCode(string code)
    {
        // A code that Normalize rejects returns null without opening the database.
        var normalized = GalnoRel.Core.SessionCode.Normalize(code);
        if (normalized is null)
        {
            return null;
        }

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // SQLite compares with its default case-sensitive collation here, so stored codes must
        // already be in the normalized form for this lookup to find them.
        command.CommandText = $"{SessionColumns} FROM Sessions WHERE Code = $code LIMIT 1;";
        command.Parameters.AddWithValue("$code", normalized);

        using var reader = command.ExecuteReader();
        // LIMIT 1 together with the unique Code index yields at most one session.
        return reader.Read() ? ReadSession(reader) : null;
    }

    /// <summary>
    /// Column positions follow the order in SessionColumns, so a change to either must be matched
    /// in the other.
    /// </summary>
    private static SessionRecord ReadSession(SqliteDataReader reader) => new SessionRecord
    {
        Id = Guid.Parse(reader.GetString(0)),
        Code = reader.GetString(1),
        ProfileId = reader.GetString(2),
        StartedUtc = DateTime.Parse(reader.GetString(3)).ToUniversalTime(),
        EndedUtc = reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4)).ToUniversalTime(),
        PhotoCount = reader.GetInt32(5),
        PrintCount = reader.GetInt32(6),
        Mode = reader.IsDBNull(7) ? null : reader.GetString(7),
        AmountPaid = reader.IsDBNull(8) ? null : ReadAmount(reader.GetString(8)),
        DeliveryRecipient = reader.IsDBNull(9) ? null : reader.GetString(9),
        Answers = reader.IsDBNull(10) ? null : reader.GetString(10),
        Kind = reader.IsDBNull(11) ? null : reader.GetString(11),
    };
}
