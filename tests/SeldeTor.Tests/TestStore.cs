/*
 * Gives the tests one shared SQLite store in a temporary folder. Reset installs the temporary
 * connection once and lets the app build its tables. It then deletes every row while keeping the
 * schema. Test parallelization is disabled because all tests share this one connection and file.
 */
using System;
using System.IO;
using SeldeTor;
using SQLite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeTor.Tests
{
    // The app's store on a database file in a fresh temporary folder; Reset() empties every table before a test.
    public static class TestStore
    {
        public static SeldeTorDatabase Database => ServiceProvider.Instance.Database;

        public static void Reset()
        {
            if (ServiceProvider.SQLiteInstance == null)
                ServiceProvider.SQLiteInstance = new TempSQLite();
            SeldeTorDatabase created = ServiceProvider.Instance.Database; // creates the tables on first use
            SQLiteConnection conn = ServiceProvider.SQLiteInstance.GetConnection();
            conn.RunInTransaction(() =>
            {
                // Reading table names from sqlite_master picks up every table the app created,
                // while the sqlite_% filter skips SQLite's internal tables.
                foreach (string table in conn.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"))
                    conn.Execute("DELETE FROM \"" + table + "\"");
            });
        }

        class TempSQLite : ISQLite
        {
            /// <summary>
            /// Created lazily and cached, so every caller shares a single connection.
            /// </summary>
            SQLiteConnection conn;

            public SQLiteConnection GetConnection()
            {
                if (conn == null)
                {
                    // A GUID in "N" format gives each run its own folder, so runs never collide.
                    string folder = Path.Combine(Path.GetTempPath(), "SeldeTor.Tests." + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    conn = new SQLiteConnection(Path.Combine(folder, "SeldeTor.db3"),
                                                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                                                true)
                    {
                        BusyTimeout = new TimeSpan(0, 0, 30)
                    };
                    AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                    {
                        // The connection is closed first so the database file is released before
                        // its folder is deleted.
                        conn.Close();
                        Directory.Delete(folder, true);
                    };
                }
                return conn;
            }
        }
    }
}
