/*
 * A lazily created single instance that exposes one SeldeTorDatabase, built on first access to
 * Instance, alongside static fields for a SQLite handle and a base Uri.
 */
using System;

namespace SeldeTor
{
    public class ServiceProvider
    {
        public SeldeTorDatabase Database { get; }
        public static ISQLite SQLiteInstance;

        private static ServiceProvider instance;
        private ServiceProvider()
        {
            Database = new SeldeTorDatabase();
        }

        public static ServiceProvider Instance
        {
            get
            {
                // Only the first access constructs the instance; later accesses return the same
                // object and therefore the same database.
                if (instance == null)
                {
                    instance = new ServiceProvider();
                }
                return instance;
            }
        }
        public static Uri seldetorUri = new Uri("https://seldetor.example/");
    }
}
