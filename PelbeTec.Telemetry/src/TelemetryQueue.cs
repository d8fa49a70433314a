/*
 * Keeps telemetry events in a SQLite table until the flusher sends and deletes them. Every access
 * opens a fresh, unpooled connection under one lock, so calls from the app and from the flusher's
 * background loop run one at a time. Unique and relayed events each get their own row, and a
 * repeated event id is ignored. Aggregates share one row per type, key and day, through a partial
 * unique index and an upsert that adds to the row's count. Peek hands rows out most important
 * first, and Delete removes them by id.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Telemetry;

/// <summary>
/// Events waiting to be sent, in a local SQLite file. Unique events get a row each; aggregates
/// add to one row per type, key and day.
/// </summary>
public sealed class TelemetryQueue
{
    private readonly string _cs;
    private readonly TelemetryContext _ctx;
    private readonly object _gate = new();

    /// <summary>Also writes each queued event to the console.</summary>
    public bool Echo { get; set; }

    public TelemetryQueue(string dbPath, TelemetryContext ctx)
    {
        _ctx = ctx;
        // With pooling off, disposing a connection closes the file rather than returning it to a
        // pool, so nothing holds the database open between calls.
        _cs = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString();
        // The unique index covers only rows that have an agg_key, so unique events, whose agg_key
        // is null, never collide on it. It is also the conflict target that the aggregate upsert
        // names.
        Exec("""
            CREATE TABLE IF NOT EXISTS event(
              event_id TEXT PRIMARY KEY, type TEXT NOT NULL, prio INTEGER NOT NULL, agg_key TEXT,
              app TEXT, version TEXT, os TEXT, machine_id TEXT, license_key TEXT,
              ts_local TEXT, date_part INTEGER, count INTEGER NOT NULL DEFAULT 1, props TEXT);
            CREATE UNIQUE INDEX IF NOT EXISTS ix_event_agg ON event(type, agg_key, date_part) WHERE agg_key IS NOT NULL;
            """);
    }

    public void Clear() => Exec("DELETE FROM event");

    public void EnqueueAggregate(string type, TelemetryPriority prio, string aggKey, string propsJson)
    {
        var row = NewRow(type, propsJson);
        // Three aggregate calls with the same type and key on one local day leave one row. That
        // row has count 3, the latest ts_local and props, and the event id of the first call.
        Exec("""
            INSERT INTO event(event_id,type,prio,agg_key,app,version,os,machine_id,license_key,ts_local,date_part,count,props)
            VALUES($id,$type,$prio,$agg,$app,$ver,$os,$mid,$lic,$ts,$day,1,$props)
            ON CONFLICT(type, agg_key, date_part) WHERE agg_key IS NOT NULL
            DO UPDATE SET count = count + 1, ts_local = excluded.ts_local, props = excluded.props
            """, row, prio, aggKey);
        EchoRow(row);
    }

    public void EnqueueUnique(string type, TelemetryPriority prio, string propsJson)
    {
        // A fresh GUID per row means unique events never hit the event_id primary key and are all
        // kept.
        EnqueueRaw(NewRow(type, propsJson), prio);
    }

    /// <summary>Queues a row made elsewhere (relayed from a client); a repeated event id is kept once.</summary>
    public void EnqueueRaw(TelemetryRow row) => EnqueueRaw(row, row.Type == "error" ? TelemetryPriority.Error : TelemetryPriority.Low);

    private void EnqueueRaw(TelemetryRow row, TelemetryPriority prio)
    {
        // INSERT OR IGNORE drops a row whose event_id is already stored, so a relayed event that
        // arrives twice is counted once. The row keeps its own Count and gets a null agg_key. The
        // echo runs whether or not the row was inserted.
        Exec("""
            INSERT OR IGNORE INTO event(event_id,type,prio,agg_key,app,version,os,machine_id,license_key,ts_local,date_part,count,props)
            VALUES($id,$type,$prio,$agg,$app,$ver,$os,$mid,$lic,$ts,$day,$count,$props)
            """, row, prio, null);
        EchoRow(row);
    }

    /// <summary>The oldest rows, most important first.</summary>
    public List<TelemetryRow> Peek(int max)
    {
        var list = new List<TelemetryRow>();
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // prio DESC puts higher priorities first, and rowid keeps insertion order within one
            // priority. An aggregate row keeps its rowid when it is updated, so it is placed by
            // its first event of the day.
            cmd.CommandText = "SELECT event_id,type,app,version,os,machine_id,license_key,ts_local,date_part,count,props FROM event ORDER BY prio DESC, rowid LIMIT $max";
            cmd.Parameters.AddWithValue("$max", max);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new TelemetryRow
                {
                    EventId = r.GetString(0), Type = r.GetString(1), App = r.GetString(2), Version = r.GetString(3),
                    Os = r.GetString(4), MachineId = r.GetString(5), LicenseKey = r.IsDBNull(6) ? null : r.GetString(6),
                    TsLocal = r.GetString(7), DatePart = r.GetInt32(8), Count = r.GetInt32(9), PropsJson = r.GetString(10),
                });
        }
        return list;
    }

    public void Delete(IEnumerable<string> eventIds)
    {
        lock (_gate)
        {
            using var c = Open();
            // All deletes share one transaction. If a delete throws, disposing the uncommitted
            // transaction rolls back the whole batch. Ids that are not in the table delete
            // nothing.
            using var tx = c.BeginTransaction();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM event WHERE event_id = $id";
            var p = cmd.Parameters.Add("$id", SqliteType.Text);
            foreach (var id in eventIds) { p.Value = id; cmd.ExecuteNonQuery(); }
            tx.Commit();
        }
    }

    public int Count()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM event";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    private TelemetryRow NewRow(string type, string propsJson)
    {
        // Local time is used, so DatePart rolls over at local midnight, which starts a new
        // aggregate row. It holds the digits YYYYMMDD as one integer.
        var now = DateTime.Now;
        return new TelemetryRow
        {
            EventId = Guid.NewGuid().ToString("N"), Type = type, App = _ctx.App, Version = _ctx.Version,
            Os = RuntimeInformation.OSDescription, MachineId = _ctx.MachineId(),
            TsLocal = now.ToString("yyyy-MM-ddTHH:mm:ss"), DatePart = now.Year * 10000 + now.Month * 100 + now.Day,
            Count = 1, PropsJson = propsJson,
        };
    }

    private void EchoRow(TelemetryRow row)
    {
        if (Echo) Console.WriteLine($"[telemetry] {row.Type} {row.PropsJson}");
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    /// <summary>
    /// Shared by the schema, Clear and both inserts. Parameters are bound only when a row is
    /// passed. A null aggKey binds as SQL NULL, which is what marks a row as a unique event.
    /// </summary>
    private void Exec(string sql, TelemetryRow? row = null, TelemetryPriority prio = default, string? aggKey = null)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            if (row is not null)
            {
                cmd.Parameters.AddWithValue("$id", row.EventId);
                cmd.Parameters.AddWithValue("$type", row.Type);
                // Stored as an integer so that ORDER BY prio compares priorities numerically.
                cmd.Parameters.AddWithValue("$prio", (int)prio);
                cmd.Parameters.AddWithValue("$agg", (object?)aggKey ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$app", row.App);
                cmd.Parameters.AddWithValue("$ver", row.Version);
                cmd.Parameters.AddWithValue("$os", row.Os);
                cmd.Parameters.AddWithValue("$mid", row.MachineId);
                cmd.Parameters.AddWithValue("$lic", (object?)row.LicenseKey ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ts", row.TsLocal);
                cmd.Parameters.AddWithValue("$day", row.DatePart);
                cmd.Parameters.AddWithValue("$count", row.Count);
                cmd.Parameters.AddWithValue("$props", row.PropsJson);
            }
            cmd.ExecuteNonQuery();
        }
    }
}
