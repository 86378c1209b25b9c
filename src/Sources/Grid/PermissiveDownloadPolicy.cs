/*
 * Download policy that allows every item. Name and the fixed Id identify it, and Account is never
 * consulted.
 */
using System;

namespace MyInventory.Sources.Grid
{
	public class PermissiveDownloadPolicy: IDownloadPolicy
	{
		public PermissiveDownloadPolicy ()
		{
		}
		
		public Account Account { get; set; }

		public bool IsDownloadAllowed (Model.Item item)
		{
			return true;
		}

		public bool OverwriteExistingAssets { get; set; }

        public string Name
        {
            get { return "Unrestricted"; }
        }

        public Guid Id
        {
            get { return new Guid("92ec705b-a0a8-465d-a325-8eed911d91a6"); }
        }
	}
}
