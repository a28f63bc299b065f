/*
 * Supplies one lazily opened SQLite connection to SeldeTor.db3 in the app's personal documents
 * folder, and every later GetConnection call reuses it until Dispose closes it.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using SQLite;
using System.IO;
using SeldeTor.Droid;

namespace SeldeTor.Droid
{
    public class SQLiteService : ISQLite, IDisposable
    {
        SQLiteConnection conn;

        public void Dispose()
        {
            conn.Close();
        }

        public SQLiteConnection GetConnection()
        {
            if (conn == null)
            {
                string dbName = "SeldeTor.db3";
                string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                string fullPath = Path.Combine(folder, dbName);

                if (!File.Exists(fullPath))
                    File.Create(fullPath);

                // FullMutex puts the connection in serialized mode so it can be shared across
                // threads. The true argument makes sqlite-net store DateTime values as ticks, and
                // BusyTimeout waits up to 30 seconds on a locked database before a command fails.
                conn = new SQLiteConnection(Path.Combine(folder, dbName),
                                                        SQLiteOpenFlags.ReadWrite |
                                                        SQLiteOpenFlags.Create |
                                                        SQLiteOpenFlags.FullMutex,
                                            true)
                {
                    BusyTimeout = new TimeSpan(0, 0, 30)
                };

            }

            return conn;
        }
    }
}
