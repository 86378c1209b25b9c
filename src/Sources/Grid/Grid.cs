/*
 * Holds the settings of one grid connection as a CouchDB document through Divan's ICouchDocument
 * interface. A new instance gets a random DocId, and the string Id the database uses is only a
 * view of that Guid. WriteJson emits the _id and _rev keys, a fixed docType marker and then each
 * setting under its property name. ReadJson reads the same keys back.
 */
using System;
using System.Collections.Generic;
using Divan;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyInventory.Sources.Grid
{
	public class Grid: ICouchDocument
	{
		public Grid ()
		{
            // Every new grid gets a fresh random identity, so it already has a usable Id before
            // its first save. ReadJson overwrites it for loaded documents.
            DocId = Guid.NewGuid();
		}

		public virtual int RowId { get; set; }
		public virtual int Version { get; set; }

		public virtual string Name { get; set; }
		
		public virtual string Nick { get; set; }
		
		public virtual bool Standalone { get; set; }
		
		public virtual string LoginUrl { get; set; }

		public virtual string Platform { get; set; }
		
		public virtual string RegisterUrl { get; set; }
		
		public virtual string HelpUrl { get; set; }
		
        public virtual string WelcomeUrl { get; set; }

        public virtual string EconomyUrl { get; set; }

        public virtual string InventoryServiceUrl { get; set; }

        public virtual string AssetServiceUrl { get; set; }

        /// <summary>
        /// Accounts is neither written by WriteJson nor read by ReadJson, so it does not round-trip
        /// through the document.
        /// </summary>
        public virtual List<Account> Accounts { get; set; }

        public virtual Guid DocId { get; set; }
        /// <summary>
        /// Id is derived entirely from DocId. Reading formats the Guid, and setting parses the
        /// string, which throws FormatException for text not in Guid format.
        /// </summary>
        public virtual string Id
        {
            get
            {
                return this.DocId.ToString();
            }
            set
            {
                this.DocId = new Guid(value);
            }
        }

        public virtual string Rev { get; set; }

        public virtual void WriteJson(JsonWriter writer)
        {
            if (Id != null)
            {
                writer.WritePropertyName("_id");
                writer.WriteValue(Id);
            }
            if (Rev != null)
            {
                writer.WritePropertyName("_rev");
                writer.WriteValue(Rev);
            }

            // The constant docType value labels the stored document as a grid. ReadJson does not
            // read it back.
            writer.WritePropertyName("docType");
            writer.WriteValue("Grid");

            writer.WritePropertyName("RowId");
            writer.WriteValue (this.RowId);
			
			writer.WritePropertyName("Version");
			writer.WriteValue (this.Version);
			
			writer.WritePropertyName("Name");
			writer.WriteValue (this.Name);
			
			writer.WritePropertyName("Nick");
			writer.WriteValue (this.Nick);
			
			writer.WritePropertyName("Standalone");
			writer.WriteValue (this.Standalone);
			
			writer.WritePropertyName("LoginUrl");
			writer.WriteValue (this.LoginUrl);
			
			writer.WritePropertyName("Platform");
			writer.WriteValue (this.Platform);
			
			writer.WritePropertyName("RegisterUrl");
			writer.WriteValue (this.RegisterUrl);
			
			writer.WritePropertyName("HelpUrl");
			writer.WriteValue (this.HelpUrl);
			
			writer.WritePropertyName("WelcomeUrl");
			writer.WriteValue (this.WelcomeUrl);
			
			writer.WritePropertyName("EconomyUrl");
			writer.WriteValue (this.EconomyUrl);

			writer.WritePropertyName("InventoryServiceUrl");
			writer.WriteValue (this.InventoryServiceUrl);
			
			writer.WritePropertyName("AssetServiceUrl");
			writer.WriteValue (this.AssetServiceUrl);
		}

		public virtual void ReadJson (JObject obj)
		{
			// _id, _rev and the settings through EconomyUrl are read without a presence check, so
			// a stored grid document is expected to contain all of them.
			Id = obj["_id"].Value<string>();
			Rev = obj["_rev"].Value<string>();

			RowId = obj["RowId"].Value<int>();
			Version = obj["Version"].Value<int>();
			Name = obj["Name"].Value<string>();
			Nick = obj["Nick"].Value<string>();
			Standalone = obj["Standalone"].Value<bool>();
			LoginUrl = obj["LoginUrl"].Value<string>();
			Platform = obj["Platform"].Value<string>();
			RegisterUrl = obj["RegisterUrl"].Value<string>();
			HelpUrl = obj["HelpUrl"].Value<string>();
			WelcomeUrl = obj["WelcomeUrl"].Value<string>();
			EconomyUrl = obj["EconomyUrl"].Value<string>();
			
			// These two keys are assigned only when present, so documents without them still load
			// and leave the properties at their current values, which is null on a freshly
			// constructed grid.
			if (obj["InventoryServiceUrl"] != null) 
			{
				InventoryServiceUrl = obj["InventoryServiceUrl"].Value<string>();
			}
			if (obj["AssetServiceUrl"] != null) 
			{
				AssetServiceUrl = obj["AssetServiceUrl"].Value<string>();
			}
		}
	}
}
