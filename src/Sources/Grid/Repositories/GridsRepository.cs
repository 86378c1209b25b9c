/*
 * Static helpers that fetch, list, save and delete grid documents. A grid is found either by its
 * document Guid or by its nick through the grids/all view.
 */
using System;
using Divan;
using System.Collections.Generic;


namespace MyInventory.Sources.Grid.Repositories
{
	public class Grids
	{
		public Grids ()
		{
		}
		
		public static Grid GetByDocId (ICouchDatabase couchDb, Guid id)
		{
			return couchDb.GetDocument<Grid>(id.ToString());
		}
		
		public static Grid GetByNick (ICouchDatabase couchDb, string nick)
		{
			var q = couchDb.Query("grids", "all");
			q.Key ("\"" + nick + "\"");
			return q.GetResult<CouchGenericViewResult>().ValueDocument<Grid>();
		}
		
		public static IEnumerable<Grid> GetAll(ICouchDatabase couchDb)
		{			
			var query = couchDb.Query("grids", "all");
			// Because the method yields lazily, the stream stays open until enumeration finishes
			// or the enumerator is disposed.
			using (var result = query.StreamResult<Grid>())
			{
				foreach(var g in result)
				{
					yield return g.Document;
				}
			}
		}
		
		public static void Save(ICouchDatabase couchDb, Grid grid)
		{
			couchDb.SaveDocument(grid);
		}
		
		public static void Delete(ICouchDatabase couchDb, Grid grid)
		{
			couchDb.DeleteDocument(grid);
		}
	}
}
