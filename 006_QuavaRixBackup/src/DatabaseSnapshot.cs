using System.Diagnostics;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace QuavaRix.Backup;

/// <summary>
/// Takes a copy of a database while it is open and in use, without writing
/// into the live file.
/// </summary>
public static class DatabaseSnapshot
{
    /// <summary>
    /// How long the copy goes on in small steps. Once this has passed, the
    /// rest is copied in a single step, which keeps writers waiting until it
    /// is done.
    /// </summary>
    public static readonly TimeSpan OnlineDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pages copied per step. The shop keeps selling between steps, so this
    /// only decides how often, not whether, writes must wait.
    /// </summary>
    public const int PagesPerStep = 4096;

    /// <summary>
    /// How many times the copy may start over because a writer changed the
    /// source, before the rest is copied in a single step.
    /// </summary>
    public const int MaxRestarts = 3;

    /// <summary>
    /// Copies the live database with SQLite's own online backup (the
    /// sqlite3_backup_* page copy) into a scratch .pages file beside
    /// <paramref name="destinationFile"/>, then compacts that scratch copy
    /// with VACUUM INTO onto <paramref name="destinationFile"/> and deletes
    /// the scratch file. A remote database has no local file and is refused.
    /// </summary>
    public static OnlineCopyReport CreateCompactCopyOnline(AgroDatabase database,
        string destinationFile, int pagesPerStep = PagesPerStep,
        TimeSpan? stepPause = null, TimeSpan? deadline = null,
        int maxRestarts = MaxRestarts)
    {
        ArgumentNullException.ThrowIfNull(database);
        if (database.IsRemote)
        {
            // There is no local file to copy on a till that is not the main
            // counter.
            throw new MainCounterOnlyException("Backup, restore and data reset");
        }
        var scratch = destinationFile + ".pages";
        try
        {
            var online = OnlinePageCopy(database.Path, scratch, pagesPerStep,
                stepPause ?? TimeSpan.Zero, deadline ?? OnlineDeadline,
                maxRestarts);
            // VACUUM INTO refuses a destination that already exists and is not empty, so the old
            // copy is removed first.
            File.Delete(destinationFile);
            // A plain read-only connection to the scratch copy, no schema
            // upgrade.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = scratch, Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "VACUUM INTO $path";
                command.Parameters.AddWithValue("$path", destinationFile);
                command.ExecuteNonQuery();
            }
            // The report describes the online page copy only; the VACUUM INTO step adds nothing to
            // it.
            return online;
        }
        finally
        {
            // The scratch copy is removed whether or not the compaction worked; an IOException
            // here is swallowed so it cannot hide the error that ended the try block.
            try { File.Delete(scratch); } catch (IOException) { }
        }
    }

    /// <summary>
    /// sqlite3_backup_init/_step/_finish. A step that finds the source busy
    /// or locked is tried again after a short sleep; any other error stops
    /// the copy. When the pages left grow between steps, a writer has made
    /// the copy start over, and that counts as a restart. Once
    /// <paramref name="maxRestarts"/> restarts or <paramref name="deadline"/>
    /// are reached, the rest is copied in a single step.
    /// </summary>
    private static OnlineCopyReport OnlinePageCopy(
        string sourceFile, string destinationFile, int pagesPerStep,
        TimeSpan stepPause, TimeSpan deadline, int maxRestarts)
    {
        // Measured from before the scratch is deleted, so the deadline
        // covers the whole copy.
        var clock = Stopwatch.StartNew();
        // Any scratch file left from an earlier run is removed so the page copy starts into an
        // empty file.
        File.Delete(destinationFile);
        var steps = 0;
        var restarts = 0;
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = sourceFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        };
        using var source = new SqliteConnection(builder.ToString());
        var scratch = new SqliteConnectionStringBuilder
        {
            DataSource = destinationFile, Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        using var target = new SqliteConnection(scratch.ToString());
        source.Open();
        target.Open();
        var backup = raw.sqlite3_backup_init(target.Handle, "main",
            source.Handle, "main");
        // A null or invalid handle means the copy never started; the reason is read from the
        // target connection, where sqlite3_backup_init records it.
        if (backup == null || backup.IsInvalid)
        {
            throw new IOException("The online backup could not start: "
                + raw.sqlite3_errmsg(target.Handle).utf8_to_string());
        }
        try
        {
            // Starts at the largest int so the first reading of pages left can never look like
            // growth and count as a restart.
            var pagesLeft = int.MaxValue;
            var pausing = false;
            while (true)
            {
                // Out of restarts or out of time: copy everything that is
                // left in one step.
                pausing = pausing || restarts >= maxRestarts || clock.Elapsed >= deadline;
                // A page count of -1 tells sqlite3_backup_step to copy every page still left in
                // one call, so from here on writers wait until the copy finishes.
                var step = raw.sqlite3_backup_step(backup, pausing ? -1 : pagesPerStep);
                steps++;
                if (step is raw.SQLITE_DONE)
                {
                    return new OnlineCopyReport(clock.Elapsed, steps, restarts, pausing);
                }
                switch (step)
                {
                    case raw.SQLITE_OK:
                        break;
                    case raw.SQLITE_BUSY:
                    case raw.SQLITE_LOCKED:
                        break;
                    default:
                        throw new IOException("The online backup stopped ("
                            + step + "): "
                            + raw.sqlite3_errmsg(target.Handle).utf8_to_string());
                }
                // More pages left than after the previous step means a
                // writer changed the source and the copy started over.
                var remaining = raw.sqlite3_backup_remaining(backup);
                // Growth in pages left, not a fixed count, is the sign a writer reset the copy;
                // three steps leaving 900, 500, then 1200 pages count as one restart.
                if (remaining > pagesLeft)
                {
                    restarts++;
                }
                pagesLeft = remaining;
                // A busy or locked step copied nothing, so it sleeps only 1 ms and does not use
                // the longer stepPause.
                if (step is not raw.SQLITE_OK)
                {
                    // Busy or locked: give the writer a moment before the
                    // next try.
                    Thread.Sleep(1);
                }
                else if (stepPause > TimeSpan.Zero && !pausing)
                {
                    // No pause once the rest is being copied in one step.
                    Thread.Sleep(stepPause);
                }
            }
        }
        finally
        {
            // Runs on every exit, including a thrown error, so the backup handle is released and
            // the scratch connection is not left in the middle of a copy.
            raw.sqlite3_backup_finish(backup);
        }
    }

    /// <summary>
    /// Copies the database file exactly while the database is held
    /// exclusively.
    /// </summary>
    public static void CreateExactCopy(AgroDatabase database, string destinationFile)
    {
        // Exclusive takes a function with a result, so the copy returns true only to satisfy that
        // signature.
        database.Exclusive(() =>
        {
            CopyFile(database.Path, destinationFile);
            return true;
        });
    }

    /// <summary>
    /// Copies a database file with SQLite's backup into a partial file that
    /// is renamed onto <paramref name="destinationFile"/> once complete.
    /// </summary>
    public static void CopyFile(string sourceFile, string destinationFile)
    {
        var partial = destinationFile + ".part";
        // A partial file left from an earlier failed run would otherwise become the backup target.
        File.Delete(partial);
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourceFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false
        };
        using (var source = new SqliteConnection(sourceBuilder.ToString()))
        {
            var targetBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = partial, Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            using var target = new SqliteConnection(targetBuilder.ToString());
            source.Open();
            target.Open();
            source.BackupDatabase(target);
        }
        // The destination is replaced only after the backup has fully finished, so it never holds
        // a half-written database.
        File.Move(partial, destinationFile, overwrite: true);
    }

    /// <summary>
    /// Writes a compacted copy with VACUUM INTO while the database is held
    /// exclusively.
    /// </summary>
    public static void CreateCompactCopy(AgroDatabase database, string destinationFile)
    {
        database.Exclusive(() =>
        {
            // VACUUM INTO fails when the destination exists and is not empty.
            File.Delete(destinationFile);
            // The connection is opened inside the exclusive hold, so no writer can change the file
            // while VACUUM INTO reads it.
            using var connection = database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "VACUUM INTO $path";
            command.Parameters.AddWithValue("$path", destinationFile);
            command.ExecuteNonQuery();
            return true;
        });
    }
}
