/*
 * Stores asset documents in CouchDB by their Guid and moves their raw bytes into separate
 * byte-stream documents keyed by the hash from GetSHA1, so equal data is written once. Save writes
 * or repairs the byte stream first and records the hash on the asset as ByteStreamId, then saves
 * the asset document. Lookups, deletes and the allassets view all read the same documents.
 */
using System;
using Divan;
using MyInventory.Model;
using System.Collections.Generic;
using OpenMetaverse;

namespace MyInventory.Repositories
{
	public class Asset
	{
		public Asset ()
		{
		}
		
		public void Save(ICouchDatabase couchDb, Model.Asset a)
		{
			Save(couchDb, a, false);
		}
		
	
		public  void Save(ICouchDatabase couchDb, Model.Asset a, bool force)
		{
			// Without force, an asset whose document already exists is skipped entirely. Force
			// rewrites it after copying the stored revision onto the asset, so CouchDB accepts the
			// update instead of reporting a conflict.
			if (!couchDb.HasDocument(a.Id.ToString()) || force) 
			{
				if (HasAsset(couchDb, a.Id))
				{
					if(force) 
					{
						var temp = couchDb.GetDocument(a.AssetId.ToString());
						((ICouchDocument)a).Rev = temp.Rev;
					}
				}
				if (a.Data != null) 
				{
					var hash = Model.ByteStream.GetSHA1(a.Data);
					if (!couchDb.HasDocument (hash)) 
					{
						Context.ByteStreams.Save (couchDb, new Model.ByteStream (a.Data, hash));
					} 
					else
					{
						var b = Context.ByteStreams.GetById (couchDb, hash);
						// An existing byte-stream document whose data is empty is refilled from
						// this asset and saved again.
						if (b.Data.Length == 0)
						{
							b.Data = a.Data;
							Context.ByteStreams.Save(couchDb, b);
						}
					}
					a.ByteStreamId = hash;
				}
				couchDb.SaveArbitraryDocument (a);
			}		
		}
		
		public bool HasAsset(ICouchDatabase couchDb, Guid id)
		{
			return couchDb.HasDocument(id.ToString());
		}
		
		public void Delete (ICouchDatabase couchDb, Model.Asset a)
		{
			couchDb.DeleteDocument (((ICouchDocument)a).Id, ((ICouchDocument)a).Rev);
		}
		
		public void Delete(ICouchDatabase couchDb, Guid assetId)
		{
			couchDb.DeleteDocument(assetId.ToString(), couchDb.GetDocument(assetId.ToString()).Rev);
		}
		
		public Model.Asset GetByAssetId (ICouchDatabase couchDb, Guid assetId)
		{
			return couchDb.GetArbitraryDocument<Model.Asset>(assetId.ToString(), () => new Model.Asset());
		}
		
		public IEnumerable<Model.Asset> GetAll(ICouchDatabase couchDb)
		{
			var query = couchDb.Query("inventory", "allassets");
			var result = query.GetResult();
			foreach(Model.Asset a in result.ArbitraryValueDocuments<Model.Asset>(() => new Model.Asset()))
				yield return a;
		}
	}
}
