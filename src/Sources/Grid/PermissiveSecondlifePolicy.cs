/*
 * Download policy that allows only items owned by the policy's account. StaticId exposes its fixed
 * Id without needing an instance.
 */
using System;
using MyInventory.Model;

namespace MyInventory.Sources.Grid
{
	public class PermissiveSecondlifePolicy: IDownloadPolicy
	{
        public static readonly Guid StaticId = new Guid("ef8d4044-b90a-444a-a9eb-9ea8a67f9184");

		public PermissiveSecondlifePolicy ()
		{
		}
		public Account Account { get; set; }

		public bool IsDownloadAllowed (Item item)
		{
            // Account must be set before this is called. The item's OwnerId is compared with the
            // account's AvatarId.
            return item.OwnerId == this.Account.AvatarId;
		}

		public bool OverwriteExistingAssets { get; set; }

        public string Name
        {
            get { return "Lindenlab permissive"; }
        }

        public Guid Id
        {
            get { return StaticId; }
        }
	}
}
