/*
 * Static helpers that load, save and delete grid account documents and query the accounts views.
 * Every account these lookups return, whether by id, by name, by nick, by grid or all at once, is
 * first initialized with the database.
 */
using System;
using System.Collections.Generic;
using Divan;
using Newtonsoft.Json;

namespace MyInventory.Sources.Grid.Repositories
{
	public class Accounts
	{
		public Accounts ()
		{

		}
		
		public static Account GetById(ICouchDatabase couchDb, Guid id)
		{
			var retVal = couchDb.GetDocument<Account>(id.ToString());
			retVal.Initialize(couchDb);
			return retVal;
		}
		
		public static void Save(ICouchDatabase couchDb, Account account)
		{
			couchDb.SaveDocument(account);
		}
		
		public static void Delete(ICouchDatabase couchDb, Account account)
		{
			couchDb.DeleteDocument(account);
		}
		
		public static Account GetByName (ICouchDatabase couchDb, string gridNick, string first, string last)
		{
			var q = couchDb.Query ("accounts", "all");
			// Looks up the exact [gridNick, first, last] key. It is serialized as a JSON array so
			// quotes in the names are escaped.
			q.Key (JsonConvert.SerializeObject (new[] { gridNick, first, last }));
			
			var retVal = q.GetResult<CouchGenericViewResult>().ValueDocument<Account>();
			if (retVal != null)
				retVal.Initialize (couchDb);
			return retVal;
		}
		
		public static IList<Account> GetAll (ICouchDatabase couchDb)
		{
			var retVal = new List<Account>();
			var query = couchDb.Query("accounts", "all");
			// The streamed accounts are collected into a list inside the using block, so the
			// stream is closed before the list is returned.
			using (var result = query.StreamResult<Account>())
			{
				foreach(var record in result)
				{
					var item = record.Document;
					item.Initialize(couchDb);
					retVal.Add(item);
				}
			}
			return retVal;
		}
		

		public static IEnumerable<Account> GetByNick (ICouchDatabase couchDb, string nick)
		{
			var retVal = new List<Account>();
			var q = couchDb.Query ("accounts", "all");
			// The range from [nick] to [nick,{}] matches every key whose first element equals
			// nick. In CouchDB key order an object sorts after any string or number, so any later
			// elements fall inside it.
			q.StartKey("[" + JsonConvert.ToString (nick) + "]");
			q.EndKey("[" + JsonConvert.ToString (nick) + ",{}]");
			
			foreach (var item in q.GetResult<CouchGenericViewResult>().ValueDocuments<Account>())
			{
				item.Initialize (couchDb);
				retVal.Add (item);
			}
			return retVal;
		}
		
		public static IEnumerable<Account> GetByGridId (ICouchDatabase couchDb, string gridId)
		{
			var retVal = new List<Account>();
			var q = couchDb.Query ("accounts", "byGridId");
			q.Key ("\"" + gridId + "\"");
			q.StartKey("[\"" + gridId + "\"]");
			q.EndKey("[\"" + gridId + "Z\"]");
			
			foreach (var item in q.GetResult<CouchGenericViewResult>().ValueDocuments<Account>())
			{
				item.Initialize (couchDb);
				retVal.Add (item);
			}
			return retVal;
		}
	}
}
