/*
 * Starts the application: configures log4net, initializes Gtk, loads download policies and
 * settings, and opens or creates the CouchDB database on localhost. It then installs design
 * documents built from embedded resources, seeds the context cache and shows the main window
 * inside the Gtk loop. Any exception escaping startup or the loop is logged as fatal, and
 * termination is logged in every case.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using log4net;
using log4net.Config;
using Nini.Config;
using Divan;
using OpenMetaverse;
using MyInventory.Sources.Grid;
using MyInventory.UI;
using PortableInventory;

namespace MyInventory
{
    class MainClass
    {
        public const int LongTimeout = 30000;

        public MainClass()
        {
        }
            
        /// <summary>
        /// Takes the last two dot-separated segments once the extension is removed, e.g.
        /// "X.CouchDb.Setup.Views.items.by_name.js" gives docName "items" and viewName "by_name"; a
        /// name with fewer than two segments would index out of range.
        /// </summary>
        private static void ExtractDesignDocName(string resourceName, out string docName, out string viewName)
        {
            string resNamePart = Path.GetFileNameWithoutExtension(resourceName);
            var splitParts = resNamePart.Split('.');
            docName = splitParts[splitParts.Length - 2];
            viewName = splitParts[splitParts.Length - 1];
        }

        public static string ExtractResourceText(string resourceName)
        {
            // GetCallingAssembly looks the resource up in the caller's assembly, so the name must
            // exist there.
            using (Stream stream = Assembly.GetCallingAssembly().GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream)) {
                return reader.ReadToEnd();
            }
        }

        private static List<CouchDesignDocument> ExtractAndBuildDesignDocuments(ICouchDatabase couchDb)
        {
            Dictionary<string, CouchDesignDocument> documents = new Dictionary<string, CouchDesignDocument>();
            foreach (string resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
                if (resourceName.Contains("CouchDb.Setup.Views"))
                {
                    string docName, viewName;
                    ExtractDesignDocName(resourceName, out docName, out viewName);
                    CouchDesignDocument designDoc;
                    // Resources sharing a docName are grouped into one design document, created
                    // only on first sight.
                    if (!documents.TryGetValue(docName, out designDoc)) {
                        designDoc = couchDb.NewDesignDocument(docName);
                        documents[docName] = designDoc;
                    }
                    // This entry becomes the design document's validation function instead of a
                    // view.
                    if (viewName == "validate_doc_update")
                    {
                        designDoc.ValidationFunction = ExtractResourceText(resourceName);
                    } else {
                        designDoc.AddView(viewName, ExtractResourceText(resourceName));
                    }
                }
            }
            return documents.Values.ToList();
        }

        public static void SetupDatabaseViews(ICouchDatabase couchDb)
        {
            var designDocuments = ExtractAndBuildDesignDocuments(couchDb);
            foreach (var docDesign in designDocuments) {
                // Synch runs once per design document, after all its views and any validation
                // function have been gathered.
                docDesign.Synch();
            }
        }

        private static ICouchDatabase SetupCouch()
        {
            // Setup the database access
            CouchServer server = new CouchServer("localhost", 5984);
            ICouchDatabase couchDb = null;

            // The name comes from settings with "myinventory" as default, so Context.LoadSettings
            // must run before this.
            string dbname = Context.GetSetting("Database", "Name", "myinventory");
            if (!server.HasDatabase(dbname)) {
                server.CreateDatabase(dbname);
            }
            couchDb = server.GetDatabase(dbname);
                
            // Check for missing views and install as needed
            SetupDatabaseViews(couchDb);

            return couchDb;
        }
        
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            ILog Logger = LogManager.GetLogger("MyInventory");
            Logger.Info("MyInventory is starting");

            try {

                // Order matters: settings load before SetupCouch reads the database name, and the
                // database exists before the context cache and window use it.
                Application.Init();
                DownloadPolicies.Load();
                Context.LoadSettings(args);
                
                ICouchDatabase couchDb = SetupCouch();
                Context context = new Context();
                context.PopulateCacheWithDefaults(couchDb);   
                
                MainWindow win = new MainWindow(couchDb);
                win.Show();
           
                // Blocks until the Gtk main loop quits.
                Application.Run();

            } catch (Exception ex) {

                Logger.Fatal("MyInventory caught exception", ex);

            } finally {

                Logger.Info("MyInventory is terminating");
            }
        }
    }
}
