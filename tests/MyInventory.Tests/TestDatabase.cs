using System;
using System.IO;
using Divan;
using MyInventory.Sources.Grid;

namespace MyInventory.Tests
{
    /// <summary>
    /// A fresh database on the CouchDB server that ./run.sh test starts, set up as the program's start does
    /// </summary>
    public static class TestDatabase
    {
        /// <summary>
        /// Set once per process. The lock keeps test classes running at the same time from
        /// initializing twice.
        /// </summary>
        private static bool mInitialized;

        public static string DataPath(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location), "Data", name);
        }

        public static void Init()
        {
            lock (typeof(TestDatabase))
            {
                if (!mInitialized)
                {
                    // Relative paths the program reads, such as "./Icons", resolve against the
                    // test output directory.
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location));
                    DownloadPolicies.Load();
                    Context.LoadSettings(new string[0]);
                    // Gtk has to be initialized once before any window is built.
                    Gtk.Application.Init();
                    mInitialized = true;
                }
            }
        }

        public static ICouchDatabase Create(bool seeded = true)
        {
            Init();
            // a new database is a new start of the program: the inventories cached from another one go
            ((System.Collections.IDictionary)typeof(MyInventory.Repositories.Inventory).GetField("mCache",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
            var server = new CouchServer("localhost", 5984);
            // Each call gets its own database, so tests never see each other's documents.
            string name = "test" + Guid.NewGuid().ToString("N");
            server.CreateDatabase(name);
            var couchDb = server.GetDatabase(name);
            // Views are set up before seeding, as the program's start does.
            MainClass.SetupDatabaseViews(couchDb);
            if (seeded)
                new Context().PopulateCacheWithDefaults(couchDb);
            return couchDb;
        }
    }
}
