/*
 * Static helpers that load, save and delete IarSource documents in CouchDB.
 */
using System.Collections.Generic;
using Divan;

namespace MyInventory.Sources.Iar.Repositories
{
	public class Iars
	{
		public Iars ()
		{
		}
		
        /// <summary>
        /// Lazily streams the iars/all view, so nothing is queried until enumeration starts. Each
        /// document is initialized with the database before it is yielded, and the stream is
        /// disposed when enumeration ends or stops early.
        /// </summary>
        public static IEnumerable<IarSource> GetAll(ICouchDatabase couchDb)
        {
            CouchQuery query = couchDb.Query("iars", "all");
            using (CouchViewResultStream<IarSource> result = query.StreamResult<IarSource>())
            {
                foreach (CouchRecord<IarSource> iar in result)
                {
                    IarSource src = iar.Document;
					src.Initialize(couchDb);
                    yield return src;
                }
            }
        }

		public static void Save(ICouchDatabase couchDb, IarSource iar)
		{
			couchDb.SaveDocument(iar);
		}
		
		public static void Delete(ICouchDatabase couchDb, IarSource iar)
		{
			couchDb.DeleteDocument(iar);
		}
	}
}
