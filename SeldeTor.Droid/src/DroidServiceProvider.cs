/*
 * Builds one shared holder for the app's database and login manager on first use. Its static
 * constructor registers the SQLite service with ServiceProvider before any instance exists, so the
 * registration is in place before either object is constructed.
 */
using SeldeTor.Droid;

namespace SeldeTor.Droid
{
    public class DroidServiceProvider
    {
        static DroidServiceProvider()
        {
            ServiceProvider.SQLiteInstance = new SQLiteService();
        }


        private DroidServiceProvider()
        {
            Database = new SeldeTorDatabase();
            LoginManager= new LoginManager();
        }

        private static DroidServiceProvider instance;

        public static DroidServiceProvider Instance
        {
            get
            {
                // Created on first read, and later reads return the same object.
                if (instance == null)
                    instance = new DroidServiceProvider();
                return instance;
            }
        }

        public SeldeTorDatabase Database { get; }

        public LoginManager LoginManager { get; }

    }

}
