/*
 * Saves, loads and deletes byte-stream documents. Each stream that GetById fetches is kept in an
 * in-memory cache by id, so later reads and HasBytestream checks skip the database.
 */
using Divan;
using MyInventory.Model;
using System.Collections.Generic;

namespace MyInventory.Repositories
{
	public class ByteStream
	{
		public ByteStream ()
		{
		}
		
		public void Save(ICouchDatabase couchDb, Model.ByteStream b)
		{
			// A new document is always written. An existing one is written only if the passed
			// object carries a revision.
			if (!couchDb.HasDocument(b.Id) || b.Rev != null)
			{
				couchDb.SaveDocument(b);
			}
		}
		
		Dictionary<string, Model.ByteStream> mByteStreamCache = new Dictionary<string, Model.ByteStream>();
		
		public bool HasBytestream (ICouchDatabase couchDb, string id)
		{
			if (mByteStreamCache.ContainsKey (id)) 
				return true;
			
			return couchDb.HasDocument(id);
		}
		
		public void Delete(ICouchDatabase couchDb, Model.ByteStream b)
		{
			couchDb.DeleteDocument(b.Id, b.Rev);
			mByteStreamCache.Remove(b.Id);
		}
		
		public Model.ByteStream GetById (ICouchDatabase couchDb, string id)
		{
			if (!mByteStreamCache.ContainsKey (id)) 
			{
				var val = couchDb.GetDocument<Model.ByteStream>(id);
				// Misses are not cached, so a missing id is queried again on every call.
				if (val != null)
					mByteStreamCache.Add (id, val);
			}
			
			if (mByteStreamCache.ContainsKey (id))
				return mByteStreamCache [id];
			else
				return null;
	}	
	}
}
